/*
 * Immutable record that System.Text.Json maps to snake_case JSON keys. Every property except
 * approval_granted is required, so C# object initializers must set them at compile time, and
 * deserialization throws if their keys are missing.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record RepairPlanGenerateRequest
{
    [JsonPropertyName("repair_request_id")]
    public required string RepairRequestId { get; init; }

    [JsonPropertyName("immutable_goal_hash")]
    public required string ImmutableGoalHash { get; init; }

    /// <summary>
    /// Read-only interfaces keep the record's lists from being changed through it; any list type
    /// can be assigned at construction.
    /// </summary>
    [JsonPropertyName("changed_object_ids")]
    public required IReadOnlyList<string> ChangedObjectIds { get; init; }

    /// <summary>
    /// Each element is an EngineeringPlanStep, handled by that type's own JSON mapping.
    /// </summary>
    [JsonPropertyName("replacement_steps")]
    public required IReadOnlyList<EngineeringPlanStep> ReplacementSteps { get; init; }

    [JsonPropertyName("model_provider")]
    public required string ModelProvider { get; init; }

    [JsonPropertyName("model_version")]
    public required string ModelVersion { get; init; }

    [JsonPropertyName("prompt_version")]
    public required string PromptVersion { get; init; }

    [JsonPropertyName("policy_version")]
    public required string PolicyVersion { get; init; }

    /// <summary>
    /// Optional, defaulting to false when a caller or payload leaves it unset.
    /// </summary>
    [JsonPropertyName("approval_granted")]
    public bool ApprovalGranted { get; init; }
}
