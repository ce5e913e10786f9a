/*
 * Checks PlanValidator against plans from TestPlans, each serialized, parsed back with
 * EngineeringPlanDocument.Parse and validated against TestPlans.Context(). A clean plan must
 * produce no issues and a RequireApproval decision that still counts as valid. The theory applies
 * one fault per case and expects a blocking issue with the given code. Each fault yields
 * Forbidden, except a stale context, which yields ReplanRequired.
 */
using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Application.Tests;

public sealed class PlanValidatorTests
{
    [Fact]
    public void PlanFromTheContractsPassesAndNeedsApproval()
    {
        var plan = TestPlans.Plan();
        // The JSON round trip makes the validator see what travels on the wire, including the
        // plan_hash that TestPlans.Plan computed, so HashIsValid checks that hash against the
        // parsed content.
        var document = EngineeringPlanDocument.Parse(TestPlans.ToJson(plan));
        var context = TestPlans.Context();

        var result = new PlanValidator().Validate(document, context);

        Assert.True(document.HashIsValid);
        Assert.Empty(result.Issues);
        Assert.Equal(PlanValidationDecision.RequireApproval, result.Decision);
        Assert.True(result.IsValid);
        // RequireApproval goes on the wire as ACCEPT_WITH_APPROVAL, and the contract carries
        // approval_policy client_required.
        var wire = JsonSerializer.Serialize(result.ToContract("validation_1", plan, context), ZenrerioJson.SerializerOptions);
        Assert.Contains("\"decision\":\"ACCEPT_WITH_APPROVAL\"", wire);
        Assert.Contains("\"approval_policy\":\"client_required\"", wire);
    }

    [Theory]
    [InlineData("changed_after_hash", "PLAN_HASH_MISMATCH", PlanValidationDecision.Forbidden)]
    [InlineData("expired", "PLAN_EXPIRED", PlanValidationDecision.Forbidden)]
    [InlineData("cycle", "STEP_DEPENDENCY_CYCLE", PlanValidationDecision.Forbidden)]
    [InlineData("unknown_capability", "UNKNOWN_CAPABILITY", PlanValidationDecision.Forbidden)]
    [InlineData("stale_context", "CONTEXT_STALE", PlanValidationDecision.ReplanRequired)]
    [InlineData("fingerprint_changed", "CONDITION_FAILED:pre_fingerprint", PlanValidationDecision.Forbidden)]
    [InlineData("ordered_text", "CONDITION_FAILED:pre_fingerprint", PlanValidationDecision.Forbidden)]
    public void FaultyPlansAreRefused(string fault, string code, PlanValidationDecision decision)
    {
        var context = TestPlans.Context();
        // "changed_after_hash" edits ExpiresAt on the plan Plan() returns, after the hash was
        // taken, so the stored plan_hash no longer matches. "expired" passes its edit into Plan(),
        // so the hash stays valid and only the expiry fails: ExpiresAt equal to the context's Now
        // is already refused. "cycle" makes s1 depend on s2, which depends on s1. "stale_context"
        // sets version 3 against the context's 4. "ordered_text" puts GT on a string value.
        var plan = fault switch
        {
            "changed_after_hash" => TestPlans.Plan() with { ExpiresAt = TestPlans.Now.AddHours(2) },
            "expired" => TestPlans.Plan(p => p with { ExpiresAt = TestPlans.Now }),
            "cycle" => TestPlans.Plan(p => p with { Steps = [p.Steps[0] with { DependsOn = ["s2"] }, p.Steps[1]] }),
            "unknown_capability" => TestPlans.Plan(p => p with
            {
                RequiredCapabilities = [.. p.RequiredCapabilities, new("tia.plc.download", ">=1.0")],
                Steps = [.. p.Steps, TestPlans.Step("s3", "tia.plc.download", CapabilityRiskLevel.Critical, RollbackMode.None, "s2")],
            }),
            "stale_context" => TestPlans.Plan(p => p with { ContextRef = p.ContextRef with { ContextVersion = 3 } }),
            "ordered_text" => TestPlans.Plan(p => p with { Preconditions = [p.Preconditions[0] with { Operator = "GT" }, p.Preconditions[1]] }),
            _ => TestPlans.Plan(),
        };
        if (fault == "fingerprint_changed")
        {
            // The plan is untouched and its hash is valid; only the observed pre_fingerprint is
            // swapped for a value other than TestPlans.Fingerprint, so the EQ precondition fails.
            context = context with { ObservedConditionValues = new Dictionary<string, JsonElement> { ["pre_fingerprint"] = TestPlans.Json("sha256:" + new string('0', 64)) } };
        }

        var result = new PlanValidator().Validate(EngineeringPlanDocument.Parse(TestPlans.ToJson(plan)), context);

        Assert.Contains(result.Issues, issue => issue.Code == code && issue.Blocking);
        Assert.Equal(decision, result.Decision);
        Assert.False(result.IsValid);
        // Execution reads its postconditions with the same rule: text under an ordering operator fails.
        if (fault == "ordered_text")
        {
            // The GT precondition, evaluated on its own against the same observed values, gives
            // exactly one failure from the evaluator that execution uses.
            Assert.Single(ConditionObservationEvaluator.Evaluate([plan.Preconditions[0]], context.ObservedConditionValues!));
        }
    }
}
