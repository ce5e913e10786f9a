using System;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Server response shape for /v1/tool-results.
///
/// duplicate=true is returned when the supplied idempotency_key has already been seen
/// against this response_id; cloud returns the prior receipt without re-running the
/// agent-loop continuation. event_seq, cloud_state_version, and result_hash give the
/// client the cursor it needs to replay forward or assert no concurrent edit happened.
/// </summary>
public sealed record ToolResultReceipt
{
    /// <summary>
    /// Because the member is required, System.Text.Json rejects a body without this property
    /// instead of silently reading false.
    /// </summary>
    [JsonPropertyName("accepted")]
    public required bool Accepted { get; init; }

    /// <summary>
    /// Not marked required, so a body that omits it reads as false, meaning not a duplicate.
    /// </summary>
    [JsonPropertyName("duplicate")]
    public bool Duplicate { get; init; }

    [JsonPropertyName("task_id")]
    public required string TaskId { get; init; }

    [JsonPropertyName("response_id")]
    public required string ResponseId { get; init; }

    [JsonPropertyName("tool_call_id")]
    public required string ToolCallId { get; init; }

    [JsonPropertyName("tool_result_id")]
    public required string ToolResultId { get; init; }

    [JsonPropertyName("status")]
    public required ToolResultStatus Status { get; init; }

    [JsonPropertyName("result_hash")]
    public required string ResultHash { get; init; }

    /// <summary>
    /// The server's cursor for this result, compared with TaskEventRecord.EventSeq when replaying
    /// forward.
    /// </summary>
    [JsonPropertyName("event_seq")]
    public required long EventSeq { get; init; }

    [JsonPropertyName("cloud_state_version")]
    public required long CloudStateVersion { get; init; }

    [JsonPropertyName("next_action")]
    public required ToolResultNextAction NextAction { get; init; }

    [JsonPropertyName("received_at")]
    public required DateTimeOffset ReceivedAt { get; init; }
}
