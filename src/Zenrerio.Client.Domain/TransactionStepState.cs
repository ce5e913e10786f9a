/*
 * Immutable snapshot of one transaction step's status; Attempt defaults to 1, ResultHash and
 * ErrorCode to null.
 */
namespace Zenrerio.Client.Domain;

public sealed record TransactionStepState(
    string StepId,
    TransactionStepStatus Status,
    int Attempt = 1,
    string? ResultHash = null,
    string? ErrorCode = null);
