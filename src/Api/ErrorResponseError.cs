/*
 * Describes one backend error as JSON: a typed code, a readable message and optional details.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record class ErrorResponseError
{
    [JsonPropertyName("code")]
    public required ErrorCode Code { get; set; }

    [JsonPropertyName("message")]
    public required string Message { get; set; }

    /// <summary>
    /// Details stays raw JSON because its shape is not fixed; a null value is left out when writing
    /// rather than sent as null.
    /// </summary>
    [JsonPropertyName("details")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Details { get; set; }
}
