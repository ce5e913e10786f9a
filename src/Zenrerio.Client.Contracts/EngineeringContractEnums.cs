/*
 * Defines the enums that contracts exchange as JSON, each fixing the strings allowed on the wire.
 * Every enum but ExternalVerificationSource carries JsonStringEnumConverter. That converter writes
 * a member's JsonStringEnumMemberName string when it has one, otherwise its C# name, and reads the
 * same strings back. Some enums come in pairs with identical wire strings in the same order, so
 * one JSON value reads into either type of a pair.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// The converter writes member names as JSON strings, so renaming a member changes the value on the
/// wire.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConditionType
{
    /// <summary>
    /// Wire strings here are upper snake case and often differ from the C# names, e.g.
    /// ProjectFingerprint travels as "PROJECT_HASH_EQUALS" and CompileClean as
    /// "COMPILE_ERROR_COUNT_EQUALS", so search JSON by attribute value, not member name.
    /// </summary>
    [JsonStringEnumMemberName("OBJECT_EXISTS")] ObjectExists,
    OBJECT_NOT_EXISTS,
    /// <summary>
    /// Needs a subject like the members before it, so it stays ahead of PropertyEquals.
    /// </summary>
    [JsonStringEnumMemberName("COUNT_EQUALS")] CountEquals,
    [JsonStringEnumMemberName("PROPERTY_EQUALS")] PropertyEquals,
    [JsonStringEnumMemberName("PROJECT_HASH_EQUALS")] ProjectFingerprint,
    [JsonStringEnumMemberName("CONTEXT_VERSION_EQUALS")] ContextVersion,
    [JsonStringEnumMemberName("COMPILE_ERROR_COUNT_EQUALS")] CompileClean,
    [JsonStringEnumMemberName("CAPABILITY_AVAILABLE")] CapabilitySupported,
    [JsonStringEnumMemberName("ARTIFACT_HASH_EQUALS")] ArtifactHash,
    [JsonStringEnumMemberName("USER_APPROVAL_PRESENT")] ApprovalActive,
}

/// <summary>
/// No member has an attribute, so wire strings are the names as written, e.g. "GTE" or "NOT_IN".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConditionOperator { EQ, NE, GT, GTE, LT, LTE, IN, NOT_IN }
/// <summary>
/// Lowercase member names go on the wire as written, e.g. "blocking".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConditionSeverity { blocking, warning }
/// <summary>
/// Wire strings match CloudEngineeringObjectType member for member and in order, which lets the
/// same JSON be read as either type.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EngineeringObjectType
{
    /// <summary>
    /// Plain and renamed members mix: PROJECT is sent as written, while Tag travels as "PLC_TAG"
    /// and SclSource as "SOURCE".
    /// </summary>
    PROJECT,
    [JsonStringEnumMemberName("PLC_TAG")] Tag,
    [JsonStringEnumMemberName("TAG_TABLE")] TagTable,
    [JsonStringEnumMemberName("PROGRAM_BLOCK")] ProgramBlock,
    BLOCK_SET,
    [JsonStringEnumMemberName("SOURCE")] SclSource,
    HARDWARE_MODULE,
    [JsonStringEnumMemberName("BLOCK_INTERFACE")] BlockInterface,
}

/// <summary>
/// FBD_XML and GRAPH_XML, the last two here, have no counterpart in DeliveredArtifactType, whose
/// eighth member is COMPILE_REPORT.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ArtifactType
{
    [JsonStringEnumMemberName("SCL")] TiaSclSource,
    [JsonStringEnumMemberName("LAD_XML")] LadderLogic,
    [JsonStringEnumMemberName("AWL_SOURCE")] TiaStlSource,
    [JsonStringEnumMemberName("SIMATICML")] TiaBlockExportXml,
    TAG_IMPORT,
    BLOCK_PATCH,
    COMPILE_REPAIR_PATCH,
    [JsonStringEnumMemberName("FBD_XML")] FunctionBlockDiagram,
    [JsonStringEnumMemberName("GRAPH_XML")] GraphXml,
}
/// <summary>
/// The first seven members match ArtifactType by wire name and position.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DeliveredArtifactType
{
    [JsonStringEnumMemberName("SCL")] SclSource,
    LAD_XML,
    [JsonStringEnumMemberName("AWL_SOURCE")] StlSource,
    [JsonStringEnumMemberName("SIMATICML")] TiaBlockExportXml,
    TAG_IMPORT,
    BLOCK_PATCH,
    COMPILE_REPAIR_PATCH,
    COMPILE_REPORT,
    SNAPSHOT,
    DIFF_REPORT,
    TOOL_RESULT_ATTACHMENT,
}

/// <summary>
/// Only Finalized is renamed; it is read and written as "AVAILABLE".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ArtifactDeliveryStatus { PENDING_UPLOAD, [JsonStringEnumMemberName("AVAILABLE")] Finalized, REJECTED, EXPIRED, DELETED }
/// <summary>
/// Same wire strings, in the same order, as CloudArtifactStorageScope; Ephemeral and TaskEphemeral
/// both map to "EPHEMERAL_CLOUD".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ArtifactStorageScope
{
    [JsonStringEnumMemberName("LOCAL_ONLY")] LocalOnly,
    [JsonStringEnumMemberName("EPHEMERAL_CLOUD")] Ephemeral,
    CLOUD_CACHED,
    CLOUD_PERSISTED,
    PRIVATE_DEPLOYMENT,
}
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CloudArtifactStorageScope { LOCAL_ONLY, [JsonStringEnumMemberName("EPHEMERAL_CLOUD")] TaskEphemeral, CLOUD_CACHED, CLOUD_PERSISTED, PRIVATE_DEPLOYMENT }
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CloudEngineeringObjectType
{
    PROJECT,
    [JsonStringEnumMemberName("PLC_TAG")] Tag,
    [JsonStringEnumMemberName("TAG_TABLE")] TagTable,
    [JsonStringEnumMemberName("PROGRAM_BLOCK")] ProgramBlock,
    BLOCK_SET,
    [JsonStringEnumMemberName("SOURCE")] SclSource,
    HARDWARE_MODULE,
    [JsonStringEnumMemberName("BLOCK_INTERFACE")] BlockInterface,
}

/// <summary>
/// Wire strings are lower snake case: Snapshot is "snapshot_restore", Checkpoint is
/// "project_restore", and compensating_action keeps its own name.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RollbackMode
{
    [JsonStringEnumMemberName("none")] None,
    compensating_action,
    [JsonStringEnumMemberName("snapshot_restore")] Snapshot,
    [JsonStringEnumMemberName("project_restore")] Checkpoint,
}
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ApprovalPolicy
{
    /// <summary>
    /// The wire value "none" means Automatic here, and TwoPersonReview is sent as
    /// "tenant_and_client_required".
    /// </summary>
    [JsonStringEnumMemberName("none")] Automatic,
    [JsonStringEnumMemberName("client_policy")] ClientConfirmation,
    [JsonStringEnumMemberName("client_required")] HumanReview,
    [JsonStringEnumMemberName("tenant_and_client_required")] TwoPersonReview,
}
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CapabilityRiskLevel
{
    /// <summary>
    /// Below low, for read-only discovery; first, as RepairPlanScopeValidator takes the numeric maximum.
    /// </summary>
    [JsonStringEnumMemberName("discovery_only")] DiscoveryOnly,
    /// <summary>
    /// Numeric values follow declaration order, DiscoveryOnly 0 through Critical 4, so the maximum
    /// of Low (1) and High (3) is High; inserting a member shifts every later value.
    /// </summary>
    [JsonStringEnumMemberName("low")] Low,
    [JsonStringEnumMemberName("medium")] Medium,
    [JsonStringEnumMemberName("high")] High,
    [JsonStringEnumMemberName("critical")] Critical,
}
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PlanValidationDecision
{
    /// <summary>
    /// Names differ from the wire: Valid is "ACCEPT", RequireApproval is "ACCEPT_WITH_APPROVAL",
    /// Forbidden is "REJECT".
    /// </summary>
    [JsonStringEnumMemberName("ACCEPT")] Valid,
    [JsonStringEnumMemberName("ACCEPT_WITH_APPROVAL")] RequireApproval,
    [JsonStringEnumMemberName("REJECT")] Forbidden,
    [JsonStringEnumMemberName("REPLAN_REQUIRED")] ReplanRequired,
}
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RuntimeAggregateType { REQUEST, RESPONSE, TOOL_CALL, TOOL_RESULT, PLAN, STEP, TRANSACTION, ARTIFACT }

/// <summary>
/// Without a string converter this is written as its number under default options, so member order
/// matters.
/// </summary>
public enum ExternalVerificationSource { [JsonStringEnumMemberName("CLIENT_WORKER_PROBE")] LiveProbe, TENANT_ATTESTATION_SERVICE }
