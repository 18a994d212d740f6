/*
 * Builds the WinUI controls that show a saved copy's state, reading each DownloadItem once while
 * the control is made, so a control shows the state as it was at that moment. Label and Ring turn
 * a state into text and a progress figure; HeroButton, Chip and ShelfCard combine them with Menu,
 * whose actions call the current Graph's download store to pause, resume or delete by id.
 * SeasonButton counts a season's aired episodes against that same store. Wherever there is no copy
 * yet, the button hands itself to a caller-supplied start action instead of opening a menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Play;
using Gardanor.Theme;
using static Gardanor.Components.Ui;

namespace Gardanor.Downloads;

/// <summary>
/// How saved copies of titles and episodes are shown wherever they appear: what a copy's
/// button says, the menu behind it, the download buttons on a title page, over a poster and
/// under a season, and the card a copy gets on the downloads shelf.
/// </summary>
public static class DownloadViews
{
    public const string DownloadGlyph = "\uE896"; // CloudDownload

    /// <summary>What a copy's button says about it, given the state it is in.</summary>
    public static string Label(DownloadItem item) => item.State switch
    {
        DownloadItem.States.Queued => "Waiting",
        DownloadItem.States.Preparing => item.PrepareProgress is { } p ? $"Preparing {(int)(p * 100)}%" : "Preparing…",
        DownloadItem.States.Downloading => $"{(int)(item.Fraction * 100)}%",
        DownloadItem.States.Paused => item.Message ?? $"Paused · {(int)(item.Fraction * 100)}%",
        DownloadItem.States.Failed => "Download failed",
        _ => "Downloaded",
    };

    /// <summary>The actions behind a copy's button, by the state the copy is in.</summary>
    public static MenuFlyout Menu(DownloadItem item)
    {
        // Looked up once when the menu is built; every action captures this store and the item's
        // Id, so a click acts on the copy by id rather than on this snapshot.
        var downloads = Graph.Current.Downloads;
        var menu = new MenuFlyout();
        // Each entry runs its action on Click and is appended in call order, which sets the order
        // the menu shows.
        void Add(string text, Action run)
        {
            var flyoutItem = new MenuFlyoutItem { Text = text };
            flyoutItem.Click += (_, _) => run();
            menu.Items.Add(flyoutItem);
        }

        switch (item.State)
        {
            case DownloadItem.States.Done:
                Add("Show in File Explorer", () => Downloads.ShowInExplorer(item));
                Add("Delete download", () => downloads.Delete(item.Id));
                break;
            // A failed copy's Message, if any, heads the menu as a disabled entry so the reason
            // reads as text rather than an action; "Try again" reuses Resume.
            case DownloadItem.States.Failed:
                if (item.Message is { } reason)
                    menu.Items.Add(new MenuFlyoutItem { Text = reason, IsEnabled = false });
                Add("Try again", () => downloads.Resume(item.Id));
                Add("Remove", () => downloads.Delete(item.Id));
                break;
            case DownloadItem.States.Paused:
                Add("Resume", () => downloads.Resume(item.Id));
                Add("Cancel download", () => downloads.Delete(item.Id));
                break;
            // Queued, Preparing, Downloading and any other state land here, so a copy still under
            // way can be paused or cancelled; cancelling is the same Delete as removing.
            default:
                Add("Pause", () => downloads.Pause(item.Id));
                Add("Cancel download", () => downloads.Delete(item.Id));
                break;
        }
        return menu;
    }

    /// <summary>
    /// The large download button on a title page: "Download" before there is a copy, a ring and
    /// the copy's label while it is on its way, with a thin Accent line along the bottom edge
    /// while it downloads or is paused, and a tick once it is done. Before there is a copy, a
    /// press calls <paramref name="start"/> with the button; after, it opens <see cref="Menu"/>.
    /// </summary>
    public static Button HeroButton(DownloadItem? item, Action<FrameworkElement> start)
    {
        // No item gives the Download prompt, Done gives a tick, and every other state, Failed and
        // Paused included, gives the Ring beside Label's text: a paused copy at Fraction 0.42
        // reads "Paused · 42%" unless it carries a Message.
        var content = item == null
            ? Row(6, Icon(DownloadGlyph, 13, White(1)), Sans("Download", 15, 500, White(1)))
            : item.State == DownloadItem.States.Done
                ? Row(6, Icon(Glyph.Check, 13, Tokens.Brush("Instant")), Sans("Downloaded", 15, 500, White(1)))
                : Row(6, Ring(item, 14), Sans(Label(item), 15, 500, White(1)));
        var body = new Grid();
        content.VerticalAlignment = VerticalAlignment.Center;
        body.Children.Add(content);

        // Only Downloading and Paused get the bottom line; Queued and Preparing show just the
        // ring.
        if (item is { State: DownloadItem.States.Downloading or DownloadItem.States.Paused })
        {
            var progress = CardFrame.ProgressLine(item.Fraction, Tokens.Brush("Accent"),
                new SolidColorBrush(Colors.Transparent));
            progress.Height = 2;
            progress.VerticalAlignment = VerticalAlignment.Bottom;
            // Negative side margins let the line run past the grid into the button's side padding,
            // and VerticalContentAlignment.Stretch below lets the grid fill the height so the line
            // sits on the bottom edge.
            progress.Margin = new Thickness(-16, 0, -16, 0);
            body.Children.Add(progress);
        }

        var button = new Button
        {
            Content = body,
            Style = (Style)Application.Current.Resources["FrostedButton"],
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        // Click and Flyout are never both set: with a copy the button opens Menu, without one a
        // press passes the button to start so whatever it opens can anchor to it.
        if (item == null)
            button.Click += (_, _) => start(button);
        else
            button.Flyout = Menu(item);
        return button;
    }

    /// <summary>
    /// The small download button over a poster or a still: an arrow before there is a copy, a
    /// ring while one is on its way, a tick once it is done and a "!" when it failed. Before
    /// there is a copy, a press calls <paramref name="start"/> with the button so whatever it
    /// opens knows what it is anchored to; after, it opens <see cref="Menu"/>.
    /// </summary>
    public static Button Chip(DownloadItem? item, Action<FrameworkElement> start,
        Brush? background = null)
    {
        // Unlike HeroButton, a failed copy gets a "!" here rather than a ring.
        FrameworkElement glyph = item switch
        {
            null => Icon(DownloadGlyph, 11, White(1)),
            { State: DownloadItem.States.Done } => Icon(Glyph.Check, 11, Tokens.Brush("Instant")),
            { State: DownloadItem.States.Failed } => Sans("!", 12, 700, Tokens.Brush("Danger")),
            _ => Ring(item, 14),
        };
        // The action passed in is empty because the behaviour is attached further down, either as
        // Click or as Flyout.
        var chip = Button(glyph, "BaseButton", () => { }, item == null ? "Download" : Label(item));
        chip.Width = chip.Height = 22;
        chip.CornerRadius = new CornerRadius(6);
        chip.Background = background ?? Tokens.Brush("Glass");
        if (item == null)
            chip.Click += (_, _) => start(chip);
        else
            chip.Flyout = Menu(item);
        return chip;
    }

    /// <summary>A ring in Accent showing how far <paramref name="item"/> has got: the preparing
    /// percentage while it is prepared, then <see cref="DownloadItem.Fraction"/>. Indeterminate
    /// when there is no figure to show.</summary>
    public static FrameworkElement Ring(DownloadItem item, double size)
    {
        // Only Preparing, Downloading and Paused yield a figure; Preparing without
        // PrepareProgress, Queued and the rest spin indeterminately. PrepareProgress and Fraction
        // are both 0..1 and scaled, so 0.37 becomes 37.
        double? percent = item.State switch
        {
            DownloadItem.States.Preparing => item.PrepareProgress * 100,
            DownloadItem.States.Downloading or DownloadItem.States.Paused => item.Fraction * 100,
            _ => null,
        };
        return new ProgressRing
        {
            Width = size,
            Height = size,
            IsActive = true,
            IsIndeterminate = percent == null,
            Value = percent ?? 0,
            Foreground = Tokens.Brush("Accent"),
            Background = White(0.2),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// The button under a season's episode list that downloads every episode that has aired.
    /// While some are in flight it shows a small ring and a count, once all are saved it says
    /// so, and otherwise it offers the whole season or the episodes not yet saved.
    /// </summary>
    public static FrameworkElement SeasonButton(MediaDetail detail, SeasonDetail season,
        Action<FrameworkElement> start)
    {
        var downloads = Graph.Current.Downloads;
        // Dates are compared as yyyy-MM-dd strings, whose ordinal order matches calendar order;
        // the invariant culture keeps the format fixed. Today is taken in local time, so an
        // episode dated today counts as aired, and one with no AirDate never does.
        var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var aired = season.Episodes.Where(e => e.AirDate is { } d && string.CompareOrdinal(d, today) <= 0).ToList();
        // saved lines up with aired one for one, holding null for each episode that has no copy.
        var saved = aired.Select(e => downloads.Item(detail.Category, detail.Id, season.SeasonNumber, e.EpisodeNumber)).ToList();
        var done = saved.Count(i => i?.State == DownloadItem.States.Done);
        // In flight means any copy neither done nor failed; a failed copy counts toward neither
        // total, so it stays among the episodes offered again.
        var inFlight = saved.Count(i => i is { State: not (DownloadItem.States.Done or DownloadItem.States.Failed) });

        FrameworkElement content;
        // All saved takes precedence over in flight. The ring treats the current episode as half
        // done: 2 done and 2 in flight give (2 + 0.5) / 4 = 62.5% and "Downloading 3 of 4".
        if (aired.Count > 0 && done == aired.Count)
            content = Row(6, Icon(Glyph.Check, 12, Tokens.Brush("Instant")), Sans("Season downloaded", 13, 500));
        else if (inFlight > 0)
            content = Row(6,
                new ProgressRing { Width = 14, Height = 14, IsActive = true, IsIndeterminate = false,
                    Foreground = Tokens.Brush("Accent"),
                    Value = ((done + 0.5) / Math.Max(1, done + inFlight)) * 100 },
                Sans($"Downloading {done + 1} of {done + inFlight}", 13, 500));
        else
        {
            // Failed and unsaved episodes both count as remaining: 10 aired with 4 done offers
            // "Download the other 6".
            var remaining = aired.Count - done;
            content = Row(6, Icon(DownloadGlyph, 12, Tokens.Brush("Fg")),
                Sans(done > 0 ? $"Download the other {remaining}" : "Download season", 13, 500));
        }

        var button = Button(content, "SecondaryButton", () => { });
        button.Height = 30;
        button.VerticalAlignment = VerticalAlignment.Center;
        // Enabled only when nothing is in flight and something is left, so a season with no aired
        // episodes reads "Download season" but stays disabled.
        button.IsEnabled = inFlight == 0 && done < aired.Count;
        button.Click += (_, _) => start(button);
        return button;
    }

    /// <summary>A title on the downloads shelf, drawn with the same card a search result gets.
    /// The poster carries a progress line while a copy is still in play, and the caption says
    /// either how far that copy has got or what the title is: a movie with its version, or a
    /// show with how many episodes are saved. A click opens the title page, and the context
    /// menu deletes every saved copy of the title.</summary>
    public static FrameworkElement ShelfCard(IReadOnlyList<DownloadItem> group)
    {
        // group must hold at least one item; its first supplies the poster, title and ids for the
        // whole card.
        var first = group[0];
        var poster = new RemoteImage(first.PosterUrl, 8) { Height = 231 };
        var body = new Grid();
        body.Children.Add(poster);

        // The first copy that has not failed, a finished one included, drives the progress line
        // and the Accent caption; the title caption appears only when every copy in the group
        // failed.
        var copy = group.FirstOrDefault(i => i.State is not DownloadItem.States.Failed);
        if (copy != null)
        {
            var progress = CardFrame.ProgressLine(copy.Fraction, Tokens.Brush("Accent"), White(0.28));
            progress.VerticalAlignment = VerticalAlignment.Bottom;
            progress.Margin = new Thickness(8);
            body.Children.Add(progress);
        }

        // For a movie the version is the part of Versions.Label before the first " · ", left out
        // when there is no Source; for a show the count is the group's size, so 3 copies read "3
        // episodes".
        TextBlock caption = copy == null
            ? Text(Format.Dots(first.Category == MediaCategory.Movies
                    ? ["Movie", (first.Source == null ? null : Versions.Label(first.Source).Split(" · ")[0])]
                    : [Format.Kind(first.Category), $"{group.Count} {(group.Count == 1 ? "episode" : "episodes")}"]),
                "Caption")
            : Text(copy.State == DownloadItem.States.Downloading
                    ? $"Downloading {(int)(copy.Fraction * 100)}%" : Label(copy),
                "Caption", Tokens.Brush("Accent"));

        // The poster is passed to CardFrame.Make separately from the body it sits in; a click
        // opens the title page from the first item's category, TmdbId and title.
        var card = CardFrame.Make(Column(8, body,
            Column(2, Text(first.Title, "CardTitle"), caption)), poster,
            () => Graph.Open(new TitleRef(first.Category, first.TmdbId, first.Title)), 8);
        card.Width = 154;
        card.VerticalAlignment = VerticalAlignment.Top;

        var menu = new MenuFlyout();
        var remove = new MenuFlyoutItem { Text = "Delete download" };
        // Deletes by category and TmdbId, removing the title's copies as a whole rather than item
        // by item.
        remove.Click += (_, _) => Graph.Current.Downloads.DeleteTitle(first.Category, first.TmdbId);
        menu.Items.Add(remove);
        card.ContextFlyout = menu;
        return card;
    }
}
