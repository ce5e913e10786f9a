/*
 * Declares the store for project workspace records: tasks, plans, approvals, snapshots, execution
 * evidence and history, recovery items, engineering progress facts, agent conversations and
 * messages, asset candidates and engineering code drafts. Save methods take a single record, and
 * every list read is scoped by project id and capped by a limit. FinalizeExecutionAsync accepts
 * execution evidence together with optional outbox submissions in one call.
 */
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

public interface IWorkspaceStore
{
    Task SaveTaskAsync(LocalTaskRecord task, CancellationToken cancellationToken);

    Task SavePlanAsync(LocalPlanRecord plan, CancellationToken cancellationToken);

    Task SaveApprovalAsync(LocalApprovalRecord approval, CancellationToken cancellationToken);

    Task SaveSnapshotAsync(LocalSnapshotRecord snapshot, CancellationToken cancellationToken);

    Task<LocalSnapshotRecord?> GetSnapshotAsync(string transactionId, CancellationToken cancellationToken);

    Task<LocalPlanRecord?> GetPlanAsync(string planId, CancellationToken cancellationToken);

    /// <summary>
    /// Takes the plan hash and the current time along with the plan id, so the lookup depends on
    /// the hash and the supplied time, not only on the plan id.
    /// </summary>
    Task<LocalApprovalRecord?> GetValidApprovalAsync(string planId, string planHash, DateTimeOffset now, CancellationToken cancellationToken);

    /// <summary>
    /// limit caps how many tasks the summary includes.
    /// </summary>
    Task<WorkspaceSummary> GetWorkspaceSummaryAsync(string projectId, int limit, CancellationToken cancellationToken);

    Task<LocalEngineeringProgressFacts> GetEngineeringProgressFactsAsync(string projectId, CancellationToken cancellationToken);

    Task<IReadOnlyList<LocalRecoveryRecord>> GetRecoveryItemsAsync(string projectId, int limit, CancellationToken cancellationToken);

    /// <summary>
    /// The cancellation token comes before the optional outbox list, which may be left null when no
    /// outbox messages accompany the evidence.
    /// </summary>
    Task FinalizeExecutionAsync(
        string projectId,
        LocalExecutionEvidenceRecord evidence,
        CancellationToken cancellationToken,
        IReadOnlyList<LocalOutboxSubmission>? outboxMessages = null);

    Task<IReadOnlyList<LocalExecutionHistoryRecord>> GetExecutionHistoryAsync(string projectId, int limit, CancellationToken cancellationToken);

    Task SaveAgentConversationAsync(LocalAgentConversationRecord conversation, CancellationToken cancellationToken);

    /// <summary>
    /// Takes the project id separately from the message record.
    /// </summary>
    Task SaveAgentMessageAsync(string projectId, LocalAgentMessageRecord message, CancellationToken cancellationToken);

    Task<IReadOnlyList<LocalAgentConversationRecord>> GetAgentConversationsAsync(string projectId, int limit, CancellationToken cancellationToken);

    Task<IReadOnlyList<LocalAgentMessageRecord>> GetAgentMessagesAsync(
        string projectId,
        string conversationId,
        int limit,
        CancellationToken cancellationToken);

    Task<LocalAgentConversationDeletionResult> DeleteAgentConversationAsync(
        string projectId,
        string conversationId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Deleting targets one conversation by id, while purging takes a cutoff time; each returns its
    /// own result type.
    /// </summary>
    Task<LocalAgentConversationPurgeResult> PurgeAgentConversationsAsync(
        string projectId,
        DateTimeOffset updatedBefore,
        CancellationToken cancellationToken);

    Task SaveAssetCandidateAsync(LocalAssetCandidateRecord candidate, CancellationToken cancellationToken);

    Task<IReadOnlyList<LocalAssetCandidateRecord>> GetAssetCandidatesAsync(
        string projectId,
        int limit,
        CancellationToken cancellationToken);

    Task SaveEngineeringCodeDraftAsync(LocalEngineeringCodeDraftRecord draft, CancellationToken cancellationToken);

    Task<IReadOnlyList<LocalEngineeringCodeDraftRecord>> GetEngineeringCodeDraftsAsync(
        string projectId,
        int limit,
        CancellationToken cancellationToken);
}
