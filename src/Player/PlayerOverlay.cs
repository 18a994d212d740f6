/*
 * Renders a full-screen layer over the shell that watches a PlayController and shows one of two
 * children. While a session is preparing or has failed, it shows a PrepareView: the title's
 * backdrop with a three-step list. Once the phase is Playing and both a player and subtitles
 * exist, it shows a VideoPlayerView. The overlay remembers which player its video was built for,
 * so repeat notifications for that same player change nothing. A new player tears the old video
 * down before the replacement is built. When the session goes null, the overlay fades out and
 * collapses, unless another session began during the fade, which fades it back up.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Play;
using Gardanor.Theme;

namespace Gardanor.Player;

/// <summary>
/// The overlay that sits above the whole shell while a Play is in flight.  It holds
/// either the prepare screen or the video.
///
/// When <see cref="PlayController.Current"/> goes null the overlay is torn down and
/// the shell is the real shell again.
/// </summary>
public sealed class PlayerOverlay : Grid
{
    private readonly PlayController controller;
    private VideoPlayerView? video;
    private PrepareView? prepare;
    /// <summary>
    /// The player the current video was built for, compared with == so that only a different player
    /// instance rebuilds the video.
    /// </summary>
    private MpvPlayer? shownPlayer;

    public PlayerOverlay(PlayController controller)
    {
        this.controller = controller;
        // Starts hidden; the first non-null session makes it visible through the fade-in below.
        Visibility = Visibility.Collapsed;
        Background = new SolidColorBrush(Colors.Black);
        controller.PropertyChanged += (_, e) =>
        {
            // Any other property name returns early, so a phase change only redraws the overlay
            // when the controller raises it under one of these two names.
            if (e.PropertyName is not ("Current" or "Player")) return;

            var session = controller.Current;

            if (session == null)
            {
                // References are dropped at once rather than after the fade, so a session that
                // starts during the fade builds its views from scratch.
                video?.Teardown();
                video = null;
                prepare = null;
                shownPlayer = null;
                // Fade before collapsing so the shell (already sitting underneath)
                // dissolves INTO view instead of snapping to it.
                //
                // Guard the tail: if a new session started within the fade, Current is
                // no longer null and collapsing now would bury its overlay, so it fades back up.
                Motion.Fade(this, 0, TimeSpan.FromMilliseconds(280), onDone: () =>
                {
                    if (controller.Current != null) { Motion.Fade(this, 1, TimeSpan.FromMilliseconds(280)); return; }
                    Visibility = Visibility.Collapsed;
                    // Children are cleared only after the fade, so the last frame stays on screen
                    // while it dissolves.
                    Children.Clear();
                });
                return;
            }

            // Fade the curtain up on the first frame, so opening resolves out of black
            // rather than popping in.
            if (Visibility == Visibility.Collapsed)
            {
                Visibility = Visibility.Visible;
                Opacity = 0;
                Motion.Fade(this, 1, TimeSpan.FromMilliseconds(280));
            }

            // Actively playing AND the source is ready: the video, with the controls
            // over it.
            if (session.Phase is PlayController.Phase.Playing playing
                && controller.Player is { } player
                && controller.Subtitles is { } subtitles)
            {
                if (player == shownPlayer) return; // just the pause state; the controls own that

                // A NEW source — a version switch reuses the overlay, so the video the
                // old controls target must be torn down first, or they drive a player
                // nothing renders.
                shownPlayer = player;
                video?.Teardown();
                prepare = null;
                Children.Clear();
                // The view is given the Playing phase captured at this moment along with the
                // player and subtitles.
                video = new VideoPlayerView(controller, session, playing, player, subtitles);
                Children.Add(video);
                return;
            }

            // Otherwise the prepare screen — until the player is ready to hand over.
            if (session.Phase is not PlayController.Phase.Playing)
            {
                // Reached while a video is still shown: that player is no longer
                // playing, so it is torn down and the prepare screen takes its place
                // rather than leaving a blank window.
                if (video != null)
                {
                    // Clearing shownPlayer here means that a later return to Playing with the same
                    // player still builds a fresh video.
                    video.Teardown();
                    video = null;
                    shownPlayer = null;
                    Children.Clear();
                }
                // The view is rebuilt only for a new target. Progress updates for the same title
                // keep the backdrop and heading and only redraw the state panel through Show. A
                // Playing phase that still lacks a player or subtitles skips this whole branch and
                // leaves the current child as it is.
                if (prepare == null || prepare.Target != session.Target)
                {
                    Children.Clear();
                    prepare = new PrepareView(session.Target, controller);
                    Children.Add(prepare);
                }
                prepare.Show(session);
            }
        };
    }

    /// <summary>Keys for the overlay: the video takes them while it is shown,
    /// otherwise Escape closes the Play.</summary>
    public void HandleKey(KeyRoutedEventArgs e)
    {
        // While a video is shown, it receives every key, Escape included; the overlay only closes
        // the play itself from the prepare screen.
        if (video != null) video.HandleKey(e);
        else if (e.Key == Windows.System.VirtualKey.Escape) { controller.Close(); e.Handled = true; }
    }
}

/// <summary>The screen behind every debrid Play — a version that is already on the
/// service as well as one still downloading.  It renders what the controller reports:
/// a stepper ([Search] -> [Fetch] -> [Start]) with progress only on the step that
/// earns it, and the movie's own backdrop rather than an anonymous spinner.</summary>
public sealed class PrepareView : Grid
{
    private readonly PlayController controller;
    /// <summary>
    /// The only part of the view that Show replaces; the backdrop, tint and titles are built once
    /// in the constructor.
    /// </summary>
    private readonly StackPanel state = new() { Spacing = 24 };

    public PlayTarget Target { get; }

    public PrepareView(PlayTarget target, PlayController controller)
    {
        Target = target;
        this.controller = controller;

        // Children added earlier sit underneath, so the dimmed backdrop is at the bottom, the
        // acrylic tint covers it, and the text column is added last on top.
        Children.Add(new RemoteImage(target.BackdropUrl) { Opacity = 0.45 });
        Children.Add(new Border
        {
            Background = new AcrylicBrush
            {
                TintColor = Colors.Black, TintOpacity = 0.4,
                TintLuminosityOpacity = 0.3, FallbackColor = Colors.Black,
            },
        });

        var column = new StackPanel
        {
            Spacing = 24, MaxWidth = 400, Padding = new Thickness(24, 0, 24, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var heading = Ui.Sans(target.Title, 28, 700, Ui.White());
        heading.CharacterSpacing = -20;
        heading.TextWrapping = TextWrapping.Wrap;
        var titles = Ui.Column(4, heading);
        // The episode line appears only when both season and episode are present; a movie shows
        // the heading alone.
        if (target.Season is { } season && target.Episode is { } episode)
            titles.Children.Add(Ui.Text(Format.Dots(Format.EpisodeCode(season, episode), target.EpisodeName),
                "Body", Ui.White(0.7)));
        column.Children.Add(titles);
        column.Children.Add(state);
        Children.Add(column);
    }

    public void Show(PlayController.Session session)
    {
        state.Children.Clear();
        // With no debrid service on the session, the step titles read "your files" instead of a
        // service name.
        var service = session.Service is { } debrid ? Versions.ServiceName(debrid) : "your files";
        switch (session.Phase)
        {
            // A failure replaces the whole stepper with the message and a Close button.
            case PlayController.Phase.Failed failed:
                var message = Ui.Text(failed.Message, "Body", Ui.White(0.8));
                message.TextWrapping = TextWrapping.Wrap;
                state.Children.Add(message);
                var close = Ui.Button("Close", "PrimaryButton", controller.Close);
                close.HorizontalAlignment = HorizontalAlignment.Left;
                state.Children.Add(close);
                break;

            case PlayController.Phase.Preparing p:
                var steps = new StackPanel { Spacing = 16 };
                steps.Children.Add(StepRow(State(PlayController.Step.Search, p.Step),
                    p.Found is { } n ? $"Found {n} versions" : "Looking for versions", null, null));

                // The detail is null until a version is chosen. An instant version reads "Cached"
                // with the version. Otherwise a progress of 0.427 becomes "42%", and a missing
                // progress passes null to Format.Dots.
                var fetch = p.Version is { } v
                    ? (p.Instant
                        ? Format.Dots("Cached", v)
                        : Format.Dots(p.Progress is { } pct ? $"{(int)(pct * 100)}%" : null, v))
                    : null;
                // The title reads "Getting it from …" while still searching or when the version is
                // cached, and "… is downloading it" otherwise. A bar appears only for a
                // non-instant download with a known progress, passed on as its 0..1 fraction.
                steps.Children.Add(StepRow(State(PlayController.Step.Fetch, p.Step),
                    p.Instant || p.Step == PlayController.Step.Search
                        ? $"Getting it from {service}" : $"{service} is downloading it",
                    fetch, p.Instant ? null : p.Progress));
                steps.Children.Add(StepRow(State(PlayController.Step.Start, p.Step),
                    "Starting playback", null, null));

                state.Children.Add(steps);
                var cancel = Ui.Button("Cancel", "FrostedButton", controller.Close);
                cancel.HorizontalAlignment = HorizontalAlignment.Left;
                state.Children.Add(cancel);
                break;

            // Any other phase, Playing included, shows a single active "Starting playback" row
            // while the player is not yet ready.
            default:
                state.Children.Add(StepRow(StepState.Active, "Starting playback", null, null));
                break;
        }
    }

    /// <summary>Where each step stands at a given one.</summary>
    private static StepState State(PlayController.Step step, PlayController.Step current) =>
        step < current ? StepState.Done : step == current ? StepState.Active : StepState.Pending;

    public enum StepState { Pending, Active, Done }

    /// <summary>One row of the stepper: a status mark, a title, and a line of detail
    /// (with a bar under it while something is actually downloading).</summary>
    public static Grid StepRow(StepState state, string title, string? detail, double? progress)
    {
        // A fixed 18-pixel column holds the mark and the text takes the rest, so marks line up
        // across rows.
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Done shows the icon, Active a spinning ring, and Pending an outlined circle.
        FrameworkElement mark = state switch
        {
            StepState.Done => Ui.Icon(Ui.Glyph.CheckCircle, 16, Tokens.Brush("Instant")),
            StepState.Active => new ProgressRing
            {
                IsActive = true, Width = 16, Height = 16, Foreground = Tokens.Brush("Accent"),
            },
            _ => new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 14, Height = 14, Stroke = Ui.White(0.3), StrokeThickness = 1.5,
            },
        };
        mark.VerticalAlignment = VerticalAlignment.Top;
        // Top-aligned with a 2-pixel drop, the mark sits level with the title line rather than
        // centred against the detail and bar.
        mark.Margin = new Thickness(0, 2, 0, 0);
        row.Children.Add(mark);

        var text = Ui.Column(4, Ui.Sans(title, 15, 500, Ui.White(state == StepState.Pending ? 0.5 : 1)));
        // A line of detail always, so the rows stay level.
        text.Children.Add(Ui.Mono(detail ?? " ", 13, color: Ui.White(0.6)));
        // Progress is expected on a 0–1 scale and is multiplied back to 0–100, so 0.427 fills the
        // bar to 42.7.
        if (progress is { } p) text.Children.Add(new ProgressBar
        {
            Value = p * 100, Maximum = 100, Foreground = Tokens.Brush("Accent"),
        });
        text.SetValue(Grid.ColumnProperty, 1);
        row.Children.Add(text);
        return row;
    }
}
