using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

/// <summary>
/// Lokální záznam uzavřeného zámku provedení, doplněný o známé závěry po kompilaci a kontrole kódu.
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
