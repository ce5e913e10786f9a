/*
 * Positional record describing one capability entry; each constructor parameter becomes an
 * init-only property whose JSON name comes from the attribute on that generated property.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Record equality compares Limitations by list reference, not by its items.
/// </summary>
public sealed record CapabilitySupport(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("access")] string Access,
    [property: JsonPropertyName("support")] string Support,
    [property: JsonPropertyName("verification")] string Verification,
    [property: JsonPropertyName("input_schema_version")] string InputSchemaVersion,
    [property: JsonPropertyName("output_schema_version")] string OutputSchemaVersion,
    [property: JsonPropertyName("limitations")] IReadOnlyList<string> Limitations);
