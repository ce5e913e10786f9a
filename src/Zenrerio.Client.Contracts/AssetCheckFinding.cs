/*
 * Record for one asset-check finding, with code, severity, location and message all held as plain
 * strings.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record AssetCheckFinding(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("location")] string Location,
    [property: JsonPropertyName("message")] string Message);
