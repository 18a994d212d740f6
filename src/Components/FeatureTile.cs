/*
 * Builds one tile of the popular grid: a rounded backdrop image under a gradient shade, the rank
 * number at top left and a text stack at the bottom, all wrapped by CardFrame so a click opens the
 * title's detail. The lead tile adds a meta line, a wrapped title, a two-line overview and a
 * button reading Play for movies or View episodes otherwise. Smaller tiles show only the title and
 * a caption meta line. Compact mode shrinks font sizes and margins.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Play;
using Gardanor.Theme;

namespace Gardanor.Components;

public static class FeatureTile
{
    public static FrameworkElement Make(MediaItem item, int rank, bool lead, bool compact)
    {
        // A null item yields a plain skeleton block with the same corner radius and no click
        // action, so the slot still fills its grid cell.
        if (item == null) return new Border { CornerRadius = new CornerRadius(12), Background = Tokens.Brush("Skeleton") };
        RemoteImage backdrop = new RemoteImage(item.BackdropUrl, 12);
        Grid content = new Grid { CornerRadius = new CornerRadius(12) };
        content.Children.Add(backdrop);
        Border shade = new Border();
        shade.Background = Ui.Shade((0, 0), (lead ? .38 : .45, 0), (1, lead ? .78 : .7));
        shade.IsHitTestVisible = false;
        content.Children.Add(shade);
        // The nested conditionals pick the rank size: compact lead 28, compact other 18, wide lead
        // 44, wide other 28.
        TextBlock rankText = Ui.Mono(rank.ToString(), compact ? lead ? 28 : 18 : lead ? 44 : 28, true, Ui.White(1));
        // The top margin is 8 in compact mode for every tile; otherwise it matches the left margin
        // (16 for lead, 12 for others).
        rankText.Margin = new Thickness(lead ? 16 : 12, compact ? 8 : lead ? 16 : 12, 0, 0);
        rankText.VerticalAlignment = VerticalAlignment.Top;
        rankText.HorizontalAlignment = HorizontalAlignment.Left;
        content.Children.Add(rankText);
        // The margin is 16 for a compact lead, 24 for a wide lead and 12 for any other tile.
        StackPanel stack = new StackPanel { Spacing = lead ? 8 : 2, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(lead ? compact ? 16 : 24 : 12) };
        if (lead)
        {
            stack.Children.Add(Ui.Text(Format.Dots(Format.Kind(item.Category), Format.Year(item.ReleaseDate), Format.Rating(item.Rating)), "Meta", Ui.White(.75)));
            TextBlock title = Ui.Sans(item.Title, compact ? 22 : 30, 700, Ui.White(1));
            title.CharacterSpacing = -20;
            title.TextWrapping = TextWrapping.Wrap;
            title.MaxLines = 2;
            stack.Children.Add(title);
            TextBlock body = Ui.Text(item.Overview, "Body", Ui.White(.8));
            body.TextWrapping = TextWrapping.Wrap;
            body.MaxLines = 2;
            body.MaxWidth = 560;
            body.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(body);
            // Any category other than Movies gets the episodes icon and label.
            bool movie = item.Category == MediaCategory.Movies;
            Border cta = new Border { Child = Ui.Row(8, Ui.Icon(movie ? Ui.Glyph.Play : Ui.Glyph.List, 13, Ui.Black(1)), Ui.Sans(movie ? "Play" : "View episodes", 15, 600, Ui.Black(1))), Background = Ui.White(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 0, 16, 0), Height = 38, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            (cta.Child as StackPanel).VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(cta);
        }
        else
        {
            stack.Children.Add(Ui.Sans(item.Title, compact ? 14 : 15, 600, Ui.White(1)));
            stack.Children.Add(Ui.Text(Format.Dots(Format.Kind(item.Category), Format.Year(item.ReleaseDate), Format.Rating(item.Rating)), "Caption", Ui.White(.7)));
        }
        content.Children.Add(stack);
        // The backdrop is passed to CardFrame separately from the full content. The click action
        // captures the category, id and title to open the detail.
        return CardFrame.Make(content, backdrop, () => Graph.Open(new TitleRef(item.Category, item.Id, item.Title)), 12);
    }
}
