/*
 * Keeps the execution journal in SQLite. Transactions move between statuses only by
 * compare-and-set, steps are started, completed or failed with an attempt count, each task has its
 * own event-sequence counter, and outgoing messages wait in an outbox table. A step is begun with
 * TryStartStepAsync and settled by CompleteStepAndEnqueueAsync or MarkStepFailedAsync. Outbox
 * delivery claims rows under a token, then calls MarkOutboxSentAsync or
 * MarkOutboxAttemptFailedAsync with that same token; dead-lettered rows return through
 * RequeueDeadLetterAsync.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Domain;
using Zenrerio.Client.WorkerProtocol;

namespace Zenrerio.Client.Persistence;

/// <summary>
/// The execution journal on the same database: transactions stored with UPPER_SNAKE statuses
/// (RollingBack as ROLLING_BACK), their steps, per-task event sequences and the outbox.
/// </summary>
public sealed partial class SqliteWorkspaceStore
{
    /// <summary>
    /// ReadOutbox reads these columns by position, so this list and its indexes must change
    /// together. lease_until is written but not selected.
    /// </summary>
    private const string OutboxColumns = "id, message_type, aggregate_id, payload_json, attempt, claim_token, next_attempt_at, last_error_code, last_error_summary, dead_lettered_at";

    /// <summary>
    /// Converts the enum name to upper snake case, for example Validating becomes VALIDATING and
    /// RollingBack becomes ROLLING_BACK. These are the strings stored and compared in SQL.
    /// </summary>
    private static string StatusName(TransactionStatus status) => JsonNamingPolicy.SnakeCaseUpper.ConvertName(status.ToString());

    /// <summary>
    /// A new transaction starts as VALIDATING; initializing an existing one changes nothing.
    /// </summary>
    public Task InitializeTransactionAsync(string transactionId, string planId, int planVersion, CancellationToken cancellationToken)
    {
        // One timestamp fills both created_at and updated_at, so a new row starts with them equal.
        var now = Time(DateTimeOffset.UtcNow);
        // On a repeated id the existing row keeps its status, plan id and version even if the
        // arguments differ.
        return ExecuteAsync(
            "INSERT INTO transactions (transaction_id, plan_id, plan_version, status, created_at, updated_at) " +
            "VALUES ($id, $plan, $version, $status, $now, $now) ON CONFLICT (transaction_id) DO NOTHING",
            cancellationToken,
            ("$id", transactionId), ("$plan", planId), ("$version", planVersion), ("$status", StatusName(TransactionStatus.Validating)), ("$now", now));
    }

    /// <summary>
    /// Compare and set: the row changes only while it is in expectedStatus; otherwise the
    /// transition is refused with InvalidOperationException.
    /// </summary>
    public async Task TransitionTransactionAsync(
        string transactionId,
        TransactionStatus expectedStatus,
        TransactionStatus newStatus,
        CancellationToken cancellationToken)
    {
        // ExecuteAsync's result is compared as the count of rows changed. An unknown transaction
        // id also changes zero rows and gets the same refusal.
        var changed = await ExecuteAsync(
            "UPDATE transactions SET status = $new, updated_at = $now WHERE transaction_id = $id AND status = $expected",
            cancellationToken,
            ("$id", transactionId), ("$expected", StatusName(expectedStatus)), ("$new", StatusName(newStatus)), ("$now", Time(DateTimeOffset.UtcNow)));
        if (changed != 1)
            throw new InvalidOperationException($"Transaction {transactionId} is not {StatusName(expectedStatus)}; the transition to {StatusName(newStatus)} is refused.");
    }

    /// <summary>
    /// A new step, or one that failed cleanly, is started (RUNNING, attempt counted). A completed
    /// step is AlreadyCompleted. A step still RUNNING (its outcome unknown after an interruption)
    /// or marked RECONCILE_REQUIRED is ReconcileRequired.
    /// </summary>
    public async Task<StepStartDecision> TryStartStepAsync(
        string transactionId,
        string stepId,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        // The read and the upsert share one connection and one database transaction. When no step
        // is started the transaction is disposed without a commit, and nothing has been written.
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        // The same named parameters are passed to both the SELECT and the upsert.
        var values = new (string, object?)[] { ("$transaction", transactionId), ("$step", stepId), ("$key", idempotencyKey), ("$now", Time(DateTimeOffset.UtcNow)) };
        var status = (await QueryAsync(connection,
            "SELECT status FROM transaction_steps WHERE transaction_id = $transaction AND step_id = $step",
            reader => reader.GetString(0), cancellationToken, values)).SingleOrDefault();
        // Any status other than null, FAILED or COMPLETED maps to ReconcileRequired. That covers
        // RUNNING and the RECONCILE_REQUIRED value set by MarkStepFailedAsync.
        var decision = status switch
        {
            null or "FAILED" => StepStartDecision.Started,
            "COMPLETED" => StepStartDecision.AlreadyCompleted,
            _ => StepStartDecision.ReconcileRequired
        };
        if (decision == StepStartDecision.Started)
        {
            // A first start inserts attempt 1. Restarting a FAILED step reuses the row, bumps the
            // attempt (for example 1 to 2), takes the new idempotency key and clears the old error
            // code.
            await ExecuteAsync(connection,
                "INSERT INTO transaction_steps (transaction_id, step_id, idempotency_key, status, attempt, updated_at) " +
                "VALUES ($transaction, $step, $key, 'RUNNING', 1, $now) ON CONFLICT (transaction_id, step_id) DO UPDATE SET " +
                "idempotency_key = $key, status = 'RUNNING', attempt = attempt + 1, error_code = NULL, updated_at = $now",
                cancellationToken, values);
            await transaction.CommitAsync(cancellationToken);
        }
        return decision;
    }

    /// <summary>
    /// Throws InvalidOperationException when no COMPLETED row exists, so a RUNNING or FAILED step
    /// cannot be read back as a result.
    /// </summary>
    public async Task<WorkerResult> GetCompletedStepResultAsync(string transactionId, string stepId, CancellationToken cancellationToken)
    {
        var json = (await QueryAsync(
            "SELECT result_json FROM transaction_steps WHERE transaction_id = $transaction AND step_id = $step AND status = 'COMPLETED'",
            reader => ReadString(reader, 0), cancellationToken, ("$transaction", transactionId), ("$step", stepId))).SingleOrDefault()
            ?? throw new InvalidOperationException($"Step {stepId} of transaction {transactionId} has no completed result.");
        // Uses the same options CompleteStepAndEnqueueAsync serializes with, so property names
        // round-trip. Stored JSON null becomes InvalidDataException.
        return JsonSerializer.Deserialize<WorkerResult>(json, ZenrerioJson.SerializerOptions)
            ?? throw new InvalidDataException($"Step {stepId} of transaction {transactionId} has an empty result.");
    }

    /// <summary>
    /// A single upsert with RETURNING gives each task its own counter. The first call for a task
    /// returns 1, the next 2, and the increment happens inside the statement rather than as a
    /// separate read and write.
    /// </summary>
    public async Task<long> NextEventSequenceAsync(string taskId, CancellationToken cancellationToken) =>
        (await QueryAsync(
            "INSERT INTO event_sequences (task_id, sequence) VALUES ($task, 1) " +
            "ON CONFLICT (task_id) DO UPDATE SET sequence = sequence + 1 RETURNING sequence",
            reader => reader.GetInt64(0), cancellationToken, ("$task", taskId))).Single();

    /// <summary>
    /// Completes a RUNNING step and queues its PLAN_EVENT (aggregate: the transaction) in one
    /// database transaction; a step that is not running is refused.
    /// </summary>
    public async Task CompleteStepAndEnqueueAsync(
        string transactionId,
        string stepId,
        WorkerResult result,
        string eventPayloadJson,
        CancellationToken cancellationToken)
    {
        // The step update and the outbox insert commit together. If the step is not RUNNING the
        // throw skips the commit, so no PLAN_EVENT is queued for it.
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        var changed = await ExecuteAsync(connection,
            "UPDATE transaction_steps SET status = 'COMPLETED', result_hash = $hash, result_json = $result, error_code = NULL, updated_at = $now " +
            "WHERE transaction_id = $transaction AND step_id = $step AND status = 'RUNNING'",
            cancellationToken,
            ("$transaction", transactionId), ("$step", stepId), ("$hash", result.ResultHash),
            ("$result", JsonSerializer.Serialize(result, ZenrerioJson.SerializerOptions)), ("$now", Time(DateTimeOffset.UtcNow)));
        if (changed != 1)
            throw new InvalidOperationException($"Step {stepId} of transaction {transactionId} is not running.");
        // The outbox aggregate_id is the transaction id, not the step id.
        await InsertOutboxAsync(connection, "PLAN_EVENT", transactionId, eventPayloadJson, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// The step row is updated whatever its current status. reconcileRequired chooses between
    /// FAILED, which TryStartStepAsync will restart, and RECONCILE_REQUIRED, which it will refuse
    /// with ReconcileRequired.
    /// </summary>
    public async Task MarkStepFailedAsync(
        string transactionId,
        string stepId,
        string errorCode,
        bool reconcileRequired,
        CancellationToken cancellationToken)
    {
        var changed = await ExecuteAsync(
            "UPDATE transaction_steps SET status = $status, error_code = $code, updated_at = $now WHERE transaction_id = $transaction AND step_id = $step",
            cancellationToken,
            ("$transaction", transactionId), ("$step", stepId), ("$status", reconcileRequired ? "RECONCILE_REQUIRED" : "FAILED"),
            ("$code", errorCode), ("$now", Time(DateTimeOffset.UtcNow)));
        // Zero rows changed means no row exists for this transaction and step.
        if (changed != 1)
            throw new InvalidOperationException($"Step {stepId} of transaction {transactionId} was never started.");
    }

    /// <summary>
    /// Opens its own connection and runs outside any caller's transaction.
    /// </summary>
    public async Task EnqueueOutboxAsync(string messageType, string aggregateId, string payloadJson, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await InsertOutboxAsync(connection, messageType, aggregateId, payloadJson, cancellationToken);
    }

    /// <summary>
    /// Runs on the connection it is given, so CompleteStepAndEnqueueAsync can include the insert in
    /// its database transaction.
    /// </summary>
    private static Task<int> InsertOutboxAsync(SqliteConnection connection, string messageType, string aggregateId, string payloadJson, CancellationToken cancellationToken) =>
        ExecuteAsync(connection,
            "INSERT INTO outbox (message_type, aggregate_id, payload_json, created_at) VALUES ($type, $aggregate, $payload, $now)",
            cancellationToken,
            ("$type", messageType), ("$aggregate", aggregateId), ("$payload", payloadJson), ("$now", Time(DateTimeOffset.UtcNow)));

    /// <summary>
    /// Messages neither sent nor dead-lettered, oldest first, whatever their claim or next attempt.
    /// </summary>
    public Task<IReadOnlyList<OutboxMessage>> ReadPendingOutboxAsync(int limit, CancellationToken cancellationToken) =>
        QueryAsync(
            "SELECT " + OutboxColumns + " FROM outbox WHERE sent_at IS NULL AND dead_lettered_at IS NULL ORDER BY id LIMIT $limit",
            ReadOutbox, cancellationToken, ("$limit", limit));

    /// <summary>
    /// Same ordering and limit as the pending read, but only rows that were dead-lettered and never
    /// sent.
    /// </summary>
    public Task<IReadOnlyList<OutboxMessage>> ReadDeadLetterOutboxAsync(int limit, CancellationToken cancellationToken) =>
        QueryAsync(
            "SELECT " + OutboxColumns + " FROM outbox WHERE sent_at IS NULL AND dead_lettered_at IS NOT NULL ORDER BY id LIMIT $limit",
            ReadOutbox, cancellationToken, ("$limit", limit));

    /// <summary>
    /// Claims due pending messages whose lease is free or expired under one new claim token and a
    /// lease of leaseDuration, oldest first.
    /// </summary>
    public async Task<IReadOnlyList<OutboxMessage>> ClaimPendingOutboxAsync(int limit, TimeSpan leaseDuration, CancellationToken cancellationToken)
    {
        // Captured once, so the due check, the lease check and the new lease end all use the same
        // instant. With a 30-second lease a claimed row is skipped by other claims until now plus
        // 30 seconds.
        var now = DateTimeOffset.UtcNow;
        // Selection and claiming happen in one UPDATE, so two claimers cannot both take a row
        // whose lease is still live. All rows claimed by this call share one token.
        var claimed = await QueryAsync(
            "UPDATE outbox SET claim_token = $token, lease_until = $lease WHERE id IN (" +
            "SELECT id FROM outbox WHERE sent_at IS NULL AND dead_lettered_at IS NULL " +
            "AND (next_attempt_at IS NULL OR next_attempt_at <= $now) AND (lease_until IS NULL OR lease_until <= $now) " +
            "ORDER BY id LIMIT $limit) RETURNING " + OutboxColumns,
            ReadOutbox, cancellationToken,
            ("$token", Guid.NewGuid().ToString("N")), ("$lease", Time(now + leaseDuration)), ("$now", Time(now)), ("$limit", limit));
        // Rows are re-sorted by id so callers get them oldest first whatever order RETURNING
        // yields.
        return claimed.OrderBy(message => message.Id).ToArray();
    }

    /// <summary>
    /// Only the holder of the claim token can mark the message sent.
    /// </summary>
    public async Task<bool> MarkOutboxSentAsync(long messageId, string claimToken, CancellationToken cancellationToken) =>
        await ExecuteAsync(
            "UPDATE outbox SET sent_at = $now, claim_token = NULL, lease_until = NULL " +
            "WHERE id = $id AND claim_token = $token AND sent_at IS NULL AND dead_lettered_at IS NULL",
            cancellationToken, ("$id", messageId), ("$token", claimToken), ("$now", Time(DateTimeOffset.UtcNow))) == 1;

    /// <summary>
    /// Counts the attempt and releases the claim. A failure that is not retryable, or the attempt
    /// that reaches maxAttempts, dead-letters the message; otherwise it waits until nextAttemptAt.
    /// </summary>
    public async Task<bool> MarkOutboxAttemptFailedAsync(
        long messageId,
        string claimToken,
        int maxAttempts,
        DateTimeOffset nextAttemptAt,
        OutboxFailure failure,
        CancellationToken cancellationToken) =>
        await ExecuteAsync(
            "UPDATE outbox SET attempt = attempt + 1, claim_token = NULL, lease_until = NULL, last_error_code = $code, last_error_summary = $summary, " +
            "dead_lettered_at = CASE WHEN $retryable = 0 OR attempt + 1 >= $max THEN $now END, " +
            "next_attempt_at = CASE WHEN $retryable = 0 OR attempt + 1 >= $max THEN NULL ELSE $next END " +
            "WHERE id = $id AND claim_token = $token AND sent_at IS NULL AND dead_lettered_at IS NULL",
            cancellationToken,
            ("$id", messageId), ("$token", claimToken), ("$code", failure.ErrorCode), ("$summary", failure.Summary),
            ("$retryable", failure.Retryable), ("$max", maxAttempts), ("$next", Time(nextAttemptAt)), ("$now", Time(DateTimeOffset.UtcNow))) == 1;

    /// <summary>
    /// The message becomes pending and due at once; its attempt count and last error stay.
    /// </summary>
    public async Task<bool> RequeueDeadLetterAsync(long messageId, CancellationToken cancellationToken) =>
        await ExecuteAsync(
            "UPDATE outbox SET dead_lettered_at = NULL, next_attempt_at = NULL, claim_token = NULL, lease_until = NULL " +
            "WHERE id = $id AND dead_lettered_at IS NOT NULL AND sent_at IS NULL",
            cancellationToken, ("$id", messageId)) == 1;

    /// <summary>
    /// Returns null when the id is unknown.
    /// </summary>
    public async Task<LocalTransactionRecord?> GetTransactionAsync(string transactionId, CancellationToken cancellationToken) =>
        (await QueryAsync(
            "SELECT transaction_id, plan_id, plan_version, status FROM transactions WHERE transaction_id = $id",
            ReadTransaction, cancellationToken, ("$id", transactionId))).SingleOrDefault();

    /// <summary>
    /// If several matching transactions are in an active status, the most recently created one is
    /// returned.
    /// </summary>
    public async Task<LocalTransactionRecord?> GetActiveTransactionForPlanAsync(string planId, int planVersion, CancellationToken cancellationToken) =>
        (await QueryAsync(
            "SELECT transaction_id, plan_id, plan_version, status FROM transactions " +
            "WHERE plan_id = $plan AND plan_version = $version AND status IN (" + ActiveTransactionStatuses + ") ORDER BY created_at DESC LIMIT 1",
            ReadTransaction, cancellationToken, ("$plan", planId), ("$version", planVersion))).SingleOrDefault();

    /// <summary>
    /// The status stays the stored UPPER_SNAKE text and is not parsed back into TransactionStatus.
    /// </summary>
    private static LocalTransactionRecord ReadTransaction(SqliteDataReader reader) =>
        new(reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3));

    /// <summary>
    /// Positions follow OutboxColumns. Claim token and error fields may be NULL and go through
    /// ReadString, and the two time columns go through ReadTimeOrNull.
    /// </summary>
    private static OutboxMessage ReadOutbox(SqliteDataReader reader) =>
        new(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetInt32(4),
            ReadString(reader, 5), ReadTimeOrNull(reader, 6), ReadString(reader, 7), ReadString(reader, 8), ReadTimeOrNull(reader, 9));
}
