/*
 * Immutable record that System.Text.Json fills from snake_case JSON keys; it throws when any
 * required key is missing, while duplicate may be absent.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record PlanEventReceipt
{
    [JsonPropertyName("accepted")]
    public required bool Accepted { get; init; }

    [JsonPropertyName("plan_id")]
    public required string PlanId { get; init; }

    [JsonPropertyName("event_id")]
    public required string EventId { get; init; }

    [JsonPropertyName("event_seq")]
    public required long EventSeq { get; init; }

    /// <summary>
    /// Not required, so a payload lacking this key still deserializes, leaving false.
    /// </summary>
    [JsonPropertyName("duplicate")]
    public bool Duplicate { get; init; }
}
