/*
 * Holds the return address sent when opening the billing portal.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record OpenBillingPortalBody
{
    [JsonPropertyName("returnUrl")]
    public required string ReturnUrl { get; init; }
}
