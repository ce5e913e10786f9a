/*
 * Holds a snapshot of one aggregate's runtime state, mapped to snake_case JSON keys. It carries
 * the owning tenant, user, project, session and task IDs, along with a version number and creation
 * and update timestamps.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Properties marked required must be set in object initializers, and System.Text.Json rejects
/// input that lacks them. DeviceId and ParentAggregateId may be absent and then stay null.
/// </summary>
public sealed record RuntimeStateRecord
{
    [JsonPropertyName("aggregate_type")]
    public required RuntimeAggregateType AggregateType { get; init; }

    [JsonPropertyName("aggregate_id")]
    public required string AggregateId { get; init; }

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

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("parent_aggregate_id")]
    public string? ParentAggregateId { get; init; }

    [JsonPropertyName("state")]
    public required RuntimeState State { get; init; }

    [JsonPropertyName("version")]
    public required long Version { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary, so a payload without binding yields an empty map rather
    /// than null. JsonElement keeps each value's raw JSON shape.
    /// </summary>
    [JsonPropertyName("binding")]
    public IReadOnlyDictionary<string, JsonElement> Binding { get; init; } = new Dictionary<string, JsonElement>();

    [JsonPropertyName("created_at")]
    public required System.DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public required System.DateTimeOffset UpdatedAt { get; init; }
}
