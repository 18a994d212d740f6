/*
 * A modal card on a full-size dimmed backdrop, with helpers for building sheet content. The sheet
 * starts collapsed. A subclass calls Show, which makes it visible, rebuilds Body through Render
 * and plays the entry motion. Tapping the backdrop or calling Close fades the whole sheet out and
 * collapses it. The card's width follows the sheet's size, keeping the side margins. The static
 * Link, DashedRow and Section helpers build styled pieces for subclasses to place in Body.
 */
namespace Gardanor.Components;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Gardanor.Theme;

/// <summary>
/// The off-station base for every Sheet: a card on a scrim, enter/exit, close on
/// backdrop tap. Subclasses rebuild Body on Show.
/// </summary>
public abstract class Sheet : Grid
{
    private readonly Border _dialog;
    /// <summary>
    /// Subclasses fill this panel in Render. It sits inside a ScrollViewer, so tall content scrolls
    /// within maxHeight.
    /// </summary>
    protected readonly StackPanel Body = new() { Spacing = 16, Padding = new Thickness(24) };

    public bool IsOpen => Visibility == Visibility.Visible;

    protected Sheet(double width = 520, double maxHeight = 680)
    {
        Visibility = Visibility.Collapsed;

        // The scrim fills the whole grid behind the card, so any tap outside the card lands on it
        // and closes the sheet.
        var scrim = new Border { Background = Tokens.Brush("Scrim") };
        scrim.Tapped += (_, _) => Close();
        Children.Add(scrim);

        _dialog = new Border
        {
            MaxWidth = width,
            MaxHeight = maxHeight,
            Margin = new Thickness(24, 60, 24, 24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Tokens.Brush("Surface"),
            BorderBrush = Tokens.Brush("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 40),
            Child = new ScrollViewer { Content = Body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        // The 48 is the card's 24 px left plus 24 px right margin. With width 520, an 800 px sheet
        // gives a 520 px card, a 400 px sheet gives 352, and anything under 48 clamps to 0.
        SizeChanged += (_, e) => _dialog.Width = Math.Min(width, Math.Max(0, e.NewSize.Width - 48));
        Children.Add(_dialog);
    }

    protected abstract void Render();

    protected void Show()
    {
        // The sheet is made visible before Render rebuilds Body, and the entry motion plays after
        // that. Fading back to full replaces a Close fade still running, whose end would collapse
        // the sheet again.
        Visibility = Visibility.Visible;
        Motion.Fade(this, 1, Motion.Fast);
        Render();
        Motion.Enter(_dialog, rise: 6);
    }

    /// <summary>Close fades the whole sheet out, then hides it.</summary>
    public virtual void Close()
    {
        // The fade runs on the whole sheet, backdrop included. Opacity goes back to 1 only after
        // the sheet is collapsed, so the next Show starts fully opaque.
        Motion.Fade(this, 0, Motion.Fast, onDone: () =>
        {
            Visibility = Visibility.Collapsed;
            Opacity = 1;
        });
    }

    /// <summary>A chrome link, not a pill: accent text in places like Delete group.</summary>
    public static Button Link(string text, Action onClick, string token = "Accent")
    {
        var button = Ui.Button(Ui.Sans(text, 13, 500, Tokens.Brush(token)), "BaseButton", onClick);
        // Removing the padding and minimum height, and setting Height to NaN (auto), lets the
        // button shrink to the size of its text.
        button.Padding = new Thickness(0);
        button.MinHeight = 0;
        button.Height = double.NaN;
        return button;
    }

    /// <summary>Dashed add-row with 1px line borders, not a filled tile.</summary>
    public static Button DashedRow(string text, Action onClick)
    {
        // A fixed 44 px grid, with the dashed rectangle stretched as its background and the icon
        // and label centred on top.
        var canvas = new Grid { Height = 44 };
        canvas.Children.Add(new Rectangle
        {
            Stroke = Tokens.Brush("Line"),
            StrokeThickness = 1,
            StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 4, 3 },
            RadiusX = 8,
            RadiusY = 8,
        });
        var content = Ui.Row(8,
            Ui.Icon(Ui.Glyph.Add, 12, Tokens.Brush("Fg2")),
            Ui.Sans(text, 14, 500, Tokens.Brush("Fg2")));
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        canvas.Children.Add(content);

        var button = new Button
        {
            Content = canvas,
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BaseButton"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>A labelled section of a Sheet: section title then one-line Meta.</summary>
    public static StackPanel Section(string title, string? line = null)
    {
        var section = Ui.Column(4, Ui.Text(title, "SectionTitle"));
        // Without a line, the section holds only its title.
        if (line is not null)
        {
            var meta = Ui.Text(line, "Meta");
            meta.TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap;
            section.Children.Add(meta);
        }

        return section;
    }
}
