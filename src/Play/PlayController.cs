/*
 * Runs one playback session at a time: it tries a copy on this device first, otherwise ranks
 * versions through the API, asks a streaming service to resolve the chosen one, and polls until it
 * is ready. It can also open a NAS stream, a live URL, an adult scene or a debug URL. Every start
 * raises a shared generation counter, and each awaited step compares its captured value so that
 * results from a replaced session are dropped. Setting Current creates or disposes the Mpv player
 * and subtitle model. Missing or expired service links reopen setup with a callback that retries.
 * Separately, the next episode is picked and pre-ranked, and watch progress is saved.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardanor.Adult;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Downloads;
using Gardanor.Local;
using Gardanor.Player;
using Gardanor.Screens;

namespace Gardanor.Play;

/// <summary>The playback state machine: what is playing, what is being prepared, and the debrid errors that reopen setup instead of failing.</summary>
public sealed partial class PlayController : ObservableObject
{
    /// <summary>
    /// Time between status checks while a service queues or downloads a version, used by both
    /// StartAsync and ResolveLinkAsync.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(4);

    private readonly GardanorApi api;
    private readonly AccountModel account;
    private readonly ToastCenter toasts;
    private readonly SetupModel setup;
    private readonly LocalFiles files;

    public PlayController(GardanorApi api, AccountModel account, ToastCenter toasts, SetupModel setup, LocalFiles files)
    {
        this.api = api;
        this.account = account;
        this.toasts = toasts;
        this.setup = setup;
        this.files = files;
    }

    /// <summary>
    /// Search while versions are ranked, Fetch while a service resolves or downloads one, Start
    /// once a link or file is being opened.
    /// </summary>
    public enum Step { Search, Fetch, Start }

    /// <summary>The playback phases.</summary>
    public abstract record Phase
    {
        /// <summary>
        /// Found is the ranked version count, Version the spec line of the version being tried, and
        /// Progress whatever the service last reported.
        /// </summary>
        public sealed record Preparing(Step Step, int? Found, string? Version, bool Instant, double? Progress) : Phase;
        /// <summary>
        /// Url is a stream URL or a local file path; SourceId is an info hash, "debug", or empty
        /// for files and live streams, and empty or "debug" skips track reporting.
        /// </summary>
        public sealed record Playing(string Url, string SpecLine, string SourceId, int? FileIndex = null, IReadOnlyDictionary<string, string>? Headers = null) : Phase;
        public sealed record Failed(string Message) : Phase;
    }

    /// <summary>
    /// Service is null for files on this PC, watched folders and live streams.
    /// </summary>
    public sealed record Session(PlayTarget Target, DebridService? Service, Phase Phase, string? Filename = null);

    /// <summary>The next episode, prepared while the previous one still plays so the switch is instant.</summary>
    public sealed record NextUp(PlayTarget Target, string? StillUrl, IReadOnlyList<StreamSource> Ranked);

    /// <summary>A resolved file link and the file's name.</summary>
    public sealed record ResolvedLink(string Url, string? Filename);

    /// <summary>
    /// Every assignment runs OnCurrentChanged, which keeps the player in step with the phase.
    /// </summary>
    [ObservableProperty]
    private Session? current;

    /// <summary>Mpv is the one player for every version and every device, debrid or NAS.</summary>
    [ObservableProperty]
    private MpvPlayer? player;

    /// <summary>The subtitle panel's state. Null while the player is.</summary>
    [ObservableProperty]
    private SubtitlesModel? subtitles;

    /// <summary>
    /// Cleared by Close and PlayNext, and by PrepareNext before it picks again.
    /// </summary>
    [ObservableProperty]
    private NextUp? next;

    /// <summary>
    /// The target PrepareNext last ran for; it stops repeat work and lets a slower earlier run see
    /// that it was superseded.
    /// </summary>
    private PlayTarget? nextFor;

    /// <summary>
    /// Raised by every start and by Close; async work captures its value as mine and gives up when
    /// it no longer matches.
    /// </summary>
    private int generation;
    private const int StaleRetries = 2;

    /// <summary>The spec line shown for a file the user keeps themselves.</summary>
    private const string FromYourFiles = "From your files";

    /// <summary>
    /// Optional: when null, downloaded copies are not checked and positions are not recorded
    /// locally.
    /// </summary>
    public Gardanor.Downloads.Downloads? Downloads { get; set; }

    /// <summary>
    /// Optional: when null, PlayAdult does nothing and scene progress is not saved.
    /// </summary>
    public AdultModel? Adult { get; set; }

    /// <summary>Open while a session exists.</summary>
    public bool IsOpen => Current is not null;

    /// <summary>Stop everything and go back to the page.</summary>
    public void Close()
    {
        // Raising the generation makes any awaited lookup or poll discard its result instead of
        // recreating a session.
        generation++;
        // Setting Current to null also disposes the player through SyncPlayer.
        Current = null;
        Next = null;
        nextFor = null;
    }

    /// <summary>Ranks the following episode and warms its stream link, so Next neither waits nor re-picks.</summary>
    public async void PrepareNext()
    {
        var target = Current?.Target;
        // Only a show episode with both a season and an episode number has a following episode.
        if (target is not { Category: not MediaCategory.Movies, Season: { } season, Episode: { } episode })
        {
            return;
        }

        // Untracked videos get no next episode, and a target already handled is not prepared
        // again.
        if (target.Untracked || nextFor == target)
        {
            return;
        }

        nextFor = target;
        Next = null;
        // Air dates compare as fixed-width year-month-day strings, so an ordinal comparison orders
        // them like dates.
        var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        PlayTarget Candidate(int number, Episode candidate) =>
            target with { Season = number, Episode = candidate.EpisodeNumber, EpisodeName = candidate.Name, ResumeAt = null };

        // An episode counts as playable once it has aired, or earlier if a copy is kept in the
        // user's files.
        bool CanPlay(int number, Episode candidate) =>
            (candidate.AirDate is not null && string.CompareOrdinal(candidate.AirDate, today) <= 0)
                || files.Has(Candidate(number, candidate));

        // A failed season fetch yields null, so it simply means no candidate rather than an error.
        async Task<SeasonDetail?> Season(int number)
        {
            try
            {
                return await api.GetSeason(target.Category, target.TmdbId, number);
            }
            catch (ApiException)
            {
                return null;
            }
        }

        // Takes the lowest-numbered episode after the current one, for example episode 6 while 5
        // plays, even if episode 6 is missing from the list.
        var candidate = (await Season(season))?.Episodes.Where(e => e.EpisodeNumber > episode).OrderBy(e => e.EpisodeNumber).FirstOrDefault();
        NextUp? chosen = candidate is not null && CanPlay(season, candidate)
            ? new NextUp(Candidate(season, candidate), candidate.StillUrl, [])
            : null;

        // Fall back to the next season only when this one has nothing playable left.
        if (chosen is null)
        {
            // Only the first episode of the following season is considered, and only when it is
            // playable.
            var first = (await Season(season + 1))?.Episodes.OrderBy(e => e.EpisodeNumber).FirstOrDefault();
            if (first is not null && CanPlay(season + 1, first))
            {
                chosen = new NextUp(Candidate(season + 1, first), first.StillUrl, []);
            }
        }

        // A different target may have been prepared while the seasons loaded; then this result is
        // stale and dropped.
        if (chosen is null || nextFor != target)
        {
            return;
        }

        Next = chosen;

        // An episode kept on this PC needs no network at all.
        if (files.Has(chosen.Target) || account.NeedsSource)
        {
            return;
        }

        // The lookup is skipped when setup still needs a source, since PlayBest would send the
        // user through setup anyway.
        try
        {
            var list = await SourceLookup.LoadAsync(chosen.Target.SourceTarget, api);
            // Ranked is attached only if the same choice is still pending, so a later or cleared
            // Next is not overwritten.
            if (nextFor == target && Next == chosen)
            {
                Next = chosen with { Ranked = list.Sources };
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // Autoplay still works: PlayBest ranks again if the stream link was not warmed in time.
        }
    }

    /// <summary>Play the prepared episode, ranking it again if its versions were not warmed in time.</summary>
    public void PlayNext()
    {
        if (Next is not { } next)
        {
            return;
        }

        // Cleared first so the same prepared episode cannot start twice.
        Next = null;
        // An empty list means ranking did not finish or failed, so PlayBest looks the versions up
        // again.
        if (next.Ranked.Count == 0)
        {
            PlayBest(next.Target);
        }
        else
        {
            Play(next.Target, next.Ranked);
        }
    }

    /// <summary>
    /// The URL the current Player was created for, so that session updates with an unchanged URL
    /// keep the same player.
    /// </summary>
    private string? playerUrl;

    partial void OnCurrentChanged(Session? value)
    {
        // IsOpen is computed from Current, so its change has to be raised by hand.
        OnPropertyChanged(nameof(IsOpen));
        SyncPlayer();
    }

    /// <summary>Keep one Mpv and its subtitle model while this version plays, and let go of both the moment it stops.</summary>
    private void SyncPlayer()
    {
        // Null unless the session is in the Playing phase; Preparing and Failed both release the
        // player.
        var url = (Current?.Phase as Phase.Playing)?.Url;
        if (url == playerUrl)
        {
            return;
        }

        // The old player is disposed before a new one exists, so at most one Mpv instance is
        // alive.
        Player?.Dispose();
        var player = url is null ? null : new MpvPlayer();
        // Track languages are reported only for non-adult versions that carry a real source id.
        if (player is not null && Current is { Target.Adult: null, Phase: Phase.Playing version } && version.SourceId is not ("debug" or ""))
        {
            ReportTracksOnce(player, version);
        }

        // The subtitle model is rebuilt with each player because it is created around that player,
        // and set before Player: the overlay builds its video when Player changes and reads
        // Subtitles then.
        Subtitles = player is null ? null : new SubtitlesModel(player, api, account.SubtitleLanguage);
        Player = player;
        playerUrl = url;
    }

    /// <summary>Report the version's languages the first time Mpv has them, and stop listening.</summary>
    private void ReportTracksOnce(MpvPlayer player, Phase.Playing version)
    {
        // The handler removes itself once audio tracks appear, so one player reports at most once.
        player.PropertyChanged += OnTracks;

        void OnTracks(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(MpvPlayer.Tracks))
            {
                return;
            }

            // External subtitle tracks are left out, so only languages inside the file are
            // reported.
            var tracks = player.Tracks.Where(t => t.ExternalUrl is null).ToList();
            var audio = tracks.Where(t => t.Kind == MpvPlayer.TrackKind.Audio).Select(t => t.Language ?? "und").ToList();
            // No audio yet means Mpv has not finished loading tracks; keep listening.
            if (audio.Count == 0)
            {
                return;
            }

            player.PropertyChanged -= OnTracks;
            // A track without a language is reported as "und", and the lists are capped at 32
            // audio and 64 subtitle entries.
            var subs = tracks.Where(t => t.Kind == MpvPlayer.TrackKind.Sub).Select(t => t.Language ?? "und").ToList();
            var report = api.ReportVersionTracks(new ReportVersionTracksBody
            {
                FileIndex = version.FileIndex,
                Audio = audio.Take(32).ToList(),
                Subtitles = subs.Take(64).ToList(),
            }, version.SourceId);
            // The report is not awaited; the empty continuation observes the task, so its failure
            // is not surfaced.
            _ = report.ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }

    /// <summary>Start the chosen version, or else the best ranked one.</summary>
    public void Play(PlayTarget target, IReadOnlyList<StreamSource> ranked, StreamSource? select = null, Action? onPick = null, bool directPlay = true)
    {
        // Local first: an episode already sitting on this device plays with no sign-in, and no library either.
        if (select is null && directPlay && PlayLocal(target, () => Play(target, ranked, onPick: onPick, directPlay: false)))
        {
            // PlayLocal returns true once it has taken over, even if it fails later; its fallback
            // re-enters Play with directPlay false so the cloud path runs next.
            return;
        }

        // Cloud needs a connected provider and a chosen source; anything missing is one setup's job.
        if (account.ActiveService is not { } service)
        {
            // After setup connects a service, the continuation retries with the chosen version, or
            // ranks again when there was no list.
            setup.Open(new SetupModel.Step.Choose(), target.Title, () =>
            {
                if (ranked.Count == 0) { PlayBest(target); }
                else { Play(target, ranked, select, onPick); }
            });
            return;
        }

        if (account.NeedsSource)
        {
            // Once a source is set up, the old ranking may no longer apply, so the retry always
            // ranks again.
            setup.Open(new SetupModel.Step.Source(null), target.Title, () => PlayBest(target));
            return;
        }

        // With no explicit choice, the top ranked version plays.
        var source = select ?? ranked.FirstOrDefault();
        if (source is null)
        {
            toasts.Show("No versions found for this title yet");
            return;
        }

        // A hand-picked version that is not already the title's pick is saved without being
        // awaited, while playback starts.
        if (select is not null && !select.IsPick)
        {
            RememberPickAsync(target, select, onPick);
        }

        // The new generation is captured before StartAsync so that its awaits can detect a later
        // start or Close.
        var mine = ++generation;
        _ = StartAsync(target, ranked, source, service, mine);
    }

    private async Task RememberPickAsync(PlayTarget target, StreamSource chosen, Action? onPicked)
    {
        try
        {
            await api.SetTitlePick(new SetTitlePickBody { InfoHash = chosen.InfoHash, ReleaseTitle = chosen.Title }, target.Category, target.TmdbId);
            // onPicked runs only after the server has accepted the pick.
            onPicked?.Invoke();
        }
        catch (ApiException)
        {
            toasts.Show("Could not remember your pick");
        }
    }

    /// <summary>Rebuild the ranked sources and start the best one. Autoplay uses this.</summary>
    public async void PlayBest(PlayTarget target, bool directPlay = true)
    {
        // Local copies win here too; the fallback re-enters with directPlay false so that the same
        // copy is not tried again.
        if (directPlay && PlayLocal(target, () => PlayBest(target, directPlay: false)))
        {
            return;
        }

        if (account.ActiveService is not { } service)
        {
            setup.Open(new SetupModel.Step.Choose(), target.Title, () => PlayBest(target));
            return;
        }

        if (account.NeedsSource)
        {
            setup.Open(new SetupModel.Step.Source(null), target.Title, () => PlayBest(target));
            return;
        }

        var mine = ++generation;
        // The Search phase is shown at once, before the lookup returns.
        Current = new Session(target, service, new Phase.Preparing(Step.Search, null, null, false, null));
        try
        {
            var list = await SourceLookup.LoadAsync(target.SourceTarget, api);
            // Another start or Close happened during the lookup; its session must not be replaced.
            if (mine != generation)
            {
                return;
            }

            var source = list.Sources.FirstOrDefault();
            if (source is null)
            {
                // Current cannot be null here: Close would have set it to null but also raised the
                // generation, and the check above would have returned.
                Current = Current with { Phase = new Phase.Failed("No versions found for this title yet") };
                return;
            }

            // The full ranked list is passed so StartAsync can fall back to other instant
            // versions.
            await StartAsync(target, list.Sources, source, service, mine);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            if (mine != generation)
            {
                return;
            }

            Current = Current with { Phase = new Phase.Failed(ex.Message) };
        }
    }

    private async Task StartAsync(PlayTarget target, IReadOnlyList<StreamSource> ranked, StreamSource first, DebridService service, int mine)
    {
        // An instant source that turns out not to be cached gets replaced by up to two more down the list.
        var attempts = new List<StreamSource> { first };
        // For example, ranked A, B, C, D, E with A, C, D and E instant gives attempts A, C and D;
        // a version that is not instant gets no alternatives.
        if (first.IsInstant)
        {
            attempts.AddRange(ranked.Where(source => source.IsInstant && source.Id != first.Id).Take(StaleRetries));
        }

        // Each call builds a new Session, so the shown service follows the service actually being
        // used for that version.
        void Prepare(Step step, double? progress, StreamSource source, DebridService via) =>
            Current = new Session(target, via, new Phase.Preparing(step, ranked.Count, Versions.SpecLine(source), source.IsInstant, progress));

        for (var index = 0; index < attempts.Count; index++)
        {
            var source = attempts[index];
            // The version may name a service from the user's order that can play it; otherwise the
            // active service is used.
            var via = Versions.PlayService(source, account.ServiceOrder) ?? service;
            Prepare(Step.Fetch, null, source, via);

            try
            {
                // A network or API failure ends the whole loop; the next version is tried only
                // when one resolves to something other than Ready.
                var state = await Resolve(target, via, source);
                if (mine != generation)
                {
                    return;
                }

                // A cached source can still turn out uncached, and re-querying would answer with the same release. Try the next one.
                if (source.IsInstant && state.Status != PlaybackStatus.Ready && index < attempts.Count - 1)
                {
                    // The last attempt has no successor, so it falls through to polling or failure
                    // instead.
                    var next = attempts[index + 1];
                    toasts.Show($"Switched to {next.Resolution?.Wire() ?? "another version"}, the {source.Resolution?.Wire() ?? "first"} link expired");
                    continue;
                }

                // Polling needs the remote id the service returned; without one the state is
                // treated as final.
                while (state.Status is PlaybackStatus.Queued or PlaybackStatus.Processing && state.RemoteId is { } remoteId)
                {
                    Prepare(Step.Fetch, state.Progress, source, via);
                    // The generation is checked after each await, so Close during the delay stops
                    // polling at once.
                    await Task.Delay(PollInterval);
                    if (mine != generation)
                    {
                        return;
                    }

                    // Passing the remote id asks about the existing job instead of submitting the
                    // version again.
                    state = await Resolve(target, via, source, remoteId);
                    if (mine != generation)
                    {
                        return;
                    }
                }

                // Ready without a stream URL is treated as a failure, like any other final status.
                if (state.Status == PlaybackStatus.Ready && state.StreamUrl is { } url)
                {
                    // Start is shown briefly before the Playing phase replaces it on the same
                    // session.
                    Prepare(Step.Start, null, source, via);
                    Current = Current with
                    {
                        Filename = state.Filename,
                        Phase = new Phase.Playing(url, Versions.SpecLine(source), source.InfoHash ?? "", source.FileIndex),
                    };
                    return;
                }

                // Uses the service's own message when it gave one, otherwise a generic one naming
                // the service.
                Current = Current with { Phase = new Phase.Failed(state.Message ?? $"{Versions.ServiceName(via)} could not prepare this version") };
                return;
            }
            catch (HttpRequestException network)
            {
                if (mine != generation)
                {
                    return;
                }

                Current = Current with { Phase = new Phase.Failed(network.Message) };
                return;
            }
            catch (ApiException ex)
            {
                if (mine != generation)
                {
                    return;
                }

                // These two codes mean the service link itself is unusable, so the user is sent to
                // setup rather than shown a failure.
                if (ex.Code is "debrid_not_linked" or "debrid_relink")
                {
                    // Closing first removes the session and raises the generation before setup
                    // opens.
                    Close();
                    if (ex.Code == "debrid_relink")
                    {
                        // The key went stale: reconnect this provider, and remember it so other players ask too.
                        account.MarkRelinkNeeded(via);
                        // The retry after reconnecting ranks again from scratch.
                        setup.Open(new SetupModel.Step.Reconnect(via), target.Title, () => PlayBest(target));
                    }
                    else
                    {
                        // The account is refreshed so that Choose shows which services are
                        // actually linked.
                        await account.RefreshAsync();
                        setup.Open(new SetupModel.Step.Choose(), target.Title, () => PlayBest(target));
                    }
                    return;
                }

                // Any other API error leaves the session open in the Failed phase.
                Current = Current with { Phase = new Phase.Failed(ex.Message) };
                return;
            }
        }
    }

    /// <summary>A file link for a title or one of its versions, waiting while the service prepares it.</summary>
    public async Task<ResolvedLink> ResolveLinkAsync(PlayTarget target, StreamSource? source, Action<double?> progress, CancellationToken cancel = default)
    {
        // Local first: an episode kept on this PC needs no service and no debrid link.
        var found = source is null ? files.AddedFor(target) : null;
        // Only a title-level request with no version can use a file the user added; an explicit
        // version always goes through a service.
        if (found is not null)
        {
            // Returns a stream link for the added file and throws when no URL comes back.
            var state = await files.StreamAddedAsync(found);
            return state.StreamUrl is { } url
                ? new ResolvedLink(url, state.Filename)
                : throw new HttpRequestException(state.Message ?? "The file is no longer there");
        }

        if (source is null)
        {
            // Reached when there is neither an added file nor a version; callers see it as a
            // network-style failure.
            throw new HttpRequestException("No versions found for this one yet");
        }

        // A service that actually has it, else the active one.
        var via = Versions.PlayService(source, account.ServiceOrder) ?? account.ActiveService ?? throw new HttpRequestException("Connect a streaming service to download");
        // Same resolve-and-poll loop as StartAsync, but progress goes to the caller's callback and
        // there are no other versions to fall back to.
        var resolved = await Resolve(target, via, source);
        while (resolved.Status is PlaybackStatus.Queued or PlaybackStatus.Processing && resolved.RemoteId is { } remoteId)
        {
            progress(resolved.Progress);
            // Only the delay observes the token, so cancelling shows up as a canceled Task.Delay
            // between checks.
            await Task.Delay(PollInterval, cancel);
            resolved = await Resolve(target, via, source, remoteId);
        }

        // Anything other than Ready with a URL becomes an exception carrying the service's message
        // or a generic one.
        return resolved.Status == PlaybackStatus.Ready && resolved.StreamUrl is { } ready
            ? new ResolvedLink(ready, resolved.Filename)
            : throw new HttpRequestException(resolved.Message ?? $"{Versions.ServiceName(via)} could not prepare this version");
    }

    /// <summary>
    /// Season, episode and the file name tell the service which file of the release to return;
    /// RemoteId is set only when following up on a queued job.
    /// </summary>
    private Task<PlaybackState> Resolve(PlayTarget target, DebridService via, StreamSource source, string? remoteId = null) =>
        Relay.Run(relayed => api.ResolvePlayback(new ResolvePlaybackBody
        {
            Season = target.Season,
            Episode = target.Episode,
            EpisodeName = target.EpisodeName,
            FileName = source.FileName,
            Service = via,
            Magnet = source.Magnet,
            RemoteId = remoteId,
            Relayed = relayed,
        }), state => state.DeviceRequests);

    /// <summary>Play any URL directly. Used to test the player without going through a source.</summary>
    public void DebugPlay(string url)
    {
        // Raising the generation stops any session that is still being prepared.
        generation++;
        // TmdbId 1 fails the TmdbId > 1 check in SaveProgress, so debug playback is never saved.
        Current = new Session(
            new PlayTarget(MediaCategory.Movies, 1, Path.GetFileName(new Uri(url).LocalPath), null, null, null, null, null, false, null),
            DebridService.Realdebrid,
            new Phase.Playing(
                url,
                SpecLine: "Debug",
                SourceId: "debug",
                Headers: Debugging.DevTools.PlayHeader is { } header
                    && header.Split(':', 2) is [var name, var value]
                        ? new Dictionary<string, string> { [name.Trim()] = value.Trim() }
                        : null));
    }

    /// <summary>Send the resume point: a scene's to the adult model, a tracked title's to the server and its download.</summary>
    public void SaveProgress(double position, double? duration)
    {
        // Scene progress goes to the adult model, with the same one-second floor as tracked
        // titles.
        if (Current?.Target is { Adult: { } scene } && position > 1)
        {
            Adult?.SaveProgress(scene, position, duration);
            return;
        }

        // Only a tracked, non-adult title with TmdbId above 1 is saved; untracked and live targets
        // use 0 or are marked Untracked.
        if (Current?.Target is not { TmdbId: > 1 and var tmdbId, Untracked: false, Adult: null } target || position <= 1)
        {
            return;
        }

        // Under a second of playback is a player that has not really moved off zero, or a file that cannot play at all.
        _ = SaveAsync();

        // Positions are floored, so 125.7 becomes 125, and a missing or non-positive duration is
        // sent as null.
        async Task SaveAsync()
        {
            var saved = true;
            try
            {
                await api.SaveProgress(new SaveProgressBody
                {
                    Category = target.Category,
                    TmdbId = tmdbId,
                    Season = target.Season,
                    Episode = target.Episode,
                    PositionSeconds = Math.Floor(position),
                    DurationSeconds = duration is > 0 ? Math.Floor(duration.Value) : null,
                });
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException)
            {
                // Local bookmarks keep unauthenticated and temporarily disconnected use alive.
                saved = false;
            }

            // The local record is written whether or not the server saved it, and saved tells the
            // download which happened.
            Downloads?.RecordPosition(target, position, duration, saved);
        }
    }

    /// <summary>Play a copy on this PC: a finished download, a file in a watched folder, or one the user added. False when there is none.</summary>
    public bool PlayLocal(PlayTarget target, Action fallback)
    {
        // Downloads come first, then watched folders, then files the user added.
        if (Downloads?.Playable(target) is { Path: { } path } saved)
        {
            // Taking over the session raises the generation, so a pending cloud start is dropped.
            generation++;
            // The download remembers where it was left, unless it was nearly finished.
            target = target.ResumeAt is null && saved.Position is { } position && (saved.Duration is not { } duration || position < duration * 0.95)
                ? target with { ResumeAt = (int)position }
                : target;
            // Without recorded source details the session shows "On this PC" and gets an empty
            // source id, which skips track reporting.
            var source = saved.Source;
            var line = source is null ? "On this PC" : Versions.SpecLine(source);
            Current = new Session(target, null, new Phase.Playing(path, line, source?.InfoHash ?? "", source?.FileIndex), saved.Filename);
            return true;
        }

        // PlayFound always returns true; on failure it shows a toast and calls the fallback
        // itself.
        if (files.FileFor(target) is { } found)
        {
            return PlayFound(target, found, fallback);
        }

        // False only when no download, watched-folder file or added file exists.
        return files.AddedFor(target) is { } kept && PlayAdded(target, kept, fallback);
    }

    /// <summary>Play one of the title's other videos: untracked, so no saved progress.</summary>
    public void PlayOther(PlayTarget title, OtherVideos.Video video)
    {
        // Season, episode and resume point are cleared, and Untracked blocks saved progress and
        // next-episode preparation.
        var target = title with { Title = video.Name, Season = null, Episode = null, EpisodeName = null, ResumeAt = null, Untracked = true };
        if (video.Local is { } found)
        {
            // No fallback exists for another video, so a failure only shows a toast.
            PlayFound(target, found, () => { });
        }
        else if (video.Added is { } added)
        {
            PlayAdded(target, added, () => { });
        }
    }

    /// <summary>Play one debrid file that the catalogue did not match to a title.</summary>
    public void PlayUnmatched(CollectionItem item, CollectionFile file, string name)
    {
        var found = new FoundAdded(item, file);
        // TmdbId 0 and Untracked true keep this file out of progress saving.
        PlayAdded(new PlayTarget(MediaCategory.Movies, 0, name, null, null, null, null, null, true, null), found, () => { });
    }

    /// <summary>Play an adult scene from the user's own 18+ source, opening its settings when that source is missing.</summary>
    public async void PlayAdult(AdultScene scene, int? resumeAt, Action openSettings)
    {
        // Without the adult model there is nowhere to load sources from, so nothing happens.
        if (Adult is not { } adult)
        {
            return;
        }

        if (account.ActiveService is not { } service)
        {
            setup.Open(new SetupModel.Step.Choose(), scene.Title, () => PlayAdult(scene, resumeAt, openSettings));
            return;
        }

        // A missing source URL goes straight to the settings, without starting a session.
        if (adult.Settings?.SourceUrl is null)
        {
            toasts.Show("Add your 18+ source first");
            openSettings();
            return;
        }

        // The target carries the scene itself, which SaveProgress uses to route progress and
        // SyncPlayer uses to skip track reporting.
        var target = new PlayTarget(MediaCategory.Movies, 0, scene.Title, null, null, null, resumeAt, null, true, scene);
        var mine = ++generation;
        Current = new Session(target, service, new Phase.Preparing(Step.Search, null, null, false, null));
        try
        {
            var result = await adult.LoadSourcesAsync(scene.Id);
            if (mine != generation)
            {
                return;
            }

            // The source turned out to be missing after all, so the session closes and the
            // settings open.
            if (result.Status == AdultSourcesStatus.NoSource)
            {
                Close();
                openSettings();
                return;
            }

            var source = result.Sources.FirstOrDefault();
            if (source is null)
            {
                // A failing source and an empty result get different messages.
                Current = Current with { Phase = new Phase.Failed(result.Status == AdultSourcesStatus.SourceFailed ? "Your 18+ source did not answer" : "No versions found for this scene yet") };
                return;
            }

            // Scene versions go through the same resolve, fallback and polling path as titles.
            await StartAsync(target, result.Sources, source, service, mine);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            if (mine == generation)
            {
                Current = Current with { Phase = new Phase.Failed(ex.Message) };
            }
        }
    }

    /// <summary>Play a live stream straight from its URL, untracked.</summary>
    public void PlayLive(string url, string name, string line)
    {
        // Raising the generation stops any session that is still being prepared.
        generation++;
        // The empty source id and Untracked target mean no track report and no saved progress.
        Current = new Session(new PlayTarget(MediaCategory.Movies, 0, name, null, null, null, null, null, true, null), null, new Phase.Playing(url, line, ""), name);
    }

    /// <summary>Play a file from a watched folder. A NAS folder streams through the drive instead of opening a path.</summary>
    private bool PlayFound(PlayTarget target, FoundFile found, Action fallback)
    {
        var name = LocalFiles.FileName(found.File.Path);
        // A NAS file cannot be opened as a path, so a stream URL and headers are requested from
        // the drive.
        if (found.Folder.Nas is not null)
        {
            _ = PlayDrive();
            return true;
        }

        // When no path can be built, the toast and fallback run right away, and true is still
        // returned because the fallback has taken over.
        if (LocalFiles.PathOf(found) is not { } path)
        {
            toasts.Show($"Could not open {name}");
            fallback();
            return true;
        }

        generation++;
        Current = new Session(target, null, new Phase.Playing(path, FromYourFiles, ""), name);
        return true;

        async Task PlayDrive()
        {
            var mine = ++generation;
            // The Preparing phase stays on screen while the drive answers.
            Current = new Session(target, null, new Phase.Preparing(Step.Start, null, FromYourFiles, true, null));
            try
            {
                var (url, headers) = await files.DriveStreamUrlAsync(found.File);
                if (mine != generation)
                {
                    return;
                }

                // Headers from the drive go to the player with the URL.
                Current = new Session(target, null, new Phase.Playing(url, FromYourFiles, "", null, headers), name);
            }
            catch (ApiException)
            {
                if (mine != generation)
                {
                    return;
                }

                // The session is cleared before the fallback, so a fallback that does nothing
                // leaves no session open.
                Current = null;
                toasts.Show($"Could not reach the drive for {name}");
                fallback();
            }
        }
    }

    private bool PlayAdded(PlayTarget target, FoundAdded found, Action fallback)
    {
        // The service comes from the user's collection item, not from the account's active
        // service.
        var mine = ++generation;
        Current = new Session(target, found.Item.Service, new Phase.Preparing(Step.Start, null, FromYourFiles, true, null));
        _ = PlayPicked();
        return true;

        async Task PlayPicked()
        {
            try
            {
                var state = await files.StreamAddedAsync(found);
                if (mine != generation)
                {
                    return;
                }

                if (state.StreamUrl is not { } url)
                {
                    // A missing URL is turned into the same failure path as a network error.
                    throw new HttpRequestException(state.Message);
                }

                Current = new Session(target, found.Item.Service, new Phase.Playing(url, FromYourFiles, ""), state.Filename);
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException)
            {
                if (mine != generation)
                {
                    return;
                }

                // The session is cleared, and the fallback can then try the cloud path for tracked
                // titles.
                Current = null;
                toasts.Show($"{Versions.ServiceName(found.Item.Service)} no longer has {LocalFiles.FileName(found.File.Path)}");
                fallback();
            }
        }
    }
}
