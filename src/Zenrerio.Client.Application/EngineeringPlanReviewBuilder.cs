/*
 * Turns a persisted plan record into a review object for display. The stored JSON payload is
 * parsed, its embedded hash is verified, and its identity is checked against the record before
 * anything is built. Each step is flattened into a summary row. The highest risk, the distinct
 * approval policies and rollback modes, and whether any snapshot is needed are all computed over
 * those steps. A plain-text rendering is then produced from the same step rows, and any validation
 * failure throws InvalidDataException before a review is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Domain;

namespace Zenrerio.Client.Application;

public static class EngineeringPlanReviewBuilder
{
    /// <summary>
    /// Copies the shared serializer settings and only switches on indentation, so argument JSON in
    /// reviews spans several lines while every other setting stays the same.
    /// </summary>
    private static readonly JsonSerializerOptions ReviewJsonOptions = new(ZenrerioJson.SerializerOptions)
    {
        WriteIndented = true
    };

    /// <summary>
    /// The now parameter lets callers fix the clock for the expiry check; when it is null, the
    /// current UTC time is used.
    /// </summary>
    public static EngineeringPlanReview Build(LocalPlanRecord record, DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        EngineeringPlanDocument document = EngineeringPlanDocument.Parse(record.PayloadJson);
        EngineeringPlan plan = document.Plan;
        // A payload whose embedded hash does not verify is rejected before any plan field is used
        // for the review.
        if (!document.HashIsValid)
        {
            throw new InvalidDataException("Engineering Plan payload hash is invalid.");
        }

        // Plan id, task id, version and hash in the record must all equal the parsed payload's
        // values, compared ordinally, so a record whose payload belongs to another plan or version
        // is rejected.
        if (!string.Equals(record.PlanId, plan.PlanId, StringComparison.Ordinal)
            || !string.Equals(record.TaskId, plan.TaskId, StringComparison.Ordinal)
            || record.PlanVersion != plan.PlanVersion
            || !string.Equals(record.PlanHash, plan.PlanHash, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Engineering Plan review does not match its persisted identity, version, or hash.");
        }
        // Repair plans and transaction attempt ids must come together: a repair plan without an
        // attempt id throws, and so does a non-repair plan that carries one.
        if ((plan.RepairOfPlanId is null) != (record.TransactionAttemptId is null))
        {
            throw new InvalidDataException("Repair Plan review is missing its Cloud transaction attempt binding.");
        }

        // Sequence numbers are 1-based positions in the plan's step order, and empty dependency or
        // input-artifact lists are shown as "-".
        var steps = plan.Steps.Select((step, index) => new EngineeringPlanStepReview(
            index + 1,
            step.StepId,
            step.CapabilityName,
            step.RiskLevel.ToString(),
            step.ApprovalPolicy.ToString(),
            step.RollbackPolicy.Mode.ToString(),
            step.RollbackPolicy.SnapshotRequired,
            step.DependsOn.Count == 0 ? "-" : string.Join(", ", step.DependsOn),
            step.InputArtifactIds.Count == 0 ? "-" : string.Join(", ", step.InputArtifactIds),
            step.TimeoutSeconds,
            step.Preconditions.Count,
            step.Postconditions.Count,
            FormatArguments(step.Arguments))).ToArray();
        // The highest risk is chosen by RiskRank, not by enum order. For example, steps rated Low,
        // Critical and Medium rank 0, 3 and 1, so Critical is reported. A plan with no steps
        // reports Low, and an unrecognised risk value throws inside RiskRank.
        CapabilityRiskLevel highest = plan.Steps.Count == 0
            ? CapabilityRiskLevel.Low
            : plan.Steps.OrderByDescending(step => RiskRank(step.RiskLevel)).First().RiskLevel;
        // Distinct keeps the first-seen order, so the joined list follows step order. A stepless
        // plan falls back to Automatic below, and the rollback list falls back to None.
        string[] approvalPolicies = plan.Steps.Select(step => step.ApprovalPolicy.ToString()).Distinct(StringComparer.Ordinal).ToArray();
        string[] rollbackModes = plan.Steps.Select(step => step.RollbackPolicy.Mode.ToString()).Distinct(StringComparer.Ordinal).ToArray();
        string text = BuildReviewText(plan, steps, record.TransactionAttemptId);

        // The review counts as expired when ExpiresAt is at or before the reference time, so a
        // plan expiring exactly now is already expired.
        return new EngineeringPlanReview(
            plan.PlanId,
            plan.TaskId,
            plan.PlanVersion,
            record.Status,
            plan.Goal,
            plan.PlanHash,
            plan.CreatedAt,
            plan.ExpiresAt,
            plan.ExpiresAt <= (now ?? DateTimeOffset.UtcNow),
            highest.ToString(),
            approvalPolicies.Length == 0 ? ApprovalPolicy.Automatic.ToString() : string.Join(", ", approvalPolicies),
            rollbackModes.Length == 0 ? RollbackMode.None.ToString() : string.Join(", ", rollbackModes),
            plan.Steps.Any(step => step.RollbackPolicy.SnapshotRequired),
            plan.Preconditions.Count,
            plan.Postconditions.Count,
            plan.Artifacts.Count,
            $"{plan.ContextRef.ContextId} / v{plan.ContextRef.ContextVersion} / {plan.ContextRef.ContextHash}",
            $"{plan.CapabilityManifestRef.ManifestId} / {plan.CapabilityManifestRef.ManifestHash}",
            $"{plan.CompatibilityResolutionRef.ResolutionId} / {plan.CompatibilityResolutionRef.ResolutionHash}",
            $"{plan.GenerationTrace.ModelProvider} / {plan.GenerationTrace.ModelVersion} / {plan.GenerationTrace.PromptVersion} / {plan.GenerationTrace.PolicyVersion}",
            steps,
            text);
    }

    /// <summary>
    /// Keys are sorted ordinally and copied into a new dictionary before serialization, so keys b
    /// and a, for example, are added with a first.
    /// </summary>
    private static string FormatArguments(IReadOnlyDictionary<string, JsonElement> arguments) =>
        JsonSerializer.Serialize(
            arguments.OrderBy(item => item.Key, StringComparer.Ordinal).ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal),
            ReviewJsonOptions);

    private static string BuildReviewText(
        EngineeringPlan plan,
        IReadOnlyList<EngineeringPlanStepReview> steps,
        string? transactionAttemptId)
    {
        var text = new System.Text.StringBuilder();
        // Repair details are printed only for repair plans, and any absent repair field is written
        // as "missing" rather than being left out.
        if (plan.RepairOfPlanId is not null)
        {
            text.AppendLine("Repair binding:");
            text.Append("Base Plan: ").Append(plan.RepairOfPlanId).Append(" / v").AppendLine(plan.RepairOfPlanVersion?.ToString() ?? "missing");
            text.Append("Repair round: ").AppendLine(plan.RepairRound?.ToString() ?? "missing");
            text.Append("Error fingerprint: ").AppendLine(plan.ErrorFingerprint ?? "missing");
            // A null changed-step list and an empty one both print "missing".
            text.Append("Changed steps: ").AppendLine(plan.ChangedStepIds is { Count: > 0 } ? string.Join(", ", plan.ChangedStepIds) : "missing");
            text.Append("Transaction attempt: ").AppendLine(transactionAttemptId ?? "missing");
            text.AppendLine();
        }
        foreach (EngineeringPlanStepReview step in steps)
        {
            text.Append("Step ").Append(step.Sequence).Append(": ").Append(step.StepId).AppendLine();
            text.Append("Capability: ").AppendLine(step.CapabilityName);
            text.Append("Risk / approval: ").Append(step.RiskLevel).Append(" / ").AppendLine(step.ApprovalPolicy);
            text.Append("Rollback: ").Append(step.RollbackMode);
            if (step.SnapshotRequired)
            {
                text.Append(" (snapshot required)");
            }
            text.AppendLine();
            text.Append("Depends on: ").AppendLine(step.DependsOn);
            text.Append("Input artifacts: ").AppendLine(step.InputArtifacts);
            text.Append("Timeout: ").Append(step.TimeoutSeconds).AppendLine(" seconds");
            text.Append("Conditions: ").Append(step.PreconditionCount).Append(" pre / ").Append(step.PostconditionCount).AppendLine(" post");
            // Each step block ends with a blank line that separates it from the next block.
            text.AppendLine("Arguments:").AppendLine(step.ArgumentsJson).AppendLine();
        }

        // The plan-level conditions section appears only when at least one pre- or postcondition
        // exists.
        if (plan.Preconditions.Count > 0 || plan.Postconditions.Count > 0)
        {
            text.AppendLine("Plan conditions:");
            AppendConditions(text, "PRE", plan.Preconditions);
            AppendConditions(text, "POST", plan.Postconditions);
        }

        if (plan.Artifacts.Count > 0)
        {
            text.AppendLine("Artifacts:");
            foreach (ArtifactReference artifact in plan.Artifacts)
            {
                text.Append("- ")
                    .Append(artifact.ArtifactId)
                    .Append(" / ")
                    .Append(artifact.ArtifactType)
                    .Append(" / ")
                    .Append(artifact.Target.ObjectType)
                    .Append(':')
                    .Append(artifact.Target.ObjectId)
                    .Append(" / ")
                    .AppendLine(artifact.ContentHash);
            }
        }

        // TrimEnd removes the trailing newline and blank line left by the last appended block.
        return text.ToString().TrimEnd();
    }

    private static void AppendConditions(
        System.Text.StringBuilder output,
        string prefix,
        IReadOnlyList<Condition> conditions)
    {
        foreach (Condition condition in conditions)
        {
            output.Append(prefix)
                .Append(" [")
                .Append(condition.Severity)
                .Append("] ")
                .Append(condition.ConditionId)
                .Append(": ")
                .Append(condition.Description);
            if (condition.Subject is not null)
            {
                // The subject is written as type:id.property, with "*" standing in when no
                // property is named.
                output.Append(" | ").Append(condition.Subject.ObjectType).Append(':').Append(condition.Subject.ObjectId)
                    .Append('.').Append(condition.Subject.PropertyName ?? "*");
            }
            // The expected value is serialized with the shared options rather than the indented
            // review options.
            output.Append(" | ").Append(condition.Operator).Append(' ')
                .AppendLine(JsonSerializer.Serialize(condition.Expected, ZenrerioJson.SerializerOptions));
        }
    }

    /// <summary>
    /// DiscoveryOnly ranks below Low, so a plan made only of discovery steps reports DiscoveryOnly
    /// as its highest risk.
    /// </summary>
    private static int RiskRank(CapabilityRiskLevel risk) => risk switch
    {
        CapabilityRiskLevel.DiscoveryOnly => -1,
        CapabilityRiskLevel.Low => 0,
        CapabilityRiskLevel.Medium => 1,
        CapabilityRiskLevel.High => 2,
        CapabilityRiskLevel.Critical => 3,
        _ => throw new ArgumentOutOfRangeException(nameof(risk), risk, null)
    };
}
