/*
 * Declares the ports for recording transactions and their steps in a journal and for delivering
 * outbox messages. IExecutionJournal covers transaction setup and status transitions, starting,
 * completing and failing steps, event sequence numbers, and an outbox that can be read as pending
 * or dead-letter, claimed under a lease, marked sent or failed, and requeued. IOutboxTransport
 * sends one OutboxMessage. IOutboxDeliveryFailure exposes whether a delivery failure is retryable
 * and its error code.
 */
using Zenrerio.Client.WorkerProtocol;

namespace Zenrerio.Client.Application;

/// <summary>
/// The three outcomes TryStartStepAsync can report for a step identified by transaction id, step id
/// and idempotency key.
/// </summary>
public enum StepStartDecision
{
    Started,
    AlreadyCompleted,
    ReconcileRequired
}

public interface IExecutionJournal
{
    Task InitializeTransactionAsync(string transactionId, string planId, int planVersion, CancellationToken cancellationToken);

    /// <summary>
    /// Takes both the expected current status and the new one, so the caller states which status it
    /// believes the transaction holds before asking to move it.
    /// </summary>
    Task TransitionTransactionAsync(
        string transactionId,
        Domain.TransactionStatus expectedStatus,
        Domain.TransactionStatus newStatus,
        CancellationToken cancellationToken);

    Task<StepStartDecision> TryStartStepAsync(
        string transactionId,
        string stepId,
        string idempotencyKey,
        CancellationToken cancellationToken);

    Task<WorkerResult> GetCompletedStepResultAsync(string transactionId, string stepId, CancellationToken cancellationToken);

    Task<long> NextEventSequenceAsync(string taskId, CancellationToken cancellationToken);

    Task CompleteStepAndEnqueueAsync(
        string transactionId,
        string stepId,
        WorkerResult result,
        string eventPayloadJson,
        CancellationToken cancellationToken);

    Task MarkStepFailedAsync(
        string transactionId,
        string stepId,
        string errorCode,
        bool reconcileRequired,
        CancellationToken cancellationToken);

    Task EnqueueOutboxAsync(string messageType, string aggregateId, string payloadJson, CancellationToken cancellationToken);

    Task<IReadOnlyList<OutboxMessage>> ReadPendingOutboxAsync(int limit, CancellationToken cancellationToken);

    Task<IReadOnlyList<OutboxMessage>> ReadDeadLetterOutboxAsync(int limit, CancellationToken cancellationToken);

    /// <summary>
    /// Takes a lease duration as well as a limit, unlike the plain pending read, which takes only a
    /// limit.
    /// </summary>
    Task<IReadOnlyList<OutboxMessage>> ClaimPendingOutboxAsync(int limit, TimeSpan leaseDuration, CancellationToken cancellationToken);

    Task<bool> MarkOutboxSentAsync(long messageId, string claimToken, CancellationToken cancellationToken);

    /// <summary>
    /// Takes the claim token with a maximum attempt count, the next attempt time and an
    /// OutboxFailure, and returns a bool.
    /// </summary>
    Task<bool> MarkOutboxAttemptFailedAsync(
        long messageId,
        string claimToken,
        int maxAttempts,
        DateTimeOffset nextAttemptAt,
        OutboxFailure failure,
        CancellationToken cancellationToken);

    Task<bool> RequeueDeadLetterAsync(long messageId, CancellationToken cancellationToken);

    Task<LocalTransactionRecord?> GetTransactionAsync(string transactionId, CancellationToken cancellationToken);

    Task<LocalTransactionRecord?> GetActiveTransactionForPlanAsync(string planId, int planVersion, CancellationToken cancellationToken);
}

public interface IOutboxTransport
{
    Task SendAsync(OutboxMessage message, CancellationToken cancellationToken);
}

public interface IOutboxDeliveryFailure
{
    bool Retryable { get; }

    string ErrorCode { get; }
}
