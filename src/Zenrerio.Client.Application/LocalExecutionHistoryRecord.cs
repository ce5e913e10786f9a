using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

/// <summary>
/// The local record of a closed execution transaction, with what is known of its compile and code check.
/// </summary>
public sealed record LocalExecutionHistoryRecord(
    string TransactionId,
    string PlanId,
    int PlanVersion,
    string PlanHash,
    string TaskId,
    string TransactionStatus,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string Outcome,
    ClientCompileReport? CompileReport,
    LocalFinalDiffEvidence? FinalDiff,
    bool HasEvidence,
    bool EvidenceIntegrityValid,
    string? EvidenceError);
