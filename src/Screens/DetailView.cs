/*
 * Shows one film or series and keeps it current. The constructor builds the long-lived controls
 * once and stacks the washed backdrop, the scrolling content and the overlay host. It then
 * subscribes to the page model, its main versions list and four shared Graph models before it
 * starts the load. Each property-change notification redraws only the pieces that depend on it,
 * mostly through ShowHeroText, which also refreshes the saved state, download button, version
 * label, status line, movie progress and facts. LayoutHero makes the hero follow the width.
 * Dispose must run when the page goes, to drop the subscriptions and stop any trailer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Debugging;
using Gardanor.Downloads;
using Gardanor.Local;
using Gardanor.Play;
using Gardanor.Theme;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using Color = Windows.UI.Color;
using IconElement = Microsoft.UI.Xaml.Controls.IconElement;
using Point = Windows.Foundation.Point;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace Gardanor.Screens;

/// A single title: the backdrop with title and play, a back button, the Versions panel, other videos in the
/// user's files, related titles, then a season's episodes. One per content.
public sealed partial class DetailView : Grid, IScrollReporter, IDisposable
{
    /// Whether the content has scrolled. Drives the shadow under the window title bar, like the sidebar's scroller.
    public bool IsScrolled => scroller.VerticalOffset > 2;

    /// <summary>
    /// The single source of what the page shows; the view reads it and writes back only PanelTarget
    /// and ChosenSeason.
    /// </summary>
    private readonly DetailModel model;
    private readonly Action back;
    /// <summary>
    /// Vertical scrolling only. IsScrolled treats an offset above 2 pixels as scrolled, so a tiny
    /// offset leaves the title bar shadow off.
    /// </summary>
    private readonly ScrollViewer scroller = new() { HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    // The backdrop again, washed out behind the top of the page.
    private readonly RemoteImage wash = new(null, 0) { Opacity = 0.45, VerticalAlignment = VerticalAlignment.Top };

    /// <summary>
    /// LayoutHero clears its rows and columns and rebuilds them whenever the width moves into
    /// another layout.
    /// </summary>
    private readonly Grid hero = new() { Margin = new Thickness(24, 0, 24, 0) };
    /// <summary>
    /// Added to the content only for shows.
    /// </summary>
    private readonly StackPanel episodes = new() { Spacing = 16, Margin = new Thickness(24, 0, 24, 0) };
    private readonly Shelf moreLikeThis = new("More like this");
    private readonly StackPanel otherVideos = new() { Spacing = 12, Margin = new Thickness(24, 0, 24, 0), Visibility = Visibility.Collapsed };
    /// <summary>
    /// The overlay layer for the Versions panel and its scrim; collapsed whenever no panel is open.
    /// </summary>
    private readonly Grid panelHost = new() { Visibility = Visibility.Collapsed };

    /// <summary>
    /// Created once and moved into the new tiles on each hero rebuild.
    /// </summary>
    private readonly RemoteImage backdrop = new(null, 12), poster = new(null, 12);
    private readonly TextBlock meta = Ui.Text(" ", "Meta", Ui.White(.75));
    private readonly TextBlock title = Ui.Sans(" ", 48, 700, Ui.White(1));
    private readonly TextBlock overview = Ui.Text(" ", "Body", Ui.White(.8));
    private readonly Button play;
    /// <summary>
    /// The verb comes from model.Verb; the version line beside it comes from SwapVersionLabel and
    /// sits in a border at 60% opacity.
    /// </summary>
    private readonly TextBlock playVerb = Ui.Sans("Play", 15, 600, Tokens.Brush("InvertFg"));
    private readonly TextBlock playVersion = Ui.Sans("", 15, 600, Tokens.Brush("InvertFg"));
    private readonly Button versions;
    /// <summary>
    /// Holds the number of sources in the main list, or nothing while there is no list.
    /// </summary>
    private readonly TextBlock versionsCount = Ui.Mono("", 13, false, Ui.White(.6));
    private readonly Button trailerButton;
    private readonly Button heart, later;
    /// <summary>
    /// Not null while a trailer is open. OpenTrailer refuses a second one, and CloseOverlay closes
    /// this before anything else.
    /// </summary>
    private TrailerPlayer? trailerPlayer;
    /// <summary>
    /// Hosts the hero download button; ShowDownload replaces its child or collapses it.
    /// </summary>
    private readonly Border download = new();
    /// <summary>
    /// ShowStatus styles it: filled for a version that plays at once, a hollow ring otherwise,
    /// hidden when there is no status line.
    /// </summary>
    private readonly Ellipse statusDot = new() { Width = 7, Height = 7, StrokeThickness = 1.5 };
    private readonly TextBlock statusText = Ui.Mono(" ", 13, false, Ui.White(.6));
    /// <summary>
    /// The film's watch progress, shown only when ShowMovieProgress finds a time left.
    /// </summary>
    private readonly StackPanel progress = new() { Orientation = Orientation.Horizontal, Spacing = 12, Visibility = Visibility.Collapsed };
    private readonly Grid upNext = new();
    private readonly StackPanel facts = new() { Spacing = 12 };
    /// <summary>
    /// The width the hero was last laid out for. -1 means never, which makes the next LayoutHero
    /// treat any width as a layout change.
    /// </summary>
    private double laidOutWidth = -1;
    /// <summary>
    /// Every panel and border built for the current hero layout, so the next rebuild can empty them
    /// and free the long-lived elements inside for their new parents.
    /// </summary>
    private readonly List<FrameworkElement> heroContainers = [];
    /// Set when this page was opened by expanding a poster; omitted when opened from the Home banner.
    public UIElement? MorphedFrom { get; init; }
    /// <summary>
    /// Guards the poster's landing animation so it runs only once, on the first layout.
    /// </summary>
    private bool morphed;
    /// <summary>
    /// The last downloads signature drawn, or null before any; an equal signature skips the redraw.
    /// </summary>
    private DownloadsSignature? downloadsShown;
    /// <summary>
    /// The sources add-on URL last acted on; null until the first signed-in reading.
    /// </summary>
    private string? sourceShown;

    /// Collapses the poster back into the element it expanded from.
    public void MorphBack() => Morph.Return(poster, MorphedFrom);

    public DetailView(DetailModel model, Action back)
    {
        this.model = model;
        this.back = back;
        Background = Tokens.Brush("Bg");

        // The backdrop behind the hero: the same image washed out wide, its bottom fading into the page
        var ambient = new Grid
        {
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Children =
            {
                wash,
                new Border { Background = new AcrylicBrush { TintColor = ((SolidColorBrush)Tokens.Brush("Bg")).Color, TintOpacity = 0.35, TintLuminosityOpacity = 0.4, FallbackColor = ((SolidColorBrush)Tokens.Brush("Bg")).Color } },
                new Border { Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
                    GradientStops =
                    {
                        new() { Offset = 0.0, Color = Color.FromArgb(0, ((SolidColorBrush)Tokens.Brush("Bg")).Color.R, ((SolidColorBrush)Tokens.Brush("Bg")).Color.G, ((SolidColorBrush)Tokens.Brush("Bg")).Color.B) },
                        new() { Offset = 0.55, Color = Color.FromArgb(110, ((SolidColorBrush)Tokens.Brush("Bg")).Color.R, ((SolidColorBrush)Tokens.Brush("Bg")).Color.G, ((SolidColorBrush)Tokens.Brush("Bg")).Color.B) },
                        new() { Offset = 1.0, Color = ((SolidColorBrush)Tokens.Brush("Bg")).Color }
                    }
                } }
            }
        };
        // Added first, so the scroller and the panel host draw over it.
        Children.Add(ambient);
        // Ten percent taller than the page: an 800-pixel page gets an 880-pixel backdrop layer.
        SizeChanged += (_, e) => ambient.Height = wash.Height = e.NewSize.Height * 1.1;

        play = new Button { Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryButton"] };
        var playRow = Ui.Row(8,
            Ui.Icon(Ui.Glyph.Play, 12, Tokens.Brush("InvertFg")),
            playVerb,
            new Border { Child = playVersion, Opacity = 0.6 });
        playRow.VerticalAlignment = VerticalAlignment.Center;
        play.Content = playRow;
        play.Click += (_, _) => PlayMain();
        // For a show the panel opens for the current episode; for a film the target passed is
        // null.
        versions = Ui.Button(Ui.Row(6,
                Ui.Sans("Versions", 15, 500, Ui.White(1)),
                versionsCount),
            "FrostedButton",
            () => model.OpenVersions(model.IsShow ? model.CurrentEpisode : null));
        // Season and episode are left null, so the toggle applies to the whole title, unlike the
        // season and episode bookmarks in the episode section.
        later = Ui.Button(Ui.Row(6,
                Ui.Bookmark(13, false, Ui.White(1)),
                Ui.Sans("Watch later", 15, 500, Ui.White(1))),
            "FrostedButton",
            () => Graph.Current.Library.ToggleWatchLater(new LaterTarget(model.Ref.Category, model.Ref.TmdbId, null, null), null));
        // A round button with a glyph and no label
        heart = Ui.Button(Ui.Icon("\uEB51", 15, Ui.White(1)), "FrostedButton", () => Graph.Current.Library.ToggleFavorite(model.Ref.Category, model.Ref.TmdbId), "Favorite");
        // A width of 38 with a corner radius of half that makes the button a circle.
        heart.Width = 38;
        heart.Padding = new Thickness(0);
        heart.CornerRadius = new CornerRadius(19);
        heart.VerticalAlignment = VerticalAlignment.Center;
        // Sits over the poster tile
        trailerButton = TrailerButton();

        title.CharacterSpacing = -25;
        title.TextWrapping = TextWrapping.Wrap;
        title.MaxLines = 2;
        overview.TextWrapping = TextWrapping.Wrap;
        overview.MaxLines = 3;
        overview.MaxWidth = 560;
        overview.HorizontalAlignment = HorizontalAlignment.Left;

        // Calls the back action passed to the constructor.
        var backButton = Ui.Button(Ui.Row(6, Ui.Icon(Ui.Glyph.Back, 11, Tokens.Brush("Fg")), Ui.Sans("Back", 13)),
            "BaseButton", back, "Back (Alt+Left)");
        backButton.Height = 30;
        backButton.Padding = new Thickness(12, 0, 12, 0);
        backButton.Background = Tokens.Brush("Frosted");
        backButton.BorderBrush = Tokens.Brush("Line");
        backButton.BorderThickness = new Thickness(1);
        backButton.HorizontalAlignment = HorizontalAlignment.Left;
        backButton.Margin = new Thickness(24, 0, 0, 0);

        // The scroller covers the page. The panel sits after it so it draws over the content
        // instead of being laid out inside it and pushing the rows down.
        var content = new StackPanel { Spacing = 24, Padding = new Thickness(0, 68, 0, 48) };
        content.Children.Add(backButton);
        content.Children.Add(hero);
        // Films never get the episodes section; ShowEpisodes also returns early for them.
        if (model.IsShow) content.Children.Add(episodes);
        content.Children.Add(otherVideos);
        content.Children.Add(moreLikeThis);
        // Stays hidden until the model reports at least one recommendation.
        moreLikeThis.Visibility = Visibility.Collapsed;
        scroller.Content = content;
        Children.Add(scroller);
        // Added last, so an open Versions panel draws over the scroller and the backdrop.
        Children.Add(panelHost);
        // Tells the main window whether to draw the shadow under its title bar.
        scroller.ViewChanged += (_, _) => App.Window?.SetScrolled(IsScrolled);
        // The hero gets the page width minus its 24-pixel margins on each side, so a 1200-wide
        // page lays out for 1152.
        SizeChanged += (_, e) => LayoutHero(e.NewSize.Width - 48);
        // Every subscription here must be undone in Dispose. The Graph models are shared, and a
        // handler left on them keeps referencing this view.
        model.PropertyChanged += OnModelChanged;
        model.Main.PropertyChanged += OnMainChanged;
        Graph.Current.Account.PropertyChanged += OnAccountChanged;
        Graph.Current.Files.PropertyChanged += OnFilesChanged;
        Graph.Current.Library.PropertyChanged += OnLibraryChanged;
        Graph.Current.Downloads.PropertyChanged += OnDownloadsChanged;
        // Draws placeholders right away, before any data has loaded.
        ShowHeroText(); ShowEpisodes();
        // Started only after the handlers are attached, so the model's notifications during
        // loading reach the view.
        Log.Run(LoadAsync());
    }

    private async Task LoadAsync()
    {
        await model.LoadAsync();
        // Developer switches that open the Versions panel or the trailer once loading has
        // finished.
        if (DevTools.OpenVersions) model.OpenVersions(model.IsShow ? model.CurrentEpisode : null);
        if (DevTools.OpenTrailer) OpenTrailer();
    }

    /// Re-reads watch progress when coming back from the player.
    public void Refresh() => Log.Run(model.RefreshProgressAsync());

    /// Escape: close the trailer first, then the Versions panel.
    public bool CloseOverlay()
    {
        // Trailer first, then the panel. Returns false when neither was open, so the caller can
        // handle Escape some other way.
        if (trailerPlayer is not null) { CloseTrailer(); return true; }
        if (model.PanelTarget is null) return false;
        // Clearing the target raises a change that ShowPanel turns into the closing fade.
        model.PanelTarget = null;
        return true;
    }

    /// Tear down the model subscriptions the view registered on Graph.
    public void Dispose()
    {
        model.PropertyChanged -= OnModelChanged;
        model.Main.PropertyChanged -= OnMainChanged;
        Graph.Current.Account.PropertyChanged -= OnAccountChanged;
        Graph.Current.Files.PropertyChanged -= OnFilesChanged;
        Graph.Current.Library.PropertyChanged -= OnLibraryChanged;
        Graph.Current.Downloads.PropertyChanged -= OnDownloadsChanged;
        // Also stops a trailer that is still open.
        trailerPlayer?.Stop();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // A loaded or failed detail can change almost everything in the hero.
            case nameof(DetailModel.Detail):
            case nameof(DetailModel.Failed):
                ShowOtherVideos();
                ShowHeroText();
                // Forgets the laid-out width so the following call rebuilds every tile even when
                // the width has not changed.
                laidOutWidth = -1;
                LayoutHero(ActualWidth - 48);
                break;
            // New progress can change the verb, the version label, the up next card and the
            // episode tiles.
            case nameof(DetailModel.ProgressRows):
                SwapVersionLabel();
                ShowHeroText();
                ShowUpNext();
                ShowEpisodes();
                break;
            // The up next card needs the loaded season for its episode name and still.
            case nameof(DetailModel.SeasonData):
                ShowUpNext();
                ShowEpisodes();
                break;
            case nameof(DetailModel.ChosenSeason):
                ShowEpisodes();
                break;
            case nameof(DetailModel.Recommendations):
                // Recommendations replace the shelf's items, and the shelf shows only when there
                // is at least one.
                moreLikeThis.SetItems(model.Recommendations.Select<MediaItem, FrameworkElement>(BackdropCard.Make));
                moreLikeThis.Visibility = model.Recommendations.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                break;
            case nameof(DetailModel.FrozenLabel):
                SwapVersionLabel();
                break;
            case nameof(DetailModel.PanelTarget):
                ShowPanel();
                break;
        }
    }

    // The main versions list: its count on the Versions button, and the status line.
    private void OnMainChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change in Loading updates the frozen label and may autoplay; every notification
        // refreshes the count and the status.
        if (e.PropertyName == nameof(model.Main.Loading))
        {
            model.UpdateFrozenLabel();
            // Autoplay is a developer switch. It fires when loading ends with a best version, and
            // never while the player is already open.
            if (!model.Main.Loading && model.Main.Best is not null && !Graph.Current.Player.IsOpen && DevTools.Autoplay)
                PlayMain();
        }
        versionsCount.Text = model.Main.List is { } list ? list.Sources.Count.ToString() : "";
        ShowStatus();
    }

    // The text, images and buttons that follow the loaded detail.
    private void ShowHeroText()
    {
        var detail = model.Detail;
        backdrop.Url = detail?.BackdropUrl;
        poster.Url = detail?.PosterUrl;
        wash.Url = detail?.BackdropUrl;
        // A space stands in for a missing title.
        title.Text = model.Title.Length > 0 ? model.Title : " ";
        // With no overview, shows an error line after a failed load and a space otherwise.
        overview.Text = detail?.Overview ?? (model.Failed ? "Could not load this title." : " ");
        if (detail is not null)
        {
            // Films show their runtime. Shows show their season count, so 1 becomes "1 season" and
            // 4 becomes "4 seasons", or nothing when the count is unknown.
            var length = !model.IsShow ? Format.Runtime(detail.RuntimeMinutes) :
                detail.SeasonCount is { } count ? (count == 1 ? "1 season" : $"{count} seasons") : null;
            meta.Text = Format.Dots(Format.Kind(detail.Category), Format.Year(detail.ReleaseDate), length);
        }
        playVerb.Text = model.Verb;
        play.IsEnabled = detail is not null;
        // For a show, Versions also needs a current episode, since the panel opens for it.
        versions.IsEnabled = detail is not null && (!model.IsShow || model.CurrentEpisode is not null);
        trailerButton.Visibility = model.TrailerKey is null ? Visibility.Collapsed : Visibility.Visible;
        ShowSaved();
        ShowDownload();
        // No entrance animation here, because this runs on every hero redraw.
        SwapVersionLabel(false);
        ShowStatus();
        ShowMovieProgress();
        ShowFacts();
    }
}
