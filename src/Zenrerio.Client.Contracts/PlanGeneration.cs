/*
 * Defines the JSON request body for generating a plan, using snake_case field names set through
 * System.Text.Json attributes. A PlanGenerateRequest carries identity fields, the goal, three
 * reference records and an ordered list of PlanStepIntent entries. Each entry names a capability
 * along with its arguments, dependencies and limits. Members marked required must appear in
 * incoming JSON or deserialization throws, and the other members take the defaults written here
 * when they are absent. Both types are records, so equality compares properties, but collection
 * properties compare by instance rather than by contents.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record PlanStepIntent
{
    [JsonPropertyName("step_id")]
    public required string StepId { get; init; }

    [JsonPropertyName("capability_name")]
    public required string CapabilityName { get; init; }

    /// <summary>
    /// Values typed object? deserialize as JsonElement rather than as primitives, so consumers have
    /// to read them through the JsonElement API.
    /// </summary>
    [JsonPropertyName("arguments")]
    public IReadOnlyDictionary<string, object?> Arguments { get; init; } = new Dictionary<string, object?>();

    [JsonPropertyName("depends_on")]
    public IReadOnlyList<string> DependsOn { get; init; } = [];

    [JsonPropertyName("input_artifact_ids")]
    public IReadOnlyList<string> InputArtifactIds { get; init; } = [];

    [JsonPropertyName("output_bindings")]
    public IReadOnlyDictionary<string, string> OutputBindings { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Defaults to 30 seconds when the field is omitted.
    /// </summary>
    [JsonPropertyName("timeout_seconds")]
    public int TimeoutSeconds { get; init; } = 30;

    /// <summary>
    /// Defaults to 1 when omitted.
    /// </summary>
    [JsonPropertyName("max_attempts")]
    public int MaxAttempts { get; init; } = 1;

    [JsonPropertyName("retryable_error_codes")]
    public IReadOnlyList<string> RetryableErrorCodes { get; init; } = [];

    [JsonPropertyName("preconditions")]
    public IReadOnlyList<Condition> Preconditions { get; init; } = [];

    [JsonPropertyName("postconditions")]
    public IReadOnlyList<Condition> Postconditions { get; init; } = [];
}

public sealed record PlanGenerateRequest
{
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

    /// <summary>
    /// This is the only identity field that may be null, and by default it is serialized as JSON
    /// null when unset.
    /// </summary>
    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("goal")]
    public required string Goal { get; init; }

    [JsonPropertyName("context_ref")]
    public required ContextReference ContextRef { get; init; }

    [JsonPropertyName("capability_manifest_ref")]
    public required CapabilityManifestReference CapabilityManifestRef { get; init; }

    [JsonPropertyName("compatibility_resolution_ref")]
    public required CompatibilityResolutionReference CompatibilityResolutionRef { get; init; }

    [JsonPropertyName("step_intents")]
    public required IReadOnlyList<PlanStepIntent> StepIntents { get; init; }

    [JsonPropertyName("artifacts")]
    public IReadOnlyList<ArtifactReference> Artifacts { get; init; } = [];

    [JsonPropertyName("preconditions")]
    public IReadOnlyList<Condition> Preconditions { get; init; } = [];

    [JsonPropertyName("postconditions")]
    public IReadOnlyList<Condition> Postconditions { get; init; } = [];

    /// <summary>
    /// The default of 1800 seconds equals thirty minutes when the caller leaves the field out.
    /// </summary>
    [JsonPropertyName("expires_in_seconds")]
    public int ExpiresInSeconds { get; init; } = 1800;

    /// <summary>
    /// Defaults to 3 when omitted, and the next field defaults to 1.
    /// </summary>
    [JsonPropertyName("max_repair_rounds")]
    public int MaxRepairRounds { get; init; } = 3;

    [JsonPropertyName("max_same_error_rounds")]
    public int MaxSameErrorRounds { get; init; } = 1;

    [JsonPropertyName("model_provider")]
    public required string ModelProvider { get; init; }

    [JsonPropertyName("model_version")]
    public required string ModelVersion { get; init; }

    [JsonPropertyName("prompt_version")]
    public required string PromptVersion { get; init; }

    [JsonPropertyName("policy_version")]
    public required string PolicyVersion { get; init; }
}
