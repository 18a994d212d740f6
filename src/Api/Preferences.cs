using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// The fallback-chain and add-on preferences the two surfaces share.
/// </summary>
public sealed record Preferences
{
    /// <summary>Preferred maximum quality — the seed of the resolve query.</summary>
    [JsonPropertyName("maxResolution")]
    public required Resolution MaxResolution { get; set; }

    /// <summary>Debrid services in initial trial order.</summary>
    [JsonPropertyName("serviceOrder")]
    public required List<DebridService> ServiceOrder { get; set; }

    /// <summary>Preferred playback language.</summary>
    [JsonPropertyName("audioLanguage")]
    public required string AudioLanguage { get; set; }

    /// <summary>Preferred subtitle language.</summary>
    [JsonPropertyName("subtitleLanguage")]
    public required string SubtitleLanguage { get; set; }

    /// <summary>Ranked preferred playback languages.</summary>
    [JsonPropertyName("audioLanguages")]
    public required List<string> AudioLanguages { get; set; }

    /// <summary>Ranked subtitle languages.</summary>
    [JsonPropertyName("subtitleLanguages")]
    public required List<string> SubtitleLanguages { get; set; }

    /// <summary>User-saved last-resort Stremio add-on base URL.</summary>
    [JsonPropertyName("sourcesAddonUrl")]
    public required string SourcesAddonUrl { get; set; }

    /// <summary>Whether metadata assistance may help match filenames.</summary>
    [JsonPropertyName("aiMatching")]
    public required bool? AiMatching { get; set; }
}
