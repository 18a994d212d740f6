/*
 * Defines an immutable result record that is built from either a typed-search hit, which keeps its
 * text match, or a catalogue row, which has none. Both factory methods copy the same display and
 * playback fields, so the record alone can draw a card and start a title. Ref and Key are computed
 * again from the stored fields on every read.
 */
using Gardanor.Api;
using Gardanor.Play;

namespace Gardanor.Screens;

/// <summary>
/// One search result.
///
/// Carries what's needed to (a) render the card and (b) start playback
/// without a second metadata round-trip — the API hit already includes
/// poster/backdrop/overview, so opening a title is instant.
/// </summary>
public sealed record SearchItem(
    int Id,
    MediaCategory Category,
    string Title,
    string Overview,
    string ReleaseDate,
    double Rating,
    string PosterUrl,
    string BackdropUrl,
    TextMatch? Match)
{
    /// <summary>
    /// Projects a search hit into a search result, keeping its
    /// <see cref="TextMatch"/>.
    /// </summary>
    public static SearchItem Of(SearchHit hit) => new(
        hit.Id, hit.Category, hit.Title, hit.Overview, hit.ReleaseDate,
        hit.Rating, hit.PosterUrl, hit.BackdropUrl, hit.Match);

    /// <summary>
    /// Projects a catalogue row into a search result with no
    /// <see cref="TextMatch"/>, since nothing was typed to match against.
    /// </summary>
    public static SearchItem Of(MediaItem item) => new(
        item.Id, item.Category, item.Title, item.Overview, item.ReleaseDate,
        item.Rating, item.PosterUrl, item.BackdropUrl, Match: null);

    /// <summary>
    /// Built on each read from Category, Id and Title, so a copy made with a with expression gets a
    /// reference that matches its own changed values.
    /// </summary>
    public TitleRef Ref => new(Category, Id, Title);

    /// <summary>
    /// A key that is unique across categories. Movie and series IDs
    /// share a number space.
    /// </summary>
    public string Key => $"{WireValues.Wire(Category)}:{Id}";
}
