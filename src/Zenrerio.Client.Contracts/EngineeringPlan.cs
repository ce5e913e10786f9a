/*
 * Describes an engineering plan as an immutable record serialized to JSON with snake_case names.
 * It holds plan identity and version, lifetime, the owning tenant, user, project, session and
 * task, and the goal with its hash. It also carries references to context, capability manifest and
 * compatibility resolution, ordered steps with pre- and postconditions, a repair policy and a
 * generation trace. Optional fields link a repaired plan to an earlier plan.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Record equality compares each property in turn, but the list properties compare by reference, so
/// two plans with equal yet separately built lists are not equal.
/// </summary>
public sealed record EngineeringPlan
{
    /// <summary>
    /// Defaults to ContractVersions.EngineeringV1 when neither an object initializer nor the JSON
    /// supplies a value.
    /// </summary>
    [JsonPropertyName("contract_version")]
    public string ContractVersion { get; init; } = ContractVersions.EngineeringV1;

    [JsonPropertyName("plan_id")]
    public required string PlanId { get; init; }

    [JsonPropertyName("plan_version")]
    public required int PlanVersion { get; init; }

    [JsonPropertyName("created_at")]
    public required DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("expires_at")]
    public required DateTimeOffset ExpiresAt { get; init; }

    [JsonPropertyName("tenant_id")]
    public required string TenantId { get; init; }

    [JsonPropertyName("user_id")]
    public required string UserId { get; init; }

    [JsonPropertyName("project_id")]
    public required string ProjectId { get; init; }

    [JsonPropertyName("session_id")]
    public required string SessionId { get; init; }

    [JsonPropertyName("task_id")]
    public required string TaskId { get; init; }

    [JsonPropertyName("goal")]
    public required string Goal { get; init; }

    [JsonPropertyName("goal_hash")]
    public required string GoalHash { get; init; }

    [JsonPropertyName("context_ref")]
    public required ContextReference ContextRef { get; init; }

    [JsonPropertyName("capability_manifest_ref")]
    public required CapabilityManifestReference CapabilityManifestRef { get; init; }

    [JsonPropertyName("compatibility_resolution_ref")]
    public required CompatibilityResolutionReference CompatibilityResolutionRef { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a plan built or read without this property gets an empty list
    /// instead of null; artifacts, preconditions and postconditions behave the same way.
    /// </summary>
    [JsonPropertyName("required_capabilities")]
    public IReadOnlyList<RequiredCapability> RequiredCapabilities { get; init; } = Array.Empty<RequiredCapability>();

    [JsonPropertyName("artifacts")]
    public IReadOnlyList<ArtifactReference> Artifacts { get; init; } = Array.Empty<ArtifactReference>();

    [JsonPropertyName("steps")]
    public required IReadOnlyList<EngineeringPlanStep> Steps { get; init; }

    [JsonPropertyName("preconditions")]
    public IReadOnlyList<Condition> Preconditions { get; init; } = Array.Empty<Condition>();

    [JsonPropertyName("postconditions")]
    public IReadOnlyList<Condition> Postconditions { get; init; } = Array.Empty<Condition>();

    [JsonPropertyName("repair_policy")]
    public required PlanRepairPolicy RepairPolicy { get; init; }

    [JsonPropertyName("generation_trace")]
    public required GenerationTrace GenerationTrace { get; init; }

    [JsonPropertyName("plan_hash")]
    public required string PlanHash { get; init; }

    /// <summary>
    /// The repair fields have no defaults and stay null unless set.
    /// </summary>
    [JsonPropertyName("repair_of_plan_id")]
    public string? RepairOfPlanId { get; init; }

    [JsonPropertyName("repair_of_plan_version")]
    public int? RepairOfPlanVersion { get; init; }

    [JsonPropertyName("repair_round")]
    public int? RepairRound { get; init; }

    [JsonPropertyName("error_fingerprint")]
    public string? ErrorFingerprint { get; init; }

    /// <summary>
    /// Unlike the other lists, this one is nullable and has no empty default.
    /// </summary>
    [JsonPropertyName("changed_step_ids")]
    public IReadOnlyList<string>? ChangedStepIds { get; init; }
}
