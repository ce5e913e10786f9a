/*
 * Immutable records describing a local context manifest, its evidence pointers and computed
 * results; attributes map each property to a snake_case JSON name for System.Text.Json.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zenrerio.Client.Domain;

namespace Zenrerio.Client.Application;

public sealed record ContextEvidencePointer(
    [property: JsonPropertyName("evidence_id")] string EvidenceId,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("hash")] string Hash,
    [property: JsonPropertyName("locator_json")] string LocatorJson,
    [property: JsonPropertyName("classification")] string Classification);

/// <summary>
/// EvidenceRefs is a read-only list, so a manifest carries zero or more evidence pointers, each
/// with its own version and hash.
/// </summary>
public sealed record LocalContextManifest(
    [property: JsonPropertyName("context_id")] string ContextId,
    [property: JsonPropertyName("context_version")] int ContextVersion,
    [property: JsonPropertyName("project_id")] string ProjectId,
    [property: JsonPropertyName("project_fingerprint")] string ProjectFingerprint,
    [property: JsonPropertyName("evidence_refs")] IReadOnlyList<ContextEvidencePointer> EvidenceRefs,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt);

/// <summary>
/// Pairs a manifest with a separate hash string; the record itself neither computes nor checks that
/// hash.
/// </summary>
public sealed record ComputedLocalContext(LocalContextManifest Manifest, string ContextHash);

public sealed record ProtectedLocalJsonReadResult<T>(T Value, bool WasLegacyPlaintext);
