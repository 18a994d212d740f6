/*
 * Turns the model's panel target into the Versions overlay and back. Starts playback for the main
 * target, an episode or a version picked in the panel, handing over the already loaded list when
 * it fits, and opens and closes the trailer over the hero.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Play;
using Gardanor.Theme;

namespace Gardanor.Screens;

/// The title-page half of play actions and overlays: the overlay host and the Versions panel.
public sealed partial class DetailView
{
    private void ShowPanel()
    {
        var target = model.PanelTarget;
        // A null target closes the panel: it fades, then is disposed and removed once invisible.
        if (target is null)
        {
            if (panelHost.Visibility == Visibility.Visible)
                Motion.Fade(panelHost, 0, Motion.Fast, () =>
                {
                    // Reopened during the fade: stay, and undo the fade, which has just set Opacity to 0.
                    if (model.PanelTarget is not null) { panelHost.Opacity = 1; return; }
                    panelHost.Visibility = Visibility.Collapsed;
                    foreach (var panel in panelHost.Children.OfType<VersionsPanel>()) panel.Dispose();
                    panelHost.Children.Clear();
                });
            return;
        }

        // Never more than one open: a slow versions search could otherwise leave two panels stacked.
        foreach (var leftover in panelHost.Children.OfType<VersionsPanel>()) leftover.Dispose();
        panelHost.Children.Clear();
        var scrim = new Border { Background = Tokens.Brush("Scrim") };
        // Tapping outside the panel closes it through the model, just like the close button.
        scrim.Tapped += (_, _) => model.PanelTarget = null;
        panelHost.Children.Add(scrim);
        var panel = new VersionsPanel(target, model.PanelLoader, Graph.Current.Account.ServiceOrder,
            pick: source => PlayFromPanel(source, target),
            forgetPick: model.ForgetPick,
            close: () => model.PanelTarget = null,
            yourFile: Graph.Current.Files.YourFileFor(target),
            playYourFile: () => { model.PanelTarget = null; Graph.Current.Player.PlayLocal(target, () => { }); },
            download: CanDownload(target) ? (source, anchor) => StartDownload(anchor, target, source) : null,
            downloadItem: source =>
            {
                var item = Graph.Current.Downloads.Item(target);
                // Only a download of this same version, matched by info hash, counts for a row.
                return item?.Source?.InfoHash == source.InfoHash ? item : null;
            });
        panelHost.Children.Add(panel);
        // Resets the opacity in case a closing fade had lowered it.
        panelHost.Opacity = 1;
        panelHost.Visibility = Visibility.Visible;
        Motion.Fade(scrim, 1, Motion.Medium);
        Motion.SlideIn(panel, 24);
        panel.FocusFirst();
    }

    private void PlayMain()
    {
        var target = model.Target(model.CurrentEpisode);
        // Hands over the loaded list when there is one, so the player starts from the same versions;
        // otherwise the player finds the best version itself.
        if (model.Main.List is { Sources.Count: > 0 } list)
            Graph.Current.Player.Play(target, list.Sources, select: null, onPick: null, directPlay: true);
        else
            Graph.Current.Player.PlayBest(target, directPlay: true);
    }

    // Reuses the loaded list only when it was loaded for this same target.
    private void PlayEpisode(EpisodeRef episode)
    {
        var target = model.Target(episode);
        // The main list is reused only when its target is this episode's; any other episode gets a
        // fresh search.
        if (target.SourceTarget == model.Main.Target && model.Main.List is { Sources.Count: > 0 } list)
            Graph.Current.Player.Play(target, list.Sources, select: null, onPick: null, directPlay: true);
        else
            Graph.Current.Player.PlayBest(target, directPlay: true);
    }

    private void PlayFromPanel(StreamSource source, PlayTarget target)
    {
        var list = model.PanelLoader.List;
        // Nothing plays until the panel's list has loaded.
        if (list is null) return;
        model.PanelTarget = null;
        // The whole list goes to the player with the chosen source, and AfterPickChange is handed
        // over as onPick.
        Graph.Current.Player.Play(target, list.Sources, source, onPick: model.AfterPickChange, directPlay: true);
    }

    // Opens the trailer over the hero, growing in from the right.
    private void OpenTrailer()
    {
        var key = model.TrailerKey;
        if (key is null || trailerPlayer is not null) return;

        trailerPlayer = new TrailerPlayer(key, CloseTrailer);
        // In the wider layouts it covers the backdrop and poster but not the side column; in the
        // narrowest it spans every column, as the backdrop does.
        var sideBySide = hero.ColumnDefinitions.Count >= 2 && laidOutWidth >= 672;
        Grid.SetRow(trailerPlayer, 0);
        Grid.SetColumn(trailerPlayer, 0);
        Grid.SetColumnSpan(trailerPlayer, sideBySide ? 2 : Math.Max(1, hero.ColumnDefinitions.Count));
        hero.Children.Add(trailerPlayer);

        if (!Motion.Reduced)
        {
            var growIn = new ScaleTransform { ScaleX = 0.35, CenterX = 0 };
            // With the origin at the right edge, it grows leftwards from 35% of its width.
            trailerPlayer.RenderTransformOrigin = new Windows.Foundation.Point(1, 0.5);
            trailerPlayer.RenderTransform = growIn;
            var animation = new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(280), EasingFunction = Motion.EaseOut };
            Motion.Run(growIn, "ScaleX", animation);
        }
    }

    private void CloseTrailer()
    {
        var player = trailerPlayer;
        if (player is null) return;
        // Cleared first so CloseOverlay and OpenTrailer see it closed during the fade.
        trailerPlayer = null;
        player.Stop();
        // Removed from the hero only once faded out.
        Motion.Fade(player, 0, Motion.Fast, () => hero.Children.Remove(player));
    }
}
