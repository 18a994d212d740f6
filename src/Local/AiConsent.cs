/*
 * Asks for and records the account's choice about sending unrecognised file names to an AI
 * service. Card offers the choice once while AiMatching is null, and Switch toggles it once it is
 * set. Both save through SetAiMatchingAsync and show a toast on ApiException.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Theme;
using static Gardanor.Components.Ui;

namespace Gardanor.Local;

public static class AiConsent
{
    /// <summary>
    /// A Continue Local prompt: there are files to read and nobody has decided
    /// whether AI may. Yes sends the names and re-reads the ones not recognised;
    /// No is remembered. Null once decided or when there is nothing to name.
    /// </summary>
    public static FrameworkElement? Card(LocalFiles files)
    {
        var account = Graph.Current.Account;
        // The card appears only for a signed-in account with no choice made and at least one
        // folder holding unrecognised files.
        if (account.Me == null || account.AiMatching != null || !files.Folders.Any(LocalFiles.HasUnrecognized))
            return null;
        // Declared before either is made: Choose reads both, and each button's handler names it.
        Button no = null!, yes = null!;
        no = Ui.Button("No thanks", "TextButton", () => Choose(false));
        yes = Ui.Button("Use AI", "PrimaryButton", () => Choose(true));

        // Both buttons are disabled during the save so a second choice cannot be sent. Only an
        // ApiException re-enables them.
        async void Choose(bool on)
        {
            no.IsEnabled = yes.IsEnabled = false;
            try
            {
                await account.SetAiMatchingAsync(on);
                // Rematching starts only after the choice is saved. An ApiException from it shows
                // the same toast and re-enables the buttons.
                if (on) await files.RematchUnrecognizedAsync();
            }
            catch (ApiException)
            {
                Graph.Toasts.Show("Could not save that. Try again.");
                no.IsEnabled = yes.IsEnabled = true;
            }
        }

        var actions = Row(8, no, yes);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        actions.VerticalAlignment = VerticalAlignment.Center;
        var words = Column(4,
            Ui.Sans("Name the files we didn’t recognise?", 15, 600),
            Ui.Text("Their file names are sent to an AI service to find the title. Nothing else about you is sent.", "Meta"));
        ((TextBlock)words.Children[1]).TextWrapping = TextWrapping.Wrap;
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new()
        {
            Width = new(1, GridUnitType.Star)
        });
        grid.ColumnDefinitions.Add(new()
        {
            Width = GridLength.Auto
        });
        grid.Children.Add(words);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        return new Border
        {
            Child = grid,
            Padding = new(16),
            BorderBrush = Tokens.Brush("Line"),
            BorderThickness = new(1),
            CornerRadius = new(8),
        };
    }

    /// <summary>The same choice, on Profile at any time.</summary>
    public static FrameworkElement? Switch()
    {
        var account = Graph.Current.Account;
        // Switch stays hidden until a choice exists; on holds the saved value.
        if (account.Me == null || account.AiMatching is not bool on) return null;
        var mark = Row(6, Ui.Text("Name files with AI", "Meta"), Mono(on ? "On" : "Off", 12, color: Tokens.Brush("Fg3")));
        var button = new Button { Content = mark };
        button.Style = (Style)Application.Current.Resources["BaseButton"];
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Padding = new(8, 6, 8, 6);
        // The handler captures on at build time and sends its opposite.
        button.Click += async (_, _) =>
        {
            try { await account.SetAiMatchingAsync(!on); }
            catch (ApiException) { Graph.Toasts.Show("Could not save that. Try again."); }
        };
        return button;
    }
}
