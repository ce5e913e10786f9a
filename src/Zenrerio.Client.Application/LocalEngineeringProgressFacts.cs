/*
 * Flat, immutable snapshot of one project's counts: tasks, plans, transactions, execution failures
 * and outbox entries, plus an optional last-activity time. Each positional parameter maps to a
 * snake_case JSON name through the property-targeted attribute, so serialized field names stay
 * fixed if C# names change. Record equality compares all twenty-six values.
 */
namespace Zenrerio.Client.Application;
using System;
using System.Text.Json.Serialization;

/// <summary>
/// Nothing here checks that breakdowns match their totals; for example, TotalTasks 10 with
/// CompletedTasks 6, FailedTasks 1, CancelledTasks 0 and ActiveTasks 2 is accepted unchanged, with
/// one task in no listed bucket. Counts are plain ints, so negative values are also allowed.
/// LastActivityAt is nullable, so a snapshot with no recorded activity can leave it null.
/// </summary>
public sealed record LocalEngineeringProgressFacts(
    [property: JsonPropertyName("project_id")] string ProjectId,
    [property: JsonPropertyName("total_tasks")] int TotalTasks,
    [property: JsonPropertyName("completed_tasks")] int CompletedTasks,
    [property: JsonPropertyName("failed_tasks")] int FailedTasks,
    [property: JsonPropertyName("cancelled_tasks")] int CancelledTasks,
    [property: JsonPropertyName("active_tasks")] int ActiveTasks,
    [property: JsonPropertyName("total_plans")] int TotalPlans,
    [property: JsonPropertyName("candidate_plans")] int CandidatePlans,
    [property: JsonPropertyName("approved_plans")] int ApprovedPlans,
    [property: JsonPropertyName("committed_plans")] int CommittedPlans,
    [property: JsonPropertyName("rejected_plans")] int RejectedPlans,
    [property: JsonPropertyName("total_transactions")] int TotalTransactions,
    [property: JsonPropertyName("active_transactions")] int ActiveTransactions,
    [property: JsonPropertyName("committed_transactions")] int CommittedTransactions,
    [property: JsonPropertyName("rolled_back_transactions")] int RolledBackTransactions,
    [property: JsonPropertyName("failed_transactions")] int FailedTransactions,
    [property: JsonPropertyName("reconcile_required_transactions")] int ReconcileRequiredTransactions,
    [property: JsonPropertyName("execution_evidence_count")] int ExecutionEvidenceCount,
    [property: JsonPropertyName("compile_failure_count")] int CompileFailureCount,
    [property: JsonPropertyName("postcondition_failure_count")] int PostconditionFailureCount,
    [property: JsonPropertyName("finalization_failure_count")] int FinalizationFailureCount,
    [property: JsonPropertyName("total_outbox_count")] int TotalOutboxCount,
    [property: JsonPropertyName("pending_outbox_count")] int PendingOutboxCount,
    [property: JsonPropertyName("sent_outbox_count")] int SentOutboxCount,
    [property: JsonPropertyName("dead_letter_outbox_count")] int DeadLetterOutboxCount,
    [property: JsonPropertyName("last_activity_at")] DateTimeOffset? LastActivityAt);
