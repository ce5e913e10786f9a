/*
 * Immutable records describe an outbox message with retry and dead-letter fields, a failure
 * result, and a local transaction's plan and status.
 */
namespace Zenrerio.Client.Application;

/// <summary>
/// Trailing fields default to null, so only the first five are required.
/// </summary>
public sealed record OutboxMessage(
    long Id,
    string MessageType,
    string AggregateId,
    string PayloadJson,
    int Attempt,
    string? ClaimToken = null,
    DateTimeOffset? NextAttemptAt = null,
    string? LastErrorCode = null,
    string? LastErrorSummary = null,
    DateTimeOffset? DeadLetteredAt = null);

public sealed record OutboxFailure(string ErrorCode, string Summary, bool Retryable);

public sealed record LocalTransactionRecord(string TransactionId, string PlanId, int PlanVersion, string Status);
