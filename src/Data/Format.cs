/*
 * Turns raw media values into short display strings such as years, runtimes, time left, ratings,
 * episode codes, dates, greetings and clock times. The methods keep no state, and most return null
 * when a value is missing or not positive, so Dots can drop those parts when it joins the rest
 * with a middle dot. ContinueMeta builds a continue-watching line from EpisodeCode, TimeLeft and
 * Dots, and TimeLeft reuses Runtime once an hour or more remains. Ratings and date parsing use the
 * invariant culture, while Greeting and LongDate use local time and the current culture.
 */
using System.Globalization;
using Gardanor.Api;

namespace Gardanor.Data;

public static class Format
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static string Kind(MediaCategory category) => category switch
    {
        MediaCategory.Movies => "Movie",
        MediaCategory.Shows => "Series",
        _ => "Anime"
    };

    /// <summary>
    /// Takes the first four characters, so "2019-05-03" gives "2019"; null or shorter input gives
    /// null.
    /// </summary>
    public static string? Year(string? date) => date?.Length >= 4 ? date[..4] : null;

    public static string? Runtime(int? minutes)
    {
        if (minutes is not > 0) return null;
        int hours = minutes.Value / 60;
        int remainder = minutes.Value % 60;
        // For example, 135 gives "2h 15m", 120 gives "2h" and 45 gives "45m".
        return hours > 0 ? (remainder > 0 ? $"{hours}h {remainder}m" : $"{hours}h") : $"{remainder}m";
    }

    public static string? TimeLeft(double position, double? duration)
    {
        if (duration is not > 0) return null;
        // Remaining seconds round to whole minutes with a floor of 1, so a finished or overrun
        // position still shows "1 min left"; 5430 seconds left is 90.5, which rounds to 91 and
        // shows "1h 31m left".
        int minutes = Math.Max(1, (int)Math.Round((duration.Value - position) / 60, MidpointRounding.AwayFromZero));
        return minutes >= 60 ? $"{Runtime(minutes)} left" : $"{minutes} min left";
    }

    public static double Progress(double position, double? duration) =>
        duration is > 0 ? Math.Clamp(position / duration.Value, 0, 1) : 0;

    public static string EpisodeCode(int season, int episode) => $"S{season} E{episode}";

    /// <summary>
    /// Zero or below counts as no rating; the invariant culture keeps a dot as the decimal mark, so
    /// 7.46 gives "★ 7.5".
    /// </summary>
    public static string? Rating(double value) => value > 0 ? "★ " + value.ToString("0.0", Invariant) : null;

        public static string? RecentDayMonth(string? date, int days = 90)
        {
            DateTime value;
            // The date must match the exact pattern and is read as UTC midnight; null or malformed
            // input returns null.
            if (date is null || !DateTime.TryParseExact(date, DatePattern, Invariant,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value)) return null;
            TimeSpan age = DateTime.UtcNow - value;
            // Only dates from now back to the given number of days are shown, as day and month
            // abbreviation such as "3 May"; future dates return null.
            return age >= TimeSpan.Zero && age <= TimeSpan.FromDays(days)
                ? $"{value.Day} {Months[value.Month - 1]}" : null;
        }

    public static string Dots(params string?[] parts) =>
        string.Join(" · ", parts.Where(part => !string.IsNullOrEmpty(part)));

    /// <summary>
    /// Hours 0 to 4 give night, 5 to 11 morning, 12 to 17 afternoon and the rest evening.
    /// </summary>
    public static string Greeting(DateTime? now = null) => (now ?? DateTime.Now).Hour switch
    {
        < 5 => "Good night",
        < 12 => "Good morning",
        < 18 => "Good afternoon",
        _ => "Good evening"
    };

    public static string LongDate(DateTime? now = null)
    {
        DateTime value = now ?? DateTime.Now;
        DateTimeFormatInfo format = CultureInfo.CurrentCulture.DateTimeFormat;
        return format.GetDayName(value.DayOfWeek) + ", " + value.ToString(format.MonthDayPattern, CultureInfo.CurrentCulture);
    }

    public static string ContinueMeta(ContinueItem item)
    {
        // A next-episode entry shows "New episode" in place of the time left.
        string? status = item.State == ContinueItemState.NextEpisode
            ? "New episode"
            : TimeLeft(item.PositionSeconds, item.DurationSeconds);
        return item.Category == MediaCategory.Movies
            ? Dots(status)
            : Dots(EpisodeCode(item.Season, item.Episode), item.EpisodeName, status);
    }

    public static string Clock(double seconds)
    {
        // Negative input clamps to 0 and fractions are dropped, so 3725 gives "1:02:05" and 65
        // gives "1:05".
        int total = (int)Math.Max(0, seconds);
        int hours = total / 3600;
        int minutes = total / 60 % 60;
        int secs = total % 60;
        return hours > 0 ? $"{hours}:{minutes:00}:{secs:00}" : $"{minutes}:{secs:00}";
    }

        private static readonly string DatePattern = "yyyy-MM-dd";

            private static readonly string[] Months =
                ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];
}
