using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Member names are the JSON strings exchanged with the service.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CloudTaskStatus
{
    WAITING_MODEL,
    WAITING_TOOL_RESULT,
    DISCONNECTED,
    RECONCILING,
    COMPLETED,
    FAILED,
    CANCELLED,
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
}
