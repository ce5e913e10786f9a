using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Nothing here links each required capability to the step needing it.
/// </summary>
public sealed record CloudPlanningIntentSet(
    IReadOnlyList<PlanStepIntent> StepIntents,
    IReadOnlyList<string> RequiredCapabilities);
