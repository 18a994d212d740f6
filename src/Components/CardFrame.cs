/*
 * Wraps card content in a styled button that zooms a RemoteImage while the pointer is over it or
 * it has focus, and builds the thin progress bar and the two-line caption that the cards share.
 * Cards pass their own RemoteImage in, so Make can hand that same image to Morph on click.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Play;
using Gardanor.Theme;

namespace Gardanor.Components;

/// <summary>The cards' shared shell: a button that zooms its image on hover and focus.</summary>
public static class CardFrame
{
    public static Button Make(UIElement content, RemoteImage? image, Action onClick, double radius = 8)
    {
        var button = new Button
        {
            Content = content,
            Style = (Style)Application.Current.Resources["CardButton"],
            CornerRadius = new CornerRadius(radius),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        button.Click += (_, _) =>
        {
            // Morph.Clicked gets the image before onClick runs; a card without an image skips this
            // step.
            if (image != null) Morph.Clicked(image);
            onClick();
        };
        if (image != null)
        {
            button.PointerEntered += (_, _) => image.Zoomed = true;
            button.PointerExited += (_, _) => image.Zoomed = false;
            button.GotFocus += (_, _) => image.Zoomed = true;
            button.LostFocus += (_, _) => image.Zoomed = false;
        }
        return button;
    }

    /// <summary>A progress line filled to a given fraction.</summary>
    public static Grid ProgressLine(double fraction, Brush fill, Brush track)
    {
        var grid = new Grid { Height = 3, CornerRadius = new CornerRadius(1.5), Background = track };
        // Two star columns split the width in the ratio fraction to 1 - fraction, each floored at
        // 0.0001 so neither reaches zero. For example, 0.3 gives 0.3* and 0.7*. The bar is set in
        // no column, so it fills the first.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.0001, fraction), GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.0001, 1 - fraction), GridUnitType.Star) });
        var bar = new Microsoft.UI.Xaml.Controls.Border { Background = fill, CornerRadius = new CornerRadius(1.5) };
        grid.Children.Add(bar);
        return grid;
    }

    public static StackPanel Caption(string title, string? meta) => Ui.Column(2,
        Ui.Text(title, "CardTitle"),
        Ui.Text(meta, "Caption"));
}
