/*
 * Builds a poster card for a MediaItem: a card 154 wide whose 231-high poster keeps a 2:3 shape,
 * with an optional corner badge and a caption of kind and year, which opens the title in Graph
 * when clicked. Skeleton draws the same shape in the Skeleton brush, with no image and no click.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Play;
using Gardanor.Theme;

namespace Gardanor.Components;

public static class PosterCard
{
    public static FrameworkElement Make(MediaItem item, string? badge = null)
    {
        var image = new RemoteImage(item.PosterUrl, 8) { Height = 231 };
        var poster = new Grid();
        poster.Children.Add(image);
        // Added after the image so that it draws on top of it.
        if (badge != null) poster.Children.Add(Badge(badge));
        return CardFrame.Make(Ui.Column(8, poster,
            CardFrame.Caption(item.Title, Format.Dots(Format.Kind(item.Category), Format.Year(item.ReleaseDate)))),
            image,
            () => Graph.Open(new TitleRef(item.Category, item.Id, item.Title)))
            .Apply(b => { b.Width = 154; b.VerticalAlignment = VerticalAlignment.Top; });
    }

    /// <summary>A quiet badge in the poster's top-left corner.</summary>
    private static Border Badge(string text) => new()
    {
        Child = Ui.Mono(text, 11, color: Ui.White()),
        Background = Ui.Black(0.55),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(6, 2, 6, 2),
        Margin = new Thickness(8),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
    };

    public static FrameworkElement Skeleton()
    {
        var poster = new Microsoft.UI.Xaml.Controls.Border
        {
            Height = 231,
            CornerRadius = new CornerRadius(8),
            Background = Tokens.Brush("Skeleton"),
        };
        // The single-space texts keep each caption line at its styled height.
        var caption = Ui.Column(2, Ui.Text(" ", "CardTitle"), Ui.Text(" ", "Caption"));
        return Ui.Column(8, poster, caption).Apply(b => b.Width = 154);
    }
}
