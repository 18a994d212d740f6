/*
 * The application's resources, built in code since no XAML is compiled: the WinUI control
 * resources, then the text, button and field styles the views look up by key (Ui.Text, Ui.Button
 * and the views themselves), painted from Tokens in the application's theme. The App also answers
 * the XAML type look-ups WinUI makes, through the controls' own metadata provider.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Gardanor.Theme;

namespace Gardanor;

public partial class App : Application, IXamlMetadataProvider
{
    /// <summary>Answers for every WinUI control type; this app declares no XAML types of its own.</summary>
    private readonly XamlControlsXamlMetaDataProvider metadata = new();

    /// <summary>
    /// Each of the three look-ups is handed straight to the WinUI controls' provider, so a type
    /// that provider does not know gets no answer from the App either.
    /// </summary>
    public IXamlType GetXamlType(Type type) => metadata.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => metadata.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => metadata.GetXmlnsDefinitions();

    /// <summary>Loads the control resources and the styles before any view is built.</summary>
    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());

        Resources["Body"] = TextStyle("Sans", 14, "Fg", wrap: true);
        Resources["Caption"] = TextStyle("Sans", 12, "Fg2");
        Resources["CardTitle"] = TextStyle("SansSemiBold", 14, "Fg", FontWeights.SemiBold, trim: true);
        Resources["Greeting"] = TextStyle("SansSemiBold", 30, "Fg", FontWeights.SemiBold);
        Resources["Heading"] = TextStyle("SansSemiBold", 20, "Fg", FontWeights.SemiBold, wrap: true);
        Resources["Lead"] = TextStyle("Sans", 15, "Fg2", wrap: true);
        Resources["Meta"] = TextStyle("Sans", 13, "Fg2");
        Resources["MonoText"] = TextStyle("Mono", 13, "Fg2");
        Resources["Note"] = TextStyle("Sans", 12, "Fg3", wrap: true);
        Resources["SectionTitle"] = TextStyle("SansSemiBold", 17, "Fg", FontWeights.SemiBold);
        Resources["SectionTitleLarge"] = TextStyle("SansBold", 24, "Fg", FontWeights.Bold);

        Resources["BaseButton"] = ButtonStyle(null, "Fg", new Thickness(12, 6, 12, 6), minHeight: 32);
        Resources["CardButton"] = ButtonStyle(null, "Fg", new Thickness(0), stretch: true);
        Resources["FrostedButton"] = ButtonStyle("Frosted", "Fg", new Thickness(12, 6, 12, 6), minHeight: 32, radius: 16);
        Resources["IconButton"] = ButtonStyle(null, "Fg2", new Thickness(8), minHeight: 32);
        Resources["PrimaryButton"] = ButtonStyle("Accent", "White", new Thickness(16, 8, 16, 8), minHeight: 36, semiBold: true);
        Resources["SecondaryButton"] = ButtonStyle("Surface2", "Fg", new Thickness(16, 8, 16, 8), minHeight: 36, semiBold: true);
        Resources["TextButton"] = ButtonStyle(null, "Accent", new Thickness(4, 2, 4, 2));

        Resources["Field"] = FieldStyle(typeof(TextBox));
        Resources["PasswordField"] = FieldStyle(typeof(PasswordBox));
    }

    /// <summary>
    /// A null weight falls back to Normal. Wrapping and trimming are added only when asked, so a
    /// style without them keeps TextBlock's own no-wrap, no-trim behaviour.
    /// </summary>
    private static Style TextStyle(string font, double size, string token, Windows.UI.Text.FontWeight? weight = null, bool wrap = false, bool trim = false)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, Tokens.Font(font)));
        style.Setters.Add(new Setter(TextBlock.FontSizeProperty, size));
        style.Setters.Add(new Setter(TextBlock.FontWeightProperty, weight ?? FontWeights.Normal));
        // The brush is fetched from Tokens once, when the style is built, and stored in the
        // setter.
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Tokens.Brush(token)));
        if (wrap) style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        if (trim) style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        return style;
    }

    /// <summary>A null background is transparent; "White" is plain white on the accent.</summary>
    private static Style ButtonStyle(string? background, string foreground, Thickness padding, double minHeight = 0, double radius = 8, bool stretch = false, bool semiBold = false)
    {
        var style = new Style(typeof(Button));
        // A null background gives a transparent brush instead of a token. BaseButton, CardButton,
        // IconButton and TextButton therefore have no fill until a view sets one, as RailButton
        // does for the current row.
        style.Setters.Add(new Setter(Control.BackgroundProperty, background is null ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent) : Tokens.Brush(background)));
        // "White" is the one literal colour; every other name goes to Tokens.Brush.
        style.Setters.Add(new Setter(Control.ForegroundProperty, foreground == "White" ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White) : Tokens.Brush(foreground)));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.PaddingProperty, padding));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, minHeight));
        // Written 0.0 and not 0 so the boxed setter value is a double, the type MinWidth holds.
        // The font size below is written 14.0 for the same reason.
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 0.0));
        // FrostedButton passes 16, half of its 32 minimum height, so its ends are fully rounded
        // while it stays at that height.
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(radius)));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, Tokens.Font(semiBold ? "SansSemiBold" : "Sans")));
        style.Setters.Add(new Setter(Control.FontWeightProperty, semiBold ? FontWeights.SemiBold : FontWeights.Normal));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
        // Stretching the content lets CardButton's zero-padded content fill the whole button
        // instead of sitting centred.
        if (stretch)
        {
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
        }
        return style;
    }

    private static Style FieldStyle(Type target)
    {
        // The target type is a parameter so one set of setters serves both TextBox and
        // PasswordBox. No colours are set, so both keep their control theme's.
        var style = new Style(target);
        style.Setters.Add(new Setter(Control.FontFamilyProperty, Tokens.Font("Sans")));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 8, 12, 8)));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 40.0));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(8)));
        return style;
    }
}
