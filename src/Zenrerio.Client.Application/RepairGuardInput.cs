/*
 * Defines an immutable positional record that gathers goal hashes, object and dependency sets,
 * change permissions, risk levels and round counters into one value.
 */
namespace Zenrerio.Client.Application;

using System.Collections.Generic;
using Zenrerio.Client.Contracts;

/// <summary>
/// Each parameter becomes an init-only property, and nothing validates them, so null sets or a
/// RepairRound above MaxRounds are accepted as given.
/// </summary>
public sealed record RepairGuardInput(
    string ImmutableGoalHash,
    string RequestedGoalHash,
    IReadOnlySet<string> AllowedObjectIds,
    IReadOnlySet<string> ChangedObjectIds,
    bool NewDependencyAllowed,
    IReadOnlySet<string> AddedDependencies,
    bool ArtifactStrategyChangeAllowed,
    bool ArtifactStrategyChanged,
    CapabilityRiskLevel BaseRisk,
    CapabilityRiskLevel EffectiveRisk,
    int RepairRound,
    int MaxRounds,
    int SameErrorRounds,
    int MaxSameErrorRounds);
