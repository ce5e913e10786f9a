using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Serving shape for GET /v1/tasks/{task_id}/events.
///
/// This is what the endpoint returns to clients: monotonic event_seq per task,
/// the event_type string the SSE stream uses, and the raw payload forwarded from
/// the underlying agent step. Clients dedup on event_seq and replay forward from
/// their last-seen value on reconnect.
/// </summary>
public sealed record TaskEventRecord
{
    [JsonPropertyName("task_id")]
    public required string TaskId { get; init; }

    [JsonPropertyName("turn_id")]
    public required long TurnId { get; init; }

    [JsonPropertyName("step_id")]
    public required long StepId { get; init; }

    /// <summary>
    /// Required, so a body without it fails deserialization instead of reading as 0.
    /// </summary>
    [JsonPropertyName("event_seq")]
    public required long EventSeq { get; init; }

    [JsonPropertyName("event_id")]
    public required string EventId { get; init; }

    [JsonPropertyName("event_type")]
    public required string EventType { get; init; }

    /// <summary>
    /// Values stay as JsonElement so the payload passes through without binding to a typed shape.
    /// The empty default covers only an absent property, not an explicit null.
    /// </summary>
    [JsonPropertyName("payload")]
    public IReadOnlyDictionary<string, JsonElement> Payload { get; init; } =
        new Dictionary<string, JsonElement>();

    [JsonPropertyName("created_at")]
    public required DateTimeOffset CreatedAt { get; init; }
}
