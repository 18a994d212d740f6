/*
 * Wraps a single backend error under a top-level "error" key.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record class ErrorResponse
{
    [JsonPropertyName("error")]
    public required ErrorResponseError Error { get; set; }
}
