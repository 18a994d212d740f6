/*
 * Request and response bodies for the approve step of TV sign-in, the counterpart to the TV's
 * polling.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// Body for <c>POST /v1/auth/tv/approve</c>. The user reads the code off the TV and types it in.
/// </summary>
public sealed record ApproveTvSignInBody
{
    [JsonPropertyName("userCode")]
    public required string UserCode { get; init; }
}

/// <summary>
/// Response to <c>POST /v1/auth/tv/approve</c>. Only confirms the server accepted the approval —
/// the TV's next poll is what actually logs it in.
/// </summary>
public sealed record ApproveTvSignInResponse
{
    /// <summary>
    /// Typed as a string, not a bool, so this property must arrive as a JSON string to deserialize.
    /// </summary>
    [JsonPropertyName("approved")]
    public required string Approved { get; init; }
}
