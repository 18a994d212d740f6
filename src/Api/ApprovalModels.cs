/*
 * Shapes for the TV sign-in poll and the sidecar track listing, as System.Text.Json reads them
 * from the server. Attributes fix the wire spellings, so renaming a C# member leaves the JSON
 * unchanged.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// Lifecycle of a TV's sign-in request.
/// </summary>
public enum TvSignInPollStatus
{
    /// <summary>
    /// These lowercase names take effect only when the enum goes through a string enum converter;
    /// otherwise it travels as its number.
    /// </summary>
    [JsonStringEnumMemberName("pending")] Pending,
    [JsonStringEnumMemberName("approved")] Approved,
    [JsonStringEnumMemberName("expired")] Expired,
}

/// <summary>
/// Returned by <c>POST /v1/auth/tv/poll</c>. <c>tokenHash</c> is only present on
/// <c>approved</c>.
/// </summary>
public sealed record TvSignInPoll
{
    [JsonPropertyName("status")]
    public required TvSignInPollStatus Status { get; init; }

    [JsonPropertyName("email")]
    public required string Email { get; init; }

    [JsonPropertyName("tokenHash")]
    public required string TokenHash { get; init; }
}

/// <summary>
/// Which subtitle/audio sidecar tracks the server has turned into VTT. The client lists these to load
/// tracks that aren't baked into the HLS manifest.
///
/// Empty lists on a non-null response mean "no sidecar tracks yet" — keep polling.
/// </summary>
public sealed record VersionTracks
{
    /// <summary>
    /// Record equality compares these lists by reference, so two responses listing the same names
    /// are never equal.
    /// </summary>
    [JsonPropertyName("audio")]
    public required List<string> Audio { get; init; }

    [JsonPropertyName("subtitles")]
    public required List<string> Subtitles { get; init; }
}
