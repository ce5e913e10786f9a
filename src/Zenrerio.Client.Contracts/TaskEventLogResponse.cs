/*
 * Wraps a task's event records under snake_case JSON keys; Events stays an empty list when the key
 * is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record TaskEventLogResponse
{
    [JsonPropertyName("task_id")]
    public required string TaskId { get; init; }

    [JsonPropertyName("events")]
    public IReadOnlyList<TaskEventRecord> Events { get; init; } = [];
}
