using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Nothing here links each required capability to the step needing it.
/// </summary>
public sealed record CloudPlanningIntentSet(
    IReadOnlyList<PlanStepIntent> StepIntents,
    IReadOnlyList<string> RequiredCapabilities);

/// <summary>
/// Planning intents for a typed goal. The goal text itself travels in the Plan request and the
/// Cloud planner derives the steps from it; the Client asks only for the read-only discovery step
/// every Plan starts with, as code-draft Plans do.
/// </summary>
public static class ZenrerioCloudPlanningIntentBuilder
{
    public static CloudPlanningIntentSet Build(string goal)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(goal);
        return new CloudPlanningIntentSet(
            [new PlanStepIntent { StepId = "step_discover", CapabilityName = "tia.project.read_summary" }],
            ["tia.project.read_summary"]);
    }
}
