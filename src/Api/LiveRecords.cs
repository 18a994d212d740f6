/*
 * Records that System.Text.Json reads and writes as the live service's payloads, each property
 * bound to a fixed key by JsonPropertyName. Every property is marked required, but Transport.Json
 * reads each key as optional, so a payload that lacks one leaves the property at its default.
 */
namespace Gardanor.Api
{
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    public sealed record LiveChannel
    {
        [JsonPropertyName("id")]
        public required string Id { get; set; }

        [JsonPropertyName("name")]
        public required string Name { get; set; }

        [JsonPropertyName("group")]
        public required string Group { get; set; }

        /// <summary>
        /// Nullable: the value may be null or the key left out, so callers must
        /// handle a channel with no number.
        /// </summary>
        [JsonPropertyName("number")]
        public required int? Number { get; set; }

        [JsonPropertyName("logo")]
        public required string Logo { get; set; }

        [JsonPropertyName("streamUrl")]
        public required string StreamUrl { get; set; }

        [JsonPropertyName("favorite")]
        public required bool Favorite { get; set; }

        /// <summary>
        /// Kept as the raw string from the payload, like the other timestamps here; nothing in
        /// these records parses or checks it.
        /// </summary>
        [JsonPropertyName("watchedAt")]
        public required string WatchedAt { get; set; }
    }

    /// <summary>
    /// Records compare by value, but Groups and Channels are lists, which compare by reference, so
    /// two instances read from identical JSON are not equal.
    /// </summary>
    public sealed record LiveChannelList
    {
        [JsonPropertyName("playlistId")]
        public required string PlaylistId { get; set; }

        [JsonPropertyName("groups")]
        public required List<string> Groups { get; set; }

        [JsonPropertyName("channels")]
        public required List<LiveChannel> Channels { get; set; }
    }

    /// <summary>
    /// Carries the same Favorite and WatchedAt pair as LiveChannel, keyed by ChannelId instead of a
    /// whole channel.
    /// </summary>
    public sealed record LiveChannelMark
    {
        [JsonPropertyName("channelId")]
        public required string ChannelId { get; set; }

        [JsonPropertyName("favorite")]
        public required bool Favorite { get; set; }

        [JsonPropertyName("watchedAt")]
        public required string WatchedAt { get; set; }
    }

    public sealed record LiveChecked
    {
        [JsonPropertyName("channelCount")]
        public required int ChannelCount { get; set; }

        [JsonPropertyName("hasGuide")]
        public required bool HasGuide { get; set; }

        [JsonPropertyName("expiresAt")]
        public required string ExpiresAt { get; set; }
    }

    public sealed record LiveGuide
    {
        [JsonPropertyName("from")]
        public required string From { get; set; }

        [JsonPropertyName("to")]
        public required string To { get; set; }

        /// <summary>
        /// Held as an unparsed JsonElement, so the layout of each programme entry is left to the
        /// code that reads it.
        /// </summary>
        [JsonPropertyName("programmes")]
        public required JsonElement Programmes { get; set; }
    }

    public sealed record LivePlaylist
    {
        [JsonPropertyName("id")]
        public required string Id { get; set; }

        [JsonPropertyName("name")]
        public required string Name { get; set; }

        [JsonPropertyName("kind")]
        public required LivePlaylistKind Kind { get; set; }

        [JsonPropertyName("hasGuide")]
        public required bool HasGuide { get; set; }

        [JsonPropertyName("channelCount")]
        public required int ChannelCount { get; set; }

        [JsonPropertyName("expiresAt")]
        public required string ExpiresAt { get; set; }

        [JsonPropertyName("createdAt")]
        public required string CreatedAt { get; set; }
    }

    public sealed record LivePlaylistReading
    {
        [JsonPropertyName("source")]
        public required LivePlaylistSource Source { get; set; }

        [JsonPropertyName("guideUrl")]
        public required string GuideUrl { get; set; }
    }
}
