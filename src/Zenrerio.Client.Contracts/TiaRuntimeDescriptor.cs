using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Describes the version and schema support of the TIA Portal Engineering APIs.
/// </summary>
public sealed record TiaRuntimeDescriptor(
    [property: JsonPropertyName("openness_generation")]     string OpennessGeneration,
    [property: JsonPropertyName("major_version")]           string MajorVersion,
    [property: JsonPropertyName("update_version")]          string UpdateVersion,
    [property: JsonPropertyName("engineering_dll_version")] string EngineeringDllVersion,
    [property: JsonPropertyName("runtime_fingerprint")]     string RuntimeFingerprint,
    [property: JsonPropertyName("artifact_schema_support")] IReadOnlyDictionary<string, IReadOnlyList<string>> ArtifactSchemaSupport
);
