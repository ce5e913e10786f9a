/*
 * Defines the JSON contracts for a locally prepared asset candidate. A manifest with snake_case
 * wire names describes the candidate. A stored record keeps that manifest as raw JSON text and
 * parses it on demand through the shared serializer options. A separate contract describes a
 * referenced object by its URI and hash.
 */
namespace Zenrerio.Client.Contracts;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// All members marked required must be set in any object initializer, and System.Text.Json rejects
/// input that lacks them. Only the source path and object URI are optional.
/// </summary>
public sealed record LocalAssetCandidateManifest
{
    [JsonPropertyName("candidate_id")] public required string CandidateId { get; init; }
    [JsonPropertyName("asset_type")] public required string AssetType { get; init; }
    [JsonPropertyName("source_hash")] public required string SourceHash { get; init; }
    [JsonPropertyName("tia_runtime")] public required TiaRuntimeDescriptor TiaRuntime { get; init; }
    [JsonPropertyName("plc_family")] public required string PlcFamily { get; init; }
    [JsonPropertyName("compile_report_id")] public required string CompileReportId { get; init; }
    [JsonPropertyName("compile_report_hash")] public required string CompileReportHash { get; init; }
    [JsonPropertyName("deidentification_passed")] public required bool DeidentificationPassed { get; init; }
    [JsonPropertyName("user_consent_id")] public required string UserConsentId { get; init; }
    [JsonPropertyName("findings")] public required IReadOnlyList<AssetCheckFinding> Findings { get; init; }
    [JsonPropertyName("created_at")] public required DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("manifest_hash")] public required string ManifestHash { get; init; }
    [JsonPropertyName("source_relative_path")] public string? SourceRelativePath { get; init; }
    [JsonPropertyName("object_uri")] public string? ObjectUri { get; init; }
}

/// <summary>
/// The manifest is held as serialized text in ManifestJson, while a few of its fields are repeated
/// as plain columns.
/// </summary>
public sealed record LocalAssetCandidateRecord(
    string CandidateId,
    string ProjectId,
    string Name,
    string AssetType,
    string PlcFamily,
    string SourceRelativePath,
    string ManifestJson,
    string Status,
    string? CloudResponseJson,
    string? ReviewResponseJson,
    string? LastError,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// The text is parsed again on every read, and nothing is cached. A JSON literal null yields
    /// null, which becomes a JsonException.
    /// </summary>
    public LocalAssetCandidateManifest Manifest => JsonSerializer.Deserialize<LocalAssetCandidateManifest>(ManifestJson, ZenrerioJson.SerializerOptions)
        ?? throw new JsonException("Asset candidate manifest is empty.");
}

/// <summary>
/// SizeBytes may be absent. When this contract is deserialized, Metadata values arrive as
/// JsonElement instances rather than typed objects.
/// </summary>
public sealed record AssetObjectReferenceContract(
    [property: JsonPropertyName("object_ref_id")] string ObjectRefId,
    [property: JsonPropertyName("object_type")] string ObjectType,
    [property: JsonPropertyName("uri")] string Uri,
    [property: JsonPropertyName("hash")] string Hash,
    [property: JsonPropertyName("sanitized")] bool Sanitized,
    [property: JsonPropertyName("size_bytes")] long? SizeBytes,
    [property: JsonPropertyName("metadata")] IReadOnlyDictionary<string, object?> Metadata);
