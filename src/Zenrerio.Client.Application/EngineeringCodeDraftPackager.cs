namespace Zenrerio.Client.Application;

/// <summary>
/// Fixed values written into every code draft manifest: a draft is never applied directly, only
/// through an approved Engineering Plan.
/// </summary>
public static class EngineeringCodeDraftPackager
{
    public const string SchemaVersion = "zenrerio-local-engineering-code-draft/v1";
    public const string ApplyPolicyEngineeringPlanRequired = "ENGINEERING_PLAN_REQUIRED";
}

/// <summary>
/// Drafts already gone are in neither count nor list.
/// </summary>
public sealed record EngineeringCodeDraftCleanupResult(int DeletedCount, IReadOnlyList<string> FailedDraftIds);
