/*
 * Tracks the source lookup for one title and exposes its progress as observable properties for
 * binding. Callers name a title through Ensure, Reload or Load. Each Load stamps a new generation,
 * resets the count and error, and awaits SourceLookup.LoadAsync, whose progress callback replaces
 * List, Done and Total as partial results arrive. The shared generation field lets a newer Load
 * silence an older one, because every callback and the final result check it before writing.
 * PlayTarget reduces to a SourceTarget for this route, and record value equality decides whether a
 * target counts as new.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardanor.Api;

namespace Gardanor.Play;

/// <summary>
/// One catalogue title waiting for its sources: a movie, or one episode of a series.
/// </summary>
public sealed record SourceTarget(Api.MediaCategory Category, int TmdbId, int? Season = null, int? Episode = null)
{
}

/// <summary>One title handed to the player: a movie, or the episode a series row leads to.</summary>
/// <remarks>
/// <c>EpisodeName</c> is the name the list had for this episode; <c>ResumeAt</c> is where playback
/// picks up again.
/// </remarks>
public sealed record PlayTarget(
    Api.MediaCategory Category,
    int TmdbId,
    string Title,
    int? Season = null,
    int? Episode = null,
    string? EpisodeName = null,
    int? ResumeAt = null,
    string? BackdropUrl = null,
    bool Untracked = false,
    Api.AdultScene? Adult = null
)
{
    /// <summary>The source lookup's route for this target.</summary>
    public SourceTarget SourceTarget => new(Category, TmdbId, Season, Episode);
}

/// <summary>The three facts that identify a title: its category, its TMDB id and its title.</summary>
public sealed record TitleRef(Api.MediaCategory Category, int TmdbId, string Title)
{
}

/// <summary>
/// The player's source list: a lookup started for one title, streaming its results in as they
/// arrive.
/// </summary>
/// <remarks>
/// Generations, not tokens: every (re)load stamps a number and each lookup's results are ignored
/// the moment a newer load starts, so a reload mid-load can never graft one title's results onto
/// another's page.
/// </remarks>
public sealed partial class SourcesLoader(Api.GardanorApi api) : ObservableObject
{
    private readonly Api.GardanorApi api = api;

    /// <summary>The title being sourced.</summary>
    [ObservableProperty]
    private SourceTarget? target;

    /// <summary>
    /// The current source list. Replaced on every partial result; the <see cref="Best"/>
    /// notification below re-reads the first source with each one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Best))]
    private SourceList? list;

    /// <summary>How far the lookup has come so far.</summary>
    [ObservableProperty]
    private int done;

    /// <summary>How far the lookup has to go in all.</summary>
    [ObservableProperty]
    private int total;

    /// <summary>False once the final list has landed.</summary>
    [ObservableProperty]
    private bool loading;

    /// <summary>The lookup's failure message.</summary>
    [ObservableProperty]
    private string? error;

    /// <summary>Identifies the current load; see the type's remark.</summary>
    private int generation;

    /// <summary>
    /// The first source of the current list, or null while there is no list.
    /// </summary>
    public StreamSource? Best => List?.Sources.FirstOrDefault();

    /// <summary>
    /// Starts a load for <paramref name="next"/>, unless it is already the current target.
    /// </summary>
    public void Ensure(SourceTarget next)
    {
        // Record equality compares Category, TmdbId, Season and Episode, so asking again for the
        // same title leaves a running or finished load alone. Target is set even when a load
        // fails, so repeating the same target will not retry; only Reload does.
        if (Target != next)
        {
            Load(next);
        }
    }

    /// <summary>
    /// Re-sources the current target, keeping the finished list on screen while it loads again.
    /// </summary>
    public void Reload()
    {
        // With no target yet there is nothing to re-source, so this does nothing.
        if (Target is { } target)
        {
            Load(target, force: true);
        }
    }

    /// <summary>
    /// Sources <paramref name="next"/> afresh; the current list stays only when
    /// <paramref name="force"/> is set and the target is unchanged.
    /// </summary>
    public async void Load(SourceTarget next, bool force = false)
    {
        // Bumped before any await, so from here on every callback and result of an older call sees
        // a different number and drops out.
        int mine = ++generation;
        // Passing force for a different title still clears the list, so one title's sources
        // never show under another.
        if (!force || Target != next)
        {
            List = null;
        }
        Target = next;
        Done = 0;
        Total = 0;
        Loading = true;
        Error = null;
        try
        {
            var final = await SourceLookup.LoadAsync(
                next,
                api,
                progress =>
                {
                    // A superseded lookup can still report progress; returning here keeps it from
                    // overwriting the newer load's list and count.
                    if (mine != generation)
                    {
                        return;
                    }
                    List = progress.List;
                    Done = progress.Done;
                    Total = progress.Total;
                }
            );
            if (mine != generation)
            {
                return;
            }
            List = final;
            Loading = false;
            // The count is snapped to complete: if the last progress read 7 of 9, the display ends
            // at 9 of 9.
            Done = Total;
        }
        catch (Exception e)
        {
            if (mine != generation)
            {
                return;
            }
            // List is left as it stood, so any partial results or a kept list stay visible beside
            // the message.
            Loading = false;
            Error = e.Message;
        }
    }
}
