/*
 * Builds a Continue watching card: an image card from CardFrame with an optional progress line,
 * overlaid by a remove button and a resume button. Both buttons fade in while the pointer is over
 * the card or focus is inside it. The two buttons sit beside the card button in one grid rather
 * than inside it, so their clicks call onRemove or onResume without also opening the title.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Play;
using Gardanor.Theme;

namespace Gardanor.Components;

/// <summary>
/// A Continue watching card - backdrop, resume progress, and the two hover affordances.
/// </summary>
public static class ContinueCard
{
    public static FrameworkElement Make(ContinueItem item, Action onResume, Action onRemove)
    {
        // A height of 157.5 on a 280-wide card gives a 16:9 frame.
        var image = new RemoteImage(item.ImageUrl, 8) { Height = 157.5 };
        var art = new Grid();
        art.Children.Add(image);

        var progress = Format.Progress(item.PositionSeconds, item.DurationSeconds);
        // Drawn only for InProgress items that have some progress; a missing duration is passed to
        // Format.Progress as null.
        if (item.State == ContinueItemState.InProgress && progress > 0)
        {
            art.Children.Add(CardFrame.ProgressLine(progress, Ui.White(), Ui.White(0.28))
                .Apply(line => { line.VerticalAlignment = VerticalAlignment.Bottom; line.Margin = new Thickness(8); }));
        }

        var open = CardFrame.Make(Ui.Column(8, art, CardFrame.Caption(item.Title, Format.ContinueMeta(item))),
            image, () => Graph.Open(new TitleRef(item.Category, item.TmdbId, item.Title)));

        var remove = Ui.Button(Ui.Icon(Ui.Glyph.Close, 10, Ui.White()), "IconButton", onRemove, "Remove from Continue watching")
            .Apply(b =>
            {
                b.Width = b.Height = 24;
                b.CornerRadius = new CornerRadius(12);
                b.Background = Tokens.Brush("Glass");
                b.HorizontalAlignment = HorizontalAlignment.Left;
                b.VerticalAlignment = VerticalAlignment.Top;
                b.Margin = new Thickness(8);
            });
        // Puts the title into the name that screen readers announce.
        AutomationName(remove, $"Remove {item.Title} from Continue watching");

        // NextEpisode items label this button Play, and all others label it Resume.
        var action = item.State == ContinueItemState.NextEpisode ? "Play" : "Resume";
        var affordance = Ui.Button(Ui.Icon(Ui.Glyph.Play, 13, Ui.Black()), "IconButton", onResume, action)
            .Apply(b =>
            {
                b.Width = b.Height = 36;
                b.CornerRadius = new CornerRadius(18);
                b.Background = Ui.White();
                b.HorizontalAlignment = HorizontalAlignment.Right;
                b.VerticalAlignment = VerticalAlignment.Top;
                b.Margin = new Thickness(8);
            });
        AutomationName(affordance, $"{action} {item.Title}");

        var grid = new Grid
        {
            Width = 280,
            VerticalAlignment = VerticalAlignment.Top,
            Children = { open, remove, affordance },
        };
        // Both buttons start invisible. set fades them together, and the pointer entering or
        // leaving, or focus arriving or going anywhere in the grid, drives it.
        remove.Opacity = affordance.Opacity = 0;
        void set(bool on)
        {
            Motion.Fade(remove, on ? 1 : 0, Motion.Fast);
            Motion.Fade(affordance, on ? 1 : 0, Motion.Fast);
        }
        grid.PointerEntered += (_, _) => set(true);
        grid.PointerExited += (_, _) => set(false);
        grid.GotFocus += (_, _) => set(true);
        grid.LostFocus += (_, _) => set(false);
        return grid;
    }

    private static void AutomationName(DependencyObject element, string name) =>
        AutomationProperties.SetName(element, name);
}
