using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// The converter writes member names as JSON strings, so renaming a member changes the value on the
/// wire.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConditionType
{
    OBJECT_EXISTS,
    OBJECT_NOT_EXISTS,
    PROPERTY_EQUALS,
    PROJECT_HASH_EQUALS,
    CONTEXT_VERSION_EQUALS,
    COMPILE_ERROR_COUNT_EQUALS,
    CAPABILITY_AVAILABLE,
    ARTIFACT_HASH_EQUALS,
    USER_APPROVAL_PRESENT,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConditionOperator { EQ, NE, GT, GTE, LT, LTE, IN, NOT_IN }
/// <summary>
/// Lowercase member names go on the wire as written, e.g. "blocking".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConditionSeverity { blocking, warning }
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EngineeringObjectType
{
    PROJECT,
    PLC_TAG,
    TAG_TABLE,
    PROGRAM_BLOCK,
    BLOCK_SET,
    SOURCE,
    HARDWARE_MODULE,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ArtifactType { SCL, LAD_XML, AWL_SOURCE, SIMATICML, TAG_IMPORT, BLOCK_PATCH, COMPILE_REPAIR_PATCH }
/// <summary>
/// The first seven members match ArtifactType by name and position.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DeliveredArtifactType
{
    SCL,
    LAD_XML,
    AWL_SOURCE,
    SIMATICML,
    TAG_IMPORT,
    BLOCK_PATCH,
    COMPILE_REPAIR_PATCH,
    COMPILE_REPORT,
    SNAPSHOT,
    DIFF_REPORT,
    TOOL_RESULT_ATTACHMENT,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ArtifactDeliveryStatus { PENDING_UPLOAD, AVAILABLE, REJECTED, EXPIRED, DELETED }
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ArtifactStorageScope { LOCAL_ONLY, EPHEMERAL_CLOUD, CLOUD_CACHED, CLOUD_PERSISTED, PRIVATE_DEPLOYMENT }
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CloudArtifactStorageScope { LOCAL_ONLY, EPHEMERAL_CLOUD, CLOUD_CACHED, CLOUD_PERSISTED, PRIVATE_DEPLOYMENT }
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CloudEngineeringObjectType
{
    PROJECT,
    PLC_TAG,
    TAG_TABLE,
    PROGRAM_BLOCK,
    BLOCK_SET,
    SOURCE,
    HARDWARE_MODULE,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RollbackMode { none, compensating_action, snapshot_restore, project_restore }
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ApprovalPolicy { none, client_policy, client_required, tenant_and_client_required }
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CapabilityRiskLevel { low, medium, high, critical }
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PlanValidationDecision { ACCEPT, ACCEPT_WITH_APPROVAL, REJECT, REPLAN_REQUIRED }
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RuntimeAggregateType { REQUEST, RESPONSE, TOOL_CALL, TOOL_RESULT, PLAN, STEP, TRANSACTION, ARTIFACT }

/// <summary>
/// Without a string converter this is written as its number under default options, so member order
/// matters.
/// </summary>
public enum ExternalVerificationSource { CLIENT_WORKER_PROBE, TENANT_ATTESTATION_SERVICE }
