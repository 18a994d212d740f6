/*
 * Builds WinUI elements in code from shared pieces. Style keys are looked up in
 * Application.Current.Resources, and fonts and brushes come from Tokens, so both must be loaded
 * before any call. Text is the base that Sans and Mono start from, then override size and font.
 * The brush helpers turn a 0..1 opacity into an alpha byte through Math.Round(opacity * 255). The
 * stack, button, icon and bookmark helpers return ready-made elements, and Ancestor searches up
 * the visual tree.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Gardanor.Theme;
using System;

namespace Gardanor.Components;

/// <summary>
/// Construction helpers for code-built UI: text, brushes, buttons and panels. Anything
/// assembled at runtime calls through this one class, so the pieces read alike.
/// </summary>
public static class Ui
{
    /// <summary>Fluent icon glyphs, by their Segoe Fluent Icons code point.</summary>
    public static class Glyph
    {
        /// <summary>
        /// These strings are meant for Icon, which draws them in Segoe Fluent Icons with Segoe MDL2
        /// Assets as a fallback.
        /// </summary>
        public const string Play = "\uF5B0";
        public const string Pause = "\uF8AE";
        public const string Search = "\uE721";
        public const string Close = "\uE711";
        public const string Back = "\uE76B";
        public const string Forward = "\uE76C";
        public const string Up = "\uE70E";
        public const string Down = "\uE70D";
        public const string List = "\uE8FD";
        public const string Check = "\uE73E";
        public const string CheckCircle = "\uEC61";
        public const string Clock = "\uE81C";
        public const string Captions = "\uE7F0";
        public const string External = "\uE8A7";
        public const string Add = "\uE710";
        public const string Volume = "\uE767";
        public const string Mute = "\uE74F";
        public const string FullScreen = "\uE740";
        public const string ExitFullScreen = "\uE73F";
    }

    /// <summary>A text block at one of the theme typography styles.</summary>
    public static TextBlock Text(string text, string style = "Body", Brush foreground = null)
    {
        // A null text becomes an empty string. The style name must be the key of a Style in the
        // application resources, since the result is cast to Style.
        TextBlock block = new TextBlock { Text = text ?? "", Style = (Style)Application.Current.Resources[style] };
        if (foreground != null)
        {
            // The foreground is set only when one is given, so otherwise the style's own
            // foreground stays.
            block.Foreground = foreground;
        }
        return block;
    }

    /// <summary>UI-sans text at a chosen weight (300..700).</summary>
    public static TextBlock Sans(string text, double size, int weight = 400, Brush color = null)
    {
        // The Body style is the base, then SetWeight picks a family by threshold: 650 gives
        // SansSemiBold with SemiBold, while 300 and 450 both fall to plain Sans with Normal, so
        // weights below 500 look alike.
        TextBlock block = Text(text, "Body", color);
        block.FontSize = size;
        SetWeight(block, weight);
        return block;
    }

    /// <summary>Mono text, the device voice for timecodes and path lines.</summary>
    public static TextBlock Mono(string text, double size = 13, bool medium = false, Brush color = null)
    {
        TextBlock block = Text(text, "MonoText", color);
        block.FontSize = size;
        if (medium)
        {
            // The family and the weight are swapped together, so the medium mono face is shown
            // with a matching weight.
            block.FontFamily = Tokens.Font("MonoMedium");
            block.FontWeight = FontWeights.Medium;
        }
        return block;
    }

    /// <summary>Applies a UI-sans font weight to a block.</summary>
    public static void SetWeight(TextBlock block, int weight)
    {
        (block.FontFamily, block.FontWeight) = weight switch
        {
            >= 700 => (Tokens.Font("SansBold"), FontWeights.Bold),
            >= 600 => (Tokens.Font("SansSemiBold"), FontWeights.SemiBold),
            >= 500 => (Tokens.Font("SansMedium"), FontWeights.Medium),
            _ => (Tokens.Font("Sans"), FontWeights.Normal),
        };
    }

    /// <summary>
    /// Passes the token straight through to Tokens.Brush.
    /// </summary>
    public static Brush Brush(string token) => Tokens.Brush(token);

    /// <summary>A solid white at the given opacity (0..1).</summary>
    public static SolidColorBrush White(double opacity = 1) =>
        new SolidColorBrush(Windows.UI.Color.FromArgb((byte)Math.Round(opacity * 255), 255, 255, 255));

    /// <summary>A solid black at the given opacity (0..1).</summary>
    public static SolidColorBrush Black(double opacity = 1) =>
        new SolidColorBrush(Windows.UI.Color.FromArgb((byte)Math.Round(opacity * 255), 0, 0, 0));

    /// <summary>A vertical gradient, ink at the given opacity, over the listed stops.</summary>
    public static LinearGradientBrush Shade(params (double at, double opacity)[] stops)
    {
        // Points are relative to the element's bounds, so (0,0) to (0,1) runs from top to bottom
        // whatever the height.
        LinearGradientBrush brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        foreach ((double at, double opacity) in stops)
        {
            // Stops are added in the order given, each black with alpha Math.Round(opacity * 255).
            // For example, (0, 0) and (1, 0.6) fade from clear at the top to alpha 153 at the
            // bottom.
            brush.GradientStops.Add(new GradientStop { Offset = at, Color = Windows.UI.Color.FromArgb((byte)Math.Round(opacity * 255), 0, 0, 0) });
        }
        return brush;
    }

    /// <summary>A horizontal gradient from left, ink at the given opacity, to nothing at <paramref name="end"/>.</summary>
    public static LinearGradientBrush ShadeFromLeft(double opacity, double end)
    {
        // Runs left to right across the element's width.
        LinearGradientBrush brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        brush.GradientStops.Add(new GradientStop { Offset = 0, Color = Windows.UI.Color.FromArgb((byte)Math.Round(opacity * 255), 0, 0, 0) });
        // The end is a fraction of the width, and the area past it keeps the last stop's
        // transparent color. With opacity 0.6 and end 0.5, alpha falls from 153 at the left edge
        // to 0 at the middle.
        brush.GradientStops.Add(new GradientStop { Offset = end, Color = Windows.UI.Color.FromArgb(0, 0, 0, 0) });
        return brush;
    }

    /// <summary>A vertical stack.</summary>
    public static StackPanel Column(double spacing, params UIElement[] children)
    {
        StackPanel panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (UIElement child in children)
        {
            // Children are added in argument order, which is the order they stack.
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>A horizontal stack.</summary>
    public static StackPanel Row(double spacing, params UIElement[] children)
    {
        StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (UIElement child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>A button with the given style resource, content and click handler.</summary>
    public static Button Button(object content, string style, System.Action onClick, string tooltip = null)
    {
        // The style argument is a resource key, looked up and cast like the one in Text.
        Button button = new Button
        {
            Content = content,
            Style = (Style)Application.Current.Resources[style],
        };
        // Sender and arguments are discarded, and onClick runs on every click.
        button.Click += (_, _) => onClick();
        if (tooltip != null)
        {
            // The tooltip is shown only when one is passed.
            ToolTipService.SetToolTip(button, tooltip);
        }
        return button;
    }

    /// <summary>A Fluent icon: a single glyph character in Segoe Fluent Icons.</summary>
    public static FontIcon Icon(string glyph, double size = 14, Brush brush = null)
    {
        FontIcon icon = new FontIcon
        {
            Glyph = glyph,
            FontSize = size,
            FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
        };
        if (brush != null)
        {
            icon.Foreground = brush;
        }
        return icon;
    }

    /// <summary>
    /// The bookmark shape itself: a rectangle with a chevron carved out of its bottom
    /// edge, drawn as an outline; <paramref name="filled"/> fills the shape for the
    /// bookmarked state.
    /// </summary>
    public static FrameworkElement Bookmark(double size, bool filled, Brush foreground) => new Microsoft.UI.Xaml.Shapes.Path
    {
        Data = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), "M4,2.5 H12 V14 L8,10.8 L4,14 Z"),
        Stroke = foreground,
        StrokeThickness = 1.4,
        StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round,
        Fill = filled ? foreground : null,
        Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
        Width = size,
        Height = size,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Walks the visual tree up to the nearest ancestor of the given type.</summary>
    public static T Ancestor<T>(DependencyObject element) where T : DependencyObject
    {
        // The search starts at the parent, so the element itself is never returned, even when it
        // is a T.
        DependencyObject parent = VisualTreeHelper.GetParent(element);
        while (parent != null && parent is not T)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }
        // Returns null when the root is reached without a match.
        return parent as T;
    }
}
