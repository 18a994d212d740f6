/*
 * Runs the full-screen playback screen. The constructor layers a video surface, a tap-catching
 * layer, a spinner, an error panel, the controls, the next-episode card and the subtitle drawer,
 * then attaches the MpvPlayer and loads the URL at the resume point. After that, player property
 * changes flow into OnPlayerChanged, which updates the scrubber and clock, swaps the play glyph,
 * shows loading or failure and drives the next-episode card and countdown. Three timers share this
 * state: idle hiding, periodic saving and the countdown. The host must pass key events to
 * HandleKey and must call Teardown when leaving.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Play;
using Gardanor.Theme;
using static Gardanor.Components.Ui;
using static Gardanor.Data.Format;
using Grid = Microsoft.UI.Xaml.Controls.Grid;

namespace Gardanor.Player;

public sealed class VideoPlayerView : Grid
{
    readonly PlayController controller;
    readonly PlayController.Session session;
    readonly MpvPlayer player;
    readonly SubtitlesModel subtitles;

    /// <summary>
    /// The player renders into this panel once Attach is called in the constructor.
    /// </summary>
    readonly SwapChainPanel surface = new();
    readonly Grid controls = new();
    readonly ProgressRing spinner = new() { IsActive = true, Width = 40, Height = 40, Foreground = White() };
    readonly StackPanel failure = new() { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    readonly TextBlock failureText = Text("", "Body", White(0.8));

    readonly Button playPause;
    readonly FontIcon playPauseIcon = Icon(Glyph.Pause, 18, White());
    readonly TextBlock clock = Mono("0:00", 13, color: White());
    readonly TextBlock remaining = Mono("", 13, color: White(0.7));
    readonly Slider scrubber = new() { Minimum = 0, Maximum = 1, StepFrequency = 1, IsThumbToolTipEnabled = false, VerticalAlignment = VerticalAlignment.Center };
    readonly Slider volume = new() { Minimum = 0, Maximum = 100, Width = 96, IsThumbToolTipEnabled = false, VerticalAlignment = VerticalAlignment.Center };

    readonly Grid drawerHost = new() { HorizontalAlignment = HorizontalAlignment.Right };
    SubtitleDrawer drawer;

    /// <summary>
    /// Restarted by Poke on every pointer move or handled key, so the controls hide three seconds
    /// after the last activity.
    /// </summary>
    readonly DispatcherTimer hideTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    bool controlsVisible = true;
    bool cursorHidden;
    /// <summary>
    /// True from the first user-driven slider change until Seek runs. While it is set, position
    /// updates leave the slider alone and the controls never auto-hide.
    /// </summary>
    bool scrubbing;
    /// <summary>
    /// Set only while OnPlayerChanged moves the slider from code, so the ValueChanged handler can
    /// tell that move apart from a user drag.
    /// </summary>
    bool updatingScrubber;

    bool closed;

    readonly Grid nextHost = new()
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new(24, 24, 24, 112)
    };
    /// <summary>
    /// Once the card is dismissed, this view never sets it back, so the card and countdown stay off
    /// for the rest of this view's life.
    /// </summary>
    bool nextDismissed;
    /// <summary>
    /// Seconds left before the next episode starts on its own. It is null when no countdown is
    /// running.
    /// </summary>
    int? countdown;
    readonly DispatcherTimer countdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Together with shownCountdown, this remembers what the card last drew, so ShowNext can skip
    /// rebuilding the card when nothing has changed.
    /// </summary>
    PlayController.NextUp shownNext;
    int? shownCountdown;

    public VideoPlayerView(PlayController controller, PlayController.Session session, PlayController.Phase.Playing playing, MpvPlayer player, SubtitlesModel subtitles)
    {
        this.controller = controller;
        this.session = session;
        this.player = player;
        this.subtitles = subtitles;
        RequestedTheme = ElementTheme.Dark;
        Background = new SolidColorBrush(Colors.Black);

        // Children stack in the order they are added, each one above the last. The transparent
        // input layer therefore sits over the video but under the controls, so taps on empty space
        // reach it and buttons still get their clicks.
        Children.Add(surface);

        Grid input = new() { Background = new SolidColorBrush(Colors.Transparent) };
        // A tap with the drawer open only closes the drawer. Pausing on tap waits until playback
        // has started.
        input.Tapped += (_, _) => { if (drawer != null) CloseDrawer(); else if (player.Started) player.TogglePause(); };
        input.DoubleTapped += (_, _) => { if (player.Started) ToggleFullScreen(); };
        Children.Add(input);

        spinner.HorizontalAlignment = HorizontalAlignment.Center;
        spinner.VerticalAlignment = VerticalAlignment.Center;
        // Taps pass through the spinner to the input layer below it.
        spinner.IsHitTestVisible = false;
        Children.Add(spinner);

        failureText.TextWrapping = TextWrapping.Wrap;
        failureText.MaxWidth = 480;
        failure.Children.Add(failureText);
        Button close = Button("Close", "PrimaryButton", Close);
        close.HorizontalAlignment = HorizontalAlignment.Center;
        failure.Children.Add(close);
        Children.Add(failure);

        playPause = Button(playPauseIcon, "IconButton", player.TogglePause, "Play or pause (Space)");
        BuildControls(playing.SpecLine);
        Children.Add(controls);

        Children.Add(nextHost);
        Children.Add(drawerHost);

        controller.PropertyChanged += OnControllerChanged;
        countdownTimer.Tick += (_, _) =>
        {
            if (countdown is not { } n) return;
            if (n <= 1) PlayNext();
            else { countdown = n - 1; ShowNext(); }
        };

        PointerMoved += (_, _) => Poke();
        hideTimer.Tick += (_, _) => HideControls();
        saveTimer.Tick += (_, _) => { if (player.Started && !player.Paused) Save(); };
        player.PropertyChanged += OnPlayerChanged;

        player.Attach(surface);
        // The volume is clamped to 100 and applied before ValueChanged is subscribed, so this
        // first assignment doesn't write back to LocalSettings. Only later user changes do that.
        volume.Value = Math.Min(100, LocalSettings.Volume);
        player.Volume = volume.Value;
        volume.ValueChanged += (_, e) => { player.Volume = e.NewValue; LocalSettings.Volume = e.NewValue; };
        // The resume point from the session target is handed to Load, so playback starts there.
        player.Load(playing.Url, session.Target.ResumeAt, playing.Headers);

        // The subtitle load is started without being awaited, so the constructor doesn't wait for
        // it.
        Debugging.Log.Run(subtitles.LoadAsync(session.Target, session.Filename));

        saveTimer.Start();
        // Poke shows the controls and starts the hide timer. ShowState makes the spinner visible
        // because the player hasn't started yet.
        Poke();
        ShowState();
    }

    void BuildControls(string specLine)
    {
        PlayTarget target = session.Target;
        // The episode line is built only when both season and episode are known. For a film it
        // stays null.
        string subtitle = target.Season is { } season && target.Episode is { } episode ? Dots(Format.EpisodeCode(season, episode), target.EpisodeName) : null;

        Grid header = new()
        {
            Padding = new Microsoft.UI.Xaml.Thickness(24, 32, 24, 48),
            VerticalAlignment = VerticalAlignment.Top,
            Background = Gradient(0.6, top: true)
        };
        header.ColumnDefinitions.Add(new() { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = Microsoft.UI.Xaml.GridLength.Auto });
        header.Children.Add(Column(2, Sans(target.Title, 17, 600, White()), Text(Dots(subtitle, specLine), "Meta", White(0.65))));

        Button captions = RoundButton(Glyph.Captions, ToggleDrawer, "Subtitles (S)");
        Button pip = RoundButton("\uEE49", TogglePictureInPicture, "Picture in picture (P)");
        Button closeButton = RoundButton(Glyph.Close, Close, "Close (Esc)");
        StackPanel actions = Row(8, captions, pip, closeButton);
        actions.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);
        controls.Children.Add(header);

        Grid footer = new()
        {
            Padding = new Microsoft.UI.Xaml.Thickness(24, 48, 24, 24),
            VerticalAlignment = VerticalAlignment.Bottom,
            ColumnSpacing = 16,
            Background = Gradient(0.65, top: false)
        };
        // These seven widths match, in order, the seven elements placed below. Only the third
        // column, the scrubber's, is star-sized, so the scrubber takes up the leftover width.
        foreach (GridLength width in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
            footer.ColumnDefinitions.Add(new() { Width = width });

        playPause.Foreground = White();
        Button mute = RoundButton(Glyph.Volume, player.ToggleMute, "Mute (M)");
        mute.Background = null;
        Button full = RoundButton(Glyph.FullScreen, ToggleFullScreen, "Full screen (F)");
        full.Background = null;

        int column = 0;
        // Each element's column index comes from its position in this array, so the widths above
        // must be reordered along with it.
        foreach (FrameworkElement element in new FrameworkElement[] { playPause, clock, scrubber, remaining, mute, volume, full })
        {
            element.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(element, column++);
            footer.Children.Add(element);
        }

        scrubber.ValueChanged += (_, e) =>
        {
            // Moves made from code are ignored here. A user drag or key updates the clock and
            // remaining time live but doesn't seek until the pointer or the key is released.
            if (updatingScrubber) return;
            scrubbing = true;
            clock.Text = Clock(e.NewValue);
            ShowRemaining(e.NewValue);
        };
        // Passing true lets this handler run even after the slider has marked the pointer event
        // handled. Capture loss covers drags that end without a normal release.
        scrubber.AddHandler(PointerReleasedEvent, new PointerEventHandler((_, _) => Seek()), true);
        scrubber.AddHandler(PointerCaptureLostEvent, new PointerEventHandler((_, _) => Seek()), true);
        // Keys the player leaves to the focused slider (Home, End, Page Up and Down) move it with
        // no pointer event, so their release seeks.
        scrubber.AddHandler(KeyUpEvent, new KeyEventHandler((_, _) => Seek()), true);

        controls.Children.Add(footer);
        controls.IsHitTestVisible = true;
    }

    void Seek()
    {
        // Both release and capture loss can fire for one drag, and the flag makes sure only the
        // first of them seeks.
        if (!scrubbing) return;
        scrubbing = false;
        player.SeekTo(scrubber.Value);
    }

    /// <summary>
    /// The alpha is opacity times 255, so 0.6 gives 153. The header gradient runs from dark at the
    /// top to clear below it, and the footer gradient runs the other way.
    /// </summary>
    static LinearGradientBrush Gradient(double opacity, bool top) => new()
    {
        StartPoint = new(0, top ? 0 : 1),
        EndPoint = new(0, top ? 1 : 0),
        GradientStops =
        {
            new() { Offset = 0, Color = Windows.UI.Color.FromArgb((byte)(opacity * 255), 0, 0, 0) },
            new() { Offset = 1, Color = Windows.UI.Color.FromArgb(0, 0, 0, 0) }
        }
    };

    static Button RoundButton(string glyph, Action action, string tooltip)
    {
        Button button = Button(Icon(glyph, 14, White()), "IconButton", action, tooltip);
        button.Background = Tokens.Brush("Glass");
        return button;
    }

    void OnPlayerChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MpvPlayer.Position):
            case nameof(MpvPlayer.Duration):
                if (!scrubbing)
                {
                    updatingScrubber = true;
                    // When the duration is unknown, the slider range falls back to 0..1, and the
                    // position is clamped so the value never goes past Maximum.
                    scrubber.Maximum = Math.Max(1, player.Duration ?? 1);
                    scrubber.Value = Math.Min(player.Position, scrubber.Maximum);
                    updatingScrubber = false;
                    clock.Text = Clock(player.Position);
                    ShowRemaining(player.Position);
                }
                if (player.Duration is { } duration && duration > 0)
                {
                    // From 80 percent onward, for example 960 s into a 1200 s video, every
                    // position or duration change calls PrepareNext again.
                    if (player.Position >= duration * 0.8)
                        controller.PrepareNext();
                    ShowNext();
                }
                break;
            case nameof(MpvPlayer.Paused):
                playPauseIcon.Glyph = player.Paused ? Glyph.Play : Glyph.Pause;
                // Pausing saves progress right away and keeps the controls on screen. Resuming
                // restarts the idle hide timer.
                if (player.Paused) { Save(); ShowControls(); } else Poke();
                break;
            case nameof(MpvPlayer.Started):
                // The drawer opens on its own only on the first start, and only if the user hasn't
                // opened it already. The DevTools flag is passed as its manual argument.
                if (player.Started && drawer == null) OpenDrawer(Debugging.DevTools.OpenDrawer);
                ShowState();
                break;
            case nameof(MpvPlayer.Failed):
            case nameof(MpvPlayer.Buffering):
                ShowState();
                break;
            case nameof(MpvPlayer.Ended):
                if (player.Ended) Save();
                // The countdown starts at 5 only if playback ended, an episode is queued and the
                // card wasn't dismissed. Any other case, including a restart after the end, clears
                // the countdown and stops its timer.
                countdown = player.Ended && controller.Next != null && !nextDismissed ? 5 : null;
                if (countdown == null) countdownTimer.Stop(); else countdownTimer.Start();
                ShowNext();
                break;
        }
    }

    void OnControllerChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PlayController.Next))
            ShowNext();
    }

    bool InCredits
    {
        get
        {
            if (player.Duration is not { } duration || duration <= 0) return false;
            // The credits window is the larger of 45 seconds and 5 percent of the duration. A 1200
            // s video counts as in credits for its last 60 s, and a 600 s video for its last 45 s.
            return duration - player.Position <= Math.Max(45, duration * 0.05);
        }
    }

    void ShowNext()
    {
        PlayController.NextUp next = controller.Next;
        // The card appears only during the credits window or after the end. Outside that window it
        // is removed, and clearing shownNext makes sure the card is rebuilt the next time it
        // appears.
        if (next == null || nextDismissed || !(InCredits || player.Ended))
        {
            if (nextHost.Children.Count > 0)
                nextHost.Children.Clear();
            shownNext = null;
            return;
        }

        // Position updates arrive often, so the card is rebuilt only when the queued episode or
        // the countdown number changes.
        if (shownNext == next && shownCountdown == countdown && nextHost.Children.Count > 0) return;

        shownNext = next;
        shownCountdown = countdown;
        nextHost.Children.Clear();

        RemoteImage still = new(next.StillUrl, 6) { Width = 128, Height = 72 };

        string code = next.Target.Season is { } season && next.Target.Episode is { } episode ? Format.EpisodeCode(season, episode) : null;
        TextBlock title = Sans(Format.Dots(code, next.Target.EpisodeName), 14, 600, White());
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.MaxWidth = 240;

        Button play = Button(Row(6,
            Icon(Glyph.Play, 10, Black()),
            Sans(countdown is { } n ? $"Playing in {n}" : "Play next", 13, 600, Black())),
            "BaseButton", PlayNext, "Play next (N)");
        play.Height = 30;
        play.Padding = new(12, 0, 12, 0);
        play.Background = White();
        play.CornerRadius = new(8);
        play.HorizontalAlignment = HorizontalAlignment.Left;

        StackPanel text = Column(8, Column(2, Text("Next episode", "Caption", White(0.65)), title), play);

        Button dismiss = Button(Icon(Glyph.Close, 10, White()), "IconButton", () =>
        {
            // Dismissing also stops any running countdown, and the ShowNext call then removes the
            // card.
            nextDismissed = true;
            countdown = null;
            countdownTimer.Stop();
            ShowNext();
        }, "Keep watching the credits");
        dismiss.Width = dismiss.Height = 24;
        dismiss.VerticalAlignment = VerticalAlignment.Top;

        StackPanel row = Row(12, still, text, dismiss);
        nextHost.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Child = row,
            Padding = new(12),
            CornerRadius = new(12),
            Background = new AcrylicBrush { TintColor = Colors.Black, TintOpacity = 0.55, FallbackColor = Windows.UI.Color.FromArgb(230, 20, 20, 22) },
            BorderBrush = White(0.12),
            BorderThickness = new(1)
        });
    }

    void PlayNext()
    {
        // The countdown is stopped first so a pending tick can't start the episode a second time.
        // Progress on the current video is saved before the controller switches.
        countdownTimer.Stop();
        countdown = null;
        Save();
        controller.PlayNext();
    }

    void ShowRemaining(double position) =>
        remaining.Text = player.Duration is { } duration ? "-" + Clock(Math.Max(0, duration - position)) : "";

    void ShowState()
    {
        // A failure message takes priority: the spinner is hidden and no loading state is shown on
        // top of the error.
        if (player.Failed is { } message)
        {
            failureText.Text = message;
            failure.Visibility = Visibility.Visible;
            spinner.Visibility = Visibility.Collapsed;
        }
        else
        {
            failure.Visibility = Visibility.Collapsed;
            // The spinner shows before the first start and again while buffering, drawn smaller
            // once playback is under way.
            spinner.Visibility = !player.Started || player.Buffering ? Visibility.Visible : Visibility.Collapsed;
            spinner.Width = spinner.Height = player.Started ? 28 : 40;
        }
    }

    void Poke()
    {
        ShowControls();
        hideTimer.Stop();
        hideTimer.Start();
    }

    void ShowControls()
    {
        // The cursor is restored on every call, even when the controls are already visible.
        ShowCursor(true);
        if (controlsVisible) return;
        controlsVisible = true;
        controls.IsHitTestVisible = true;
        Motion.Fade(controls, 1, Motion.Medium);
    }

    void HideControls()
    {
        hideTimer.Stop();
        // The controls stay up while paused or mid-drag, and the cursor stays visible while the
        // drawer is open.
        if (player.Paused || scrubbing || !controlsVisible) return;
        controlsVisible = false;
        // Hidden controls stop taking hits, so taps on them reach the input layer instead.
        controls.IsHitTestVisible = false;
        Motion.Fade(controls, 0, Motion.Medium);
        if (drawer == null) ShowCursor(false);
    }

    void ShowCursor(bool show)
    {
        // Win32 ShowCursor keeps a display counter. This flag makes each hide pair with exactly
        // one show, so the counter never drifts.
        if (show == !cursorHidden) return;
        cursorHidden = !show;
        Win32ShowCursor(show);
    }

    [DllImport("user32.dll", EntryPoint = "ShowCursor")]
    static extern int Win32ShowCursor(bool show);

    void ToggleDrawer()
    {
        if (drawer == null) OpenDrawer(true);
        else CloseDrawer();
    }

    void OpenDrawer(bool manual)
    {
        // Only one drawer exists at a time. CloseDrawer clears the field before the fade finishes,
        // so the drawer can be reopened while the old one is still fading out.
        if (drawer != null) return;
        drawer = new SubtitleDrawer(subtitles, manual, CloseDrawer);
        drawerHost.Children.Add(drawer);
        Motion.SlideIn(drawer);
    }

    void CloseDrawer()
    {
        SubtitleDrawer leaving = drawer;
        if (leaving == null) return;
        drawer = null;
        // The leaving drawer stays in drawerHost until its fade ends, then the callback removes
        // it.
        leaving.Stop();
        Motion.Fade(leaving, 0, Motion.Fast, () => drawerHost.Children.Remove(leaving));
    }

    public void HandleKey(KeyRoutedEventArgs e)
    {
        // While a TextBox has focus, keys are left alone so typing doesn't set off shortcuts.
        if (FocusManager.GetFocusedElement(XamlRoot) is TextBox) return;
        switch (e.Key)
        {
            case VirtualKey.Space: player.TogglePause(); break;
            case VirtualKey.Left: player.SeekBy(-10); break;
            case VirtualKey.Right: player.SeekBy(10); break;
            case VirtualKey.Up: volume.Value = Math.Min(100, volume.Value + 5); break;
            case VirtualKey.Down: volume.Value = Math.Max(0, volume.Value - 5); break;
            case VirtualKey.M: player.ToggleMute(); break;
            case VirtualKey.N:
                // N works only while the next-episode card could be showing. Otherwise the key is
                // left unhandled.
                if (controller.Next == null || !(InCredits || player.Ended)) return;
                PlayNext();
                break;
            case VirtualKey.F: ToggleFullScreen(); break;
            case VirtualKey.P: TogglePictureInPicture(); break;
            case VirtualKey.S: ToggleDrawer(); break;
            case VirtualKey.Escape:
                // Escape backs out one layer at a time: first the drawer, then picture in picture,
                // then full screen, and closes the player only when nothing else is open.
                if (drawer != null) CloseDrawer();
                else if (App.Window?.IsPictureInPicture == true) App.Window.SetPictureInPicture(false);
                else if (App.Window?.IsFullScreen == true) App.Window.SetFullScreen(false);
                else Close();
                break;
            default:
                // Unmapped keys return before Handled is set and before Poke, so they neither get
                // swallowed nor wake the controls.
                return;
        }
        e.Handled = true;
        Poke();
    }

    static void TogglePictureInPicture()
    {
        if (App.Window is { } window)
            window.SetPictureInPicture(!window.IsPictureInPicture);
    }

    static void ToggleFullScreen()
    {
        if (App.Window is { } window)
            window.SetFullScreen(!window.IsFullScreen);
    }

    void Save() => controller.SaveProgress(player.Position, player.Duration);

    void Close()
    {
        // Progress is saved before the controller closes, so the last position is recorded.
        Save();
        controller.Close();
    }

    public void Teardown()
    {
        // A second call does nothing. Restoring the cursor at the end keeps it from staying hidden
        // after this view goes away.
        if (closed) return;
        closed = true;
        hideTimer.Stop();
        saveTimer.Stop();
        countdownTimer.Stop();
        controller.PropertyChanged -= OnControllerChanged;
        drawer?.Stop();
        player.PropertyChanged -= OnPlayerChanged;
        ShowCursor(true);
    }
}
