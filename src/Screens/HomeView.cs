/*
 * Builds the home page as one vertical scroll and keeps each section in step with shared app
 * state. HomeModel loads the shelves and the resume list, and its PropertyChanged events re-render
 * the matching sections. The account, downloads and library raise their own change events, which
 * redraw the notice strips, the downloads shelf and tonight's picks. Each Show method reads the
 * current state again, sets its section's items and hides the section when it is empty. The
 * constructor attaches every handler and draws once before the first load starts, so the page
 * shows skeletons at once and fills in as data arrives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Downloads;
using Gardanor.Play;
using Gardanor.Theme;
using WinrtLauncher = Windows.System.Launcher;

namespace Gardanor.Screens;

/// Home: the quiet page. The first thing you usually do is click the title bar
/// for search, so home is content to scroll, nothing competing with the glass bar.
public sealed class HomeView : Grid, IScrollReporter
{
    /// <summary>
    /// Its PropertyChanged names (Shelves, ShelvesFailed, ContinueItems) drive OnModelChanged; the
    /// filter writes back into it.
    /// </summary>
    private readonly HomeModel model = new(Graph.Api);
    private readonly ScrollViewer scroller = new()
    {
        HorizontalScrollMode = ScrollMode.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    /// <summary>
    /// Holds at most one notice strip, because ShowStrips adds the source strip only when nothing
    /// else was added.
    /// </summary>
    private readonly StackPanel strips = new() { Spacing = 12 };
    private readonly Grid header = new() { Margin = new Thickness(24, 0, 24, 0) };
    private readonly StackPanel greeting;
    private readonly Segmented filter = new();
    private readonly Shelf continuing = new("Continue watching");
    private readonly Shelf tonight = new("For you tonight");
    private readonly Shelf downloaded = new("Downloaded");
    /// <summary>
    /// Fingerprint of the downloads last rendered; it starts null, so the first ShowDownloaded
    /// always renders, even with nothing to show.
    /// </summary>
    private string? downloadedShown;
    private readonly PopularBento bento = new();
    private readonly StackPanel popular;
    private readonly Shelf newReleases = new("New releases");
    private readonly Shelf alsoPopular = new("Also popular");
    private readonly StackPanel offline;
    /// <summary>
    /// Read together with the header's column count in Relayout, so a repeat call at the same width
    /// does no work.
    /// </summary>
    private bool compact;
    /// <summary>
    /// These dismissals last only as long as this view, while the setup nudge's dismissal is kept
    /// in LocalSettings.
    /// </summary>
    private bool sourceStripDismissed, planDismissed;

    public HomeView()
    {
        Background = Tokens.Brush("Bg");

        greeting = Ui.Column(4.0, Ui.Text(Format.LongDate(), "MonoText"),
            Ui.Text(Format.Greeting(), "Greeting"));
        filter.SetOptions(new[]
        {
            new Segmented.Option(HomeFilter.All, "All"),
            new Segmented.Option(HomeFilter.Movies, "Movies"),
            new Segmented.Option(HomeFilter.Shows, "Series"),
            new Segmented.Option(HomeFilter.Animes, "Anime"),
        }, HomeFilter.All);
        filter.SelectionChanged += value => model.Filter = (HomeFilter)value;
        header.Children.Add(greeting);
        header.Children.Add(filter);

        popular = Ui.Column(12.0,
            Ui.Text("Popular this week", "SectionTitle"), bento);
        popular.Margin = new Thickness(24, 0, 24, 0);

        // The order the children are added below is the order they appear on screen, with the
        // strips above the greeting.
        var content = new StackPanel { Spacing = 32, Padding = new Thickness(0, 76, 0, 48) };
        content.Children.Add(strips);
        content.Children.Add(header);
        // Offline is an exception, not the headline, so it sits as a quiet notice
        // above the content (negative bottom margin tucks it against the shelves).
        offline = Ui.Row(6.0,
            new Ellipse { Width = 7, Height = 7, Stroke = Tokens.Brush("Fg3"),
                          StrokeThickness = 1.5, VerticalAlignment = VerticalAlignment.Center },
            Ui.Text("Offline · showing what is on this PC", "MonoText", Tokens.Brush("Fg3")));
        offline.Margin = new Thickness(24, 0, 24, -20);
        offline.Visibility = Visibility.Collapsed;
        content.Children.Add(offline);
        content.Children.Add(downloaded);
        content.Children.Add(continuing);
        content.Children.Add(tonight);
        content.Children.Add(popular);
        content.Children.Add(newReleases);
        content.Children.Add(alsoPopular);
        scroller.Content = content;
        Children.Add(scroller);

        // Every scroll step tells the window whether the page is past 2 px, so the title bar can
        // follow; App.Window may be null.
        scroller.ViewChanged += (_, _) => App.Window?.SetScrolled(IsScrolled);
        // Below 720 px the header stacks: at 700 wide Relayout(true) moves the filter under the
        // greeting.
        SizeChanged += (_, e) => Relayout(e.NewSize.Width < 720);
        model.PropertyChanged += OnModelChanged;
        // Any account property change rebuilds the strips, so a resolved condition drops its
        // notice.
        Graph.Current.Account.PropertyChanged += (_, _) =>
        {
            // A strip gives up when the account does (paid up, source added, all versions in).
            ShowStrips();
        };
        // These three start hidden and become visible only once their Show method finds items.
        continuing.Visibility = Visibility.Collapsed;
        tonight.Visibility = Visibility.Collapsed;
        downloaded.Visibility = Visibility.Collapsed;
        Graph.Current.Downloads.PropertyChanged += (_, _) => ShowDownloaded();
        ShowDownloaded();
        Graph.Current.Library.PropertyChanged += (_, e) =>
        {
            // Only a change to the Library property itself rebuilds tonight's picks; other library
            // notifications are ignored.
            if (e.PropertyName == nameof(LibraryModel.Library)) ShowTonight();
        };
        // First draw: shelves are null and not failed, so ShowShelves shows skeletons while the
        // load runs.
        ShowShelves();
        ShowStrips();
        // Relayout(false) still builds the header the first time, because its column count is zero
        // and the early return does not fire.
        Relayout(false);
        // Fire-and-forget load; results reach the page only through the model's PropertyChanged.
        Gardanor.Debugging.Log.Run(model.LoadAsync());
        if (Gardanor.Debugging.DevTools.Scroll is { } devOffset)
        {
            // Runs only when a scroll offset is set in DevTools; the delay gives the shelves time
            // to load before the jump.
            DispatcherQueue.TryEnqueue(async () =>
            {
                // Wait for the shelves to arrive and be added before scrolling.
                await Task.Delay(2500);
                scroller.ChangeView(null, devOffset, null, true);
            });
        }
    }

    /// IScrollReporter : drives the frosted title-bar glass.
    public bool IsScrolled => scroller.VerticalOffset > 2;

    /// <summary>
    /// Reloads only the resume list; its ContinueItems change then refreshes both Continue watching
    /// and tonight's picks.
    /// </summary>
    public void Refresh()
    {
        // The last playback ending is what lands something in Continue watching, and
        // that write does not wait for an open.
        model.LoadContinuingAsync();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Both names lead here because offline and loading states depend on ShelvesFailed as
            // well as on Shelves.
            case nameof(HomeModel.Shelves) or nameof(HomeModel.ShelvesFailed):
                ShowShelves();
                ShowOffline();
                // Playback positions of downloads are synced only after a successful load, never
                // while offline.
                if (model.Shelves != null && !model.ShelvesFailed)
                    Gardanor.Debugging.Log.Run(Graph.Current.Downloads.SyncPositionsAsync(Graph.Api));
                break;
            case nameof(HomeModel.ContinueItems):
                ShowContinuing();
                // Tonight's picks leave out titles in progress, so they must be filtered again
                // whenever the resume list changes.
                ShowTonight();
                break;
        }
    }

    private void Relayout(bool small)
    {
        // No change in width class and a header that is already built means there is nothing to
        // redo.
        if (small == compact && header.ColumnDefinitions.Count > 0) return;
        compact = small;
        header.ColumnDefinitions.Clear();
        header.RowDefinitions.Clear();
        // Clearing the columns leaves one column, so the greeting stays at row 0 and the filter
        // goes to row 1 below it.
        if (small)
        {
            // Greeting and filter stack; the filter moves under the greeting horizontally.
            header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            header.RowSpacing = 16;
            Grid.SetRow(filter, 1); Grid.SetColumn(filter, 0);
            filter.VerticalAlignment = VerticalAlignment.Top;
        }
        else
        {
            // Wide: the greeting takes the star column and the filter sits in the auto column,
            // aligned to the greeting's bottom.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(filter, 0); Grid.SetColumn(filter, 1);
            filter.VerticalAlignment = VerticalAlignment.Bottom;
        }
    }

    private void ShowContinuing()
    {
        var items = model.ContinueItems;
        continuing.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Each card captures its own item, so Resume and Remove act on the title that was clicked.
        continuing.SetItems(items.Select(item =>
            ContinueCard.Make(item, () => Resume(item), () => Remove(item))));
    }

    /// The nights plan, under the saved list. "From favorites" is a genre pick for
    /// tonight, not another library, and the card says where each suggestion came from.
    /// In-progress titles stay out: Continue watching has the spot, twice is noise.
    private void ShowTonight()
    {
        // The exclusion works only while HomeModel.Key produces the same "wire:tmdbId" form that
        // is built for each tonight item below.
        var continuing = model.ContinueItems.Select(HomeModel.Key).ToHashSet();
        // With no library loaded the list is empty, so the shelf is hidden.
        var items = (Graph.Current.Library.Library?.Tonight ?? new())
            .Where(item => !continuing.Contains($"{item.Category.Wire()}:{item.TmdbId}"))
            .ToList();
        tonight.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        tonight.SetItems(items.Select(TonightCard));
    }

    private static FrameworkElement TonightCard(TonightItem item)
    {
        // Still frame above, title and season/episode below.
        var art = item.ImageUrl ?? item.PosterUrl;
        // 157.5 is 280 × 9 / 16, which gives the still a 16:9 frame across the 280-wide card.
        var image = new RemoteImage(art, 8) { Height = 157.5 };
        var thumb = new Grid();
        thumb.Children.Add(image);
        var chip = new Border
        {
            Child = Ui.Sans(SavedWording.Chip(item), 11, 600, Ui.White()),
            Background = Tokens.Brush("Glass"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 2),
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        thumb.Children.Add(chip);

        // An episode code is shown only when both season and episode are set; movies get none.
        string? episode = item.Season is { } s && item.Episode is { } e
            ? Format.EpisodeCode(s, e) : null;
        // The icon tells favorites apart from saved items, and the text joins the episode code,
        // the episode name or else the kind, and the runtime.
        var caption = Ui.Row(4.0,
            item.From == TonightItemFrom.Favorites
                ? Ui.Icon("\uEB52", 10, Tokens.Brush("Fg3"))
                : Ui.Bookmark(10, filled: true, foreground: Tokens.Brush("Fg3")),
            Ui.Text(Format.Dots(episode, item.EpisodeName ?? Format.Kind(item.Category),
                Format.Runtime(item.RuntimeMinutes)), "Caption"));
        // Clicking the card body opens the title page; the image is passed separately for the
        // frame's own use.
        var card = CardFrame.Make(
            Ui.Column(8.0, thumb, Ui.Column(2.0, Ui.Text(item.Title, "CardTitle"), caption)),
            image, () => Graph.Open(new TitleRef(item.Category, item.TmdbId, item.Title)));
        // Picking up the night is the thing: a play button on the still, out of the
        // title link's hit target.
        var play = Ui.Button(Ui.Icon(Ui.Glyph.Play, 13, Ui.Black()), "IconButton", () =>
            Graph.Current.Player.PlayBest(new PlayTarget(item.Category, item.TmdbId, item.Title,
                item.Season, item.Episode, item.EpisodeName, null, item.ImageUrl, false, null),
                directPlay: true), "Play");
        // A 36 px square with radius 18 renders as a circle.
        play.Width = play.Height = 36;
        play.CornerRadius = new CornerRadius(18);
        play.Background = Ui.White();
        play.HorizontalAlignment = HorizontalAlignment.Right;
        play.VerticalAlignment = VerticalAlignment.Top;
        play.Margin = new Thickness(8);
        return new Grid { Width = 280, VerticalAlignment = VerticalAlignment.Top,
                          Children = { card, play } };
    }

    private void ShowOffline()
    {
        // The notice appears only when loading failed and there is something local to fall back
        // on.
        offline.Visibility = model.ShelvesFailed && Graph.Current.Downloads.Items.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// The downloads shelf: every movie and episode you have on this machine, finished
    /// or still going. Hidden when there is nothing local.
    /// Rebuilding the shelf on every change would throw away the cards, so the rebuild
    /// waits for the fingerprint to move, and a live download's ticks are the move.
    private void ShowDownloaded()
    {
        var groups = Graph.Current.Downloads.ByTitle;
        // Fractions are truncated to whole percents: 0.437 gives 43, so a tick to 0.439 keeps the
        // fingerprint and the cards stay as they are.
        var shown = string.Join("|", groups.SelectMany(g => g)
            .Select(i => $"{i.Id}:{i.State}:{(int)(i.Fraction * 100)}"));
        if (shown == downloadedShown) return;
        downloadedShown = shown;
        downloaded.Visibility = groups.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        downloaded.SetItems(groups.Select(DownloadViews.ShelfCard));
    }

    private void ShowShelves()
    {
        var shelves = model.Shelves;
        // Loading means nothing has arrived and nothing has failed yet.
        var loading = shelves == null && !model.ShelvesFailed;
        // Popular stays visible while loading so the bento can show its placeholder state, and it
        // is hidden after a failure.
        popular.Visibility = shelves?.Popular != null || loading ? Visibility.Visible : Visibility.Collapsed;
        bento.SetItems(shelves?.Popular);
        if (shelves != null)
        {
            newReleases.SetItems(shelves.NewReleases.Select(item =>
                PosterCard.Make(item, Format.RecentDayMonth(item.ReleaseDate))));
            newReleases.Visibility = shelves.NewReleases.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Popular items from the sixth on are numbered from 6: index 0 of the skipped list is
            // "#6".
            alsoPopular.SetItems(shelves.Popular.Skip(5).Select((item, index) =>
                PosterCard.Make(item, $"#{index + 6}")));
            alsoPopular.Visibility = shelves.Popular.Count > 5 ? Visibility.Visible : Visibility.Collapsed;
        }
        else if (loading)
        {
            // Eight skeleton cards fill each shelf while loading; their visibility is left as it
            // was.
            newReleases.SetItems(Enumerable.Range(0, 8).Select(_ => PosterCard.Skeleton()));
            alsoPopular.SetItems(Enumerable.Range(0, 8).Select(_ => PosterCard.Skeleton()));
        }
        else newReleases.Visibility = alsoPopular.Visibility = Visibility.Collapsed;
    }

    private void ShowStrips()
    {
        // The strips are rebuilt from scratch on each call, so every dismissal callback calls back
        // in here.
        strips.Children.Clear();
        var account = Graph.Current.Account;
        var setup = Graph.Current.Setup;
        // Picks the first broken service in ServiceOrder; the Contains check below guards the
        // no-match case, where FirstOrDefault returns the default value.
        var broken = account.ServiceOrder.FirstOrDefault(service => account.RelinkNeeded.Contains(service));
        if (account.RelinkNeeded.Contains(broken))
        {
            strips.Children.Add(Strip(
                $"Your {Versions.ServiceName(broken)} link stopped working.",
                "Reconnect it to keep playing.",
                "Reconnect", () => setup.Open(new SetupModel.Step.Reconnect(broken))));
        }
        else switch (account.Notice)
        {
            // An ended plan offers no Later button and wins over any dismissal.
            case AccountModel.PlanNotice.Ended ended:
            {
                var service = Versions.ServiceName(ended.Plan.Service);
                strips.Children.Add(Strip($"Your {service} plan has ended.",
                    "Pick a plan there to keep watching.",
                    "Keep watching", () => Open(ended.Plan.RenewUrl)));
                break;
            }
            // Once dismissed, an ending plan falls through to the default case, so the setup nudge
            // can show in its place.
            case AccountModel.PlanNotice.Ending ending when !planDismissed:
            {
                var service = Versions.ServiceName(ending.Plan.Service);
                // HoursLeft 5 reads "5 hours"; 1 or less reads "an hour".
                var left = ending.HoursLeft > 1 ? $"{ending.HoursLeft} hours" : "an hour";
                strips.Children.Add(Strip($"Your {service} plan ends in {left}.",
                    "Pick a plan there to keep watching without a break.",
                    "Pick a plan", () => Open(ending.Plan.RenewUrl),
                    () => { planDismissed = true; ShowStrips(); }));
                break;
            }
            default:
                // Nothing set up yet: say so before showing versions.
                if (account.NeedsSetup && !LocalSettings.SetupNudgeDismissed)
                    strips.Children.Add(Strip("One thing before you watch.",
                        "Connect the streaming service that plays your movies and shows. It takes about two minutes.",
                        "Set up", () => setup.Open(new SetupModel.Step.Choose()),
                        () => { LocalSettings.SetupNudgeDismissed = true; ShowStrips(); }));
                break;
        }
        // The source prompt is the lowest priority and appears only when no other strip was added.
        if (strips.Children.Count == 0 && account.NeedsSource && !sourceStripDismissed)
        {
            strips.Children.Add(Strip(
                "Add a source to see versions.",
                "Gardanor looks titles up through a source add-on on your account.",
                "Add source", () => Graph.OpenSource(null),
                () => { sourceStripDismissed = true; ShowStrips(); }));
        }
        strips.Visibility = strips.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// An action button needs both a label and a callback; the Later button appears only when
    /// dismiss is given.
    /// </summary>
    private static Border Strip(string bold, string text, string? action, Action? run,
                                Action? dismiss = null)
    {
        // The wording is capped at two lines, so a long message cannot push the strip taller.
        var words = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxLines = 2,
                                    VerticalAlignment = VerticalAlignment.Center };
        // The trailing space separates the bold lead-in from the rest of the sentence in the same
        // text block.
        words.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = bold + " ", FontFamily = Tokens.Font("SansSemiBold"),
            FontWeight = FontWeights.SemiBold, FontSize = 13, Foreground = Tokens.Brush("Fg"),
        });
        words.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = text, FontFamily = Tokens.Font("Sans"), FontSize = 13,
            Foreground = Tokens.Brush("Fg2"),
        });
        // Two columns, so the action and dismiss sit on the first line.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(words);
        var buttons = Ui.Row(12.0);
        if (action != null && run != null)
        {
            var act = Ui.Button(action, "PrimaryButton", run);
            act.Height = 32; // The theme's 34 button height does not fit a 32 slot.
            act.FontSize = 13;
            buttons.Children.Add(act);
        }
        if (dismiss != null)
            buttons.Children.Add(Ui.Button(Ui.Text("Later", "Meta", Tokens.Brush("Fg2")),
                "BaseButton", dismiss));
        // The buttons sit in the auto column, so the wording wraps in the star column beside them.
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);

        return new Border
        {
            Child = grid,
            Padding = new Thickness(16, 12, 16, 12),
            Background = Tokens.Brush("Surface"),
            BorderBrush = Tokens.Brush("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(24, 0, 24, 0),
        };
    }

    private static void Open(string url)
    {
        // new Uri throws for a string that is not an absolute URI; the launch itself is not
        // awaited.
        _ = WinrtLauncher.LaunchUriAsync(new Uri(url));
    }

    /// Play the chosen version from where it left off.
    private static void Resume(ContinueItem item)
    {
        // Movies drop season and episode even when the item carries them.
        var movie = item.Category == MediaCategory.Movies;
        Graph.Current.Player.PlayBest(new PlayTarget(item.Category, item.TmdbId, item.Title,
            movie ? null : item.Season, movie ? null : item.Episode, item.EpisodeName,
            item.State == ContinueItemState.InProgress ? item.PositionSeconds : null,
            item.ImageUrl, false, null), directPlay: true);
    }

    private void Remove(ContinueItem item)
    {
        // Remove hands back an undo action and reports a failure through its own toast; the Undo
        // button runs that action.
        var undo = model.Remove(item,
            () => Graph.Toasts.Show("Could not remove it from Continue watching"));
        Graph.Toasts.Show("Removed from Continue watching", "Undo", undo);
    }

}
