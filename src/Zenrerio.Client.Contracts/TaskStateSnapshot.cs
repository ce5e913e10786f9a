/*
 * Models a task's state as snake_case JSON: status, current turn and step, latest event sequence,
 * cloud state and context versions, an update time, and three open-ended maps.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record TaskStateSnapshot
{
    [JsonPropertyName("task_id")]
    public required string TaskId { get; init; }

    [JsonPropertyName("task_status")]
    public required CloudTaskStatus TaskStatus { get; init; }

    [JsonPropertyName("current_turn")]
    public required long CurrentTurn { get; init; }

    [JsonPropertyName("current_step")]
    public required long CurrentStep { get; init; }

    [JsonPropertyName("latest_event_seq")]
    public required long LatestEventSeq { get; init; }

    [JsonPropertyName("cloud_state_version")]
    public required long CloudStateVersion { get; init; }

    [JsonPropertyName("context_version")]
    public required int ContextVersion { get; init; }

    /// <summary>
    /// Values stay raw JsonElement, so their shape is left for callers to read; the map starts
    /// empty when the key is missing.
    /// </summary>
    [JsonPropertyName("tool_call_state")]
    public IReadOnlyDictionary<string, JsonElement> ToolCallState { get; init; } = new Dictionary<string, JsonElement>();

    [JsonPropertyName("tool_result_state")]
    public IReadOnlyDictionary<string, JsonElement> ToolResultState { get; init; } = new Dictionary<string, JsonElement>();

    [JsonPropertyName("completion_state")]
    public IReadOnlyDictionary<string, JsonElement> CompletionState { get; init; } = new Dictionary<string, JsonElement>();

    /// <summary>
    /// Required like the scalar fields above, so a payload lacking any of them fails
    /// deserialization instead of defaulting to zero.
    /// </summary>
    [JsonPropertyName("updated_at")]
    public required DateTimeOffset UpdatedAt { get; init; }
}
