/*
 * Records that carry the JSON bodies of artifact upload sessions, finalize requests,
 * download-ticket requests and tickets, and delete responses. Each property is bound to a
 * snake_case JSON name, so renaming a C# property leaves the wire format unchanged. Members marked
 * required must be set whenever one of these records is built.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record ArtifactUploadSessionResponse
{
    [JsonPropertyName("artifact")]
    public required DeliveredArtifactRecord Artifact { get; init; }

    [JsonPropertyName("upload_url")]
    public required string UploadUrl { get; init; }

    [JsonPropertyName("upload_expires_at")]
    public required DateTimeOffset UploadExpiresAt { get; init; }
}

/// <summary>
/// Positional record, so its only member is the hash supplied through the constructor.
/// </summary>
public sealed record ArtifactFinalizeRequest(
    [property: JsonPropertyName("expected_content_hash")] string ExpectedContentHash);

/// <summary>
/// Every member except the lifetime is required, so a ticket request cannot be built without the
/// hash, schema, plan, context, fingerprint, target and runtime values.
/// </summary>
public sealed record ArtifactDownloadTicketRequest
{
    [JsonPropertyName("expected_content_hash")]
    public required string ExpectedContentHash { get; init; }

    [JsonPropertyName("expected_schema_version")]
    public required string ExpectedSchemaVersion { get; init; }

    [JsonPropertyName("expected_plan_hash")]
    public required string ExpectedPlanHash { get; init; }

    [JsonPropertyName("expected_context_version")]
    public required int ExpectedContextVersion { get; init; }

    [JsonPropertyName("expected_project_fingerprint")]
    public required string ExpectedProjectFingerprint { get; init; }

    [JsonPropertyName("expected_target")]
    public required CloudArtifactTarget ExpectedTarget { get; init; }

    [JsonPropertyName("expected_tia_runtime")]
    public required TiaRuntimeDescriptor ExpectedTiaRuntime { get; init; }

    /// <summary>
    /// Not required: when the caller leaves it unset it stays 300, which is five minutes.
    /// </summary>
    [JsonPropertyName("expires_in_seconds")]
    public int ExpiresInSeconds { get; init; } = 300;
}

public sealed record ArtifactDownloadTicket
{
    [JsonPropertyName("ticket_id")]
    public required string TicketId { get; init; }

    [JsonPropertyName("artifact_id")]
    public required string ArtifactId { get; init; }

    [JsonPropertyName("device_id")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("download_url")]
    public required string DownloadUrl { get; init; }

    [JsonPropertyName("expires_at")]
    public required DateTimeOffset ExpiresAt { get; init; }
}

/// <summary>
/// Status reuses the delivery status enum rather than a free string.
/// </summary>
public sealed record ArtifactDeleteResponse
{
    [JsonPropertyName("artifact_id")]
    public required string ArtifactId { get; init; }

    [JsonPropertyName("status")]
    public required ArtifactDeliveryStatus Status { get; init; }

    [JsonPropertyName("deleted_at")]
    public required DateTimeOffset DeletedAt { get; init; }
}
