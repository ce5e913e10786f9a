/*
 * Immutable records hold locally stored data: a transaction's recovery state with its steps, and
 * agent conversations with messages that link back through ConversationId.
 */
namespace Zenrerio.Client.Application;

/// <summary>
/// Snapshot is nullable, and Steps is exposed only as a read-only list.
/// </summary>
public sealed record LocalRecoveryRecord(
    string TransactionId,
    string PlanId,
    int PlanVersion,
    string TaskId,
    string TransactionStatus,
    string PlanStatus,
    string PlanHash,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    LocalSnapshotRecord? Snapshot,
    IReadOnlyList<LocalRecoveryStepRecord> Steps);

public sealed record LocalAgentConversationRecord(
    string ConversationId,
    string ProjectId,
    string Title,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// TaskId and MetadataJson may be null, and metadata is kept as raw JSON text.
/// </summary>
public sealed record LocalAgentMessageRecord(
    string MessageId,
    string ConversationId,
    string Role,
    string Content,
    string? TaskId,
    string? MetadataJson,
    DateTimeOffset CreatedAt);
