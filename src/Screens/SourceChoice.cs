/*
 * Builds a panel for picking the account's source add-on: a current-source row with Remove, a
 * recommended-source offer and a paste field with Save. Every change of state (recommended URL,
 * error, busy) is followed by Render, which throws away all children and rebuilds them from those
 * fields. The constructor renders at once and then fetches the recommended URL in the background,
 * rendering again if it arrives. Save, Remove and the offer button all go through Save, which
 * calls account.SetSourceAsync and then either raises Saved or shows the failure message under the
 * field.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Theme;

namespace Gardanor.Screens;

/// <summary>
/// Where versions come from: your account’s recommended source add-on, or
/// any Stremio link you paste.
/// </summary>
public sealed class SourceChoice : StackPanel
{
    private readonly AccountModel account;
    /// <summary>
    /// When true and the account already has a source, Render adds the row naming it with a Remove
    /// button.
    /// </summary>
    private readonly bool showCurrent;

    /// <summary>
    /// Stays null until the fetch succeeds, and the offer box is hidden while it is null.
    /// </summary>
    private string recommended;
    private string error;
    /// <summary>
    /// While true, every button is disabled and the offer button reads "One moment…".
    /// </summary>
    private bool busy;
    /// <summary>
    /// What the user typed into the paste field, put back into the field Render builds anew.
    /// </summary>
    private string typed = "";

    /// <summary>
    /// Raised only after a successful save, with the URL that was set, which is null when the
    /// source was removed.
    /// </summary>
    public event Action<string> Saved;

    public SourceChoice(AccountModel account, bool showCurrent)
    {
        this.account = account;
        this.showCurrent = showCurrent;
        Spacing = 16;
        // Rendering before the fetch shows the paste field at once instead of waiting on the
        // network.
        Render();
        LoadRecommended();
    }

    private async void LoadRecommended()
    {
        try
        {
            recommended = (await Graph.Api.GetRecommendedSource()).Url;
            Render();
        }
        catch (ApiException) { } // the paste box stays either way
    }

    /// <summary>Sets the source, erroring inline rather than by toast.</summary>
    public async void Save(string url)
    {
        // As an async void method it can't be awaited, so callers learn the outcome only through
        // Saved or the inline error.
        busy = true;
        error = null;
        Render();
        try
        {
            await account.SetSourceAsync(url);
            // Busy is cleared and the panel re-rendered before Saved fires, so the buttons are
            // enabled again when handlers run.
            busy = false;
            Render();
            Saved?.Invoke(url);
        }
        catch (ApiException ex)
        {
            busy = false;
            error = ex.Message;
            Render();
        }
    }

    private void Render()
    {
        // Everything is rebuilt here, so any new state must be set before calling Render to show
        // up.
        Children.Clear();
        var current = account.SourcesAddonUrl;

        if (showCurrent && current != null)
        {
            var row = new Grid();
            var text = Ui.Text("", "Body", Tokens.Brush("Fg2"));
            text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "On your account: " });
            text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = SourceAddon.Name(current),
                FontFamily = Tokens.Font("SansSemiBold"),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Tokens.Brush("Fg"),
            });
            text.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(text);
            // Passing null to Save removes the source from the account.
            var remove = Ui.Button("Remove", "TextButton", () => Save(null));
            remove.HorizontalAlignment = HorizontalAlignment.Right;
            remove.IsEnabled = !busy;
            row.Children.Add(remove);
            Children.Add(row);
        }

        // Copying the field to a local lets the button lambda keep the exact URL that was on
        // screen when it was built.
        var offer = recommended;
        // The offer is skipped when it already matches the account's source, so the user isn't
        // offered the source they have.
        if (offer != null && offer != current)
        {
            var note = Ui.Text(
                "Recommended sources are free, third-party add-ons that list versions found on public torrent sites, with backups when one is down. Gardanor doesn’t host or review what they list, and you’re responsible for what you watch.",
                "Note",
                Tokens.Brush("Fg2")
            );
            var use = Ui.Button(
                busy ? "One moment…" : "Use recommended sources",
                "PrimaryButton",
                () => Save(offer)
            );
            use.HorizontalAlignment = HorizontalAlignment.Stretch;
            use.IsEnabled = !busy;
            Children.Add(
                new Border
                {
                    Child = Ui.Column(12, note, use),
                    Padding = new Thickness(16),
                    Background = Tokens.Brush("Surface2"),
                    CornerRadius = new CornerRadius(12),
                }
            );
        }

        var field = new TextBox
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["Field"],
            PlaceholderText = "https://…/manifest.json",
            IsSpellCheckEnabled = false,
            Text = typed,
        };
        field.TextChanged += (_, _) => typed = field.Text;
        // Text is trimmed and checked by SourceAddon.IsLink first, and a failing link sets the
        // error and re-renders without calling the account.
        Action submit = () =>
        {
            var link = field.Text.Trim();
            if (!SourceAddon.IsLink(link))
            {
                error = "Paste the add-on’s https:// or stremio:// link.";
                Render();
                return;
            }
            Save(link);
        };
        // Enter runs the same submit path as the Save button.
        field.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
                submit();
        };
        var save = Ui.Button("Save", "SecondaryButton", submit);
        save.IsEnabled = !busy;

        var pasteRow = new Grid { ColumnSpacing = 8 };
        // The star column gives the field all leftover width and the Auto column sizes to the
        // button.
        pasteRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pasteRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pasteRow.Children.Add(field);
        Grid.SetColumn(save, 1);
        pasteRow.Children.Add(save);

        Children.Add(
            Ui.Column(
                6,
                Ui.Text(
                    offer != null && offer != current || showCurrent && current != null
                        ? "Or paste an add-on link"
                        : "Paste an add-on link",
                    "Meta",
                    Tokens.Brush("Fg2")
                ),
                pasteRow
            )
        );

        // The error is added last so it appears under the paste field.
        if (error != null)
            Children.Add(Ui.Text(error, "Note", Tokens.Brush("Danger")));
    }
}
