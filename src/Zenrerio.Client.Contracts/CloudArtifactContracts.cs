/*
 * Defines the JSON wire shapes for uploading and tracking cloud artifacts: a binding that pins an
 * artifact to a plan id, version and hash, plus its context, target, runtime and project
 * fingerprint; a request that opens an upload session and declares the expected content hash and
 * size; and the record describing a delivered artifact. The request and the record both embed the
 * same binding type, so both carry the same pinning fields. Each property's JSON key is fixed by
 * its attribute, so renaming a C# property leaves the wire format unchanged.
 */
using System;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Every member is required, so a binding cannot be built, or deserialized by System.Text.Json,
/// unless all fields are present; as a record it compares by value, member by member, with nested
/// members using their own equality.
/// </summary>
public sealed record ArtifactExecutionBinding
{
    [JsonPropertyName("plan_id")]
    public required string PlanId { get; init; }

    [JsonPropertyName("plan_version")]
    public required int PlanVersion { get; init; }

    [JsonPropertyName("plan_hash")]
    public required string PlanHash { get; init; }

    [JsonPropertyName("context_ref")]
    public required ContextReference ContextRef { get; init; }

    [JsonPropertyName("target")]
    public required CloudArtifactTarget Target { get; init; }

    [JsonPropertyName("tia_runtime")]
    public required TiaRuntimeDescriptor TiaRuntime { get; init; }

    [JsonPropertyName("project_fingerprint")]
    public required string ProjectFingerprint { get; init; }
}

public sealed record ArtifactUploadSessionRequest
{
    [JsonPropertyName("artifact_id")]
    public string? ArtifactId { get; init; }

    /// <summary>
    /// This initializer and the ones below are defaults: a caller may omit these properties, and
    /// System.Text.Json keeps the initializer value when the JSON lacks the key.
    /// </summary>
    [JsonPropertyName("artifact_version")]
    public string? ArtifactVersion { get; init; } = "1.0.0";

    [JsonPropertyName("artifact_type")]
    public required DeliveredArtifactType ArtifactType { get; init; }

    [JsonPropertyName("schema_version")]
    public required string SchemaVersion { get; init; }

    /// <summary>
    /// The expected hash and size state in advance what the uploaded bytes should be; the size is a
    /// long, so content above 2 GiB fits.
    /// </summary>
    [JsonPropertyName("expected_content_hash")]
    public required string ExpectedContentHash { get; init; }

    [JsonPropertyName("expected_size_bytes")]
    public required long ExpectedSizeBytes { get; init; }

    [JsonPropertyName("content_type")]
    public string? ContentType { get; init; } = "application/octet-stream";

    [JsonPropertyName("storage_scope")]
    public CloudArtifactStorageScope StorageScope { get; init; } = CloudArtifactStorageScope.TaskEphemeral;

    [JsonPropertyName("binding")]
    public required ArtifactExecutionBinding Binding { get; init; }

    /// <summary>
    /// Defaults to 60 * 30 = 1800 seconds, which is 30 minutes.
    /// </summary>
    [JsonPropertyName("expires_in_seconds")]
    public int ExpiresInSeconds { get; init; } = 60 * 30;
}

/// <summary>
/// ContentType and ArtifactVersion are optional in the request but required here, alongside every
/// other descriptive field.
/// </summary>
public sealed record DeliveredArtifactRecord
{
    [JsonPropertyName("artifact_id")]
    public required string ArtifactId { get; init; }

    [JsonPropertyName("artifact_version")]
    public required string ArtifactVersion { get; init; }

    [JsonPropertyName("tenant_id")]
    public required string TenantId { get; init; }

    [JsonPropertyName("project_id")]
    public required string ProjectId { get; init; }

    [JsonPropertyName("task_id")]
    public required string TaskId { get; init; }

    [JsonPropertyName("device_id")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("artifact_type")]
    public required DeliveredArtifactType ArtifactType { get; init; }

    [JsonPropertyName("schema_version")]
    public required string SchemaVersion { get; init; }

    [JsonPropertyName("content_hash")]
    public required string ContentHash { get; init; }

    [JsonPropertyName("size_bytes")]
    public required long SizeBytes { get; init; }

    [JsonPropertyName("content_type")]
    public required string ContentType { get; init; }

    [JsonPropertyName("storage_scope")]
    public required CloudArtifactStorageScope StorageScope { get; init; }

    [JsonPropertyName("object_name")]
    public required string ObjectName { get; init; }

    [JsonPropertyName("status")]
    public required ArtifactDeliveryStatus Status { get; init; }

    [JsonPropertyName("binding")]
    public required ArtifactExecutionBinding Binding { get; init; }

    [JsonPropertyName("created_at")]
    public required DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("expires_at")]
    public required DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// FinalizedAt and DeletedAt are the record's only optional fields; they stay null unless set
    /// or when the JSON gives no value for them.
    /// </summary>
    [JsonPropertyName("finalized_at")]
    public DateTimeOffset? FinalizedAt { get; init; }

    [JsonPropertyName("deleted_at")]
    public DateTimeOffset? DeletedAt { get; init; }
}
