/*
 * Describes a project's engineering progress at one point in time as an immutable record. Each
 * field has an explicit snake_case JSON name, so the serialized form keeps its shape even if a C#
 * property is renamed.
 */
namespace Zenrerio.Client.Application;

using System.Text.Json.Serialization;

/// <summary>
/// The "property:" target puts each JsonPropertyName on the generated property rather than on the
/// constructor parameter, which is where System.Text.Json reads it.
/// </summary>
public sealed record EngineeringProgressSnapshot(
    [property: JsonPropertyName("schema_version")]
    string SchemaVersion,
    [property: JsonPropertyName("project_id")]
    string ProjectId,
    [property: JsonPropertyName("generated_at")]
    DateTimeOffset GeneratedAt,
    [property: JsonPropertyName("evidence_scope")]
    string EvidenceScope,
    [property: JsonPropertyName("overall_status")]
    string OverallStatus,
    [property: JsonPropertyName("current_phase")]
    string CurrentPhase,
    [property: JsonPropertyName("local_task_completion_percent")]
    int LocalTaskCompletionPercent,
    [property: JsonPropertyName("summary")]
    string Summary,
    [property: JsonPropertyName("issues")]
    IReadOnlyList<EngineeringProgressIssue> Issues,
    [property: JsonPropertyName("facts")]
    LocalEngineeringProgressFacts Facts);
