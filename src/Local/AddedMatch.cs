/*
 * Builds an inline panel that matches one added file to a title, seeding its search box with
 * TitleQuery(name) and searching at once. Each edit restarts a 250 ms debounce timer whose tick
 * runs SearchAsync. SearchAsync shows skeleton rows, then fetches results and trims them to at
 * most Rows hits through HitsOf. Clicking a movie hit saves at once through SaveAsync. Any other
 * category swaps the panel for Episode, which prefills season and episode from EpisodeIn before
 * saving. The done callback runs only after MatchAddedAsync reports success.
 */
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Theme;
using static Gardanor.Components.Ui;

namespace Gardanor.Local;

/// <summary>
/// Turns an added file into a title: search, pick, save. A movie saves on the
/// first click; anything else asks only season and episode.
/// </summary>
public sealed class AddedMatch : StackPanel
{
    /// <summary>
    /// Rows caps both the hits shown and the skeleton placeholders. Skeleton borders and hit
    /// buttons share RowHeight, so both occupy the same height.
    /// </summary>
    private const int Rows = 4;
    private const double RowHeight = 52;

    /// <summary>
    /// The first form is S, a 1–2 digit season, an optional space, E and a 1–3 digit episode,
    /// captured in groups 1 and 2 (S03E02, s3 e2). The second is 1–2 digits, x and 2–3 digits,
    /// captured in groups 3 and 4 (3x02, but not 3x2).
    /// </summary>
    private static readonly Regex EpisodeMark = new(
        @"\bS(\d{1,2}) ?E(\d{1,3})\b|\b(\d{1,2})x(\d{2,3})\b", RegexOptions.IgnoreCase);

    private readonly LocalFiles files;
    private readonly CollectionItem item;
    private readonly CollectionFile file;
    private readonly string name;
    private readonly Action done;
    private readonly StackPanel results = Column(2);
    private readonly TextBox search;
    private readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Holds the source of the latest search; each new search cancels it before replacing it.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// Read when hit rows are built, so rows created during a save start disabled, and on each
    /// row's click.
    /// </summary>
    private bool saving;

    public AddedMatch(LocalFiles files, CollectionItem item, CollectionFile file, string name, Action done)
    {
        this.files = files;
        this.item = item;
        this.file = file;
        this.name = name;
        this.done = done;
        Spacing = 8;
        Margin = new(28, 4, 0, 8);

        search = new()
        {
            Text = TitleQuery(name),
            PlaceholderText = "Search a movie or show",
            Style = (Style)Application.Current.Resources["Field"],
        };
        search.TextChanged += (_, _) => { debounce.Stop(); debounce.Start(); };
        // Stopping first makes the tick fire once per pause in typing rather than every 250 ms.
        debounce.Tick += (_, _) => { debounce.Stop(); _ = SearchAsync(); };
        search.Loaded += (_, _) => search.Focus(FocusState.Programmatic);
        Children.Add(search);
        Children.Add(results);
        _ = SearchAsync();
    }

    /// <summary>Season and episode in the name, from 3x02 or S03E02 alike.</summary>
    public static (int Season, int Episode)? EpisodeIn(string name)
    {
        var match = EpisodeMark.Match(name);
        if (!match.Success) return null;
        // Only one alternative can match, so the empty pair is skipped. For example, "3x02" fills
        // groups 3 and 4 and yields (3, 2). The groups hold at most three digits, so int.Parse
        // cannot fail.
        var season = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[3].Value;
        var episode = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[4].Value;
        return (int.Parse(season), int.Parse(episode));
    }

    /// <summary>
    /// What to search for, safe to call on any name: the cut from the episode
    /// mark on (SERIES S01E01…), and a bracketed year after a word (TV Series
    /// (2005)), the years a title carries, never a year standing alone.
    /// </summary>
    public static string TitleQuery(string name)
    {
        var match = EpisodeMark.Match(name);
        // A mark at index 0 would cut everything, so the whole name is kept instead. For example,
        // "Show.Name S01E01 720p" becomes "Show.Name ".
        var query = match.Success && match.Index > 0 ? name[..match.Index] : name;
        // The first pass drops a trailing 19xx or 20xx year, with or without parentheses, only
        // when whitespace and a non-space character precede it. "TV Series (2005)" becomes "TV
        // Series", but "2005" alone survives. The second pass strips trailing spaces, hyphens, en
        // dashes, colons and commas.
        return Regex.Replace(Regex.Replace(query, @"(\S)\s+\(?(19|20)\d{2}\)?\s*$", "$1"), @"[\s\-–:,]+$", "").Trim();
    }

    /// <summary>
    /// Puts Top first, then takes movies, shows and animes in turns by index, skipping repeats of
    /// (Category, Id). If Top equals Movies[0], the next entries are Shows[0], Animes[0], then
    /// Movies[1].
    /// </summary>
    private static List<SearchHit> HitsOf(SearchResults found)
    {
        var seen = new HashSet<(MediaCategory, int)>();
        var hits = new List<SearchHit>();
        void Add(SearchHit? hit)
        {
            if (hit == null || hits.Count >= Rows || !seen.Add((hit.Category, hit.Id))) return;
            hits.Add(hit);
        }
        Add(found.Top);
        for (var i = 0; hits.Count < Rows && i < Rows; i++)
        {
            Add(found.Movies.ElementAtOrDefault(i));
            Add(found.Shows.ElementAtOrDefault(i));
            Add(found.Animes.ElementAtOrDefault(i));
        }
        return hits;
    }

    private async Task SearchAsync()
    {
        var query = search.Text.Trim();
        // The previous search is cancelled before the length check, so shortening the query to
        // under two characters also stops an in-flight search from filling results.
        pending?.Cancel();
        if (query.Length < 2)
        {
            results.Children.Clear();
            return;
        }
        // The local cancel keeps this search's own source, since a later call replaces pending.
        // The checks below therefore react only to this search being superseded.
        var cancel = pending = new CancellationTokenSource();
        results.Children.Clear();
        for (var i = 0; i < Rows; i++)
            results.Children.Add(new Border
            {
                Height = RowHeight,
                CornerRadius = new(6),
                Background = Theme.Tokens.Brush("Skeleton"),
            });
        List<SearchHit> top;
        try
        {
            top = HitsOf(await Graph.Api.SearchAll(query, cancel.Token));
        }
        catch (Exception error) when (error is ApiException or OperationCanceledException)
        {
            if (cancel.IsCancellationRequested) return;
            // An API failure that was not superseded shows "Nothing found" rather than an error.
            top = [];
        }
        // A search superseded after its response arrived must not replace the newer search's rows.
        if (cancel.IsCancellationRequested) return;
        results.Children.Clear();
        if (top.Count == 0) results.Children.Add(Ui.Text("Nothing found", "Meta"));
        foreach (var hit in top)
        {
            results.Children.Add(HitRow(hit,
                Format.Dots(Format.Kind(hit.Category), Format.Year(hit.ReleaseDate)),
                () =>
                {
                    if (hit.Category == MediaCategory.Movies) _ = SaveAsync(hit, null);
                    else Episode(hit);
                }));
        }
    }

    private Button HitRow(SearchHit hit, string meta, Action onClick)
    {
        var text = Sans(hit.Title, 14, 500);
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        var label = Column(0, text, Ui.Text(meta, "Caption"));
        label.VerticalAlignment = VerticalAlignment.Center;
        var button = new Button { Content = Row(12, new RemoteImage(hit.PosterUrl, 4) { Width = 28, Height = 42 }, label) };
        button.Style = (Style)Application.Current.Resources["CardButton"];
        button.Height = RowHeight;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Padding = new(4);
        // Rows made during a save start disabled; rows made before it ignore clicks until it ends,
        // so saves never overlap and done runs once.
        button.IsEnabled = !saving;
        button.Click += (_, _) => { if (!saving) onClick(); };
        return button;
    }

    private void Episode(SearchHit hit)
    {
        // The search box and results survive as fields, so Change restores them with their text
        // and hits intact.
        Children.Clear();
        var guess = EpisodeIn(name);
        var season = NumberField((guess?.Season ?? 1).ToString());
        var episode = NumberField((guess?.Episode ?? 1).ToString());
        // The lambda refers to save, so the variable must exist before it is assigned.
        Button save = null!;
        save = Ui.Button("Save", "PrimaryButton", async () =>
        {
            // Non-numeric or negative input ignores the click; zero is accepted.
            if (!int.TryParse(season.Text, out var seasonNumber) || !int.TryParse(episode.Text, out var episodeNumber)
                || seasonNumber < 0 || episodeNumber < 0) return;
            save.Content = "Saving…";
            save.IsEnabled = false;
            await SaveAsync(hit, (seasonNumber, episodeNumber));
            // A failed save leaves the panel up, so Save is offered again.
            save.Content = "Save";
            save.IsEnabled = true;
        });
        Children.Add(HitRow(hit, "Change", () =>
        {
            Children.Clear();
            Children.Add(search);
            Children.Add(results);
        }));
        Children.Add(Row(12, Labeled("Season", season), Labeled("Episode", episode), save));
        save.VerticalAlignment = VerticalAlignment.Bottom;
        // Focus goes to the episode field, the number most often changed.
        episode.Loaded += (_, _) => episode.Focus(FocusState.Programmatic);
    }

    private static TextBox NumberField(string value)
    {
        var box = new TextBox { Text = value, Width = 80, Style = (Style)Application.Current.Resources["Field"] };
        box.FontFamily = Tokens.Font("Mono");
        var scope = new InputScope();
        scope.Names.Add(new(InputScopeNameValue.Number));
        box.InputScope = scope;
        return box;
    }

    private static StackPanel Labeled(string label, Control input) =>
        Column(4, Ui.Text(label, "Caption", Tokens.Brush("Fg2")), input);

    private async Task SaveAsync(SearchHit hit, (int, int)? at)
    {
        saving = true;
        var ok = await files.MatchAddedAsync(item, file,
            new LocalMatchTarget { Category = hit.Category, TmdbId = hit.Id, Season = at?.Item1, Episode = at?.Item2 });
        saving = false;
        // On failure the panel stays as it is and done is not called.
        if (ok) done();
    }
}
