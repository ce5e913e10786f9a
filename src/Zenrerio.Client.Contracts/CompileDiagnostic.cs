using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// A single diagnostic emitted during a compile pass.
/// </summary>
public sealed record CompileDiagnostic(
    [property: JsonPropertyName("diagnostic_id")] string DiagnosticId,
    [property: JsonPropertyName("severity")]      string Severity,
    [property: JsonPropertyName("code")]          string Code,
    [property: JsonPropertyName("message")]       string Message,
    [property: JsonPropertyName("object_ref")]    string ObjectRef,
    [property: JsonPropertyName("location")]      string Location
);
