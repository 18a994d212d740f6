/*
 * Shows a modal overlay that either confirms a source link from outside or hosts source
 * management, depending on whether a link is pending. The grid starts collapsed, holding a
 * tappable scrim and a centered dialog whose scrolling body Render rebuilds. Open stores the link,
 * resets error and busy, shows the overlay and animates the dialog in. Confirming saves the link
 * through the account, shows a toast, closes the overlay and raises LinkSaved, while failures stay
 * inline. Close fades the whole overlay, then collapses it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Theme;

namespace Gardanor.Screens;

/// <summary>
/// Source management and stremio:// links. A link is confirmed in a 480 pixel
/// dialog over the shell, so switching the source can’t happen silently.
/// </summary>
public sealed class SourceSheet : Grid
{
    private readonly AccountModel account;
    /// <summary>
    /// Render clears and refills this panel, which sits inside a ScrollViewer so content taller
    /// than 600 pixels scrolls.
    /// </summary>
    private readonly StackPanel body = new StackPanel { Spacing = 16, Padding = new Thickness(24) };
    private readonly Border dialog;

    /// <summary>
    /// A non-null value puts the sheet in confirm mode for that link, and null means manage mode.
    /// </summary>
    private string pending;
    private string error;
    private bool busy;

    public event Action LinkSaved;

    /// <summary>
    /// Visibility changes only after the fade, so this stays true while the overlay is fading out.
    /// </summary>
    public bool IsOpen => Visibility == Visibility.Visible;

    public SourceSheet(AccountModel account)
    {
        this.account = account;
        Visibility = Visibility.Collapsed;

        var scrim = new Border { Background = Tokens.Brush("Scrim") };
        // Tapping outside the dialog closes it without saving, and the next Open resets pending.
        scrim.Tapped += (_, _) => Close();
        Children.Add(scrim);

        dialog = new Border
        {
            Child = new ScrollViewer
            {
                Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
            Width = 480,
            MaxHeight = 600,
            Margin = new Thickness(24, 60, 24, 24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Tokens.Brush("Surface"),
            BorderBrush = Tokens.Brush("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Shadow = new ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 40),
        };
        Children.Add(dialog);
    }

    public void Open(string link = null)
    {
        // Resetting error and busy keeps a failure from an earlier opening off the new dialog.
        pending = link;
        error = null;
        busy = false;
        // Fading back to full replaces a Close fade still running, whose end would collapse the
        // sheet again.
        Visibility = Visibility.Visible;
        Motion.Fade(this, 1, Motion.Fast);
        Render();
        Motion.Enter(dialog, rise: 6);
    }

    public void Close()
    {
        Motion.Fade(this, 0, Motion.Fast, () =>
        {
            Visibility = Visibility.Collapsed;
            // Opacity goes back to 1 after collapsing, because the next Open only animates the
            // dialog and would leave the faded overlay invisible.
            Opacity = 1;
        });
    }

    private async void Save(string url)
    {
        busy = true;
        error = null;
        Render();
        try
        {
            await account.SetSourceAsync(url);
            busy = false;
            if (pending != null)
            {
                // Clearing the link before closing makes a later Open with no link show the
                // manager.
                pending = null;
                Graph.Toasts.Show($"{SourceAddon.Name(url)} is your source now");
                Close();
                LinkSaved?.Invoke();
            }
            else Render();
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
        body.Children.Clear();
        body.Children.Add(Ui.Text(pending == null ? "Source" : "Add this source?", "Heading"));

        var link = pending;
        if (link != null)
        {
            Confirm(link);
        }
        else
        {
            Manage();
        }

        if (error != null)
            body.Children.Add(Ui.Text(error, "Note", Tokens.Brush("Danger")));
    }

    private void Confirm(string link)
    {
        body.Children.Add(
            Ui.Text(
                "A link wants to set the source add-on Gardanor finds versions through. Add it only if you trust where the link came from.",
                "Lead"
            )
        );
        // The name is shown above the raw link so the user can check both.
        var name = Ui.Sans(SourceAddon.Name(link), 15, 600);
        var address = Ui.Mono(link, 12, false);
        address.TextWrapping = TextWrapping.Wrap;
        address.TextTrimming = TextTrimming.CharacterEllipsis;
        // Wrapping is capped at three lines with an ellipsis, so a very long link can't push the
        // buttons out of the dialog.
        address.MaxLines = 3;
        body.Children.Add(
            new Border
            {
                Child = Ui.Column(4, name, address),
                Padding = new Thickness(16),
                Background = Tokens.Brush("Surface2"),
                CornerRadius = new CornerRadius(8),
            }
        );
        var current = account.SourcesAddonUrl;
        // The replacement note is shown only when the account already has a source.
        if (current != null)
            body.Children.Add(Ui.Text($"It replaces {SourceAddon.Name(current)} on your account.", "Note"));

        var ok = Ui.Button(
            busy ? "One moment…" : "Add source",
            "PrimaryButton",
            () => Save(link)
        );
        ok.IsEnabled = !busy;
        var keep = Ui.Button(
            "Cancel",
            "SecondaryButton",
            () =>
            {
                // Cancel leaves the account unchanged and only drops the pending link.
                pending = null;
                Close();
            }
        );
        // A save already sent can't be taken back, so Cancel waits for it like Add source.
        keep.IsEnabled = !busy;
        body.Children.Add(Ui.Row(8, ok, keep));
    }

    private void Manage()
    {
        body.Children.Add(
            Ui.Text(
                "Gardanor finds versions of a title through a source add-on on your account. Add it once and it works on every device you sign in on.",
                "Lead"
            )
        );
        // A fresh SourceChoice is built on every Render, so its recommended-source fetch runs
        // again each time.
        var choice = new SourceChoice(account, showCurrent: true);
        // After a save the sheet re-renders, replacing the choice with one showing the updated
        // current source.
        choice.Saved += _ => Render();
        body.Children.Add(choice);
        // Done only closes the overlay, since SourceChoice saves each change straight away.
        var done = Ui.Button("Done", "SecondaryButton", Close);
        done.HorizontalAlignment = HorizontalAlignment.Right;
        body.Children.Add(done);
    }
}
