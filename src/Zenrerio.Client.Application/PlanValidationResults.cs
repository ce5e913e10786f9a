using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

/// <summary>
/// One finding of PlanValidator; only blocking issues stop a plan.
/// </summary>
public sealed record ValidationIssue(string Code, string Message, bool Blocking);

/// <summary>
/// The local decision with its issues; ToContract gives the form reported to the cloud.
/// </summary>
public sealed record LocalPlanValidationResult(
    PlanValidationDecision Decision,
    IReadOnlyList<ValidationIssue> Issues,
    IReadOnlyList<RiskOverride>? RiskOverrides)
{
    /// <summary>
    /// A plan that needs approval is still valid; it goes on to review.
    /// </summary>
    public bool IsValid => Decision is PlanValidationDecision.Valid or PlanValidationDecision.RequireApproval;

    /// <summary>
    /// Stale issues name the plan field that went stale, and CONDITION_FAILED/CONDITION_UNVERIFIED
    /// issues become condition failures carrying the observed value when there is one.
    /// </summary>
    public PlanValidationResult ToContract(string validationId, EngineeringPlan plan, PlanValidationContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(validationId);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(context);
        return new PlanValidationResult
        {
            ValidationId = validationId,
            PlanId = plan.PlanId,
            PlanVersion = plan.PlanVersion,
            Valid = IsValid,
            Decision = Decision,
            ValidatedContextVersion = context.ContextVersion,
            ValidatedProjectFingerprint = context.ProjectFingerprint,
            MissingCapabilities = plan.RequiredCapabilities.Where(item => !context.SupportedCapabilities.Contains(item.Name)).ToArray(),
            StaleReferences = Issues.Select(issue => issue.Code switch
            {
                "CONTEXT_STALE" => "context_ref",
                "MANIFEST_STALE" => "capability_manifest_ref",
                "COMPATIBILITY_STALE" => "compatibility_resolution_ref",
                _ => null
            }).OfType<string>().ToArray(),
            FailedPreconditions = Issues
                .Where(issue => issue.Code.StartsWith("CONDITION_FAILED:", StringComparison.Ordinal) || issue.Code.StartsWith("CONDITION_UNVERIFIED:", StringComparison.Ordinal))
                .Select(issue => Failure(issue, issue.Code[(issue.Code.IndexOf(':') + 1)..], context))
                .ToArray(),
            RiskOverrides = RiskOverrides ?? [],
            ApprovalRequirements = plan.Steps
                .Where(step => step.ApprovalPolicy is ApprovalPolicy.HumanReview or ApprovalPolicy.TwoPersonReview)
                .Select(step => new ApprovalRequirement
                {
                    StepId = step.StepId,
                    ApprovalPolicy = step.ApprovalPolicy,
                    Reason = $"Step {step.StepId} requires {step.ApprovalPolicy} approval."
                }).ToArray(),
            Reasons = Issues.Select(issue => $"{issue.Code}: {issue.Message}").ToArray()
        };
    }

    private static ConditionFailure Failure(ValidationIssue issue, string conditionId, PlanValidationContext context) => new()
    {
        ConditionId = conditionId,
        Actual = context.ObservedConditionValues is not null && context.ObservedConditionValues.TryGetValue(conditionId, out var actual) ? actual : null,
        Reason = issue.Message
    };
}
