/*
 * Immutable record for one reported progress issue; the property attribute target puts the
 * snake_case JSON names on the generated properties.
 */
namespace Zenrerio.Client.Application;
using System.Text.Json.Serialization;

public sealed record EngineeringProgressIssue(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("required_action")] string RequiredAction);
