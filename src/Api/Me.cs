/*
 * Signed-in user's profile as read from JSON: id, email, linked debrid accounts and preferences,
 * each a required key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record Me
{
    [JsonPropertyName("id")]
    public required string Id { get; set; }

    [JsonPropertyName("email")]
    public required string Email { get; set; }

    [JsonPropertyName("debridAccounts")]
    public required List<DebridAccount> DebridAccounts { get; set; }

    [JsonPropertyName("preferences")]
    public required Preferences Preferences { get; set; }
}
