/*
 * The design tokens and the motion every code-built view shares. Tokens answers a brush or a font
 * by name, from a light and a dark palette: Brush follows the application's theme, ThemeBrush the
 * theme one element actually shows. Motion plays the few storyboards the views use (fade, enter,
 * slide, zoom) and hands each end value back to the element as its own value when the storyboard
 * ends, so a later plain assignment shows instead of being hidden under a held animation.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Color = Windows.UI.Color;

namespace Gardanor.Theme;

/// <summary>Brushes and fonts by token name, in a light and a dark palette.</summary>
public static class Tokens
{
    /// <summary>
    /// The ends of each palette match the window's caption colours (MainWindow.SetUpWindow):
    /// 18,19,22 ink and 239,239,241 hover on light; 236,236,238 ink and 30,32,36 hover on dark.
    /// </summary>
    private static readonly Dictionary<string, Color> Light = new()
    {
        ["Bg"] = Rgb(250, 250, 251),
        ["Surface"] = Rgb(255, 255, 255),
        ["Surface2"] = Rgb(239, 239, 241),
        ["Surface3"] = Rgb(228, 228, 231),
        ["SurfaceTranslucent"] = Rgb(255, 255, 255, 0.82),
        ["Skeleton"] = Rgb(232, 232, 235),
        ["Fg"] = Rgb(18, 19, 22),
        ["Fg2"] = Rgb(82, 86, 95),
        ["Fg3"] = Rgb(138, 142, 151),
        ["Line"] = Rgb(18, 19, 22, 0.10),
        ["Accent"] = Rgb(74, 92, 230),
        ["AccentSoft"] = Rgb(74, 92, 230, 0.12),
        ["InvertFg"] = Rgb(236, 236, 238),
        ["InvertBg"] = Rgb(18, 19, 22),
        ["Glass"] = Rgb(0, 0, 0, 0.45),
        ["Frosted"] = Rgb(250, 250, 251, 0.86),
        ["Scrim"] = Rgb(0, 0, 0, 0.40),
        ["Instant"] = Rgb(22, 163, 98),
        ["Danger"] = Rgb(214, 48, 49),
        ["Warning"] = Rgb(201, 132, 0),
        ["Live"] = Rgb(229, 57, 53),
        ["Favorite"] = Rgb(224, 49, 93),
    };

    private static readonly Dictionary<string, Color> Dark = new()
    {
        ["Bg"] = Rgb(14, 15, 17),
        ["Surface"] = Rgb(22, 23, 26),
        ["Surface2"] = Rgb(30, 32, 36),
        ["Surface3"] = Rgb(40, 43, 48),
        ["SurfaceTranslucent"] = Rgb(22, 23, 26, 0.82),
        ["Skeleton"] = Rgb(30, 32, 36),
        ["Fg"] = Rgb(236, 236, 238),
        ["Fg2"] = Rgb(166, 170, 178),
        ["Fg3"] = Rgb(108, 112, 121),
        ["Line"] = Rgb(255, 255, 255, 0.10),
        ["Accent"] = Rgb(128, 145, 255),
        ["AccentSoft"] = Rgb(128, 145, 255, 0.16),
        ["InvertFg"] = Rgb(18, 19, 22),
        ["InvertBg"] = Rgb(236, 236, 238),
        ["Glass"] = Rgb(0, 0, 0, 0.45),
        ["Frosted"] = Rgb(14, 15, 17, 0.86),
        ["Scrim"] = Rgb(0, 0, 0, 0.60),
        ["Instant"] = Rgb(61, 214, 140),
        ["Danger"] = Rgb(255, 99, 99),
        ["Warning"] = Rgb(245, 181, 68),
        ["Live"] = Rgb(255, 77, 79),
        ["Favorite"] = Rgb(255, 107, 138),
    };

    private const string SansFamily = "Segoe UI Variable Text,Segoe UI";
    private const string MonoFamily = "Cascadia Mono,Consolas";

    /// <summary>
    /// The weight goes with the family: Ui.SetWeight and Ui.Mono set FontWeight next to each
    /// token, so the faces share one family name.
    /// </summary>
    private static readonly Dictionary<string, string> Fonts = new()
    {
        ["Sans"] = SansFamily,
        ["SansMedium"] = SansFamily,
        ["SansSemiBold"] = SansFamily,
        ["SansBold"] = SansFamily,
        ["Mono"] = MonoFamily,
        ["MonoMedium"] = MonoFamily,
    };

    /// <summary>The token in the application's theme. Always a SolidColorBrush.</summary>
    public static Brush Brush(string token) =>
        Paint(Application.Current?.RequestedTheme == ApplicationTheme.Light, token);

    /// <summary>The token in the theme <paramref name="element"/> actually shows.</summary>
    public static Brush ThemeBrush(FrameworkElement element, string token) =>
        Paint(element.ActualTheme == ElementTheme.Light, token);

    public static FontFamily Font(string token) => new(Fonts[token]);

    /// <summary>A new brush per call: brushes belong to the thread that made them.</summary>
    private static SolidColorBrush Paint(bool light, string token) => new((light ? Light : Dark)[token]);

    private static Color Rgb(byte r, byte g, byte b, double opacity = 1) =>
        Color.FromArgb((byte)Math.Round(opacity * 255), r, g, b);
}

/// <summary>Durations, easing and the storyboards the views play.</summary>
public static class Motion
{
    public static readonly TimeSpan Fast = TimeSpan.FromMilliseconds(120);
    public static readonly TimeSpan Medium = TimeSpan.FromMilliseconds(240);
    public static readonly TimeSpan ImageIn = TimeSpan.FromMilliseconds(420);

    private static readonly Lazy<bool> reduced = new(() => !new Windows.UI.ViewManagement.UISettings().AnimationsEnabled);

    /// <summary>The system's "Animation effects" switch is off: movement gives way to plain fades.</summary>
    public static bool Reduced => reduced.Value;

    /// <summary>A fresh ease per animation, since an easing function belongs to one timeline.</summary>
    public static EasingFunctionBase EaseOut => new CubicEase { EasingMode = EasingMode.EaseOut };

    /// <summary>The running opacity storyboard of each element, stopped when a newer one starts.</summary>
    private static readonly ConditionalWeakTable<UIElement, Storyboard> fading = new();

    /// <summary>Plays one animation on a property of <paramref name="target"/>.</summary>
    public static Storyboard Run(DependencyObject target, string property, Timeline animation, Action? onDone = null)
    {
        // Width, StrokeDashOffset and the like run on the UI thread, which WinUI only does when asked.
        if (animation is DoubleAnimation plain) plain.EnableDependentAnimation = true;
        if (animation is DoubleAnimationUsingKeyFrames keyed) keyed.EnableDependentAnimation = true;
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        var board = new Storyboard();
        board.Children.Add(animation);
        if (onDone is not null) board.Completed += (_, _) => onDone();
        board.Begin();
        return board;
    }

    /// <summary>Fades to <paramref name="to"/> opacity, then runs <paramref name="onDone"/>.</summary>
    public static void Fade(UIElement element, double to, TimeSpan duration, Action? onDone = null)
    {
        if (fading.TryGetValue(element, out var running)) running.Stop();
        Storyboard board = null!;
        board = Run(element, "Opacity", new DoubleAnimation { To = to, Duration = duration, EasingFunction = EaseOut }, () =>
        {
            element.Opacity = to;
            board.Stop();
            fading.Remove(element);
            onDone?.Invoke();
        });
        fading.AddOrUpdate(element, board);
    }

    /// <summary>Fades in while rising <paramref name="rise"/> pixels into place.</summary>
    public static void Enter(UIElement element, double rise, TimeSpan? duration = null)
    {
        element.Opacity = 0;
        Fade(element, 1, duration ?? Medium);
        if (rise != 0 && !Reduced) Shift(element, "Y", rise, duration ?? Medium);
    }

    /// <summary>Fades in while sliding <paramref name="from"/> pixels in from the right.</summary>
    public static void SlideIn(UIElement element, double from = 32)
    {
        element.Opacity = 0;
        Fade(element, 1, Medium);
        if (!Reduced) Shift(element, "X", from, Medium);
    }

    /// <summary>The hover zoom of an image, or its settle back to full size.</summary>
    public static void Zoom(ScaleTransform scale, bool zoomed)
    {
        var to = zoomed ? 1.04 : 1;
        if (Reduced) { scale.ScaleX = scale.ScaleY = to; return; }
        foreach (var axis in new[] { "ScaleX", "ScaleY" })
        {
            Storyboard board = null!;
            board = Run(scale, axis, new DoubleAnimation { To = to, Duration = Medium, EasingFunction = EaseOut }, () =>
            {
                scale.ScaleX = scale.ScaleY = to;
                board.Stop();
            });
        }
    }

    /// <summary>Moves the element from an offset back to where layout put it.</summary>
    private static void Shift(UIElement element, string axis, double offset, TimeSpan duration)
    {
        var shift = axis == "X" ? new TranslateTransform { X = offset } : new TranslateTransform { Y = offset };
        element.RenderTransform = shift;
        Storyboard board = null!;
        board = Run(shift, axis, new DoubleAnimation { To = 0, Duration = duration, EasingFunction = EaseOut }, () =>
        {
            shift.X = shift.Y = 0;
            board.Stop();
        });
    }
}
