/*
 * Turns date strings and list items into the short labels and meta lines shown on saved, queued
 * and tonight cards. Air dates are parsed as calendar days, and DaysUntil counts whole days from
 * today's date. DateChip and Countdown use that count to choose their wording. The card Chip and
 * Meta methods switch on an item's reason or kind and hand the pieces to Format.
 */
using System;
using System.Globalization;
using Gardanor.Api;

namespace Gardanor.Data;

/// <summary>
/// The words behind what you see of your own list. Pure, so every line can be
/// asserted against what the list returned.
/// </summary>
public static class SavedWording
{
    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form under the invariant culture, so null, blank or any
    /// other layout yields null rather than throwing.
    /// </summary>
    private static DateTime? Day(string? date) =>
        DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;

    // Rounded from days rather than taken off the wall clock: either kind of date is
    // a calendar day, and the clock's time of day is what made a release read as a day out.
    public static int? DaysUntil(string? date, DateTime? now = null)
    {
        // An unreadable or missing date has no day count at all, which callers read as "no date".
        if (Day(date) is not { } air)
        {
            return null;
        }
        // Both sides are midnight, so the difference is a whole number of days: an air date three
        // days after today's date gives 3, and past dates give negative counts.
        return (int)Math.Round((air - (now ?? DateTime.Now).Date).TotalDays);
    }

    // A week or more reads as the air date itself.
    public static string DateChip(string? date)
    {
        // DaysUntil uses the real clock here, because DateChip takes no reference time.
        if (Day(date) is not { } air || DaysUntil(date) is not { } days)
        {
            return "TBA";
        }
        // Past dates also read as Today, so a late card never shows a negative count.
        if (days <= 0)
        {
            return "Today";
        }
        if (days == 1)
        {
            return "Tmrw";
        }
        // Two to six days out shows the weekday abbreviation, and seven or more shows day and
        // abbreviated month; the invariant culture keeps these in English whatever the user's
        // locale.
        return days >= 7 ? air.ToString("d MMM", CultureInfo.InvariantCulture)
                         : air.ToString("ddd", CultureInfo.InvariantCulture);
    }

    // A countdown for the days that are left, and nothing for the ones already behind us.
    public static string? Countdown(string? date) =>
        DaysUntil(date) is { } days && days > 0
            ? days == 1 ? "tomorrow" : $"in {days} days"
            : null;

    /// <summary>
    /// Needs both season and episode; with either one missing there is no code to show.
    /// </summary>
    private static string? Code(FavoriteItem item) =>
        item.Season is { } season && item.Episode is { } episode
            ? Format.EpisodeCode(season, episode)
            : null;

    // The one-word state of a card.
    public static string? Chip(FavoriteItem item) => item.Reason switch
    {
        FavoriteItemReason.NewEpisode => "New episode",
        FavoriteItemReason.NewSeason => item.Season is { } s ? $"Season {s} is out" : "New season",
        FavoriteItemReason.Continue => "Continue",
        FavoriteItemReason.Start => item.Category == MediaCategory.Movies ? null : "Start",
        FavoriteItemReason.Finished => "Finished",
        FavoriteItemReason.Watched => "Watched",
        _ => null,
    };

    /// <summary>
    /// Only the two "something new aired" reasons count, matching the two new-item chips above.
    /// </summary>
    public static bool IsNew(FavoriteItem item) =>
        item.Reason is FavoriteItemReason.NewEpisode or FavoriteItemReason.NewSeason;

    // The quiet line under a card's title.
    public static string Meta(FavoriteItem item)
    {
        // Worked out once, though only the Continue branch reads it.
        var timeLeft = Format.TimeLeft(item.PositionSeconds, item.DurationSeconds);
        // A Start movie turns seconds into minutes before Runtime: 5400 seconds gives 90, and 5430
        // gives 90.5, which Math.Round takes to the even 90.
        return item.Reason switch
        {
            FavoriteItemReason.Continue =>
                item.Category == MediaCategory.Movies ? timeLeft ?? "" : Format.Dots(Code(item), timeLeft),
            FavoriteItemReason.Start =>
                item.Category == MediaCategory.Movies
                    ? Format.Dots("Not watched yet", Format.Runtime(item.DurationSeconds is { } d ? (int)Math.Round(d / 60d) : null))
                    : Format.Dots(Code(item), item.EpisodeName),
            FavoriteItemReason.Next or FavoriteItemReason.NewEpisode or FavoriteItemReason.NewSeason =>
                Format.Dots(Code(item), item.EpisodeName),
            FavoriteItemReason.NextEpisode => Format.Dots(Code(item), Countdown(item.AirDate)),
            FavoriteItemReason.Returning =>
                item.AirDate is { } returns
                    ? Format.Dots((item.Season is { } s ? $"Season {s} returns" : "Returns"), Countdown(returns))
                    : "No date yet",
            FavoriteItemReason.Release =>
                item.AirDate is { } airing ? Format.Dots("Out", Countdown(airing)) : "No date yet",
            FavoriteItemReason.Finished => "You watched every episode",
            FavoriteItemReason.Watched => "Watch again any time",
            _ => "",
        };
    }

    /// <summary>
    /// Unlike the favourite card, time left is shown only once playback has begun, so an unstarted
    /// item falls back to its runtime.
    /// </summary>
    public static string Meta(WatchLaterItem item)
    {
        var timeLeft = item.PositionSeconds > 0 ? Format.TimeLeft(item.PositionSeconds, item.DurationSeconds) : null;
        // A season shows "2 of 8 watched" only when some episodes are watched and the total is
        // known; otherwise it shows the episode count, or nothing if that is also missing.
        return item.Kind switch
        {
            WatchLaterItemKind.Season => Format.Dots(item.Subtitle, (item.WatchedEpisodes is { } watched and > 0) && item.EpisodeCount is { } total
                ? $"{watched} of {total} watched"
                : item.EpisodeCount is { } count ? $"{count} episodes" : null),
            WatchLaterItemKind.Episode => Format.Dots(
                Format.EpisodeCode(item.Season ?? 0, item.Episode ?? 0),
                item.Subtitle,
                timeLeft ?? Format.Runtime(item.RuntimeMinutes)),
            _ => Format.Dots(Format.Kind(item.Category), item.Subtitle, timeLeft ?? Format.Runtime(item.RuntimeMinutes)),
        };
    }

    /// <summary>
    /// Any chip value not listed, including ones added later, reads as "Start watching".
    /// </summary>
    public static string Chip(TonightItem item) => item.Chip switch
    {
        TonightItemChip.NextUp => "Next up",
        TonightItemChip.InQueue => "In your queue",
        TonightItemChip.NewEpisode => "New episode",
        TonightItemChip.NewSeason => "New season",
        _ => "Start watching",
    };
}
