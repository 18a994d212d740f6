/*
 * Records that System.Text.Json fills from the plan endpoints, where one Plan nests one
 * PlanSubscription. Because every property is marked required, a payload missing any key fails to
 * deserialize instead of quietly leaving a default value.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// The managed Gardanor subscription as returned by the plan endpoints.
/// Status values are Stripe vocabulary ("active", "trialing", "canceled", "past_due", …).
/// </summary>
public sealed record PlanSubscription
{
    /// <summary>
    /// Kept as a plain string rather than an enum, so a status outside the listed vocabulary still
    /// deserializes.
    /// </summary>
    [JsonPropertyName("status")]
    public required string Status { get; set; }

    /// <summary>
    /// Held as the raw string from the payload; nothing here parses it into a date.
    /// </summary>
    [JsonPropertyName("currentPeriodEnd")]
    public required string CurrentPeriodEnd { get; set; }

    /// <summary>
    /// True when the subscribed user's account is provisioned and ready to use.
    /// </summary>
    [JsonPropertyName("accountReady")]
    public required bool AccountReady { get; set; }
}

/// <summary>
/// The managed plan as offered by the server, with the user's subscription to it.
/// </summary>
public sealed record Plan
{
    /// <summary>True when the plan can be subscribed to.</summary>
    [JsonPropertyName("available")]
    public required bool Available { get; set; }

    /// <summary>Billing provider of the plan.</summary>
    [JsonPropertyName("provider")]
    public required string Provider { get; set; }

    /// <summary>Display price of the plan.</summary>
    [JsonPropertyName("priceLabel")]
    public required string PriceLabel { get; set; }

    /// <summary>
    /// Required like the rest, so the subscription key must be present for the plan to deserialize.
    /// </summary>
    [JsonPropertyName("subscription")]
    public required PlanSubscription Subscription { get; set; }
}
