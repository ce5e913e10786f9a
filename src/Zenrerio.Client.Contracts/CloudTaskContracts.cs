/*
 * Declares the JSON wire records for reconciling a cloud task, cancelling a model response, and
 * registering or transitioning runtime state. All records are immutable, with init-only properties
 * and snake_case field names fixed by JsonPropertyName. Members marked required must be set when
 * constructing a record, and System.Text.Json rejects a payload that omits them. Optional members
 * fall back to the defaults declared here.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// All four members are required, so deserializing a reconcile response that lacks any of these
/// fields throws instead of yielding zero or default enum values.
/// </summary>
public sealed record ReconcileTaskResponse
{
    [JsonPropertyName("cloud_state_version")]
    public required long CloudStateVersion { get; init; }

    [JsonPropertyName("task_status")]
    public required CloudTaskStatus TaskStatus { get; init; }

    [JsonPropertyName("latest_event_seq")]
    public required long LatestEventSeq { get; init; }

    [JsonPropertyName("required_action")]
    public required ReconciliationAction RequiredAction { get; init; }
}

/// <summary>
/// Both fields are optional, so a request with neither set is valid and serializes them as null
/// unless the serializer options ignore nulls.
/// </summary>
public sealed record CancelModelRequest
{
    [JsonPropertyName("response_id")]
    public string? ResponseId { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }
}

public sealed record CancelModelResponse
{
    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("task_id")]
    public required string TaskId { get; init; }

    [JsonPropertyName("response_id")]
    public required string ResponseId { get; init; }
}

/// <summary>
/// Every flag defaults to true, so a field missing from the JSON or left out of an initializer
/// reads as true; only an explicit false differs from the default.
/// </summary>
public sealed record RuntimeExecutionGuards
{
    [JsonPropertyName("knowledge_safe")]
    public bool KnowledgeSafe { get; init; } = true;

    [JsonPropertyName("context_current")]
    public bool ContextCurrent { get; init; } = true;

    [JsonPropertyName("manifest_active")]
    public bool ManifestActive { get; init; } = true;

    [JsonPropertyName("compatibility_current")]
    public bool CompatibilityCurrent { get; init; } = true;

    [JsonPropertyName("plan_hash_match")]
    public bool PlanHashMatch { get; init; } = true;

    [JsonPropertyName("project_fingerprint_match")]
    public bool ProjectFingerprintMatch { get; init; } = true;

    [JsonPropertyName("runtime_match")]
    public bool RuntimeMatch { get; init; } = true;

    [JsonPropertyName("device_match")]
    public bool DeviceMatch { get; init; } = true;
}

public sealed record RuntimeStateRegisterRequest
{
    [JsonPropertyName("aggregate_type")]
    public required RuntimeAggregateType AggregateType { get; init; }

    [JsonPropertyName("aggregate_id")]
    public required string AggregateId { get; init; }

    [JsonPropertyName("initial_state")]
    public required RuntimeState InitialState { get; init; }

    /// <summary>
    /// Defaults to CloudFunction when omitted, unlike the transition request, where the caller must
    /// always supply an authority.
    /// </summary>
    [JsonPropertyName("authority")]
    public RuntimeAuthority Authority { get; init; } = RuntimeAuthority.CloudFunction;

    [JsonPropertyName("parent_aggregate_id")]
    public string? ParentAggregateId { get; init; }

    /// <summary>
    /// Each instance starts with its own empty dictionary. Because values are typed object?,
    /// System.Text.Json deserializes them as JsonElement rather than as concrete types.
    /// </summary>
    [JsonPropertyName("binding")]
    public IReadOnlyDictionary<string, object?> Binding { get; init; } =
        new Dictionary<string, object?>();
}

public sealed record RuntimeStateTransitionRequest
{
    [JsonPropertyName("expected_version")]
    public required long ExpectedVersion { get; init; }

    [JsonPropertyName("to_state")]
    public required RuntimeState ToState { get; init; }

    [JsonPropertyName("authority")]
    public required RuntimeAuthority Authority { get; init; }

    [JsonPropertyName("reason")]
    public required string Reason { get; init; }

    /// <summary>
    /// An absent guards object becomes a new instance with all eight flags true.
    /// </summary>
    [JsonPropertyName("guards")]
    public RuntimeExecutionGuards Guards { get; init; } = new();

    [JsonPropertyName("metadata")]
    public IReadOnlyDictionary<string, object?> Metadata { get; init; } =
        new Dictionary<string, object?>();
}
