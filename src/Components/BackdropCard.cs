/*
 * Builds a 280 by 157.5 backdrop card with the title, kind, year and rating written over the
 * bottom of the image, which opens the title in Graph when clicked.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Play;

namespace Gardanor.Components;

public static class BackdropCard
{
    public static FrameworkElement Make(MediaItem item)
    {
        var image = new RemoteImage(item.BackdropUrl, 8) { Height = 157.5 };
        var art = new Grid { CornerRadius = new CornerRadius(8) };
        art.Children.Add(image);
        // The shade sits between the image and the caption in draw order and takes no hit tests.
        art.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Background = Ui.Shade((0.5, 0), (1, 0.8)),
            IsHitTestVisible = false,
        });
        var caption = Ui.Column(2,
            Ui.Text(Format.Dots(Format.Kind(item.Category), Format.Year(item.ReleaseDate), Format.Rating(item.Rating)), "Caption", Ui.White(0.7)),
            Ui.Sans(item.Title, 14, 600, Ui.White()));
        // Bottom alignment with a margin of 12 puts the text over the lower part of the art.
        caption.VerticalAlignment = VerticalAlignment.Bottom;
        caption.Margin = new Thickness(12);
        art.Children.Add(caption);
        return CardFrame.Make(art, image, () => Graph.Open(new TitleRef(item.Category, item.Id, item.Title)))
            .Apply(b => { b.Width = 280; b.VerticalAlignment = VerticalAlignment.Top; });
    }
}
