/*
 * The 18+ page: one vertical scroll with a header (the Home / Scenes / Performers / Studios switch,
 * a search box on the list tabs and a settings link) over one place at a time. Home shows the
 * account's saved lists from AdultModel (Continue watching, Favourites, Watch later) above the adult
 * home the backend sends in one round trip; the list tabs page through the catalogue; a scene, a
 * performer or a studio opens its own page. Render draws the place asked for and drops any answer
 * that arrives after another place was asked for. A scene plays through PlayController.PlayAdult
 * with its resume point, which opens the settings sheet when no source is set.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Debugging;
using Gardanor.Play;
using Gardanor.Theme;

namespace Gardanor.Adult;

/// <summary>18+: the adult home, the catalogue's scenes, performers and studios, and their pages.</summary>
public sealed class AdultView : Grid, IScrollReporter
{
    private readonly AdultModel model;
    private readonly PlayController player;
    private readonly Action openSettings;
    private readonly ScrollViewer scroller = new()
    {
        HorizontalScrollMode = ScrollMode.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    private readonly Segmented tabs = new();
    private readonly TextBox search = new() { PlaceholderText = "Search", Width = 260 };
    /// <summary>The current place's content; Render clears it.</summary>
    private readonly StackPanel body = new() { Spacing = 32 };
    /// <summary>
    /// The saved lists sit on home and are redrawn from model.Saved whenever it is replaced, so a
    /// toggle or a progress save shows without a reload.
    /// </summary>
    private readonly Shelf continuing = new("Continue watching");
    private readonly Shelf favorites = new("Favourites");
    private readonly Shelf later = new("Watch later");
    /// <summary>A scene page's buttons, redrawn with the saved lists.</summary>
    private readonly StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    /// <summary>A list tab's cards and its Load more button, made again by each Render.</summary>
    private WrapRow results = new() { Gap = 14 };
    private Button more;

    /// <summary>"home", "scenes", "performers", "studios", or "scene/{id}", "performer/{id}", "studio/{id}".</summary>
    private string place = "home";
    /// <summary>The tab the current page was opened from; its Back link returns there.</summary>
    private string tab = "home";
    /// <summary>Raised by every Render, so an answer for a place that was left is dropped.</summary>
    private int generation;
    /// <summary>The last page a list tab has loaded.</summary>
    private int page;
    /// <summary>The scene whose page is shown, for its buttons.</summary>
    private AdultScene? shown;

    public AdultView(AdultModel model, PlayController player, Action openSettings)
    {
        this.model = model;
        this.player = player;
        this.openSettings = openSettings;
        Background = Tokens.Brush("Bg");

        tabs.SetOptions(
        [
            new Segmented.Option("home", "Home"),
            new Segmented.Option("scenes", "Scenes"),
            new Segmented.Option("performers", "Performers"),
            new Segmented.Option("studios", "Studios"),
        ], "home");
        tabs.SelectionChanged += value => Show((string)value!);
        search.Style = (Style)Application.Current.Resources["Field"];
        // Enter searches the list tab that is open.
        search.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) Render(); };
        var settings = Sheet.Link("18+ settings", openSettings);
        settings.VerticalAlignment = VerticalAlignment.Center;
        var header = Ui.Column(16, Ui.Text("18+", "Greeting"), Ui.Row(12, tabs, search, settings));
        header.Margin = new Thickness(24, 0, 24, 0);

        var content = new StackPanel { Spacing = 32, Padding = new Thickness(0, 76, 0, 48) };
        content.Children.Add(header);
        content.Children.Add(body);
        scroller.Content = content;
        Children.Add(scroller);
        scroller.ViewChanged += (_, _) => App.Window?.SetScrolled(IsScrolled);

        model.PropertyChanged += OnModelChanged;
        ShowSaved();
    }

    public bool IsScrolled => scroller.VerticalOffset > 2;

    /// <summary>Told each time the section is shown: the saved lists are fetched again, and the first showing draws home.</summary>
    public void Opened()
    {
        Log.Run(model.RefreshAsync());
        if (generation == 0) Render();
    }

    /// <summary>Opens a tab or a page by its place name, at the top.</summary>
    public void Show(string place)
    {
        this.place = place;
        if (place is "home" or "scenes" or "performers" or "studios") tab = place;
        Render();
        scroller.ChangeView(null, 0, null, true);
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AdultModel.Saved)) return;
        ShowSaved();
        ShowActions();
    }

    private void Render()
    {
        var mine = ++generation;
        body.Children.Clear();
        shown = null;
        tabs.Selected = tab;
        search.Visibility = place is "scenes" or "performers" or "studios" ? Visibility.Visible : Visibility.Collapsed;
        switch (place.Split('/', 2))
        {
            case ["scene", var id]: Load(mine, () => SceneAsync(id, mine)); break;
            case ["performer", var id]: Load(mine, () => PerformerAsync(id, mine)); break;
            case ["studio", var id]: Load(mine, () => StudioAsync(id, mine)); break;
            case ["scenes" or "performers" or "studios"]:
                page = 0;
                results = new WrapRow { Gap = 14 };
                more = Ui.Button("Load more", "SecondaryButton", () => Load(generation, () => MoreAsync(generation)));
                more.Visibility = Visibility.Collapsed;
                body.Children.Add(Padded(Ui.Column(24, results, more)));
                Load(mine, () => MoreAsync(mine));
                break;
            default: Load(mine, () => HomeAsync(mine)); break;
        }
    }

    /// <summary>Runs one fetch of the place; a failure shows a note while the place is still current.</summary>
    private async void Load(int mine, Func<Task> fetch)
    {
        try
        {
            await fetch();
        }
        catch (ApiException e)
        {
            if (mine == generation) body.Children.Add(Padded(Ui.Text("Could not load this. " + e.Message, "Note", Tokens.Brush("Danger"))));
        }
    }

    private async Task HomeAsync(int mine)
    {
        body.Children.Add(continuing);
        body.Children.Add(favorites);
        body.Children.Add(later);
        var home = await Graph.Api.GetAdultHome();
        if (mine != generation) return;
        body.Children.Add(Padded(Ui.Column(12, Ui.Text("Latest scenes", "SectionTitle"), Wrap(home.Scenes.Select(s => SceneCard(s))))));
        var performers = new Shelf("Performers");
        performers.SetItems(home.Performers.Select(PerformerCard));
        body.Children.Add(performers);
        var studios = new Shelf("Studios");
        studios.SetItems(home.Studios.Select(StudioCard));
        body.Children.Add(studios);
    }

    /// <summary>The list tab's next page, searched by the box's text.</summary>
    private async Task MoreAsync(int mine)
    {
        var q = search.Text.Trim() is { Length: > 0 } text ? text : null;
        var next = page + 1;
        List<FrameworkElement> cards;
        int total;
        if (place == "scenes")
        {
            var found = await Graph.Api.ListAdultScenes(q, null, null, next);
            (cards, total) = (found.Results.Select(s => SceneCard(s)).ToList(), found.TotalPages);
        }
        else if (place == "performers")
        {
            var found = await Graph.Api.ListAdultPerformers(q, next);
            (cards, total) = (found.Results.Select(PerformerCard).ToList(), found.TotalPages);
        }
        else
        {
            var found = await Graph.Api.ListAdultStudios(q, next);
            (cards, total) = (found.Results.Select(StudioCard).ToList(), found.TotalPages);
        }
        if (mine != generation) return;
        page = next;
        foreach (var card in cards) results.Children.Add(card);
        more.Visibility = page < total ? Visibility.Visible : Visibility.Collapsed;
        if (results.Children.Count == 0) body.Children.Add(Padded(Ui.Text(q is null ? "Nothing here yet" : $"Nothing found for “{q}”", "Meta")));
    }

    private async Task SceneAsync(string id, int mine)
    {
        var detail = await Graph.Api.GetAdultScene(id);
        if (mine != generation) return;
        // Playing and saving take the scene as the lists carry it.
        shown = new AdultScene
        {
            Id = detail.Id,
            Kind = detail.Kind == AdultSceneDetailKind.Movie ? AdultSceneKind.Movie : AdultSceneKind.Scene,
            Title = detail.Title,
            Date = detail.Date,
            DurationSeconds = detail.DurationSeconds,
            Studio = new AdultSceneStudio { Id = detail.Studio.Id, Name = detail.Studio.Name },
            Performers = detail.Performers,
            ImageUrl = detail.ImageUrl ?? "",
        };
        ShowActions();
        var column = Ui.Column(16, Back(),
            new RemoteImage(detail.ImageUrl, 12) { Height = 360, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left },
            Ui.Text(detail.Title, "Heading"),
            Ui.Text(Meta(shown), "Meta"),
            actions);
        if (detail.Description is { Length: > 0 } description)
        {
            var text = Ui.Text(description, "Body", Tokens.Brush("Fg2"));
            text.TextWrapping = TextWrapping.Wrap;
            text.MaxWidth = 640;
            text.HorizontalAlignment = HorizontalAlignment.Left;
            column.Children.Add(text);
        }
        var studio = Sheet.Link(detail.Studio.Name, () => Show("studio/" + detail.Studio.Id));
        studio.HorizontalAlignment = HorizontalAlignment.Left;
        column.Children.Add(Ui.Column(4, Ui.Text("Studio", "SectionTitle"), studio));
        if (detail.Cast.Count > 0)
        {
            column.Children.Add(Ui.Column(12, Ui.Text("Cast", "SectionTitle"), Wrap(detail.Cast.Select(PerformerCard))));
        }
        if (detail.Tags.Count > 0)
        {
            column.Children.Add(Ui.Text(string.Join(" · ", detail.Tags), "Caption"));
        }
        body.Children.Add(Padded(column));
    }

    private async Task PerformerAsync(string id, int mine)
    {
        var performer = Graph.Api.GetAdultPerformer(id);
        var scenes = Graph.Api.ListAdultScenes(null, id);
        await Task.WhenAll(performer, scenes);
        if (mine != generation) return;
        var who = performer.Result;
        var born = who.Birthday is { } date ? "Born " + AdultModel.Date(date) : null;
        body.Children.Add(Padded(Ui.Column(16, Back(),
            Ui.Row(16, new RemoteImage(who.ImageURL, 60) { Width = 120, Height = 120 },
                Ui.Column(4, Ui.Text(who.FullName, "Heading"), Ui.Text(Format.Dots(who.HomeCountry, born), "Meta"))
                    .Apply(c => c.VerticalAlignment = VerticalAlignment.Center)),
            Ui.Text("Scenes", "SectionTitle"),
            Wrap(scenes.Result.Results.Select(s => SceneCard(s))))));
    }

    private async Task StudioAsync(string id, int mine)
    {
        var studio = Graph.Api.GetAdultStudio(id);
        var scenes = Graph.Api.ListAdultScenes(null, null, id);
        await Task.WhenAll(studio, scenes);
        if (mine != generation) return;
        body.Children.Add(Padded(Ui.Column(16, Back(),
            Ui.Row(16, new RemoteImage(studio.Result.LogoUrl, 8) { Width = 160, Height = 80 },
                Ui.Text(studio.Result.Name, "Heading").Apply(t => t.VerticalAlignment = VerticalAlignment.Center)),
            Ui.Text("Scenes", "SectionTitle"),
            Wrap(scenes.Result.Results.Select(s => SceneCard(s))))));
    }

    /// <summary>The saved lists as shelves, each hidden while empty.</summary>
    private void ShowSaved()
    {
        var saved = model.Saved;
        continuing.SetItems(saved.ContinueWatching.Select(entry => SceneCard(entry.Scene, entry)));
        favorites.SetItems(saved.Favorites.Select(entry => SceneCard(entry.Scene)));
        later.SetItems(saved.WatchLater.Select(entry => SceneCard(entry.Scene)));
        continuing.Visibility = saved.ContinueWatching.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        favorites.Visibility = saved.Favorites.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        later.Visibility = saved.WatchLater.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Play or resume, favourite and watch later, as the saved lists stand now.</summary>
    private void ShowActions()
    {
        actions.Children.Clear();
        if (shown is not { } scene) return;
        var resume = model.ResumeAt(scene.Id);
        actions.Children.Add(Ui.Button(Ui.Row(8, Ui.Icon(Ui.Glyph.Play, 13), Ui.Text(resume is { } at ? "Resume from " + AdultModel.Length(at, true) : "Play")),
            "PrimaryButton", () => Play(scene)));
        var favorite = model.IsFavorite(scene.Id);
        actions.Children.Add(Ui.Button(Ui.Row(8, Ui.Icon(favorite ? "\uEB52" : "\uEB51", 13, favorite ? Tokens.Brush("Favorite") : null), Ui.Text("Favourite")),
            "SecondaryButton", () => Log.Run(model.ToggleAsync(scene, true)), favorite ? "Remove from Favourites" : "Add to Favourites"));
        var saved = model.IsSavedForLater(scene.Id);
        actions.Children.Add(Ui.Button(Ui.Row(8, Ui.Bookmark(14, saved, Tokens.Brush("Fg")), Ui.Text("Watch later")),
            "SecondaryButton", () => Log.Run(model.ToggleAsync(scene, false)), saved ? "Remove from Watch later" : "Save to Watch later"));
    }

    private void Play(AdultScene scene) => player.PlayAdult(scene, model.ResumeAt(scene.Id), openSettings);

    /// <summary>A 16:9 scene card; in Continue watching it shows progress and plays on click.</summary>
    private FrameworkElement SceneCard(AdultScene scene, AdultSavedScene? progress = null)
    {
        var image = new RemoteImage(scene.ImageUrl, 8) { Height = 157.5 };
        var art = new Grid();
        art.Children.Add(image);
        if (progress is { PositionSeconds: { } at })
        {
            art.Children.Add(CardFrame.ProgressLine(Format.Progress(at, progress.DurationSeconds), Ui.White(), Ui.White(0.28))
                .Apply(line => { line.VerticalAlignment = VerticalAlignment.Bottom; line.Margin = new Thickness(8); }));
        }
        return CardFrame.Make(Ui.Column(8, art, CardFrame.Caption(scene.Title, Meta(scene))), image,
                progress is null ? () => Show("scene/" + scene.Id) : () => Play(scene))
            .Apply(b => { b.Width = 280; b.VerticalAlignment = VerticalAlignment.Top; });
    }

    private FrameworkElement PerformerCard(AdultPerformer performer)
    {
        var image = new RemoteImage(performer.ImageURL, 60) { Width = 120, Height = 120 };
        return CardFrame.Make(Ui.Column(8, image, CardFrame.Caption(performer.FullName, performer.HomeCountry)), image,
                () => Show("performer/" + performer.ID), 60)
            .Apply(b => { b.Width = 120; b.VerticalAlignment = VerticalAlignment.Top; });
    }

    private FrameworkElement StudioCard(AdultStudio studio)
    {
        var image = new RemoteImage(studio.LogoUrl, 8) { Height = 100 };
        return CardFrame.Make(Ui.Column(8, image, CardFrame.Caption(studio.Name, null)), image, () => Show("studio/" + studio.Id))
            .Apply(b => { b.Width = 200; b.VerticalAlignment = VerticalAlignment.Top; });
    }

    /// <summary>Studio, length and date, for example "Lumen House · 31 min · Sep 15".</summary>
    private static string Meta(AdultScene scene) =>
        Format.Dots(scene.Studio?.Name, scene.DurationSeconds is { } length ? AdultModel.Length(length) : null, AdultModel.Date(scene.Date));

    private FrameworkElement Back()
    {
        var back = Sheet.Link("Back", () => Show(tab));
        back.HorizontalAlignment = HorizontalAlignment.Left;
        return back;
    }

    private static WrapRow Wrap(IEnumerable<FrameworkElement> cards)
    {
        var row = new WrapRow { Gap = 14 };
        foreach (var card in cards) row.Children.Add(card);
        return row;
    }

    private static FrameworkElement Padded(FrameworkElement element)
    {
        element.Margin = new Thickness(24, 0, 24, 0);
        return element;
    }
}
