/*
 * Record pairing a manifest ID and hash, serialized under snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record CapabilityManifestReference(
    [property: JsonPropertyName("manifest_id")] string ManifestId,
    [property: JsonPropertyName("manifest_hash")] string ManifestHash);
