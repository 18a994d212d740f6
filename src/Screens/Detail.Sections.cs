/*
 * Keeps the parts of the title page that depend on shared state in step with it, and builds the
 * hero for the current width. Downloads, the library, local files and the account each raise
 * changes that redraw the saved buttons, download button, version label, status line and episode
 * grid. The version label and the status line check sources in the same order: a finished
 * download, the user's own file, being offline, a streaming service, then the best version found.
 * LayoutHero picks one of three layouts and builds fresh tiles, moving the long-lived controls
 * into them with Detach, and heroContainers records those tiles so the next rebuild can empty
 * them. The episode grid and the up next card are rebuilt whole on every change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Downloads;
using Gardanor.Local;
using Gardanor.Play;
using Gardanor.Theme;

namespace Gardanor.Screens;

/// Downloads, the saved state, the version label and status line, and building the page.
public sealed partial class DetailView
{
    // A download of this title changed: refresh what shows it, unless nothing visible moved.
    private void OnDownloadsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every download of this title, film or episodes alike, since the episode tiles show them
        // too.
        var forTitle = Graph.Current.Downloads.OfTitle(model.Ref.Category, model.Ref.TmdbId);
        // One entry per download: id, state, whole percent, prepare progress and message. A
        // fraction moving from 0.421 to 0.428 gives 42 both times, so the text is equal and
        // nothing is redrawn.
        var downloadsSignature = new DownloadsSignature(string.Join("|", forTitle.Select(i => $"{i.Id}:{i.State}:{(int)(i.Fraction * 100)}:{i.PrepareProgress}:{i.Message}")));
        // Record equality compares the Text strings, so an unchanged picture returns here.
        if (downloadsSignature == downloadsShown) return;
        downloadsShown = downloadsSignature;
        ShowDownload();
        SwapVersionLabel();
        ShowStatus();
        ShowEpisodes();
    }

    /// <summary>
    /// The current episode for a show, or the title itself for a film; the hero download button and
    /// status line both use this.
    /// </summary>
    private PlayTarget MainTarget => model.Target(model.IsShow ? model.CurrentEpisode : null);
    // The finished download the main play target would play, if any.
    private DownloadItem? MainDownloaded => model.Detail is null ? null : Graph.Current.Downloads.Playable(MainTarget);
    private bool CanDownload(PlayTarget target)
    {
        // Nothing is downloadable when the downloads feature is unavailable on this PC.
        if (!Downloads.Downloads.IsAvailable) return false;
        var file = Graph.Current.Files.FileFor(target);
        // A target whose file sits in a folder with no Nas value is refused; having no file, or a
        // file in a folder with a Nas value, still allows a download.
        if (file?.Folder is { Nas: null }) return false;
        return true;
    }

    // What the downloads of this title looked like when last shown.
    private sealed record DownloadsSignature(string Text);

    private void ShowDownload()
    {
        var target = MainTarget;
        // Hidden until the detail loads, and whenever the main target cannot be downloaded.
        download.Visibility = model.Detail is not null && CanDownload(target) ? Visibility.Visible : Visibility.Collapsed;
        if (download.Visibility == Visibility.Collapsed) return;
        // The button gets the current download item for the target, which may be null, and starts
        // a download with no chosen source.
        download.Child = DownloadViews.HeroButton(Graph.Current.Downloads.Item(target), anchor => StartDownload(anchor, target, null));
    }

    // Asks how to download, then downloads the given source, or the best one when there is none.
    // The detail is taken now, as it is when the button was pressed.
    private void StartDownload(FrameworkElement anchor, PlayTarget target, StreamSource? source)
    {
        // Captured before the prompt opens, so a model change while the user decides does not
        // change what gets downloaded.
        var detail = model.Detail;
        DownloadChoice.Ask(anchor, target.Category,
            () => Graph.Current.Downloads.Download(target, source, detail),
            () => [(target with { Title = model.Title }, source!)]);
    }

    // A whole season: the list offered holds the episodes that have aired by today, each without a chosen source.
    private void StartSeason(FrameworkElement anchor, SeasonDetail season)
    {
        var detail = model.Detail;
        // A season download needs the title's detail; without it the press does nothing.
        if (detail is null) return;
        // Year-month-day with zero padding, so an ordinal string comparison with AirDate orders
        // the same way as the dates do.
        var today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        DownloadChoice.Ask(anchor, detail.Category,
            () => Graph.Current.Downloads.DownloadSeason(season, detail),
            () => season.Episodes.Where(e => e.AirDate is { } aired && string.CompareOrdinal(aired, today) <= 0)
                .OrderBy(e => e.EpisodeNumber)
                .Select(e => (new PlayTarget(detail.Category, detail.Id, detail.Title, season.SeasonNumber, e.EpisodeNumber, e.Name), (StreamSource?)null))
                .ToList());
    }

    private void OnLibraryChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to the library itself matters here.
        if (e.PropertyName != nameof(LibraryModel.Library)) return;
        ShowSaved();
        // The episode section shows the season's Watch later button and the per-episode bookmarks,
        // so it is rebuilt too.
        ShowEpisodes();
    }

    private void ShowSaved()
    {
        var library = Graph.Current.Library;
        var favorite = library.IsFavorite(model.Ref.Category, model.Ref.TmdbId);
        var watchLater = library.IsInWatchLater(new LaterTarget(model.Ref.Category, model.Ref.TmdbId, null, null));
        // The casts rely on the content built in the constructor: an icon for the heart and a row
        // for Watch later.
        var heartIcon = (FontIcon)heart.Content;
        var row = (StackPanel)later.Content;

        // Pop on the transition, not on every refresh.
        if (heartIcon.Glyph != (favorite ? "\uEB52" : "\uEB51"))
            Pop(heartIcon);
        heartIcon.Glyph = favorite ? "\uEB52" : "\uEB51";
        // Tag holds the last watch-later state shown. It is null before the first showing, so that
        // first icon appears without a pop.
        if (row.Tag as bool? != watchLater)
        {
            var icon = Ui.Bookmark(13, watchLater, Ui.White(1));
            // The bookmark is swapped for a new one in the row's first slot rather than restyled.
            row.Children[0] = icon;
            if (row.Tag is not null) Pop(icon);
            row.Tag = watchLater;
        }
        ToolTipService.SetToolTip(heart, favorite ? "Remove from Favorites" : "Add to Favorites");
    }

    // A short scale up and back down when an icon changes state.
    private static void Pop(FrameworkElement icon)
    {
        // Skipped entirely when reduced motion is on.
        if (Motion.Reduced) return;
        // Scales about the point (8, 8), near the middle of icons this size, and replaces any
        // transform the icon already had.
        var scale = new ScaleTransform { CenterX = 8, CenterY = 8 };
        icon.RenderTransform = scale;
        foreach (var axis in new[] { "ScaleX", "ScaleY" })
        {
            var animation = new DoubleAnimationUsingKeyFrames();
            // 1 to 1.25 over 100 ms and back to 1 by 200 ms, the same on both axes.
            animation.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = 1 });
            animation.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(100), Value = 1.25 });
            animation.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(200), Value = 1 });
            Motion.Run(scale, axis, animation);
        }
    }

    private void OnFilesChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only folder, added-file and drive changes can change which files belong to this title.
        if (e.PropertyName is not (nameof(LocalFiles.Folders) or nameof(LocalFiles.Added) or nameof(LocalFiles.Drives))) return;
        ShowDownload(); SwapVersionLabel(); ShowStatus(); ShowEpisodes();
        // The other videos list also comes from the folders and added files.
        ShowOtherVideos();
    }

    // Whether the main target plays from the user's own files.
    private bool MainIsLocal => model.Detail is not null && Graph.Current.Files.Has(model.Target(model.IsShow ? model.CurrentEpisode : null));

    /// The sources add-on changed: look the versions up again, since what was picked may no longer be
    /// what the Best source decision would produce.
    private void OnAccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The add-on URL decides where versions come from.
        var url = Graph.Current.Account.SourcesAddonUrl;
        // Acts only when signed in and only when the URL differs from the one last handled.
        if (Graph.Current.Account.Me is not null && url != sourceShown)
        {
            // The first reading establishes the page's source; on the load the model kicks off itself.
            var firstTime = sourceShown is null && model.Main.Target is null;
            sourceShown = url;
            if (!firstTime) model.AfterPickChange();
        }
        // The version label and the status are refreshed on every account change, since sign-in or
        // the active service may have changed.
        SwapVersionLabel();
        ShowStatus();
    }

    // The version line inside the play button.
    private void SwapVersionLabel(bool animate = true)
    {
        var account = Graph.Current.Account;
        // For a finished download, takes the part of its version label before the first " · " and
        // adds "on this PC".
        var local = MainDownloaded is { } d ? Format.Dots(d.Source is { } source ? Versions.Label(source).Split(" · ")[0] : null, "on this PC") : null;
        // The order is: finished download, own files, the frozen label, then the searching text
        // when signed out or a service is active, and otherwise nothing.
        var label = local ?? (MainIsLocal ? "From your files" :
            model.FrozenLabel ?? (account.Me is null || account.ActiveService is not null ? "Finding the best version…" : ""));
        // A no-op when the text is unchanged, so the entrance animation does not replay on every
        // notification.
        if (playVersion.Text == label) return;
        playVersion.Text = label;
        if (animate)
            Motion.Enter(playVersion, 4, Motion.Medium);
    }

    // Same resolution the play button runs with, so the line never promises what a press would not start; the grey dot otherwise.
    private void ShowStatus()
    {
        var (instant, line) = Status();
        // An empty line becomes a space with the dot hidden.
        statusText.Text = line.Length == 0 ? " " : line;
        statusDot.Opacity = line.Length == 0 ? 0 : 1;
        // Instant gets a filled dot in the Instant colour; anything else gets a hollow grey ring.
        statusDot.Stroke = instant ? Tokens.Brush("Instant") : Ui.White(.5);
        statusDot.Fill = instant ? Tokens.Brush("Instant") : null;
    }

    private (bool Instant, string Text) Status()
    {
        var account = Graph.Current.Account;
        var downloaded = MainDownloaded;
        // A finished download wins, with its spec line when the download knows its source.
        if (downloaded is not null) return (true, Format.Dots("On this PC", downloaded.Source is { } source ? Versions.SpecLine(source) : null));
        if (MainIsLocal) return (true, "Plays from your files");
        // Offline rules out streaming, so only downloads can play.
        if (model.Offline) return (false, "Offline · only downloads play");
        // No active service: nothing is shown when signed out, a prompt otherwise.
        if (account.ActiveService is not { } service) return (false, account.Me is null ? "" : "Needs a streaming service to play");

        var serviceName = Versions.ServiceName(service);
        var best = model.Main.Best;
        // With no best version, says Checking while the list loads or before it has a target;
        // otherwise it says whether a source is missing or nothing was found.
        if (best is null) return (false, model.Main.Loading || model.Main.Target is null ? "Checking " + serviceName + "…" :
            account.NeedsSource ? "Add a source to see versions" : "No versions found yet");
        // The suffix tells the user whether the best version is their own pick for this title or
        // matches a pick carried over.
        var match = Versions.MatchOf(best, model.Main.List?.Pick) switch
        {
            Versions.PickMatch.Pick => " · your pick for this title",
            Versions.PickMatch.Carried => " · matches your pick",
            _ => ""
        };
        // Names the service that actually plays it, chosen with the user's service order, falling
        // back to the active service.
        if (best.IsInstant) return (true, "Instant on " + Versions.ServiceName(Versions.PlayService(best, account.ServiceOrder) ?? service) + match);
        return (false, "Downloads to " + serviceName + " first" + match);
    }

    // What the title page knows about the movie's own position.
    private void ShowMovieProgress()
    {
        progress.Children.Clear();
        // Hidden when the film has no progress row or TimeLeft gives nothing.
        if (model.MovieProgress is not { } row ||
            Format.TimeLeft(row.PositionSeconds, row.DurationSeconds) is not { } left)
        {
            progress.Visibility = Visibility.Collapsed;
            return;
        }
        var fraction = Format.Progress(row.PositionSeconds, row.DurationSeconds);
        var bar = CardFrame.ProgressLine(fraction, Tokens.Brush("Accent"), Ui.White(.2));
        bar.Width = 220;
        bar.VerticalAlignment = VerticalAlignment.Center;
        progress.Children.Add(bar);
        // The percentage is truncated, so a fraction of 0.426 shows as "42%".
        progress.Children.Add(Ui.Mono(Format.Dots($"{(int)(fraction * 100)}%", left), 13, false, Ui.White(.6)));
        progress.Visibility = Visibility.Visible;
    }
    #region Page building
    // Rebuilt when the window crosses a width: each element lives in exactly one place at a time.
    private StackPanel HeroText()
    {
        // A XAML element can have only one parent, so each long-lived element is taken out of its
        // old container before it goes into a new one.
        Detach(meta, title, overview);
        Detach(progress, heart);

        // The buttons wrap to a second row instead of overflowing
        var buttons = new WrapRow { Gap = 8 };
        Detach(play, versions, later, download);
        buttons.Children.Add(play); buttons.Children.Add(versions);
        buttons.Children.Add(later);
        buttons.Children.Add(download);
        buttons.Margin = new Thickness(0, 4, 0, 0);
        // Which version and where it stands: a dot and a line under the buttons
        Detach(statusDot, statusText);
        var status = Ui.Row(6, statusDot, statusText);
        statusDot.VerticalAlignment = VerticalAlignment.Center;

        // The favourite hangs off the title's right
        var titleRow = new Grid { ColumnSpacing = 12 };
        // Both columns size to content, so the heart sits right after the title instead of at the
        // far edge.
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(title);
        Grid.SetColumn(heart, 1);
        titleRow.Children.Add(heart);

        var column = Ui.Column(12, meta, titleRow, overview, buttons, status, progress);
        // Records the new containers so the next rebuild can empty them.
        heroContainers.AddRange([buttons, status, titleRow, column]);
        return column;
    }
    /// Takes each element out of whatever panel or border holds it, so it can be placed again.
    private static void Detach(params FrameworkElement[] elements)
    {
        foreach (var element in elements)
        {
            // Falls back to the visual parent when Parent is not set.
            var parent = element.Parent ?? Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element);
            // Only panels and borders are handled; a border is cleared only when its child is this
            // element.
            if (parent is Panel panel) panel.Children.Remove(element);
            else if (parent is Border { Child: var child } border && child == element) border.Child = null;
        }
    }

    // The backdrop, darkened towards the bottom and the left, with the hero text over it.
    private Grid BackdropTile()
    {
        Detach(backdrop);
        var tile = new Grid { CornerRadius = new CornerRadius(12) };
        heroContainers.Add(tile);
        tile.Children.Add(backdrop);
        // The gradient darkens towards the bottom, where the hero text sits.
        tile.Children.Add(new Border { Background = Ui.Shade((0, 0), (.2, 0), (.55, .45), (1, .85)) });
        tile.Children.Add(new Border { Background = Ui.ShadeFromLeft(.45, .5) });
        // The hero text is pinned to the bottom of the backdrop with a 24-pixel inset.
        var text = HeroText();
        text.VerticalAlignment = VerticalAlignment.Bottom;
        text.Margin = new Thickness(24);
        tile.Children.Add(text);
        return tile;
    }

    private void LayoutHero(double width)
    {
        // Ignores a zero or negative width, and any change under one pixel.
        if (width <= 0 || Math.Abs(width - laidOutWidth) < 1) return;
        // At 1100 or more, backdrop, poster and a side column; from 672, backdrop and poster over
        // a second row; below that, the stacked layout. A previous width of -1 maps to -1, so the
        // first call always counts as a change.
        var columns = width >= 1100 ? 2 : width >= 672 ? 1 : 0;
        var previousColumns = laidOutWidth >= 1100 ? 2 : laidOutWidth >= 672 ? 1 : laidOutWidth < 0 ? -1 : 0;
        // Clamped between 420 and 540. A width of 1300 gives 468 and a poster column of 312,
        // keeping 2:3; a width of 800 gives 288, raised to 420, with a poster of 280.
        var height = Math.Min(540, Math.Max(420, width * 0.36));
        var panelWidth = Math.Round(height * 2 / 3);
        // The stacked layout's backdrop row is at least 420 pixels and grows with the width: 500
        // gives 450.
        var stackedHeight = Math.Max(420, width * 0.9);
        var layoutChanged = columns != previousColumns;
        laidOutWidth = width;
        // On a resize within the same layout only resize the tracks, so the tiles and a playing trailer stay
        if (!layoutChanged && hero.Children.Count > 0)
        {
            if (columns == 2) { hero.Height = height; hero.ColumnDefinitions[1].Width = new GridLength(panelWidth); }
            else if (columns == 1) { hero.RowDefinitions[0].Height = new GridLength(height); if (hero.ColumnDefinitions.Count > 1) hero.ColumnDefinitions[1].Width = new GridLength(panelWidth); }
            else hero.RowDefinitions[0].Height = new GridLength(stackedHeight);
            return;
        }
        // Empties every old container so the long-lived controls can move into the new ones.
        foreach (var detached in heroContainers)
            if (detached is Panel panel) panel.Children.Clear();
            else if (detached is Border border) border.Child = null;
        heroContainers.Clear();
        // The trailer's grid cell is about to go, so the trailer is stopped and dropped.
        trailerPlayer?.Stop();
        trailerPlayer = null;
        hero.Children.Clear();
        hero.RowDefinitions.Clear();
        hero.ColumnDefinitions.Clear();
        // NaN lets the grid size to its content again.
        hero.Height = double.NaN;
        hero.RowSpacing = hero.ColumnSpacing = 14;
        // Up next is long-lived and not recorded in heroContainers, so it is detached on its own.
        Detach(upNext);
        if (columns == 2)
        {
            hero.Height = height;
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(panelWidth) });
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            hero.Children.Add(BackdropTile());
            Place(PosterTile(), 0, 1);
            // Up next over the facts, together in the third column.
            var side = new Grid { RowSpacing = 14 };
            heroContainers.Add(side);
            if (model.IsShow)
            {
                // For shows the side column splits 42 to 58 with up next above the facts; for
                // films the facts stand alone in the first row.
                side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.42, GridUnitType.Star) });
                side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.58, GridUnitType.Star) });
                side.Children.Add(upNext);
            }
            var factsTile = FactsTile();
            Grid.SetRow(factsTile, model.IsShow ? 1 : 0);
            side.Children.Add(factsTile);
            Place(side, 0, 2);
        }
        else if (columns == 1)
        {
            // The backdrop row, then a 240-pixel row for up next and the facts, spanning both
            // columns.
            hero.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height) });
            hero.RowDefinitions.Add(new RowDefinition { Height = new GridLength(240) });
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(panelWidth) });
            hero.Children.Add(BackdropTile());
            Place(PosterTile(), 0, 1);

            // Up next and the facts side by side in a second row under the backdrop and poster.
            var middle = new Grid { ColumnSpacing = 14 };
            heroContainers.Add(middle);
            middle.ColumnDefinitions.Add(new ColumnDefinition());
            if (model.IsShow)
            {
                middle.ColumnDefinitions.Add(new ColumnDefinition());
                middle.Children.Add(upNext);
            }
            var factsTile = FactsTile();
            Grid.SetColumn(factsTile, model.IsShow ? 1 : 0);
            middle.Children.Add(factsTile);
            Place(middle, 1, 0, 2);
        }
        else
        {
            // The backdrop row, then a 198-pixel row, a 2:3 poster 132 wide.
            hero.RowDefinitions.Add(new RowDefinition { Height = new GridLength(stackedHeight) });
            hero.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Math.Round(132 * 1.5)) });
            if (model.IsShow)
                hero.RowDefinitions.Add(new RowDefinition { Height = new GridLength(136) });
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Place(BackdropTile(), 0, 0, 2);
            Place(PosterTile(), 1, 0);
            Place(FactsTile(), 1, 1);
            if (model.IsShow)
                Place(upNext, 2, 0, 2);
        }
        // The new layout has an empty up next slot, so it is refilled here.
        ShowUpNext();
        // Only a page opened from a poster lands it, and only on its first layout.
        if (!morphed && MorphedFrom is not null) { morphed = true; Morph.Land(poster); }
    }

    private Grid PosterTile()
    {
        // The trailer button lies over the whole poster.
        Detach(poster, trailerButton);
        var tile = new Grid { CornerRadius = new CornerRadius(12) };
        heroContainers.Add(tile);
        tile.Children.Add(poster);
        tile.Children.Add(trailerButton);
        return tile;
    }

    // The Trailer button over the poster tile: a round play button with a label that lights up on hover and focus.
    private Button TrailerButton()
    {
        // A 64-pixel ring around a 52-pixel pill; the ring and the label stay invisible until
        // hover or focus.
        var ring = new Ellipse { Width = 64, Height = 64, Stroke = Ui.White(0.6), StrokeThickness = 1.5, Opacity = 0 };
        var pill = new Grid { Width = 52, Height = 52 };
        var fill = new Ellipse { Fill = Tokens.Brush("Glass") };
        pill.Children.Add(fill);
        var glyph = Ui.Icon(Ui.Glyph.Play, 16, Ui.White(1));
        // The glyph's three-pixel shift lives on the glyph: Center would pull it back to the middle
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        glyph.Margin = new Thickness(3, 0, 0, 0);
        pill.Children.Add(glyph);
        var circle = new Grid { Width = 64, Height = 64 };
        circle.Children.Add(ring);
        pill.HorizontalAlignment = HorizontalAlignment.Center;
        pill.VerticalAlignment = VerticalAlignment.Center;
        circle.Children.Add(pill);
        var label = Ui.Sans("Trailer", 13, 600, Ui.White(1));
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.Opacity = 0;
        var unit = Ui.Column(8, circle, label);
        unit.HorizontalAlignment = HorizontalAlignment.Center;
        unit.VerticalAlignment = VerticalAlignment.Center;

        // A fully transparent background, not null: a button with Background="{x:Null}" does not hit-test transparent pixels
        var shade = new Border { Background = Ui.Black(0.25), Opacity = 0 };
        // The shade darkens the poster on hover, under the ring and label.
        var inner = new Grid { Background = new SolidColorBrush(Colors.Transparent), Children = { shade, unit } };

        // The scrim, the ring and the label fade together; the pill goes solid and the glyph inverts
        void Show(bool on)
        {
            // The poster also zooms while the button is hovered or focused.
            poster.Zoomed = on;
            Motion.Fade(shade, on ? 1 : 0, Motion.Medium);
            Motion.Fade(ring, on ? 1 : 0, Motion.Medium);
            Motion.Fade(label, on ? 1 : 0, Motion.Medium);
            fill.Fill = on ? Ui.White(1) : Tokens.Brush("Glass");
            glyph.Foreground = on ? Ui.Black(1) : Ui.White(1);
        }

        // Stretched over the whole tile, so the entire poster is the hover and click area.
        var button = new Button { Content = inner, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BaseButton"],
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        AutomationProperties.SetName(button, "Play the trailer");
        // Pointer and keyboard focus light it up the same way.
        button.PointerEntered += (_, _) => Show(true);
        button.PointerExited += (_, _) => Show(false);
        button.GotFocus += (_, _) => Show(true);
        button.LostFocus += (_, _) => Show(false);
        button.Click += (_, _) => OpenTrailer();
        return button;
    }

    private void Place(FrameworkElement element, int row, int column, int columnSpan = 1)
    {
        // Sets the row, column and span before adding the element, so it lands in its cell.
        Grid.SetRow(element, row); Grid.SetColumn(element, column); Grid.SetColumnSpan(element, columnSpan);
        hero.Children.Add(element);
    }

    private Border FactsTile()
    {
        // Detached first because the facts panel moves between tiles across layouts.
        Detach(facts);
        var tile = new Border { Child = facts, Padding = new Thickness(16), Background = Tokens.Brush("SurfaceTranslucent"),
            BorderBrush = Tokens.Brush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12) };
        heroContainers.Add(tile);
        // Refilled right away so the new tile is not empty.
        ShowFacts();
        return tile;
    }

    private void ShowFacts()
    {
        facts.Children.Clear();
        var detail = model.Detail;
        // Stays empty until the detail loads.
        if (detail is null) return;

        // Rating and age rating
        var meta = new Grid();
        // Rating, then the certification to its right as a small bordered chip.
        if (detail.Rating > 0)
        {
            // Always one decimal with a period: 7.46 shows as 7.5.
            var number = Ui.Sans(detail.Rating.ToString("0.0", CultureInfo.InvariantCulture), 34, 600);
            // Tabular numerals give every digit the same width.
            Typography.SetNumeralAlignment(number, FontNumeralAlignment.Tabular);
            var score = Ui.Row(2, number, Ui.Text("/10", "Meta"));
            ((TextBlock)score.Children[1]).VerticalAlignment = VerticalAlignment.Bottom;
            // Lifts the label off the bottom, towards the figure's baseline.
            ((TextBlock)score.Children[1]).Margin = new Thickness(0, 0, 0, 6);
            // The score and the certification share one cell: the score on the left, the chip
            // aligned right.
            meta.Children.Add(score);
        }
        if (detail.Certification is { } certification)
        {
            meta.Children.Add(new Border { Child = Ui.Mono(certification, 12, false, Tokens.Brush("Fg2")), BorderBrush = Tokens.Brush("Line"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
        }
        facts.Children.Add(meta);

        var table = new StackPanel();
        // One row per fact, with the label sized to fit and the value right-aligned, wrapped to at
        // most two lines, and a rule above each row.
        foreach (var (label, value) in model.Facts)
        {
            var row = new Grid { Padding = new Thickness(0, 8, 0, 8), BorderBrush = Tokens.Brush("Line"),
                BorderThickness = new Thickness(0, 1, 0, 0), ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(Ui.Text(label, "Meta"));
            var cell = Ui.Text(value, "Meta", Tokens.Brush("Fg"));
            cell.TextAlignment = TextAlignment.Right;
            cell.TextWrapping = TextWrapping.Wrap;
            cell.MaxLines = 2;
            Grid.SetColumn(cell, 1);
            row.Children.Add(cell);
            table.Children.Add(row);
        }
        // Lets a long table scroll inside the tile without showing a scrollbar.
        var scroller = new ScrollViewer { Content = table, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
        facts.Children.Add(scroller);

        // Up to three genres as chips
        if (detail.Genres.Count > 0)
        {
            var genres = new FitRow { Gap = 6 };
            // Only the first three genres: a title with five shows three.
            foreach (var g in detail.Genres.Take(3))
                genres.Children.Add(new Border { Child = Ui.Text(g, "Caption", Tokens.Brush("Fg2")),
                    Background = Tokens.Brush("Surface2"), CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 3, 8, 3) });
            facts.Children.Add(genres);
        }
    }

    private void ShowUpNext()
    {
        upNext.Children.Clear();
        // Films leave the card empty.
        if (!model.IsShow) return;

        var current = model.CurrentEpisode;
        // The episode's details come only from the loaded season, and only when that season is the
        // current episode's.
        var episode = current is not null && model.SeasonData?.SeasonNumber == current.Season ?
            model.SeasonData.Episodes.FirstOrDefault(e => e.EpisodeNumber == current.Episode) : null;
        // Continue when there is a resume point, Up next when any progress exists in a season
        // above 0, otherwise Start.
        var label = current?.ResumeAt is not null ? "Continue" : model.ProgressRows?.Any(row => row.Season > 0) == true ? "Up next" : "Start";
        // Falls back to the title's backdrop when the episode has no still or is not loaded.
        var still = episode?.StillUrl ?? model.Detail?.BackdropUrl;
        var image = new RemoteImage(still, 12);
        var inner = new Grid { CornerRadius = new CornerRadius(12) };
        inner.Children.Add(image);
        inner.Children.Add(new Border { Background = Ui.Shade((0.5, 0), (1, .8)) });

        var text = Ui.Text(current is null ? " " : label + " · " + Format.EpisodeCode(current.Season, current.Episode), "Caption", Ui.White(.75));
        var title = Ui.Sans(episode?.Name ?? " ", 15, 600, Ui.White(1));
        var caption = Ui.Column(2, text, title);
        caption.VerticalAlignment = VerticalAlignment.Bottom;
        caption.Margin = new Thickness(16);
        inner.Children.Add(caption);

        // Progress on the still, like the episode grid
        if (current is not null)
        {
            // A progress line only for an episode started and not finished.
            if (model.Progress(current.Season, current.Episode) is { Completed: false } row)
            {
                var line = CardFrame.ProgressLine(Format.Progress(row.PositionSeconds, row.DurationSeconds),
                    Tokens.Brush("Accent"), new SolidColorBrush(Colors.Transparent));
                line.VerticalAlignment = VerticalAlignment.Bottom;
                inner.Children.Add(line);
            }
        }

        // The card is disabled when there is no current episode.
        var button = CardFrame.Make(inner, image, () => { if (current is not null) PlayEpisode(current); }, 12);
        button.IsEnabled = current is not null;
        upNext.Children.Add(button);
    }

    // The season tabs, the season's Watch later and download buttons, then its episodes, or placeholders while it loads.
    private void ShowEpisodes()
    {
        // Only shows have an episode section.
        if (!model.IsShow) return;
        episodes.Children.Clear();

        // "Episodes", the season tabs, then the season's own buttons.
        var header = new Grid { ColumnSpacing = 16 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var eyebrow = Ui.Text("Episodes", "SectionTitleLarge");
        eyebrow.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(eyebrow);
        // Season tabs appear only when there is more than one season; the shown season is
        // selected, or 1 when none is shown.
        if (model.Seasons.Count > 1)
        {
            var segmented = new Segmented();
            segmented.SetOptions(model.Seasons.Select(s => new Segmented.Option(s.SeasonNumber, $"Season {s.SeasonNumber}")), model.ShownSeason ?? 1);
            // Choosing a tab sets ChosenSeason, whose change rebuilds this section.
            segmented.SelectionChanged += value => model.ChosenSeason = (int)value;
            var strip = new ScrollViewer { Content = segmented, HorizontalScrollMode = ScrollMode.Enabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollMode = ScrollMode.Disabled };
            Grid.SetColumn(strip, 1);
            header.Children.Add(strip);
        }
        // The season's own buttons need a shown season.
        if (model.ShownSeason is { } shown)
        {
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A season number with no episode makes the bookmark apply to the whole season.
            var seasonTarget = new LaterTarget(model.Ref.Category, model.Ref.TmdbId, shown, null);
            var seasonSaved = Graph.Current.Library.IsInWatchLater(seasonTarget);
            var laterButton = Ui.Button(Ui.Row(6, Ui.Bookmark(13, seasonSaved, Tokens.Brush("Fg")), Ui.Sans("Watch later", 13, 500)),
                "SecondaryButton", () => Graph.Current.Library.ToggleWatchLater(seasonTarget, $"Season {shown}"));
            laterButton.Height = 30;
            laterButton.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(laterButton, 2);
            header.Children.Add(laterButton);
            // A season download also needs that season's episodes loaded, and the detail.
            if (Downloads.Downloads.IsAvailable && model.Detail is not null && model.SeasonData is { } seasonData && seasonData.SeasonNumber == shown)
            {
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var seasonButton = DownloadViews.SeasonButton(model.Detail, seasonData, anchor => StartSeason(anchor, seasonData));
                Grid.SetColumn(seasonButton, 3);
                header.Children.Add(seasonButton);
            }
        }
        episodes.Children.Add(header);

        var grid = new TileGrid { TileHeight = 150, Gap = 14 };

        // Real tiles only when the loaded season is the one shown; otherwise placeholders stand in
        // while it loads.
        if (model.SeasonData is { } loaded && loaded.SeasonNumber == model.ShownSeason)
        {
            var current = model.CurrentEpisode;
            foreach (var episode in loaded.Episodes)
            {
                // No resume point here; the tile passes one when the episode is in progress.
                var reference = new EpisodeRef(loaded.SeasonNumber, episode.EpisodeNumber, null);
                var laterTarget = new LaterTarget(model.Ref.Category, model.Ref.TmdbId, reference.Season, reference.Episode);
                grid.Children.Add(EpisodeTile(episode, model.Progress(reference.Season, reference.Episode),
                    current is not null && current.Season == reference.Season && current.Episode == reference.Episode,
                    Graph.Current.Files.Has(model.Ref.Category, model.Ref.TmdbId, reference.Season, reference.Episode),
                    Graph.Current.Library.IsInWatchLater(laterTarget),
                    () => Graph.Current.Library.ToggleWatchLater(laterTarget, Format.EpisodeCode(reference.Season, reference.Episode)),
                    DownloadChip(model.Target(reference)),
                    resumeAt => PlayEpisode(reference with { ResumeAt = resumeAt }),
                    () => model.OpenVersions(reference)));
            }
        }
        else
        {
            // One placeholder per expected episode, 6 when the count is unknown, capped at 24: a
            // season of 30 gets 24.
            for (var i = Math.Min(model.Seasons.FirstOrDefault(s => s.SeasonNumber == model.ShownSeason)?.EpisodeCount ?? 6, 24); i > 0; i--)
                grid.Children.Add(new Border { CornerRadius = new CornerRadius(8), Background = Tokens.Brush("Skeleton") });
        }
        episodes.Children.Add(grid);
    }

    // An episode card: the still with time and name, progress, and corner buttons for saving, downloading and versions.
    private static FrameworkElement EpisodeTile(Episode episode, WatchProgress? progress, bool isCurrent, bool yourFile, bool saved, Action toggleLater, Button? downloadChip, Action<int?> play, Action versions)
    {
        // Watched episodes dim; a partly watched one shows what is left
        var completed = progress?.Completed ?? false;
        // A finished episode counts as watched, not in progress.
        var inProgress = progress is { Completed: false } ? progress : null;
        // Watched stills dim to half opacity.
        var still = new RemoteImage(episode.StillUrl, 8) { Opacity = completed ? 0.5 : 1 };
        var inner = new Grid { CornerRadius = new CornerRadius(8) };
        inner.Children.Add(still);
        inner.Children.Add(new Border { Background = Ui.Shade((0.35, 0), (1, .8)) });

        var timeLeft = inProgress is not null ? Format.TimeLeft(inProgress.PositionSeconds, inProgress.DurationSeconds) : null;
        // Time left for an episode in progress, "Watched" with the runtime for a finished one,
        // otherwise the runtime or a space.
        var timeLine = timeLeft ?? (completed ? Format.Dots("Watched", Format.Runtime(episode.RuntimeMinutes)) : Format.Runtime(episode.RuntimeMinutes) ?? " ");
        var info = Ui.Row(6,
            Ui.Text(timeLine, "Caption",
                inProgress is not null ? Tokens.Brush("Accent") : Ui.White(.7)));
        // "Your file" goes before the time line
        if (yourFile) info.Children.Insert(0, YourFileChip());
        var caption = Ui.Column(2, info, Ui.Sans(episode.Name, 13, 500, Ui.White(1)));
        caption.VerticalAlignment = VerticalAlignment.Bottom;
        caption.Margin = new Thickness(12);
        inner.Children.Add(caption);

        // The episode number, large, top-left
        var number = Ui.Mono(episode.EpisodeNumber.ToString(), 26, true, Ui.White(.9));
        // Inset from the top-left corner of the still.
        number.Margin = new Thickness(12, 8, 0, 0);
        number.VerticalAlignment = VerticalAlignment.Top;
        number.HorizontalAlignment = HorizontalAlignment.Left;
        inner.Children.Add(number);

        if (inProgress is not null)
        {
            var line = CardFrame.ProgressLine(Format.Progress(inProgress.PositionSeconds, inProgress.DurationSeconds),
                Tokens.Brush("Accent"), new SolidColorBrush(Colors.Transparent));
            line.VerticalAlignment = VerticalAlignment.Bottom;
            inner.Children.Add(line);
        }

        if (completed)
        {
            // A check mark top-right on a watched episode
            var mark = Ui.Icon(Ui.Glyph.CheckCircle, 16, Tokens.Brush("Instant"));
            mark.Margin = new Thickness(12);
            mark.HorizontalAlignment = HorizontalAlignment.Right;
            mark.VerticalAlignment = VerticalAlignment.Top;
            inner.Children.Add(mark);
        }

        // The current episode gets an accent outline that lets clicks through to the card.
        if (isCurrent)
            inner.Children.Add(new Border { BorderBrush = Tokens.Brush("Accent"), BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8), IsHitTestVisible = false });

        // Plays from the saved position when partly watched, or with no resume point otherwise.
        var button = CardFrame.Make(inner, still, () => play(inProgress?.PositionSeconds), 8);

        // Save and Versions are separate buttons in the corners: the card's own button can't host another
        var wraps = new Grid();
        // The card is wrapped in a grid so the corner buttons can sit over it as siblings.
        wraps.Children.Add(button);
        // A smaller bookmark than the hero's, over the still
        var bookmark = Ui.Button(Ui.Bookmark(11, saved, Ui.White(1)), "BaseButton", toggleLater, saved ? "Remove from Watch later" : "Save to Watch later");
        // A 22-pixel square in the top-right corner.
        bookmark.Width = bookmark.Height = 22;
        bookmark.CornerRadius = new CornerRadius(6);
        bookmark.Background = Tokens.Brush("Glass");
        bookmark.Margin = new Thickness(8);
        bookmark.HorizontalAlignment = HorizontalAlignment.Right;
        bookmark.VerticalAlignment = VerticalAlignment.Top;
        // Always visible when saved; otherwise it fades in on hover or focus.
        bookmark.Opacity = saved ? 1 : 0;
        wraps.Children.Add(bookmark);
        // The download chip, when the episode can be downloaded on this PC, left of the bookmark.
        if (downloadChip is not null)
        {
            // A right margin of 36 is the bookmark's 8-pixel margin, its 22-pixel width and a
            // 6-pixel gap, so the chip sits just left of it.
            downloadChip.Margin = new Thickness(8, 8, 36, 8);
            downloadChip.HorizontalAlignment = HorizontalAlignment.Right;
            downloadChip.VerticalAlignment = VerticalAlignment.Top;
            // A chip with a menu stays shown; the others appear on hover
            var hasMenu = downloadChip.Flyout is not null;
            // A chip with a menu stays visible; the others appear on hover or focus.
            downloadChip.Opacity = hasMenu ? 1 : 0;
            wraps.Children.Add(downloadChip);
            if (!hasMenu)
            {
                wraps.PointerEntered += (_, _) => Motion.Fade(downloadChip, 1, Motion.Fast);
                wraps.PointerExited += (_, _) => Motion.Fade(downloadChip, 0, Motion.Fast);
                wraps.GotFocus += (_, _) => Motion.Fade(downloadChip, 1, Motion.Fast);
                wraps.LostFocus += (_, _) => Motion.Fade(downloadChip, 0, Motion.Fast);
            }
        }
        if (!saved)
        {
            wraps.PointerEntered += (_, _) => Motion.Fade(bookmark, 1, Motion.Fast);
            wraps.PointerExited += (_, _) => Motion.Fade(bookmark, 0, Motion.Fast);
            wraps.GotFocus += (_, _) => Motion.Fade(bookmark, 1, Motion.Fast);
            wraps.LostFocus += (_, _) => Motion.Fade(bookmark, 0, Motion.Fast);
        }

        // Finished episodes get no Versions chip.
        if (!completed)
        {
            var chip = Ui.Button(Ui.Sans("Versions", 12, 500, Ui.White(1)), "BaseButton", versions, "Choose a version");
            chip.Height = 22; chip.Padding = new Thickness(8, 0, 8, 0); chip.CornerRadius = new CornerRadius(6);
            chip.Background = Tokens.Brush("Glass");
            // Left of the bookmark, and of the download chip when there is one
            chip.Margin = new Thickness(8, 8, downloadChip is null ? 36 : 64, 8); chip.HorizontalAlignment = HorizontalAlignment.Right;
            // Hidden until the card is hovered or focused.
            chip.VerticalAlignment = VerticalAlignment.Top; chip.Opacity = 0;
            wraps.Children.Add(chip);
            wraps.PointerEntered += (_, _) => Motion.Fade(chip, 1, Motion.Fast);
            wraps.PointerExited += (_, _) => Motion.Fade(chip, 0, Motion.Fast);
            wraps.GotFocus += (_, _) => Motion.Fade(chip, 1, Motion.Fast);
            wraps.LostFocus += (_, _) => Motion.Fade(chip, 0, Motion.Fast);
        }
        return wraps;
    }

    // Marks an episode the user has in their own files, in the colour the app uses for what plays at once.
    public static Border YourFileChip() => new()
    {
        Child = Ui.Sans("Your file", 10, 600, Ui.White(1)), Background = Tokens.Brush("Instant"),
        CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0, 4, 1), VerticalAlignment = VerticalAlignment.Center,
    };

    // Other videos in the user's files for this title, in groups laid out in up to three columns.
    private void ShowOtherVideos()
    {
        var files = Graph.Current.Files;
        // Groups of other videos for this title, built from the folders and added files.
        var groups = OtherVideos.For(files.Folders, files.Added, model.Ref.Category, model.Ref.TmdbId);
        otherVideos.Children.Clear();
        otherVideos.Visibility = groups.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (groups.Count == 0) return;

        otherVideos.Children.Add(Ui.Text("Other videos in your files", "SectionTitleLarge"));
        // At most three columns: 5 groups give 3 columns and 2 rows.
        var columns = Math.Min(3, groups.Count);
        var grid = new Grid { ColumnSpacing = 28, RowSpacing = 14 };
        for (var i = 0; i < columns; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < groups.Count; i++)
        {
            // A new row starts at every multiple of the column count.
            if (i % columns == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var group = Ui.Column(2, Ui.Text(groups[i].Label, "Meta", Tokens.Brush("Fg2")));
            foreach (var video in groups[i].Videos) group.Children.Add(OtherVideoRow(video));
            // Fills row by row: the fifth group lands in row 1, column 1.
            Grid.SetRow(group, i / columns); Grid.SetColumn(group, i % columns);
            grid.Children.Add(group);
        }
        otherVideos.Children.Add(grid);
    }

    // A round play button beside the name, hovered as a unit like an episode row; clicking starts
    // the single file directly (no extra source needed). Its full path is the tooltip.
    private FrameworkElement OtherVideoRow(OtherVideos.Video video)
    {
        // Filled by hover, when the ring and glyph invert.
        var ring = new Ellipse { Stroke = Tokens.Brush("Line"), StrokeThickness = 1.5 };
        var glyph = Ui.Icon(Ui.Glyph.Play, 9, Tokens.Brush("Fg2"));
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        var button = new Grid { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center,
            Children = { ring, glyph } };

        var name = Ui.Sans(video.Name, 14, 500);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.VerticalAlignment = VerticalAlignment.Center;
        // A size the formatter cannot give shows as empty.
        var size = Ui.Mono(Versions.Size(video.Size) ?? "", 12, false, Tokens.Brush("Fg3"));
        size.VerticalAlignment = VerticalAlignment.Center;

        var row = new Grid { ColumnSpacing = 12, Height = 40 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(button);
        Grid.SetColumn(name, 1); row.Children.Add(name);
        Grid.SetColumn(size, 2); row.Children.Add(size);

        var card = new Button { Content = row, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CardButton"],
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 0, 8, 0) };
        card.PointerEntered += (_, _) => { ring.Fill = Tokens.Brush("Fg"); glyph.Foreground = Tokens.Brush("Bg"); };
        card.PointerExited += (_, _) => { ring.Fill = null; glyph.Foreground = Tokens.Brush("Fg2"); };
        // Plays this one file directly, for the title with no episode.
        card.Click += (_, _) => Graph.Current.Player.PlayOther(model.Target(null), video);
        // The tooltip shows the full path of the local or added file.
        ToolTipService.SetToolTip(card, video.Local?.File.Path ?? video.Added?.File.Path);
        return card;
    }
    #endregion
}

/// The title-page half of download actions: the chip on each episode tile.
public sealed partial class DetailView
{
    // A download chip for an episode tile, where downloading the target is possible.
    private Button? DownloadChip(PlayTarget target)
    {
        // No chip when the episode cannot be downloaded, and the tile then leaves its slot empty.
        if (!CanDownload(target)) return null;
        // The chip starts a download with no chosen source, asking how first.
        return DownloadViews.Chip(Graph.Current.Downloads.Item(target), anchor => StartDownload(anchor, target, null), null);
    }
}
