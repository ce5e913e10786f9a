/*
 * Describes one state change of an aggregate: the state and version before and after, the
 * authority behind it, a reason, free-form metadata and a creation time.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Record equality compares Metadata by reference, so two events holding equal but separate
/// dictionaries are not equal.
/// </summary>
public sealed record RuntimeTransitionEvent
{
    [JsonPropertyName("transition_id")]
    public required string TransitionId { get; init; }

    [JsonPropertyName("aggregate_type")]
    public required RuntimeAggregateType AggregateType { get; init; }

    [JsonPropertyName("aggregate_id")]
    public required string AggregateId { get; init; }

    [JsonPropertyName("task_id")]
    public required string TaskId { get; init; }

    [JsonPropertyName("from_state")]
    public required RuntimeState FromState { get; init; }

    [JsonPropertyName("to_state")]
    public required RuntimeState ToState { get; init; }

    [JsonPropertyName("from_version")]
    public required long FromVersion { get; init; }

    [JsonPropertyName("to_version")]
    public required long ToVersion { get; init; }

    [JsonPropertyName("authority")]
    public required RuntimeAuthority Authority { get; init; }

    [JsonPropertyName("reason")]
    public required string Reason { get; init; }

    /// <summary>
    /// Empty by default, so omitting metadata in JSON leaves an empty map rather than null.
    /// </summary>
    [JsonPropertyName("metadata")]
    public IReadOnlyDictionary<string, JsonElement> Metadata { get; init; } = new Dictionary<string, JsonElement>();

    [JsonPropertyName("created_at")]
    public required System.DateTimeOffset CreatedAt { get; init; }
}
