/*
 * Serializes a client's position in a task as snake_case JSON: the last acknowledged event
 * sequence, state and context versions, and optional identifiers.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record ReconcileTaskRequest
{
    [JsonPropertyName("last_acked_event_seq")]
    public required long LastAckedEventSeq { get; init; }

    /// <summary>
    /// May stay null; the three required numbers must appear, or System.Text.Json deserialization
    /// throws.
    /// </summary>
    [JsonPropertyName("last_tool_call_id")]
    public string? LastToolCallId { get; init; }

    [JsonPropertyName("last_tool_result_id")]
    public string? LastToolResultId { get; init; }

    [JsonPropertyName("client_state_version")]
    public required long ClientStateVersion { get; init; }

    [JsonPropertyName("context_version")]
    public required int ContextVersion { get; init; }

    [JsonPropertyName("resume_token")]
    public string? ResumeToken { get; init; }
}
