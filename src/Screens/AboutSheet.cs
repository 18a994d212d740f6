/*
 * The About sheet from the account menu: the mark, the name and the version that is running, read
 * from UpdateCheck.Current each time the sheet opens. Close, IsOpen and the scrim come from Sheet.
 */
using Microsoft.UI.Xaml;
using Gardanor.Components;
using Gardanor.Theme;

namespace Gardanor.Screens;

/// <summary>
/// What this copy of Gardanor is: a small card over the shell, closed by Escape, the scrim or
/// its own button.
/// </summary>
public sealed class AboutSheet : Sheet
{
    public AboutSheet() : base(width: 400)
    {
    }

    public void Open() => Show();

    protected override void Render()
    {
        Body.Children.Clear();
        var mark = LogoMark.Make(40);
        mark.HorizontalAlignment = HorizontalAlignment.Left;
        Body.Children.Add(mark);
        Body.Children.Add(Ui.Column(4,
            Ui.Text("Gardanor", "Heading"),
            Ui.Mono($"Version {UpdateCheck.Current}", 13, false, Tokens.Brush("Fg2"))));
        var line = Ui.Text("Movies, series, anime, live TV and your own files, played from the source you choose.", "Meta");
        line.TextWrapping = TextWrapping.Wrap;
        Body.Children.Add(line);
        var close = Ui.Button("Close", "SecondaryButton", Close);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        Body.Children.Add(close);
    }
}
