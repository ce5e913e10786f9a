/*
 * Immutable value record bundling a nullable project id, recent tasks, active plans and outbox
 * counts.
 */
namespace Zenrerio.Client.Application;

public sealed record WorkspaceSummary(
    string? ProjectId,
    IReadOnlyList<LocalTaskRecord> RecentTasks,
    IReadOnlyList<LocalPlanRecord> ActivePlans,
    int ReconcileRequiredCount,
    int PendingOutboxCount,
    int DeadLetterOutboxCount);
