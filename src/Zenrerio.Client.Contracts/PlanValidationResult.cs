/*
 * Records that carry the result of validating a plan, read from or written to JSON under the
 * snake_case names in each attribute. PlanValidationResult is the top-level record, and its lists
 * hold the three detail records. With System.Text.Json, a JSON payload that leaves out a
 * `required` member makes deserialization throw. Optional lists that are missing keep their
 * empty-array defaults.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Valid and Decision are separate members, and nothing here makes them agree, so a consumer reads
/// whichever one it needs.
/// </summary>
public sealed record PlanValidationResult
{
    [JsonPropertyName("validation_id")]
    public required string ValidationId { get; init; }

    [JsonPropertyName("plan_id")]
    public required string PlanId { get; init; }

    [JsonPropertyName("plan_version")]
    public required int PlanVersion { get; init; }

    [JsonPropertyName("valid")]
    public required bool Valid { get; init; }

    [JsonPropertyName("decision")]
    public required PlanValidationDecision Decision { get; init; }

    [JsonPropertyName("validated_context_version")]
    public required int ValidatedContextVersion { get; init; }

    [JsonPropertyName("validated_project_fingerprint")]
    public required string ValidatedProjectFingerprint { get; init; }

    /// <summary>
    /// These five lists and Reasons are optional. When a property is absent, the list stays an
    /// empty array rather than null, so callers can enumerate it directly.
    /// </summary>
    [JsonPropertyName("missing_capabilities")]
    public IReadOnlyList<RequiredCapability> MissingCapabilities { get; init; }
        = Array.Empty<RequiredCapability>();

    [JsonPropertyName("stale_references")]
    public IReadOnlyList<string> StaleReferences { get; init; }
        = Array.Empty<string>();

    [JsonPropertyName("failed_preconditions")]
    public IReadOnlyList<ConditionFailure> FailedPreconditions { get; init; }
        = Array.Empty<ConditionFailure>();

    [JsonPropertyName("risk_overrides")]
    public IReadOnlyList<RiskOverride> RiskOverrides { get; init; }
        = Array.Empty<RiskOverride>();

    [JsonPropertyName("approval_requirements")]
    public IReadOnlyList<ApprovalRequirement> ApprovalRequirements { get; init; }
        = Array.Empty<ApprovalRequirement>();

    [JsonPropertyName("reasons")]
    public IReadOnlyList<string> Reasons { get; init; }
        = Array.Empty<string>();
}

public sealed record ConditionFailure
{
    [JsonPropertyName("condition_id")]
    public required string ConditionId { get; init; }

    /// <summary>
    /// Holds the raw JSON value of any shape, such as a number, string or object, without
    /// converting it to a CLR type. It is null when the property is absent.
    /// </summary>
    [JsonPropertyName("actual")]
    public JsonElement? Actual { get; init; }

    [JsonPropertyName("reason")]
    public required string Reason { get; init; }
}

/// <summary>
/// Records one step whose effective risk level differs from the level it was planned with, along
/// with the reason.
/// </summary>
public sealed record RiskOverride
{
    [JsonPropertyName("step_id")]
    public required string StepId { get; init; }

    [JsonPropertyName("planned_risk_level")]
    public required CapabilityRiskLevel PlannedRiskLevel { get; init; }

    [JsonPropertyName("effective_risk_level")]
    public required CapabilityRiskLevel EffectiveRiskLevel { get; init; }

    [JsonPropertyName("reason")]
    public required string Reason { get; init; }
}

public sealed record ApprovalRequirement
{
    /// <summary>
    /// Nullable and not required, unlike RiskOverride.StepId, so a requirement may come with no
    /// step id.
    /// </summary>
    [JsonPropertyName("step_id")]
    public string? StepId { get; init; }

    [JsonPropertyName("approval_policy")]
    public required ApprovalPolicy ApprovalPolicy { get; init; }

    [JsonPropertyName("reason")]
    public required string Reason { get; init; }
}
