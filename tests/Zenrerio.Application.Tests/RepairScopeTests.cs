/*
 * Checks RepairScopeGuard, which decides whether a repair attempt stays within its limits, and
 * RepairPlanScopeValidator, which checks replacement steps against a repair request. The theory
 * breaks one limit at a time in a baseline input that passes, and expects exactly one reason code
 * per case. Only a risk increase stays allowed, and it asks for reapproval. The fact builds a
 * failing compile report, derives the repair request from it, then tries allowed and refused
 * rewrites of the failed step.
 */
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Application.Tests;

public sealed class RepairScopeTests
{
    private static readonly HashSet<string> Scope = ["FB_Motor"];

    /// <summary>
    /// Baseline that passes: requested and current goal hashes are equal, the changed objects equal
    /// the allowed scope, no dependencies are added, the artifact strategy is unchanged and the
    /// effective risk equals the approved risk. The trailing numbers keep the repair round and the
    /// same-error count under their limits.
    /// </summary>
    private static RepairGuardInput Input() => new(
        "sha256:goal", "sha256:goal", Scope, Scope, false, new HashSet<string>(), false, false,
        CapabilityRiskLevel.Medium, CapabilityRiskLevel.Medium, 1, 3, 1, 2);

    [Theory]
    [InlineData("none", true, "")]
    [InlineData("goal", false, "GOAL_HASH_CHANGED")]
    [InlineData("round", false, "REPAIR_ROUND_LIMIT")]
    [InlineData("same_error", false, "SAME_ERROR_LIMIT")]
    [InlineData("scope", false, "REPAIR_SCOPE_EXPANDED")]
    [InlineData("dependency", false, "NEW_DEPENDENCY_DENIED")]
    [InlineData("artifact", false, "ARTIFACT_STRATEGY_DENIED")]
    [InlineData("risk", true, "REAPPROVAL_REQUIRED")]
    public void GuardNamesEachBrokenLimit(string change, bool allowed, string reasons)
    {
        var input = Input();
        // Each case changes one field. A round of 4, 3 same-error rounds, a second object FB_Pump,
        // a new dependency or a changed artifact strategy each deny the repair. Raising risk from
        // Medium to High still allows it with REAPPROVAL_REQUIRED.
        input = change switch
        {
            "goal" => input with { RequestedGoalHash = "sha256:other" },
            "round" => input with { RepairRound = 4 },
            "same_error" => input with { SameErrorRounds = 3 },
            "scope" => input with { ChangedObjectIds = new HashSet<string> { "FB_Motor", "FB_Pump" } },
            "dependency" => input with { AddedDependencies = new HashSet<string> { "s0" } },
            "artifact" => input with { ArtifactStrategyChanged = true },
            "risk" => input with { EffectiveRisk = CapabilityRiskLevel.High },
            _ => input,
        };

        var decision = RepairScopeGuard.Evaluate(input);

        Assert.Equal(allowed, decision.Allowed);
        Assert.Equal(change == "risk", decision.RequiresReapproval);
        // Reasons are joined with commas, so a case that produced two codes, or none where one is
        // expected, fails the comparison.
        Assert.Equal(reasons, string.Join(",", decision.Reasons));
    }

    /// <summary>A failed compile of FB_Motor, the repair request the client builds from it, then replacement steps checked against it.</summary>
    [Fact]
    public void ReplacementStepsStayInsideTheRequestedScope()
    {
        var plan = TestPlans.Plan();
        var runtime = new TiaRuntimeDescriptor("V5", "V18", "2", "18.0.2", "runtime_1", new Dictionary<string, IReadOnlyList<string>>());
        // A single ERROR diagnostic on FB_Motor makes the report a failed compile.
        var report = CompileReportBuilder.Build("compile_tx_1", plan.PlanId, plan.PlanVersion, "tx_1", new CompileTarget("BLOCK_SET", ["FB_Motor"]), runtime,
            [new CompileDiagnostic("d1", "ERROR", "SCL_SYNTAX", "Missing ;", "FB_Motor", "line 4")], TestPlans.Fingerprint, "device_key");
        // The builder traces FB_Motor back to s1, the import step whose block_name argument is
        // FB_Motor, and starts counting at round 1.
        var request = CompileRepairRequestBuilder.Build(plan, report, "snap_1").RepairRequest;
        Assert.False(report.CompileSuccess);
        Assert.Equal("s1", request.FailedStepId);
        Assert.Equal(["FB_Motor"], request.AllowedScope.ObjectIds);
        Assert.Equal(1, request.RepairRound);

        // The rewrite keeps s1's id, capability, dependencies and risk, and changes only its
        // arguments.
        var rewritten = plan.Steps[0] with
        {
            Arguments = new Dictionary<string, System.Text.Json.JsonElement> { ["block_name"] = TestPlans.Json("FB_Motor"), ["fix"] = TestPlans.Json("add ;") },
        };
        var decision = RepairPlanScopeValidator.Validate(plan, request, ["FB_Motor"], [rewritten]);
        Assert.True(decision.Allowed);
        Assert.False(decision.RequiresReapproval);
        // A rewrite that raises s1's risk from Medium to High is still accepted, but flagged for
        // reapproval.
        Assert.True(RepairPlanScopeValidator.Validate(plan, request, ["FB_Motor"], [rewritten with { RiskLevel = CapabilityRiskLevel.High }]).RequiresReapproval);

        // Each of these is thrown out rather than denied: touching FB_Pump outside the scope,
        // adding a dependency on s2 that s1 did not have, switching to another capability, and
        // replacing s2, which is not the failed step.
        Assert.Throws<InvalidDataException>(() => RepairPlanScopeValidator.Validate(plan, request, ["FB_Motor", "FB_Pump"], [rewritten]));
        Assert.Throws<InvalidDataException>(() => RepairPlanScopeValidator.Validate(plan, request, ["FB_Motor"], [rewritten with { DependsOn = ["s2"] }]));
        Assert.Throws<InvalidDataException>(() => RepairPlanScopeValidator.Validate(plan, request, ["FB_Motor"], [rewritten with { CapabilityName = "tia.block.create" }]));
        Assert.Throws<InvalidDataException>(() => RepairPlanScopeValidator.Validate(plan, request, ["FB_Motor"], [plan.Steps[1]]));
    }
}
