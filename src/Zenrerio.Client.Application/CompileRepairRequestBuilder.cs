/*
 * Builds a repair request for a plan whose compile failed. Build checks that the report belongs to
 * this plan version and describes a failure, then orders the steps by dependency with OrderSteps.
 * ExtractStepObjectIds collects identifier-like argument values for each step, and those values
 * decide which step is marked as failed and which objects the repair may touch. Both generated ids
 * come from one SHA-256 digest of the plan, report and round values.
 */
using System.Linq;
using System.Text.Json;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

public static class CompileRepairRequestBuilder
{
    /// <summary>
    /// Keys whose string values, or arrays of strings, are collected as object identifiers.
    /// Matching ignores case, and object values under these keys are also searched.
    /// </summary>
    private static readonly IReadOnlySet<string> ObjectIdKeys = new HashSet<string>(new[]
    {
        "object_id","object_ids","target_id","target_ids","block_name","block_names","name",
        "tag_name","tag_names","table","table_name","tag_table","tag_table_name","plc","plc_name",
        "device","device_name","source_name","folder_name","group_name","program_name"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys whose object value, or array of objects, is searched recursively. Their own string
    /// values are not collected.
    /// </summary>
    private static readonly IReadOnlySet<string> ObjectContainerKeys = new HashSet<string>(new[]
    {
        "target","targets","object","objects","scope"
    }, StringComparer.OrdinalIgnoreCase);

    public static RepairRequestSubmission Build(
        EngineeringPlan plan,
        ClientCompileReport compileReport,
        string snapshotId)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(compileReport);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotId);
        if (compileReport.CompileSuccess || compileReport.ErrorCount < 1) throw new InvalidOperationException("A Repair Request requires a failed Compile Report.");
        if (!string.Equals(compileReport.PlanId, plan.PlanId, StringComparison.Ordinal) || compileReport.PlanVersion != plan.PlanVersion)
            throw new InvalidOperationException("Compile Report is bound to another Plan version.");
        // This check is required because the last fallback below reads orderedSteps[^1], which
        // would throw on an empty list.
        if (plan.Steps.Count == 0) throw new InvalidDataException("A Repair Request requires an executable base Plan.");

        var orderedSteps = OrderSteps(plan.Steps);
        var stepScopes = orderedSteps.ToDictionary(
            static step => step.StepId,
            ExtractStepObjectIds,
            StringComparer.Ordinal);
        // Only diagnostics with the exact severity "ERROR" count, together with the compile target
        // ids. This set compares case-insensitively, so a step id "FB1" matches an error on "fb1".
        var diagnosticObjects = compileReport.Diagnostics
            .Where(item => item.Severity == "ERROR" && IsIdentifier(item.ObjectRef))
            .Select(item => item.ObjectRef!)
            .Concat(compileReport.CompileTarget.TargetIds.Where(IsIdentifier))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Uses the last step in dependency order that touches an error object. If none does, it
        // uses the last step whose capability affects compiling, and otherwise the last step.
        var failedStep = orderedSteps.LastOrDefault(step => stepScopes[step.StepId].Any(diagnosticObjects.Contains))
                         ?? orderedSteps.LastOrDefault(step => IsCompileAffecting(step.CapabilityName))
                         ?? orderedSteps[^1];
        // The allowed scope covers the identifiers of every step plus the target ids, not only
        // those of the failed step. Sorting with ordinal comparison keeps the array order stable,
        // while ids that differ only in case stay separate.
        var objectIds = stepScopes.Values.SelectMany(static items => items)
            .Concat(compileReport.CompileTarget.TargetIds.Where(IsIdentifier))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(static item => item, StringComparer.Ordinal)
            .ToArray();
        // When no identifier is found anywhere, the failed step's id alone becomes the scope.
        if (objectIds.Length == 0) objectIds = new[] { failedStep.StepId };
        // A missing round counts as 0, so the first repair is round 1. With MaxRounds 3 and
        // RepairRound 3, the computed round 4 is over the limit and throws.
        var repairRound = plan.RepairRound.GetValueOrDefault() + 1;
        if (repairRound > plan.RepairPolicy.MaxRounds) throw new InvalidOperationException("The base Plan has reached its maximum Repair round.");
        if (plan.RepairPolicy.MaxSameErrorRounds < 1) throw new InvalidOperationException("The base Plan does not permit a Compile Repair attempt.");

        var materialHash = ZenrerioJson.CanonicalSha256(new
        {
            plan.PlanId,
            plan.PlanVersion,
            compileReport.TransactionId,
            compileReport.CompileReportId,
            compileReport.ReportHash,
            repairRound
        });
        // materialHash begins with the "sha256:" prefix; the remaining 64 hex chars are split, the
        // first 32 for the request id and the next 32 for the transaction id.
        var digest = materialHash["sha256:".Length..];
        var request = new RepairRequest
        {
            RepairRequestId = "repair_" + digest[..32],
            BasePlanId = plan.PlanId,
            BasePlanVersion = plan.PlanVersion,
            TransactionId = compileReport.TransactionId,
            SnapshotId = snapshotId,
            FailedStepId = failedStep.StepId,
            CompileReportId = compileReport.CompileReportId,
            ErrorFingerprint = CompileReportBuilder.ErrorFingerprint(compileReport.Diagnostics),
            RepairRound = repairRound,
            ImmutableGoalHash = plan.GoalHash,
            AllowedScope = new RepairAllowedScope
            {
                ObjectIds = objectIds,
                NewDependencyAllowed = plan.RepairPolicy.NewDependencyAllowed,
                ArtifactStrategyChangeAllowed = false
            }
        };
        return new RepairRequestSubmission(request, "tx_repair_" + digest[32..64]);
    }

    /// <summary>
    /// Returns distinct identifiers sorted ordinally, and ids that differ only in case are both
    /// kept.
    /// </summary>
    public static IReadOnlyList<string> ExtractStepObjectIds(EngineeringPlanStep step)
    {
        ArgumentNullException.ThrowIfNull(step);
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (key, value) in step.Arguments) ExtractObjectIds(key, value, result);
        return result.OrderBy(static item => item, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Arrays of objects are searched only under container keys. For example, "target":
    /// {"block_name":"FB1"} yields FB1, and "targets": [{"name":"DB2"}] yields DB2.
    /// </summary>
    private static void ExtractObjectIds(string key, JsonElement value, ISet<string> result)
    {
        if (ObjectIdKeys.Contains(key))
        {
            if (value.ValueKind == JsonValueKind.String) AddIdentifier(value.GetString(), result);
            else if (value.ValueKind == JsonValueKind.Array)
                foreach (var item in value.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String) AddIdentifier(item.GetString(), result);
        }
        if (value.ValueKind == JsonValueKind.Object && (ObjectContainerKeys.Contains(key) || ObjectIdKeys.Contains(key)))
        {
            foreach (var property in value.EnumerateObject()) ExtractObjectIds(property.Name, property.Value, result);
        }
        else if (value.ValueKind == JsonValueKind.Array && ObjectContainerKeys.Contains(key))
        {
            foreach (var item in value.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Object)
                    foreach (var property in item.EnumerateObject()) ExtractObjectIds(property.Name, property.Value, result);
        }
    }

    private static void AddIdentifier(string? value, ISet<string> result)
    {
        if (IsIdentifier(value)) result.Add(value!);
    }

    /// <summary>
    /// An identifier has 1 to 128 characters, starts with an ASCII letter or digit, and otherwise
    /// uses only letters, digits, '-', '_', '.' or ':'. So "PLC_1:Main" passes, while "_x" and "a
    /// b" fail.
    /// </summary>
    private static bool IsIdentifier(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || !IsAsciiAlphaNumeric(value[0])) return false;
        return value.All(character => IsAsciiAlphaNumeric(character) || character is '-' or '_' or '.' or ':');
    }

    private static bool IsAsciiAlphaNumeric(char value) =>
        value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';

    /// <summary>
    /// The prefix match is ordinal and case-sensitive.
    /// </summary>
    private static bool IsCompileAffecting(string capabilityName) =>
        capabilityName.StartsWith("tia.block.", StringComparison.Ordinal) ||
        capabilityName.StartsWith("tia.source.", StringComparison.Ordinal) ||
        capabilityName.StartsWith("tia.tag.", StringComparison.Ordinal) ||
        capabilityName.StartsWith("tia.compile.", StringComparison.Ordinal);

    /// <summary>
    /// Each pass moves every pending step whose dependencies are already placed, sorted by StepId,
    /// so the result is deterministic. For example, with A, B depending on A, and C, the first pass
    /// yields A, C and the second yields B.
    /// </summary>
    private static IReadOnlyList<EngineeringPlanStep> OrderSteps(IReadOnlyList<EngineeringPlanStep> steps)
    {
        // A duplicate StepId makes ToDictionary throw before any ordering happens.
        var pending = steps.ToDictionary(static step => step.StepId, StringComparer.Ordinal);
        var ordered = new List<EngineeringPlanStep>(steps.Count);
        while (pending.Count > 0)
        {
            var ready = pending.Values.Where(step => step.DependsOn.All(dependency =>
                ordered.Any(done => done.StepId == dependency))).OrderBy(static step => step.StepId, StringComparer.Ordinal).ToArray();
            // Reached on a cycle or on a dependency that names no step, because such steps never
            // become ready.
            if (ready.Length == 0) throw new InvalidDataException("Repair scope cannot be derived from a cyclic or incomplete Plan graph.");
            foreach (var step in ready)
            {
                ordered.Add(step);
                pending.Remove(step.StepId);
            }
        }
        return ordered;
    }
}
