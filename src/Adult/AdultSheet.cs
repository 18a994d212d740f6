/*
 * Builds a sheet where the viewer confirms being an adult to turn the 18+ feature on, then manages
 * its source add-on or turns it off again. Open resets the sheet, shows it and, while the feature
 * is on, fetches a recommended source in the background. Render rebuilds the whole body from
 * model.On, model.Settings and the recommended URL. Every change goes through Run, which greys out
 * the buttons while model.UpdateAsync is in flight and then redraws.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Theme;

namespace Gardanor.Adult;

/// <summary>Turning 18+ on, off, and its source. The settings live on the account.</summary>
public sealed class AdultSheet : Sheet
{
    private AdultModel model;
    private System.Action opened;
    private System.Action turnedOff;

    /// <summary>
    /// The checkbox and text box are created once and reused by every Render, so a half-typed link
    /// or a ticked box survives a redraw.
    /// </summary>
    private readonly CheckBox confirm = new CheckBox { Content = "I'm 18 or older" };
    private readonly TextBox source = new TextBox { PlaceholderText = "Or paste an add-on link" };

    private string? recommended;
    private bool busy;
    /// <summary>
    /// The box's handlers are attached once, because Render runs many times and would otherwise
    /// stack them; they reach the current Show button through this field.
    /// </summary>
    private bool wired;
    private Button? show;

    public AdultSheet(AdultModel model, System.Action opened, System.Action turnedOff) : base(480, 680)
    {
        this.model = model;
        this.opened = opened;
        this.turnedOff = turnedOff;
        source.FontFamily = Tokens.Font("Mono");
        source.FontSize = 13;
    }

    /// <summary>
    /// This is async void, so callers cannot await the lookup. An ApiException leaves recommended
    /// null and the sheet simply shows no suggestion. The sheet redraws only if it is still open
    /// when the reply arrives.
    /// </summary>
    public async void Open()
    {
        confirm.IsChecked = false;
        recommended = null;
        Show();
        if (!model.On) return;
        try { recommended = (await Graph.Api.GetRecommendedAdultSource()).Url; if (IsOpen) Render(); }
        catch (ApiException) { }
    }

    private static Border Badge() => new()
    {
        Child = Ui.Mono("18+", 11, true, Tokens.Brush("Favorite")),
        BorderBrush = Tokens.Brush("Favorite"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(6, 1, 6, 1),
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    private static TextBlock Wrapped(string text, string style = "Body", string token = "Fg2")
    {
        var block = Ui.Text(text, style, Tokens.Brush(token));
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>
    /// The first Render draws the buttons disabled while busy is true. The after callback runs only
    /// when the change reports success. The final Render is skipped when after has already closed
    /// the sheet.
    /// </summary>
    private async Task Run(System.Func<Task<bool>> change, System.Action? after = null)
    {
        busy = true;
        Render();
        var ok = await change();
        busy = false;
        if (ok) after?.Invoke();
        if (IsOpen) Render();
    }

    protected override void Render()
    {
        if (!wired)
        {
            wired = true;
            // These handlers switch the button as the box is ticked or cleared, without a full
            // redraw.
            confirm.Checked += (_, _) => { if (show is not null) show.IsEnabled = !busy; };
            confirm.Unchecked += (_, _) => { if (show is not null) show.IsEnabled = false; };
        }
        (confirm.Parent as Panel)?.Children.Remove(confirm);
        (source.Parent as Panel)?.Children.Remove(source);
        Body.Children.Clear();
        Body.Children.Add(Badge());

        if (!model.On)
        {
            Body.Children.Add(Ui.Text("Show adult titles?", "Heading"));
            Body.Children.Add(Wrapped("Adds an 18+ tab with adult films. What you save and watch there is kept on your account, apart from everything else, until you turn it off."));
            Body.Children.Add(confirm);
            // On success the sheet closes before the opened callback runs.
            show = Ui.Button("Show 18+", "PrimaryButton", () => Run(() => model.UpdateAsync(true, null, false), () => { Close(); opened(); }));
            show.IsEnabled = !busy && confirm.IsChecked == true;
            var buttons = Ui.Row(8, Ui.Button("Not now", "SecondaryButton", Close), show);
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            Body.Children.Add(buttons);
            return;
        }

        Body.Children.Add(Ui.Text("18+ settings", "Heading"));

        var section = Ui.Column(12,
            Ui.Text("Source", "SectionTitle"),
            Wrapped("Adult films play through their own source add-on, with your service."));
        var configured = model.Settings?.SourceUrl;

        // The suggestion is hidden once it is already the configured source. For example, when
        // recommended and SourceUrl hold the same URL, no box is drawn.
        if (recommended is { } url && url != configured)
        {
            var use = Ui.Button("Use recommended 18+ source", "PrimaryButton", () => Run(() => model.UpdateAsync(null, url, false)));
            use.IsEnabled = !busy;
            section.Children.Add(new Border
            {
                Child = Ui.Column(12, Wrapped("The recommended 18+ source is a free, third-party add-on that lists adult films found on public torrent sites. Gardanor doesn’t host or review what it lists, and you’re responsible for what you watch.", "Meta"), use),
                Padding = new Thickness(16),
                Background = Tokens.Brush("Surface2"),
                CornerRadius = new CornerRadius(8),
            });
        }

        if (configured is not null)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // When SourceAddon.Name gives null, the raw configured URL is shown instead.
            grid.Children.Add(Ui.Row(4, Ui.Text("On your account:", "Meta"), Ui.Sans(SourceAddon.Name(configured) ?? configured, 13, 600)));
            // The three source actions differ only in arguments: remove passes (null, null, true),
            // while use and save pass (null, url, false).
            var remove = Link("Remove", () => Run(() => model.UpdateAsync(null, null, true)));
            remove.IsEnabled = !busy;
            Grid.SetColumn(remove, 1);
            grid.Children.Add(remove);
            section.Children.Add(grid);
        }

        source.Style = (Style)Application.Current.Resources["Field"];
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(source);
        var save = Ui.Button("Save", "SecondaryButton", () =>
        {
            // The link is trimmed, so a blank or whitespace-only entry does nothing. The field is
            // cleared only after a successful save.
            var link = source.Text.Trim();
            if (link.Length > 0) Run(() => model.UpdateAsync(null, link, false), () => source.Text = "");
        });
        save.IsEnabled = !busy;
        Grid.SetColumn(save, 1);
        row.Children.Add(save);
        section.Children.Add(row);
        Body.Children.Add(section);

        var footer = new Grid();
        // The sheet closes and turnedOff runs only if the update succeeds. On failure the sheet
        // stays open with the settings still shown.
        var off = Link("Turn off 18+", () => Run(() => model.UpdateAsync(false, null, false), () => { Close(); turnedOff(); }));
        off.IsEnabled = !busy;
        off.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(off);
        // The link and this button share the footer's single cell, and right alignment keeps them
        // apart.
        var done = Ui.Button("Done", "SecondaryButton", Close);
        done.HorizontalAlignment = HorizontalAlignment.Right;
        footer.Children.Add(done);
        Body.Children.Add(footer);
    }
}
