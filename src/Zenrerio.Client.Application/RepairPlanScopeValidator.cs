/*
 * Validates a proposed repair of an engineering plan before it is accepted. It first enforces
 * structural rules itself, throwing InvalidDataException on any breach. Replacement steps must be
 * non-empty and unique, must exist in the base plan, must include the failed step, and must keep
 * each step's capability name and version constraint. It then derives the inputs RepairScopeGuard
 * needs: object scope, added dependencies, artifact input changes, and the highest base and
 * replacement risk. It throws if the guard rejects the repair. An accepted decision is returned
 * and may still require reapproval.
 */
using System.IO;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

public static class RepairPlanScopeValidator
{
    public static RepairGuardDecision Validate(
        EngineeringPlan basePlan,
        RepairRequest repairRequest,
        IReadOnlyList<string> changedObjectIds,
        IReadOnlyList<EngineeringPlanStep> replacementSteps)
    {
        ArgumentNullException.ThrowIfNull(basePlan);
        ArgumentNullException.ThrowIfNull(repairRequest);
        ArgumentNullException.ThrowIfNull(changedObjectIds);
        ArgumentNullException.ThrowIfNull(replacementSteps);

        // Duplicates are found by comparing the distinct count with the total: IDs [a,b,a] give 2
        // distinct against 3.
        if (replacementSteps.Count == 0 || replacementSteps.Select(step => step.StepId).Distinct(StringComparer.Ordinal).Count() != replacementSteps.Count)
        {
            throw new InvalidDataException("Repair replacement steps must be non-empty with unique step IDs.");
        }
        // ToDictionary throws if the base plan itself holds duplicate step IDs.
        var baseSteps = basePlan.Steps.ToDictionary(step => step.StepId, StringComparer.Ordinal);
        // The second test is true when no replacement step carries the failed step ID, meaning the
        // failed step was left out.
        if (replacementSteps.Any(step => !baseSteps.ContainsKey(step.StepId))
            || replacementSteps.All(step => !string.Equals(step.StepId, repairRequest.FailedStepId, StringComparison.Ordinal)))
        {
            throw new InvalidDataException("Repair replacement steps must belong to the base Plan and include the failed step.");
        }
        foreach (var step in replacementSteps)
        {
            var original = baseSteps[step.StepId];
            if (!string.Equals(step.CapabilityName, original.CapabilityName, StringComparison.Ordinal) ||
                !string.Equals(step.CapabilityVersionConstraint, original.CapabilityVersionConstraint, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Repair cannot replace the original Step Capability contract.");
            }
        }

        var allowedScope = repairRequest.AllowedScope.ObjectIds.ToHashSet(StringComparer.Ordinal);
        var actualScope = changedObjectIds.ToHashSet(StringComparer.Ordinal);
        // The step scope gathers object IDs referenced by both the replacement and the original
        // version of each step. These must all appear in changedObjectIds unless no step
        // references any object. The changed IDs must in turn lie within the allowed scope.
        var stepObjectScope = replacementSteps.SelectMany(step => CompileRepairRequestBuilder.ExtractStepObjectIds(step))
            .Concat(replacementSteps.SelectMany(step => CompileRepairRequestBuilder.ExtractStepObjectIds(baseSteps[step.StepId])))
            .ToHashSet(StringComparer.Ordinal);
        if (!actualScope.IsSubsetOf(allowedScope) || (stepObjectScope.Count > 0 && !stepObjectScope.IsSubsetOf(actualScope)))
        {
            throw new InvalidDataException("Repair replacement steps exceed changed_object_ids or the base Plan object scope.");
        }
        // Only dependencies present in a replacement but absent from its original step count as
        // added; removed dependencies are ignored.
        var addedDependencies = replacementSteps
            .SelectMany(step => step.DependsOn.Except(baseSteps[step.StepId].DependsOn, StringComparer.Ordinal))
            .ToHashSet(StringComparer.Ordinal);
        // SequenceEqual is order-sensitive, so merely reordering a step's input artifacts counts
        // as a change.
        var artifactChanged = replacementSteps.Any(step => !step.InputArtifactIds.SequenceEqual(baseSteps[step.StepId].InputArtifactIds));
        // Max orders CapabilityRiskLevel by the enum's underlying values, while the guard compares
        // the two results through its own RiskRank.
        var baseRisk = replacementSteps.Max(step => baseSteps[step.StepId].RiskLevel);
        var replacementRisk = replacementSteps.Max(step => step.RiskLevel);
        // The same-error round count is passed as a fixed 1, so SAME_ERROR_LIMIT fires only when
        // MaxSameErrorRounds is below 1.
        var decision = RepairScopeGuard.Evaluate(new RepairGuardInput(
            repairRequest.ImmutableGoalHash,
            basePlan.GoalHash,
            allowedScope,
            actualScope,
            repairRequest.AllowedScope.NewDependencyAllowed,
            addedDependencies,
            repairRequest.AllowedScope.ArtifactStrategyChangeAllowed,
            artifactChanged,
            baseRisk,
            replacementRisk,
            repairRequest.RepairRound,
            basePlan.RepairPolicy.MaxRounds,
            1,
            basePlan.RepairPolicy.MaxSameErrorRounds));
        if (!decision.Allowed)
        {
            throw new InvalidDataException("Repair Scope Guard rejected replacement steps: " + string.Join(",", decision.Reasons));
        }
        return decision;
    }
}
