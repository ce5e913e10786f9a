/*
 * Describes one step of an engineering plan as an immutable record that maps to snake_case JSON
 * fields through the attribute names. Required members must be set when the record is created,
 * while the collections fall back to empty defaults.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Record equality compares the collection properties by reference, so two steps with equal
/// contents but separate lists or dictionaries are not equal.
/// </summary>
public sealed record EngineeringPlanStep
{
    /// <summary>
    /// System.Text.Json treats required members as mandatory, so deserializing JSON that lacks any
    /// of these fields throws.
    /// </summary>
    [JsonPropertyName("step_id")]
    public required string StepId { get; init; }

    [JsonPropertyName("capability_name")]
    public required string CapabilityName { get; init; }

    [JsonPropertyName("capability_version_constraint")]
    public required string CapabilityVersionConstraint { get; init; }

    /// <summary>
    /// The default empty map compares keys ordinally, so key lookups are case-sensitive.
    /// </summary>
    [JsonPropertyName("arguments")]
    public IReadOnlyDictionary<string, JsonElement> Arguments { get; init; }
        = new Dictionary<string, JsonElement>(StringComparer.Ordinal);

    /// <summary>
    /// These list defaults apply only when the JSON omits the field, so callers get an empty list
    /// rather than null.
    /// </summary>
    [JsonPropertyName("depends_on")]
    public IReadOnlyList<string> DependsOn { get; init; } = [];

    [JsonPropertyName("input_artifact_ids")]
    public IReadOnlyList<string> InputArtifactIds { get; init; } = [];

    [JsonPropertyName("output_bindings")]
    public IReadOnlyDictionary<string, string> OutputBindings { get; init; }
        = new Dictionary<string, string>(StringComparer.Ordinal);

    [JsonPropertyName("risk_level")]
    public required CapabilityRiskLevel RiskLevel { get; init; }

    [JsonPropertyName("approval_policy")]
    public required ApprovalPolicy ApprovalPolicy { get; init; }

    [JsonPropertyName("idempotency_key")]
    public required string IdempotencyKey { get; init; }

    [JsonPropertyName("timeout_seconds")]
    public required int TimeoutSeconds { get; init; }

    [JsonPropertyName("retry_policy")]
    public required RetryPolicy RetryPolicy { get; init; }

    [JsonPropertyName("rollback_policy")]
    public required RollbackPolicy RollbackPolicy { get; init; }

    [JsonPropertyName("preconditions")]
    public IReadOnlyList<Condition> Preconditions { get; init; } = [];

    [JsonPropertyName("postconditions")]
    public IReadOnlyList<Condition> Postconditions { get; init; } = [];
}
