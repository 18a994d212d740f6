/*
 * Draws the logo from a fixed path string parsed into a Geometry and scaled uniformly to the
 * requested height, and pairs it with the Gardanor wordmark for the shell header.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Gardanor.Theme;

namespace Gardanor.Components;

public static class LogoMark
{
    /// <summary>The mark's path: a rounded screen carrying a right-pointing play cutout.</summary>
    private const string Data = "F0 M345 330H907A115 115 0 0 1 1022 445V805A115 115 0 0 1 907 920H345A115 115 0 0 1 230 805V445A115 115 0 0 1 345 330Z M511 463A35 35 0 0 1 562 432L888 590Q892 593 897 593H1022V663H897Q892 663 888 666L562 822A35 35 0 0 1 511 791Z";

    /// <summary>
    /// Width keeps a 792:590 ratio to height, so the 18-high mark in Wordmark is about 24.2 wide;
    /// when no fill is given, the Fg token brush is used.
    /// </summary>
    public static Microsoft.UI.Xaml.Shapes.Path Make(double height, Brush? fill = null) => new()
    {
        Data = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), Data),
        Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
        Height = height,
        Width = height * 792 / 590,
        Fill = fill ?? Tokens.Brush("Fg"),
    };

    /// <summary>The shell's top-left mark: the mark plus the wordmark.</summary>
    public static StackPanel Wordmark()
    {
        var word = Ui.Sans("Gardanor", 16, 600);
        word.CharacterSpacing = -12; // -0.012em
        return Ui.Row(8, Make(18),
            word)
            .Apply(p => p.VerticalAlignment = VerticalAlignment.Center);
    }
}
