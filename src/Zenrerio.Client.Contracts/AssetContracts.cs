/*
 * Defines the JSON shape of a candidate asset package, with its call interface, compatibility
 * lists, object references, content fingerprints and authorization and deidentification flags.
 * Each property is bound through JsonPropertyName to a snake_case key, so System.Text.Json reads
 * and writes the wire names, not the C# names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// The property: target puts each attribute on the record's generated property. Values typed as
/// object come back from System.Text.Json as JsonElement, not as concrete types.
/// </summary>
public sealed record AssetInterfaceContract(
    [property: JsonPropertyName("ports")] IReadOnlyList<object> Ports,
    [property: JsonPropertyName("call_signature")] string CallSignature,
    [property: JsonPropertyName("db_layout_summary")] IReadOnlyDictionary<string, object> DbLayoutSummary,
    [property: JsonPropertyName("io_mapping_summary")] IReadOnlyDictionary<string, object> IoMappingSummary);

public sealed record AssetCompatibilityContract(
    [property: JsonPropertyName("tia_portal_versions")] IReadOnlyList<string> TiaPortalVersions,
    [property: JsonPropertyName("plc_families")] IReadOnlyList<string> PlcFamilies,
    [property: JsonPropertyName("firmware_versions")] IReadOnlyList<string> FirmwareVersions,
    [property: JsonPropertyName("runtime_targets")] IReadOnlyList<string> RuntimeTargets,
    [property: JsonPropertyName("required_libraries")] IReadOnlyList<string> RequiredLibraries,
    [property: JsonPropertyName("hardware_modules")] IReadOnlyList<string> HardwareModules);

/// <summary>
/// Members marked required must be set in object initializers, and System.Text.Json rejects input
/// that lacks their keys.
/// </summary>
public sealed record CandidateAssetPackageContract
{
    [JsonPropertyName("package_id")]
    public required string PackageId { get; init; }

    [JsonPropertyName("asset_type")]
    public required string AssetType { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("family_key")]
    public string? FamilyKey { get; init; }

    /// <summary>
    /// An absent "version" key leaves the default "0.1.0".
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = "0.1.0";

    [JsonPropertyName("tags")]
    public IReadOnlyList<string> Tags { get; init; } = [];

    [JsonPropertyName("interface")]
    public required AssetInterfaceContract Interface { get; init; }

    [JsonPropertyName("compatibility")]
    public required AssetCompatibilityContract Compatibility { get; init; }

    [JsonPropertyName("dependencies")]
    public IReadOnlyList<object> Dependencies { get; init; } = [];

    [JsonPropertyName("object_refs")]
    public required IReadOnlyList<AssetObjectReferenceContract> ObjectRefs { get; init; }

    [JsonPropertyName("fingerprints")]
    public required IReadOnlyDictionary<string, string> Fingerprints { get; init; }

    [JsonPropertyName("user_authorized")]
    public required bool UserAuthorized { get; init; }

    [JsonPropertyName("deidentified")]
    public required bool Deidentified { get; init; }

    /// <summary>
    /// Unlike the two flags above, this one is optional and stays false when the key is absent.
    /// </summary>
    [JsonPropertyName("raw_code_included")]
    public bool RawCodeIncluded { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary, so an absent key yields no entries rather than null.
    /// </summary>
    [JsonPropertyName("metadata")]
    public IReadOnlyDictionary<string, object> Metadata { get; init; } = new Dictionary<string, object>();
}
