using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Operator and Severity stay the wire text (ConditionOperator and ConditionSeverity member names),
/// so a plan with an unknown operator still parses and the validator reports it.
/// </summary>
public sealed record Condition(
    [property: JsonPropertyName("condition_id")] string ConditionId,
    [property: JsonPropertyName("condition_type")] ConditionType ConditionType,
    [property: JsonPropertyName("subject")] ConditionSubject? Subject,
    [property: JsonPropertyName("operator")] string Operator,
    [property: JsonPropertyName("expected")] JsonElement Expected,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("description")] string Description);

public sealed record ConditionSubject(
    [property: JsonPropertyName("object_type")] string ObjectType,
    [property: JsonPropertyName("object_id")] string ObjectId,
    [property: JsonPropertyName("property_name")] string? PropertyName = null);
