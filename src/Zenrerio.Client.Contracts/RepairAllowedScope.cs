namespace Zenrerio.Client.Contracts;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>Controls what an authorized repair attempt may modify in the same transaction thread.</summary>
public sealed record RepairAllowedScope
{
    /// <summary>Object ids that may be edited during repair.</summary>
    [JsonPropertyName("object_ids")]
    public required IReadOnlyList<string> ObjectIds { get; init; }

    /// <summary>Whether a new dependency object may be introduced.</summary>
    [JsonPropertyName("new_dependency_allowed")]
    public bool NewDependencyAllowed { get; init; }

    /// <summary>Whether the artifact strategy may change in the same thread without a new goal_id.</summary>
    [JsonPropertyName("artifact_strategy_change_allowed")]
    public bool ArtifactStrategyChangeAllowed { get; init; }
}
