/*
 * Immutable records that carry a project fingerprint manifest, with snake_case JSON property names
 * fixed by attributes so that serialized field names do not follow the C# names. A manifest holds
 * one entry per project object, and the computed form pairs a manifest with a hash string.
 */
using System.Collections.Generic;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Each entry pairs an object type and locator with a content hash string.
/// </summary>
public sealed record ProjectObjectFingerprint(
    [property: System.Text.Json.Serialization.JsonPropertyName("object_type")] string ObjectType,
    [property: System.Text.Json.Serialization.JsonPropertyName("stable_locator")] string StableLocator,
    [property: System.Text.Json.Serialization.JsonPropertyName("content_hash")] string ContentHash);

public sealed record ProjectFingerprintManifest(
    [property: System.Text.Json.Serialization.JsonPropertyName("fingerprint_version")] string FingerprintVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("project_id")] string ProjectId,
    [property: System.Text.Json.Serialization.JsonPropertyName("tia_runtime_fingerprint")] string TiaRuntimeFingerprint,
    [property: System.Text.Json.Serialization.JsonPropertyName("project_open_mode")] string ProjectOpenMode,
    [property: System.Text.Json.Serialization.JsonPropertyName("objects")] IReadOnlyList<ProjectObjectFingerprint> Objects);

/// <summary>
/// This record carries no JSON names, so its serialized properties keep the C# names unless the
/// serializer options change them.
/// </summary>
public sealed record ComputedProjectFingerprint(
    ProjectFingerprintManifest Manifest,
    string Hash);
