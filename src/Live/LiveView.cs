/*
 * The Live TV page over LiveModel. A rail on the left lists the playlists (switch, remove, add),
 * the kinds with their counts, the groups of the kind being browsed and the countries; the pane on
 * the right holds the search box, the selected channel with what is on now, what follows and its
 * versions, and then either the search results, the kind or group being browsed, or the home
 * lists: favourites, recents and what just started. Both sides are rebuilt from the model
 * whenever it changes, at most once per dispatcher turn, and once a minute so the guide lines
 * move on. Opened refreshes the playlists: nothing else starts them.
 */
using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using VirtualKey = Windows.System.VirtualKey;
using Gardanor.Components;
using Gardanor.Debugging;
using Gardanor.Play;
using Gardanor.Theme;

namespace Gardanor.Live;

/// <summary>Live TV: the open playlist's channels, its guide, and playing them.</summary>
public sealed class LiveView : Grid, IScrollReporter
{
    /// <summary>
    /// Icon glyphs for the favourite star, outline and filled. RenderSelected and Row choose
    /// between them with IsFavorite.
    /// </summary>
    private const string Star = "\uE734";
    private const string StarFilled = "\uE735";
    /// <summary>Rows drawn per list; a playlist of thousands is found through search, not scrolled.</summary>
    private const int MaxRows = 200;

    private readonly LiveModel model;
    private readonly PlayController player;
    private readonly LiveAddSheet add;

    /// <summary>
    /// Rebuilt from scratch on every render, as are selected and lists. Only the search box and the
    /// two scrollers survive a render.
    /// </summary>
    private readonly StackPanel rail = Ui.Column(4);
    private readonly TextBox search = new() { PlaceholderText = "Find a channel, a country or what’s on" };
    private readonly StackPanel selected = Ui.Column(10);
    private readonly StackPanel lists = Ui.Column(24);
    private readonly ScrollViewer paneScroller = new() { HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly DispatcherQueueTimer clock;
    /// <summary>True while a render is queued, so a burst of model changes draws once.</summary>
    private bool queued;

    public LiveView(LiveModel model, PlayController player, LiveAddSheet add)
    {
        this.model = model;
        this.player = player;
        this.add = add;
        Background = Tokens.Brush("Bg");
        Padding = new Thickness(0, 60, 0, 0);
        // The rail keeps a fixed 280 width and the pane takes whatever width is left.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        rail.Padding = new Thickness(16, 24, 16, 32);
        Children.Add(new Border
        {
            BorderBrush = Tokens.Brush("Line"), BorderThickness = new Thickness(0, 1, 1, 0),
            Child = new ScrollViewer { Content = rail, HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        });

        // The "Field" style is looked up in the application resources by key, so renaming it there
        // means renaming it here.
        search.Style = (Style)Application.Current.Resources["Field"];
        // The box is never rebuilt, so typing keeps its focus; the model's Query change redraws the lists.
        search.TextChanged += (_, _) => { if (model.Query != search.Text) model.Query = search.Text; };
        var pane = Ui.Column(24, search, selected, lists);
        pane.Padding = new Thickness(32, 24, 32, 48);
        paneScroller.Content = pane;
        var paneBorder = new Border { Child = paneScroller, BorderBrush = Tokens.Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0) };
        Grid.SetColumn(paneBorder, 1);
        Children.Add(paneBorder);
        // App.Window may be null, in which case the scroll goes unreported.
        paneScroller.ViewChanged += (_, _) => App.Window?.SetScrolled(IsScrolled);

        model.PropertyChanged += OnModelChanged;
        // What is on now changes with the clock, not with the model.
        clock = DispatcherQueue.CreateTimer();
        clock.Interval = TimeSpan.FromMinutes(1);
        // Ticks while the page is hidden are skipped. Model changes still render through
        // OnModelChanged whether the page is visible or not.
        clock.Tick += (_, _) => { if (Visibility == Visibility.Visible) Render(); };
        clock.Start();
        // The timer would keep a page that a sign-out threw away ticking; leaving the tree stops it.
        Unloaded += (_, _) => clock.Stop();
        // Draws the model as it stands at construction, before any refresh has run.
        Render();
    }

    /// <summary>Whether the pane has scrolled; the window reads it to draw the frost line when the page comes back.</summary>
    public bool IsScrolled => paneScroller.VerticalOffset > 2;

    /// <summary>Shown: the playlists are read again, and the open one reopened if it changed or failed.</summary>
    public void Opened() => Log.Run(model.RefreshAsync());

    /// <summary>
    /// The first change sets queued and schedules one Render; later changes in the same turn return
    /// at once, so five property changes in a row draw once. queued is cleared before Render runs,
    /// so a change raised during that render schedules a fresh pass instead of being dropped.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (queued) return;
        queued = true;
        DispatcherQueue.TryEnqueue(() => { queued = false; Render(); });
    }

    /// <summary>
    /// The page's keys: Escape leaves the search, then the kind being browsed; Enter plays; up and
    /// down zap through the list on screen; F stars the selected channel. Returns whether it was used.
    /// </summary>
    public bool HandleKey(KeyRoutedEventArgs e, bool typing)
    {
        // Cases are tried top to bottom. Escape first clears a search, and only on an empty query
        // leaves the kind being browsed; with neither, Escape goes unused and false returns to the
        // caller.
        switch (e.Key)
        {
            case VirtualKey.Escape when model.Query.Length > 0:
                // Clearing the box raises TextChanged, which empties model.Query and so redraws
                // the lists.
                search.Text = "";
                return true;
            case VirtualKey.Escape when model.View.Browsing:
                model.View = LiveModel.Pane.Home;
                return true;
            // While typing, Enter plays the first search result. With no results neither Enter
            // case matches, and the key is reported unused.
            case VirtualKey.Enter when typing && model.Results.FirstOrDefault() is { } first:
                model.Play(first, player);
                return true;
            case VirtualKey.Enter when !typing && model.Selected is { } station:
                model.Play(station, player);
                return true;
            // While typing, the plain arrows are left to the text box and only the page keys zap;
            // outside the box both do.
            case VirtualKey.Up or VirtualKey.PageUp when !typing || e.Key == VirtualKey.PageUp:
                model.Zap(Shown(), -1, player);
                return true;
            case VirtualKey.Down or VirtualKey.PageDown when !typing || e.Key == VirtualKey.PageDown:
                model.Zap(Shown(), 1, player);
                return true;
            // Limited to not typing, so the letter F still goes into the search box.
            case VirtualKey.F when !typing && model.Selected is { } station:
                model.ToggleFavorite(station);
                return true;
        }
        return false;
    }

    /// <summary>The list on screen, which zapping walks: results, the kind browsed, or the favourites, else every channel.</summary>
    private List<Station> Shown()
    {
        // The query is trimmed, so a search of only spaces zaps through the favourites or all
        // channels, the same lists RenderLists shows then.
        if (model.Query.Trim().Length > 0) return model.Results;
        if (model.View.Browsing) return model.Browse(model.View.Kind, model.View.Group).Stations;
        // Zapping walks the favourites, not the home screen's full order of just started,
        // favourites, recent and all. With no favourites it walks every channel Browse returns.
        return model.Favorites is { Count: > 0 } favorites ? favorites : model.Browse(null, null).Stations;
    }

    private void Render()
    {
        // Copies a query the model changed on its own into the box before drawing. The TextChanged
        // this raises finds the two equal and does not set Query again.
        if (search.Text != model.Query) search.Text = model.Query;
        RenderRail();
        RenderSelected();
        RenderLists();
    }

    // ───────────────────────────────────────────── rail

    private void RenderRail()
    {
        rail.Children.Clear();
        rail.Children.Add(Ui.Text("Live TV", "Heading"));

        foreach (var playlist in model.Playlists)
        {
            // The playlist whose Id matches PlaylistId is the open one; it gets the brighter name
            // and the Surface2 background.
            var current = playlist.Id == model.PlaylistId;
            var name = Ui.Text(playlist.Name, "Body", Tokens.Brush(current ? "Fg" : "Fg2"));
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            var row = new Grid { ColumnSpacing = 4 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var open = RailButton(Ui.Column(2, name, Ui.Text($"{playlist.ChannelCount} channels", "Caption", Tokens.Brush("Fg3"))), current,
                () => Log.Run(model.OpenAsync(playlist.Id)));
            row.Children.Add(open);
            // Removal starts straight from the click; this view asks for no confirmation.
            var remove = Ui.Button(Ui.Icon(Ui.Glyph.Close, 10, Tokens.Brush("Fg3")), "BaseButton", () => Log.Run(model.RemoveAsync(playlist)), "Remove this playlist");
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
            rail.Children.Add(row);
        }
        rail.Children.Add(Sheet.DashedRow("Add a playlist", add.Open));

        // With no channels loaded, the rail ends after the playlists and the add row: no Home,
        // kinds or countries.
        if (model.Stations.Count == 0) return;

        rail.Children.Add(Section("Channels"));
        // Home is highlighted only when not browsing and the query is empty. Its click also clears
        // the box, which clears model.Query through TextChanged.
        rail.Children.Add(RailButton(Ui.Text("Home", "Body"), !model.View.Browsing && model.Query.Length == 0, () =>
        {
            search.Text = "";
            model.View = LiveModel.Pane.Home;
        }));
        foreach (var (kind, count) in model.KindCounts())
        {
            // A kind is highlighted only while it is browsed with no group picked. Once a group is
            // chosen, the group row holds the highlight instead.
            rail.Children.Add(RailButton(Ui.Row(8, Ui.Text(kind.ToString(), "Body"), Ui.Mono(count.ToString(), 11, false, Tokens.Brush("Fg3"))),
                model.View.Browsing && model.View.Kind == kind && model.View.Group is null,
                () => model.View = new LiveModel.Pane(true, kind)));
            // The groups unfold under the kind being browsed.
            if (model.View.Browsing && model.View.Kind == kind)
                foreach (var group in model.GroupsOf(kind))
                {
                    var item = RailButton(Ui.Text(group, "Meta", Tokens.Brush("Fg2")), model.View.Group == group,
                        () => model.View = new LiveModel.Pane(true, kind, group));
                    // Indented 16 so the groups read as children of the kind above them.
                    item.Margin = new Thickness(16, 0, 0, 0);
                    rail.Children.Add(item);
                }
        }

        if (model.AllCountries.Count == 0) return;
        rail.Children.Add(Section("Countries"));
        var chips = new WrapRow();
        // The "Every country" chip flips EveryCountry. While it is on, no single country chip
        // shows as on, whatever Countries holds.
        chips.Children.Add(Chip("Every country", model.EveryCountry, () => model.EveryCountry = !model.EveryCountry));
        foreach (var (country, count) in model.AllCountries)
        {
            // on is read once per render and captured, so a click acts on the state that was
            // drawn. With Countries [FR], clicking DE sends [FR, DE] and clicking FR sends [];
            // either click also turns EveryCountry off.
            var on = model.Countries.Contains(country);
            chips.Children.Add(Chip($"{country} {count}", on && !model.EveryCountry, () =>
            {
                model.EveryCountry = false;
                model.SetCountries(on ? model.Countries.Where(c => c != country).ToList() : [.. model.Countries, country]);
            }));
        }
        rail.Children.Add(chips);
    }

    private static TextBlock Section(string title)
    {
        var text = Ui.Text(title, "Caption", Tokens.Brush("Fg3"));
        text.Margin = new Thickness(0, 16, 0, 4);
        return text;
    }

    /// <summary>
    /// Also used for the channel rows in the pane, so rail items and rows share padding, radius and
    /// the Surface2 mark of the current one.
    /// </summary>
    private static Button RailButton(UIElement content, bool current, Action onClick)
    {
        var button = Ui.Button(content, "BaseButton", onClick);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Padding = new Thickness(10, 6, 10, 6);
        button.CornerRadius = new CornerRadius(8);
        if (current) button.Background = Tokens.Brush("Surface2");
        return button;
    }

    /// <summary>
    /// An outlined, rounder button used for the country filters and the stream versions; on adds
    /// the Surface2 fill and the brighter text.
    /// </summary>
    private static Button Chip(string text, bool on, Action onClick)
    {
        var button = Ui.Button(Ui.Mono(text, 11, on, Tokens.Brush(on ? "Fg" : "Fg2")), "BaseButton", onClick);
        button.Padding = new Thickness(8, 4, 8, 4);
        button.CornerRadius = new CornerRadius(12);
        button.BorderBrush = Tokens.Brush("Line");
        button.BorderThickness = new Thickness(1);
        if (on) button.Background = Tokens.Brush("Surface2");
        return button;
    }

    // ───────────────────────────────────────────── the selected channel

    private void RenderSelected()
    {
        // With no selected channel the section is left empty.
        selected.Children.Clear();
        if (model.Selected is not { } station) return;

        var showing = model.OnNow(station);
        var favorite = model.IsFavorite(station);
        var title = Ui.Row(10, new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 8, Height = 8, Fill = Tokens.Brush("Live"), VerticalAlignment = VerticalAlignment.Center },
            Ui.Text(station.Name, "SectionTitleLarge"));
        if (station.Country is { } country) title.Children.Add(Ui.Mono(country, 12, false, Tokens.Brush("Fg3")));
        selected.Children.Add(title);

        if (showing.Now is { } now)
        {
            // Times are converted to local time and shown as 24-hour HH:mm.
            selected.Children.Add(Ui.Text($"{now.Title} · {now.Start.ToLocalTime():HH:mm}–{now.End.ToLocalTime():HH:mm}", "Body"));
            // Progress is read as a fraction: multiplied by 100 against a maximum of 100, a value
            // of 0.25 fills a quarter of the bar.
            selected.Children.Add(new ProgressBar { Value = showing.Progress * 100, Maximum = 100, Width = 320, HorizontalAlignment = HorizontalAlignment.Left, Foreground = Tokens.Brush("Live") });
        }
        else if (model.HasGuide) selected.Children.Add(Ui.Text("Nothing in the guide right now", "Meta", Tokens.Brush("Fg3")));
        // At most the next two programmes are listed.
        foreach (var next in showing.Next.Take(2))
            selected.Children.Add(Ui.Text($"{next.Start.ToLocalTime():HH:mm}  {next.Title}", "Meta", Tokens.Brush("Fg2")));

        var actions = Ui.Row(8,
            Ui.Button(Ui.Row(8, Ui.Icon(Ui.Glyph.Play, 12), Ui.Text("Watch", "Body")), "PrimaryButton", () => model.Play(station, player)),
            Ui.Button(Ui.Icon(favorite ? StarFilled : Star, 14, Tokens.Brush(favorite ? "Live" : "Fg2")), "SecondaryButton",
                () => model.ToggleFavorite(station), favorite ? "Remove from favourites" : "Add to favourites"));
        // A station with several versions lets the customer pick which one plays.
        if (station.Versions.Count > 1)
        {
            // The playing version is matched by entry Id so that its chip shows as on; clicking
            // another chip calls Pick with that entry.
            var playing = model.VersionOf(station);
            foreach (var version in station.Versions)
                actions.Children.Add(Chip(version.Label, version.Entry.Id == playing.Id, () => model.Pick(station, version.Entry)));
        }
        selected.Children.Add(actions);
    }

    // ───────────────────────────────────────────── lists

    private void RenderLists()
    {
        lists.Children.Clear();

        // Loading and Failed both return early, so no search results or home lists are drawn under
        // the spinner or the error.
        switch (model.Status)
        {
            case LiveModel.LoadStatus.Loading:
                lists.Children.Add(Ui.Row(10, new ProgressRing { IsActive = true, Width = 16, Height = 16 }, Ui.Text("Reading your playlist…", "Meta", Tokens.Brush("Fg2"))));
                return;
            case LiveModel.LoadStatus.Failed failed:
                var problem = Ui.Text(failed.Message, "Note", Tokens.Brush("Danger"));
                problem.TextWrapping = TextWrapping.Wrap;
                // Try again runs the same refresh that Opened does.
                lists.Children.Add(Ui.Column(12, problem, Ui.Button("Try again", "SecondaryButton", () => Log.Run(model.RefreshAsync()))));
                return;
        }

        // Shown only once PlaylistsLoaded is true, so playlists not yet read are not taken for
        // none.
        if (model.PlaylistsLoaded && model.Playlists.Count == 0)
        {
            var lead = Ui.Text("Add the playlist or login your TV provider gave you, and its channels and guide show here.", "Lead");
            lead.TextWrapping = TextWrapping.Wrap;
            lists.Children.Add(Ui.Column(12, Ui.Text("No TV playlist yet", "Heading"), lead,
                Ui.Button("Add your TV playlist", "PrimaryButton", add.Open)));
            return;
        }

        // Trimmed as in Shown, so both treat a query of only spaces as no search.
        if (model.Query.Trim().Length > 0)
        {
            var results = model.Results;
            lists.Children.Add(List(results.Count == 0 ? "Nothing found" : $"{results.Count} found", results));
            return;
        }

        if (model.View.Browsing)
        {
            // Browse returns the stations and how many event channels it left out. A nonzero count
            // adds the note under the title.
            var (shown, empty) = model.Browse(model.View.Kind, model.View.Group);
            // The title falls back from the group, to the kind, to "Channels".
            lists.Children.Add(List(model.View.Group ?? model.View.Kind?.ToString() ?? "Channels", shown,
                empty > 0 ? $"{empty} event channels with nothing on are hidden" : null));
            return;
        }

        if (model.JustStarted is { Count: > 0 } started)
        {
            var section = Ui.Column(8, Ui.Text("Just started", "SectionTitle"));
            foreach (var (station, programme) in started)
                section.Children.Add(Row(station, $"{programme.Title} · began {(int)(DateTimeOffset.Now - programme.Start).TotalMinutes} min ago"));
            lists.Children.Add(section);
        }
        if (model.Favorites is { Count: > 0 } favorites) lists.Children.Add(List("Favourites", favorites));
        if (model.Recent is { Count: > 0 } recent) lists.Children.Add(List("Recently watched", recent));
        // All channels is drawn last in this branch, even when favourites or recents repeat its
        // stations.
        var (all, hidden) = model.Browse(null, null);
        lists.Children.Add(List("All channels", all, hidden > 0 ? $"{hidden} event channels with nothing on are hidden" : null));
    }

    private StackPanel List(string title, List<Station> stations, string? note = null)
    {
        var section = Ui.Column(8, Ui.Text(title, "SectionTitle"));
        if (note is not null) section.Children.Add(Ui.Text(note, "Caption", Tokens.Brush("Fg3")));
        // Each row's second line is the current programme's title, or no line when OnNow has
        // nothing now.
        foreach (var station in stations.Take(MaxRows)) section.Children.Add(Row(station, model.OnNow(station).Now?.Title));
        // With 350 stations, 200 rows are drawn and the note reads "150 more: search to find
        // them".
        if (stations.Count > MaxRows)
            section.Children.Add(Ui.Text($"{stations.Count - MaxRows} more: search to find them", "Caption", Tokens.Brush("Fg3")));
        return section;
    }

    /// <summary>One channel: number, name, country and a line; a click plays it, the star marks it.</summary>
    private Grid Row(Station station, string? line)
    {
        var favorite = model.IsFavorite(station);
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A station without a number gets an empty number text rather than none.
        var name = Ui.Row(8, Ui.Mono(station.Number?.ToString() ?? "", 11, false, Tokens.Brush("Fg3")), Ui.Text(station.Name, "Body"));
        if (station.Country is { } country) name.Children.Add(Ui.Mono(country, 10, false, Tokens.Brush("Fg3")));
        var text = Ui.Column(2, name);
        if (line is not null)
        {
            var what = Ui.Text(line, "Meta", Tokens.Brush("Fg2"));
            what.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(what);
        }
        // Clicking a row plays the channel at once. The highlight follows SelectedKey, compared by
        // Key rather than by instance.
        row.Children.Add(RailButton(text, station.Key == model.SelectedKey, () => model.Play(station, player)));

        // The star is a separate button from the row, so it toggles the favourite without playing
        // the channel.
        var star = Ui.Button(Ui.Icon(favorite ? StarFilled : Star, 14, Tokens.Brush(favorite ? "Live" : "Fg3")), "BaseButton",
            () => model.ToggleFavorite(station), favorite ? "Remove from favourites" : "Add to favourites");
        Grid.SetColumn(star, 1);
        row.Children.Add(star);
        return row;
    }
}
