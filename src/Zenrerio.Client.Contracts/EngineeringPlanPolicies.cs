/*
 * Plan policy records whose values pass unchanged between the wire and code. The records check
 * nothing themselves, so a negative max_rounds or an empty range string still parses; limits are
 * enforced only where the values are read.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record CompatibilityResolutionReference(
    [property: JsonPropertyName("resolution_id")] string ResolutionId,
    [property: JsonPropertyName("resolution_hash")] string ResolutionHash);

public sealed record RequiredCapability(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version_range")] string VersionRange);

/// <summary>
/// The two round limits and two permission flags are independent fields; MaxSameErrorRounds is not
/// tied to MaxRounds here.
/// </summary>
public sealed record PlanRepairPolicy(
    [property: JsonPropertyName("max_rounds")] int MaxRounds,
    [property: JsonPropertyName("max_same_error_rounds")] int MaxSameErrorRounds,
    [property: JsonPropertyName("goal_change_allowed")] bool GoalChangeAllowed,
    [property: JsonPropertyName("new_dependency_allowed")] bool NewDependencyAllowed);

/// <summary>
/// Error codes are kept as plain strings in wire order, and duplicates are not removed.
/// </summary>
public sealed record RetryPolicy(
    [property: JsonPropertyName("max_attempts")] int MaxAttempts,
    [property: JsonPropertyName("retryable_error_codes")] IReadOnlyList<string> RetryableErrorCodes);

public sealed record RollbackPolicy(
    [property: JsonPropertyName("mode")] RollbackMode Mode,
    [property: JsonPropertyName("snapshot_required")] bool SnapshotRequired);
