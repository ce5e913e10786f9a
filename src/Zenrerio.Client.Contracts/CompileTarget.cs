/*
 * Carries a target type and its IDs, serialized as target_type and target_ids in JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record CompileTarget(
    [property: JsonPropertyName("target_type")] string TargetType,
    [property: JsonPropertyName("target_ids")] IReadOnlyList<string> TargetIds);
