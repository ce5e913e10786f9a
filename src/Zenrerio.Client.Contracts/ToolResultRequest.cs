using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// POST body shape for /v1/tool-results.
///
/// Carried by the native client when a tool call returns positive acknowledgement of
/// execution. Cloud uses this to persist local mutation context, post a ToolResultMessage
/// back onto the llm-request queue, and continue the agent loop via CompletionContinue.
///
/// idempotency_key is caller-supplied; cloud dedups on it so retries return the same
/// continuation even if the client reconnects mid-flight. result is a free-form JSON
/// dictionary the client fills with whatever the tool produced; cloud forwards it verbatim
/// as the `content` of the ToolResultMessage streamed to the model.
/// </summary>
public sealed record ToolResultRequest
{
    [JsonPropertyName("response_id")]
    public required string ResponseId { get; init; }

    [JsonPropertyName("tool_call_id")]
    public required string ToolCallId { get; init; }

    [JsonPropertyName("tool_result_id")]
    public required string ToolResultId { get; init; }

    /// <summary>
    /// Reuse the same key when resending this result, or the server treats it as a new submission.
    /// </summary>
    [JsonPropertyName("idempotency_key")]
    public required string IdempotencyKey { get; init; }

    [JsonPropertyName("status")]
    public required ToolResultStatus Status { get; init; }

    /// <summary>
    /// These empty defaults only cover a missing property; an explicit JSON null still assigns
    /// null. When deserialized, object values arrive as JsonElement.
    /// </summary>
    [JsonPropertyName("result")]
    public IReadOnlyDictionary<string, object> Result { get; init; } =
        new Dictionary<string, object>();

    [JsonPropertyName("context_diff")]
    public IReadOnlyDictionary<string, object> ContextDiff { get; init; } =
        new Dictionary<string, object>();

    [JsonPropertyName("artifact_refs")]
    public IReadOnlyList<ToolResultArtifactReference> ArtifactRefs { get; init; } =
        Array.Empty<ToolResultArtifactReference>();

    [JsonPropertyName("compile_report_ref")]
    public CompileReportReference? CompileReportRef { get; init; }

    [JsonPropertyName("engineering_binding")]
    public EngineeringToolResultBinding? EngineeringBinding { get; init; }

    [JsonPropertyName("error")]
    public ToolResultError? Error { get; init; }

    [JsonPropertyName("client_runtime_fingerprint")]
    public string? ClientRuntimeFingerprint { get; init; }

    /// <summary>
    /// The default is taken when the object is built, not when it is sent. Set it to the tool's
    /// actual finish time; rebuilding the request for a retry would otherwise stamp a new time.
    /// </summary>
    [JsonPropertyName("completed_at")]
    public DateTimeOffset CompletedAt { get; init; } = DateTimeOffset.UtcNow;
}
