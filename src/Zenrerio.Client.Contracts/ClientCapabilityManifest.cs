/*
 * Describes a client capability manifest as a nominal record whose members all use init-only
 * setters and the required modifier, so any object initializer must assign every one of them; each
 * JSON attribute fixes the snake_case wire name independently of the C# property name.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record ClientCapabilityManifest
{
    [JsonPropertyName("contract_version")]
    public required string ContractVersion { get; init; }

    [JsonPropertyName("manifest_id")]
    public required string ManifestId { get; init; }

    [JsonPropertyName("manifest_version")]
    public required int ManifestVersion { get; init; }

    /// <summary>
    /// GeneratedAt and ExpiresAt are independent values; nothing here checks that expiry follows
    /// generation.
    /// </summary>
    [JsonPropertyName("generated_at")]
    public required DateTimeOffset GeneratedAt { get; init; }

    [JsonPropertyName("expires_at")]
    public required DateTimeOffset ExpiresAt { get; init; }

    [JsonPropertyName("client_runtime_version")]
    public required string ClientRuntimeVersion { get; init; }

    [JsonPropertyName("device_id")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("tenant_id")]
    public required string TenantId { get; init; }

    [JsonPropertyName("project_id")]
    public required string ProjectId { get; init; }

    [JsonPropertyName("project_fingerprint")]
    public required string ProjectFingerprint { get; init; }

    [JsonPropertyName("project_open_mode")]
    public required string ProjectOpenMode { get; init; }

    [JsonPropertyName("project_writable")]
    public required bool ProjectWritable { get; init; }

    [JsonPropertyName("catalog_version")]
    public required string CatalogVersion { get; init; }

    /// <summary>
    /// Nested descriptor, serialized as a JSON object under tia_runtime.
    /// </summary>
    [JsonPropertyName("tia_runtime")]
    public required TiaRuntimeDescriptor TiaRuntime { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two manifests with identical capability
    /// entries held in different list instances are not equal.
    /// </summary>
    [JsonPropertyName("capabilities")]
    public required IReadOnlyList<CapabilitySupport> Capabilities { get; init; }

    [JsonPropertyName("manifest_hash")]
    public required string ManifestHash { get; init; }

    [JsonPropertyName("signed_by")]
    public required string SignedBy { get; init; }

    [JsonPropertyName("signature")]
    public required string Signature { get; init; }
}
