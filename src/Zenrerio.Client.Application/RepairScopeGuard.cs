/*
 * Applies repair policy rules to precomputed inputs and returns whether the repair is allowed,
 * whether it needs reapproval, and the reason codes. Every check runs, so the reasons list
 * collects all violations rather than stopping at the first. Reapproval is considered only when
 * nothing was rejected.
 */
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

public static class RepairScopeGuard
{
    public static RepairGuardDecision Evaluate(RepairGuardInput input)
    {
        var reasons = new List<string>();
        var reject = false;
        void Reject(string reason)
        {
            reject = true;
            reasons.Add(reason);
        }

        if (input.ImmutableGoalHash != input.RequestedGoalHash)
        {
            Reject("GOAL_HASH_CHANGED");
        }

        // Rounds are one-based: with MaxRounds 3, rounds 1 to 3 pass and rounds 0 and 4 are
        // rejected.
        if (input.RepairRound < 1 || input.RepairRound > input.MaxRounds)
        {
            Reject("REPAIR_ROUND_LIMIT");
        }

        if (input.SameErrorRounds > input.MaxSameErrorRounds)
        {
            Reject("SAME_ERROR_LIMIT");
        }

        if (!input.ChangedObjectIds.IsSubsetOf(input.AllowedObjectIds))
        {
            Reject("REPAIR_SCOPE_EXPANDED");
        }

        if (input.AddedDependencies.Count > 0 && !input.NewDependencyAllowed)
        {
            Reject("NEW_DEPENDENCY_DENIED");
        }

        if (input.ArtifactStrategyChanged && !input.ArtifactStrategyChangeAllowed)
        {
            Reject("ARTIFACT_STRATEGY_DENIED");
        }

        // An allowed addition still yields an allowed decision with REAPPROVAL_REQUIRED in its
        // reasons, so a non-empty reasons list does not by itself mean rejection.
        var requiresReapproval = !reject &&
            (input.AddedDependencies.Count > 0
             || input.ArtifactStrategyChanged
             || RiskRank(input.EffectiveRisk) > RiskRank(input.BaseRisk));
        if (requiresReapproval)
        {
            reasons.Add("REAPPROVAL_REQUIRED");
        }

        return new RepairGuardDecision(!reject, requiresReapproval, reasons);
    }

    /// <summary>
    /// An unlisted enum value throws. Because of the short-circuit &amp;&amp;, this rank is
    /// computed only when nothing was rejected and there are no added dependencies or artifact
    /// changes.
    /// </summary>
    private static int RiskRank(CapabilityRiskLevel risk) => risk switch
    {
        CapabilityRiskLevel.DiscoveryOnly => 0,
        CapabilityRiskLevel.Low => 1,
        CapabilityRiskLevel.Medium => 2,
        CapabilityRiskLevel.High => 3,
        CapabilityRiskLevel.Critical => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(risk))
    };
}
