/*
 * Turns caller-supplied workflow counts into a progress snapshot. Analyze first rejects negative
 * or inconsistent counts, then builds the issue list, a rounded completion percentage, a status
 * and phase pair, and a summary line. It returns these together with the input facts and a UTC
 * timestamp. Classify reads the issue list, so BuildIssues must run before it. Nothing is kept
 * between calls, so the same facts and time always give the same snapshot.
 */
using Zenrerio.Client.Domain;

namespace Zenrerio.Client.Application;

/// <summary>
/// Canonical, deterministic analyzer for local workflow projections.
/// All counts are supplied by the caller; this class never
/// reads text reports, calls TIA or Cloud, and never interprets user documents.
/// </summary>
public static class EngineeringProgressAnalyzer
{
    public const string SchemaVersion = "zenrerio-local-engineering-progress/v1";
    public const string EvidenceScope = "Local Zenrerio workflow evidence only; this is not a contractual schedule or physical commissioning percentage.";

    public static EngineeringProgressSnapshot Analyze(
        LocalEngineeringProgressFacts facts,
        DateTimeOffset generatedAt)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentException.ThrowIfNullOrWhiteSpace(facts.ProjectId);
        // Validation runs before any arithmetic, so bad counts throw InvalidDataException instead
        // of yielding a percentage above 100 or a misleading status.
        ValidateCounts(facts);

        var issues = BuildIssues(facts);
        // Zero tasks gives 0 instead of dividing by zero. Otherwise halves round away from zero: 1
        // of 8 is 12.5, which becomes 13, and 2 of 3 becomes 67. Validation keeps completed at or
        // below total, so the result stays within 0 to 100.
        var completionPercent = facts.TotalTasks == 0
            ? 0
            : (int)Math.Round(100.0 * facts.CompletedTasks / facts.TotalTasks, MidpointRounding.AwayFromZero);
        var classification = Classify(facts, issues);
        var summary = BuildSummary(facts, classification.Status, classification.Phase, completionPercent);
        return new EngineeringProgressSnapshot(
            SchemaVersion,
            facts.ProjectId,
            generatedAt.ToUniversalTime(),
            EvidenceScope,
            classification.Status,
            classification.Phase,
            completionPercent,
            summary,
            issues,
            facts);
    }

    /// <summary>
    /// Each rule fires only for a positive count and records that count, so an empty list means all
    /// seven counts are zero. Issues are appended in a fixed order rather than sorted by severity.
    /// Classify matches the severity strings literally, so renaming them changes classification.
    /// </summary>
    private static IReadOnlyList<EngineeringProgressIssue> BuildIssues(LocalEngineeringProgressFacts facts)
    {
        var issues = new List<EngineeringProgressIssue>();
        if (facts.ReconcileRequiredTransactions > 0)
        {
            issues.Add(new EngineeringProgressIssue(
                "MANUAL_RECONCILIATION_REQUIRED",
                "critical",
                facts.ReconcileRequiredTransactions,
                "存在副作用状态不确定的 TIA 工程事务。",
                "先在事务页读取当前 TIA 状态并对比已验证快照；不要重放未知写操作。"));
        }
        if (facts.DeadLetterOutboxCount > 0)
        {
            issues.Add(new EngineeringProgressIssue(
                "CLOUD_DELIVERY_DEAD_LETTER",
                "high",
                facts.DeadLetterOutboxCount,
                "存在已停止自动重试的 Cloud 消息。",
                "核对错误码和身份、网络、服务状态后，由用户重新投递选中的持久化消息。"));
        }
        if (facts.FailedTransactions > 0)
        {
            issues.Add(new EngineeringProgressIssue(
                "FAILED_TRANSACTION_RECORDED",
                "high",
                facts.FailedTransactions,
                "存在未提交且未验证回滚完成的失败事务。",
                "检查事务、快照和执行证据，确认工程真实状态后再继续。"));
        }
        if (facts.CompileFailureCount > 0)
        {
            issues.Add(new EngineeringProgressIssue(
                "COMPILE_FAILURE_RECORDED",
                "medium",
                facts.CompileFailureCount,
                "历史执行证据中存在编译失败。",
                "读取已验证 Compile Report；需要修改时生成受范围约束的 Repair Plan。"));
        }
        if (facts.PostconditionFailureCount > 0)
        {
            issues.Add(new EngineeringProgressIssue(
                "POSTCONDITION_FAILURE_RECORDED",
                "high",
                facts.PostconditionFailureCount,
                "历史执行证据中存在编译通过但后置条件失败。",
                "核对实际工程对象和回滚结果，不能把编译通过视为工程完成。"));
        }
        if (facts.FinalizationFailureCount > 0)
        {
            issues.Add(new EngineeringProgressIssue(
                "FINALIZATION_FAILURE_RECORDED",
                "high",
                facts.FinalizationFailureCount,
                "历史执行证据中存在保存、最终 Diff 或证据落盘失败。",
                "核对工程保存状态、最终 Diff 和本地证据完整性。"));
        }
        if (facts.PendingOutboxCount > 0)
        {
            issues.Add(new EngineeringProgressIssue(
                "CLOUD_DELIVERY_PENDING",
                "info",
                facts.PendingOutboxCount,
                "本地工程结果仍有消息等待发送到 Cloud。",
                "保持客户端运行并观察投递状态；不要重复执行 TIA 步骤。"));
        }
        return issues;
    }

    /// <summary>
    /// Rules are tried top to bottom and the first match wins. For example, one active transaction
    /// plus one dead letter gives BLOCKED/RECOVERY, not IN_PROGRESS.
    /// </summary>
    private static (string Status, string Phase) Classify(
        LocalEngineeringProgressFacts facts,
        IReadOnlyList<EngineeringProgressIssue> issues)
    {
        if (facts.ReconcileRequiredTransactions > 0 ||
            facts.DeadLetterOutboxCount > 0 ||
            facts.FailedTransactions > 0)
        {
            return ("BLOCKED", "RECOVERY");
        }
        if (facts.ActiveTransactions > 0)
        {
            return ("IN_PROGRESS", "EXECUTION");
        }
        if (facts.ApprovedPlans > 0)
        {
            return ("READY_TO_EXECUTE", "APPROVAL");
        }
        if (facts.CandidatePlans > 0)
        {
            return ("AWAITING_REVIEW", "PLAN_REVIEW");
        }
        if (facts.ActiveTasks > 0)
        {
            return ("IN_PROGRESS", "ANALYSIS");
        }
        if (facts.PendingOutboxCount > 0)
        {
            return ("IN_PROGRESS", "CLOUD_SYNC");
        }
        // Reached only with no active transactions, no candidate or approved plans, no active
        // tasks and nothing pending. Zero tasks then means NOT_STARTED, even if compile or
        // postcondition failures were recorded.
        if (facts.TotalTasks == 0)
        {
            return ("NOT_STARTED", "DISCOVERY");
        }
        // By this point the critical, dead-letter, failed-transaction and info issues have already
        // returned above. Only compile, postcondition or finalization failures can still match
        // this severity test.
        if (facts.FailedTasks > 0 || issues.Any(issue =>
            issue.Severity is "high" or "medium"))
        {
            return ("AT_RISK", "REVIEW");
        }
        // Here active and failed tasks are both zero. The validated task sum therefore makes
        // completed plus cancelled always equal the total, so the outcome hinges on at least one
        // task being completed.
        if (facts.CompletedTasks > 0 &&
            facts.CompletedTasks + facts.CancelledTasks == facts.TotalTasks)
        {
            return ("LOCAL_WORKFLOW_COMPLETE", "COMPLETE");
        }
        // Reached when every task was cancelled, for example 3 cancelled and 0 completed.
        return ("AT_RISK", "REVIEW");
    }

    /// <summary>
    /// The plan figure adds candidate and approved plans only, leaving out committed and rejected
    /// ones. The percentage is passed in from Analyze rather than recomputed.
    /// </summary>
    private static string BuildSummary(
        LocalEngineeringProgressFacts facts,
        string status,
        string phase,
        int completion)
    {
        return $"本地工作流状态 {status}，当前阶段 {phase}；" +
               $"任务完成 {facts.CompletedTasks}/{facts.TotalTasks}（{completion}%），" +
               $"活动 Plan {facts.CandidatePlans + facts.ApprovedPlans}，" +
               $"活动事务 {facts.ActiveTransactions}，需对账事务 {facts.ReconcileRequiredTransactions}，" +
               $"待发送消息 {facts.PendingOutboxCount}，死信 {facts.DeadLetterOutboxCount}。";
    }

    private static void ValidateCounts(LocalEngineeringProgressFacts facts)
    {
        // Every count listed here must be zero or more. A count left off this array is not checked
        // for being negative.
        if (new[]
        {
            facts.TotalTasks, facts.CompletedTasks, facts.FailedTasks, facts.CancelledTasks,
            facts.ActiveTasks, facts.TotalPlans, facts.CandidatePlans, facts.ApprovedPlans,
            facts.CommittedPlans, facts.RejectedPlans, facts.TotalTransactions,
            facts.ActiveTransactions, facts.CommittedTransactions, facts.RolledBackTransactions,
            facts.FailedTransactions, facts.ReconcileRequiredTransactions,
            facts.ExecutionEvidenceCount, facts.CompileFailureCount,
            facts.PostconditionFailureCount, facts.FinalizationFailureCount,
            facts.TotalOutboxCount, facts.PendingOutboxCount, facts.SentOutboxCount,
            facts.DeadLetterOutboxCount
        }.Any(count => count < 0))
        {
            throw new InvalidDataException("Engineering progress facts cannot contain negative counts.");
        }
        // Task states must add up exactly to the total. For example, 10 tasks split as 6
        // completed, 1 failed, 1 cancelled and 1 active sums to 9 and throws.
        if (facts.CompletedTasks + facts.FailedTasks + facts.CancelledTasks + facts.ActiveTasks != facts.TotalTasks)
        {
            throw new InvalidDataException("Engineering progress Task counts are inconsistent.");
        }
        // Plans, transactions and outbox messages may sum below their totals, which leaves room
        // for states not counted here, but never above them.
        if (facts.CandidatePlans + facts.ApprovedPlans + facts.CommittedPlans + facts.RejectedPlans >
            facts.TotalPlans)
        {
            throw new InvalidDataException("Engineering progress Plan counts are inconsistent.");
        }
        if (facts.ActiveTransactions + facts.CommittedTransactions + facts.RolledBackTransactions +
            facts.FailedTransactions + facts.ReconcileRequiredTransactions > facts.TotalTransactions)
        {
            throw new InvalidDataException("Engineering progress transaction counts are inconsistent.");
        }
        if (facts.PendingOutboxCount + facts.SentOutboxCount + facts.DeadLetterOutboxCount >
            facts.TotalOutboxCount)
        {
            throw new InvalidDataException("Engineering progress Outbox counts are inconsistent.");
        }
    }
}
