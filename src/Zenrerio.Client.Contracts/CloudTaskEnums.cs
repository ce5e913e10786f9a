using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Member names, or their JsonStringEnumMemberName, are the JSON strings exchanged with the service.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CloudTaskStatus
{
    [JsonStringEnumMemberName("WAITING_MODEL")] WaitingModel,
    [JsonStringEnumMemberName("WAITING_TOOL_RESULT")] WaitingToolResult,
    DISCONNECTED,
    [JsonStringEnumMemberName("RECONCILING")] RequiresClientReconciliation,
    [JsonStringEnumMemberName("COMPLETED")] Completed,
    [JsonStringEnumMemberName("FAILED")] Failed,
    [JsonStringEnumMemberName("CANCELLED")] Cancelled,
    /// <summary>A Client session that has not reached a terminal state yet.</summary>
    [JsonStringEnumMemberName("IN_PROGRESS")] InProgress,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ReconciliationAction
{
    RESUME_STREAM,
    REPLAY_EVENTS,
    RESEND_TOOL_RESULT,
    REQUEST_CLIENT_SNAPSHOT,
    REQUIRE_USER_REVIEW,
    TASK_COMPLETED,
    TASK_FAILED,
    TASK_CANCELLED,
    /// <summary>A non-retryable model error stopped the turn; the task needs reconciliation.</summary>
    [JsonStringEnumMemberName("CLIENT_TEST_FAILURE")] ClientTestFailure,
}
