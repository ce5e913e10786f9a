using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Member names are the JSON text, so renaming or reordering-by-name changes the wire format;
/// numeric values are never written, and an unknown name fails deserialization.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RuntimeState
{
    NEW, CREATED, DRAFT, PENDING, RECEIVED, PLANNING, STREAMING, VALIDATED,
    AWAITING_APPROVAL, APPROVED, READY, AVAILABLE, DISPATCHED, WAITING_RESULT,
    WAITING_TOOL_RESULT, EXECUTING, ACCEPTED, REPAIR_PENDING, RETRY_READY,
    ROLLING_BACK, SUCCEEDED, COMPLETED, COMMITTED, ROLLED_BACK, FAILED,
    COMPILE_FAILED, ROLLBACK_FAILED, BLOCKED, REJECTED, CANCELLED, EXPIRED, DELETED
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RuntimeAuthority { [JsonStringEnumMemberName("CLOUD")] CloudFunction, PROVIDER, CLIENT, USER, SYSTEM }

/// <summary>
/// The wire values are lowercase text, unlike the other enums.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ToolResultStatus { [JsonStringEnumMemberName("success")] Success, [JsonStringEnumMemberName("failed")] Failed, cancelled }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ToolResultNextAction
{
    [JsonStringEnumMemberName("CONTINUE_MODEL")] CreateContinuation,
    REQUEST_REPAIR,
    [JsonStringEnumMemberName("REQUIRE_USER_REVIEW")] RequireUserReview,
    TASK_CANCELLED,
    /// <summary>The Cloud continues on its own; the Client keeps reading the stream.</summary>
    [JsonStringEnumMemberName("WAIT_FOR_CLOUD")] WaitForCloud,
    /// <summary>The task failed for good; the Client ends the session as failed.</summary>
    [JsonStringEnumMemberName("TASK_FAILED")] FailTerminal,
}

/// <summary>
/// Each name is written verbatim as the artifact kind string.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ToolResultArtifactType { SCL, LAD_XML, AWL_SOURCE, SIMATICML, TAG_IMPORT, BLOCK_PATCH, COMPILE_REPAIR_PATCH }
