// The Continue watching line under each card (job 19): time left, episode code, a new episode.
using Gardanor.Api;
using Gardanor.Data;

namespace Gardanor.Tests.Shell;

public class FormatTests
{
    /// <summary>
    /// A film shows only its time left, 6030 − 600 = 5430 s as 1h 31m. Series show season, episode
    /// and name, then 720 s as 12 min, or New episode for a next episode. A series with no duration
    /// stops after the name.
    /// </summary>
    [Theory]
    [InlineData(MediaCategory.Movies, ContinueItemState.InProgress, 600, 6030, "1h 31m left")]
    [InlineData(MediaCategory.Shows, ContinueItemState.InProgress, 1200, 1920, "S2 E5 · The Crossing · 12 min left")]
    [InlineData(MediaCategory.Shows, ContinueItemState.NextEpisode, 0, 1920, "S2 E5 · The Crossing · New episode")]
    [InlineData(MediaCategory.Animes, ContinueItemState.InProgress, 1500, null, "S2 E5 · The Crossing")]
    public void ContinueMetaJoinsWhatIsKnown(MediaCategory category, ContinueItemState state, int position, int? duration, string meta)
    {
        // Title and the image fields are set but appear in none of the expected lines.
        var item = new ContinueItem
        {
            Category = category, TmdbId = 1, Title = "Title", Season = 2, Episode = 5, EpisodeName = "The Crossing",
            ImageUrl = "", PosterUrl = "", PositionSeconds = position, DurationSeconds = duration, State = state, UpdatedAt = "",
        };
        Assert.Equal(meta, Format.ContinueMeta(item));
    }
}
