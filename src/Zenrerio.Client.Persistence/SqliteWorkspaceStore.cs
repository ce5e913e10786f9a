using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Persistence;

/// <summary>
/// The client's local workspace database: tasks, plans, approvals, snapshots, the execution
/// journal and outbox, execution evidence, agent conversations, asset candidates and code drafts.
/// Every statement takes its values as parameters; times are stored as UTC ISO-8601 text.
/// </summary>
public sealed partial class SqliteWorkspaceStore : IWorkspaceStore, IExecutionJournal
{
    /// <summary>
    /// Transactions that are still running; every other status is closed.
    /// </summary>
    private const string ActiveTransactionStatuses = "'VALIDATING','WAITING_APPROVAL','READY','EXECUTING','COMPILING','ROLLING_BACK'";

    /// <summary>
    /// Transactions that may have changed the project without ending cleanly.
    /// </summary>
    private const string RecoveryTransactionStatuses = "'EXECUTING','COMPILING','ROLLING_BACK','RECONCILE_REQUIRED','ROLLBACK_FAILED'";

    /// <summary>
    /// Column lists shared by inserts and selects; the Read methods below take their ordinals from
    /// the order written here, so a list and its reader must change together.
    /// </summary>
    private const string TaskColumns = "task_id, project_id, status, context_version, created_at, updated_at";
    /// <summary>
    /// Prefixed with the alias p so the same list works when plans is joined with tasks; the plans
    /// insert spells its columns out without the prefix.
    /// </summary>
    private const string PlanColumns = "p.plan_id, p.task_id, p.plan_version, p.plan_hash, p.payload_json, p.status, p.received_at, p.transaction_attempt_id";
    private const string SnapshotColumns = "snapshot_id, transaction_id, project_fingerprint, object_manifest_hash, local_uri, verified, created_at, snapshot_hash";
    private const string ConversationColumns = "conversation_id, project_id, title, created_at, updated_at";
    private const string DraftColumns = "draft_id, project_id, conversation_id, message_id, directory_path, manifest_json, manifest_hash, validation_status, finding_count, created_at, integrity_error";

    /// <summary>
    /// Joins a transaction (alias t) to its plan and task, which carry the project.
    /// </summary>
    private const string TransactionProjectJoin = "transactions t JOIN plans p ON p.plan_id = t.plan_id JOIN tasks k ON k.task_id = p.task_id";

    /// <summary>
    /// Built once in the constructor and used for every helper connection; the integrity check
    /// builds its own unpooled string instead.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Opens (or creates) the database. A file that fails the integrity check is moved with its
    /// WAL files into a quarantine folder beside it and a new database is created; the outcome is
    /// kept in RecoveryReport.
    /// </summary>
    public SqliteWorkspaceStore(string databasePath)
    {
        // Throws for null, empty or whitespace paths before anything touches the file system.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // Resolving a relative path here keeps the quarantine folder and the -wal and -shm names
        // in OpenDatabase beside the real file.
        databasePath = Path.GetFullPath(databasePath);
        // Ensures the parent folder exists, so SQLite can create a missing database file there.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        // DefaultTimeout sets the default command timeout to 30 seconds for every connection made
        // from this string.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath, DefaultTimeout = 30 }.ToString();
        // The integrity check and schema run before the constructor returns, so the store is ready
        // as soon as it exists.
        RecoveryReport = OpenDatabase(databasePath);
    }

    /// <summary>
    /// Status is CREATED, HEALTHY or QUARANTINED.
    /// </summary>
    public SqliteRecoveryReport RecoveryReport { get; }

    /// <summary>
    /// Picks one of three outcomes, and every branch ends with ApplySchema, so the schema script
    /// runs on each construction.
    /// </summary>
    private SqliteRecoveryReport OpenDatabase(string databasePath)
    {
        // For a missing file, the first connection opened by ApplySchema creates it.
        if (!File.Exists(databasePath))
        {
            ApplySchema();
            return new SqliteRecoveryReport("CREATED", databasePath);
        }

        // An existing file is kept only when the check reports exactly ok; any other output, or a
        // failure to open, leads to quarantine.
        if (CheckIntegrity(databasePath).IsHealthy)
        {
            ApplySchema();
            return new SqliteRecoveryReport("HEALTHY", databasePath);
        }

        // The folder name is the UTC time down to milliseconds, so each quarantine gets its own
        // folder and earlier ones stay untouched.
        var quarantine = Path.Combine(Path.GetDirectoryName(databasePath)!, "quarantine", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(quarantine);
        // The -wal and -shm files move together with the main file, so the damaged state is kept
        // whole and none of it stays at the original path.
        foreach (var file in new[] { databasePath, databasePath + "-wal", databasePath + "-shm" })
        {
            if (File.Exists(file))
                File.Move(file, Path.Combine(quarantine, Path.GetFileName(file)));
        }
        // The original path is now free, so this creates a new, empty database with the schema.
        ApplySchema();
        return new SqliteRecoveryReport("QUARANTINED", databasePath, quarantine);
    }

    /// <summary>
    /// Returns whether the file passed the check, with the problem lines when it did not.
    /// </summary>
    private static SqliteIntegrityReport CheckIntegrity(string databasePath)
    {
        try
        {
            // No pooling, so the file is closed again before it may be moved.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false
            }.ToString());
            // ReadWrite mode does not create a missing file; a file that cannot be opened or read
            // as a database throws SqliteException, which the catch below handles.
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check";
            var lines = new List<string>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    lines.Add(reader.GetString(0));
            }
            // The list pattern matches only a single row equal to ok; an empty result, two rows or
            // any other text count as damaged.
            var healthy = lines is ["ok"];
            return new SqliteIntegrityReport(healthy, healthy ? [] : lines);
        }
        catch (SqliteException exception)
        {
            // A failure to open or read is treated as damage, with the exception message as the
            // only problem line.
            return new SqliteIntegrityReport(false, [exception.Message]);
        }
    }

    /// <summary>
    /// Runs the whole embedded script as one command, including against an existing healthy file
    /// that already holds its tables.
    /// </summary>
    private void ApplySchema()
    {
        using var stream = typeof(SqliteWorkspaceStore).Assembly.GetManifestResourceStream("Zenrerio.Client.Persistence.WorkspaceSchema.sql")
            ?? throw new InvalidOperationException("The workspace schema resource is missing.");
        using var text = new StreamReader(stream);
        // Uses the regular connection string, so in the CREATED and QUARANTINED cases the database
        // file is created here.
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = text.ReadToEnd();
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// INSERT OR REPLACE: a row that conflicts with a stored one on a uniqueness constraint is
    /// deleted and this row inserted, so every column, created_at included, comes from the record
    /// passed in.
    /// </summary>
    public Task SaveTaskAsync(LocalTaskRecord task, CancellationToken cancellationToken) =>
        ExecuteAsync(
            "INSERT OR REPLACE INTO tasks (" + TaskColumns + ") VALUES ($id, $project, $status, $context, $created, $updated)",
            cancellationToken,
            ("$id", task.TaskId), ("$project", task.ProjectId), ("$status", task.Status), ("$context", task.ContextVersion),
            ("$created", Time(task.CreatedAt)), ("$updated", Time(task.UpdatedAt)));

    /// <summary>
    /// Replaces in the same way as SaveTaskAsync; a null TransactionAttemptId is stored as SQL
    /// NULL.
    /// </summary>
    public Task SavePlanAsync(LocalPlanRecord plan, CancellationToken cancellationToken) =>
        ExecuteAsync(
            "INSERT OR REPLACE INTO plans (plan_id, task_id, plan_version, plan_hash, payload_json, status, received_at, transaction_attempt_id) " +
            "VALUES ($id, $task, $version, $hash, $payload, $status, $received, $attempt)",
            cancellationToken,
            ("$id", plan.PlanId), ("$task", plan.TaskId), ("$version", plan.PlanVersion), ("$hash", plan.PlanHash),
            ("$payload", plan.PayloadJson), ("$status", plan.Status), ("$received", Time(plan.ReceivedAt)), ("$attempt", plan.TransactionAttemptId));

    /// <summary>
    /// Unlike the other saves this is a plain INSERT, so a row that breaks a uniqueness constraint
    /// fails with SqliteException instead of overwriting an approval already recorded.
    /// </summary>
    public Task SaveApprovalAsync(LocalApprovalRecord approval, CancellationToken cancellationToken) =>
        ExecuteAsync(
            "INSERT INTO approvals (approval_id, plan_id, plan_version, plan_hash, project_fingerprint, decision, signed_by, signature, approved_at, expires_at) " +
            "VALUES ($id, $plan, $version, $hash, $fingerprint, $decision, $signedBy, $signature, $approved, $expires)",
            cancellationToken,
            ("$id", approval.ApprovalId), ("$plan", approval.PlanId), ("$version", approval.PlanVersion), ("$hash", approval.PlanHash),
            ("$fingerprint", approval.ProjectFingerprint), ("$decision", approval.Decision), ("$signedBy", approval.SignedBy),
            ("$signature", approval.Signature), ("$approved", Time(approval.ApprovedAt)), ("$expires", Time(approval.ExpiresAt)));

    /// <summary>
    /// Verified is bound as a boolean, which SQLite stores as an integer; ReadSnapshot reads it
    /// back with GetBoolean.
    /// </summary>
    public Task SaveSnapshotAsync(LocalSnapshotRecord snapshot, CancellationToken cancellationToken) =>
        ExecuteAsync(
            "INSERT OR REPLACE INTO snapshots (" + SnapshotColumns + ") VALUES ($id, $transaction, $fingerprint, $manifest, $uri, $verified, $created, $hash)",
            cancellationToken,
            ("$id", snapshot.SnapshotId), ("$transaction", snapshot.TransactionId), ("$fingerprint", snapshot.ProjectFingerprint),
            ("$manifest", snapshot.ObjectManifestHash), ("$uri", snapshot.LocalUri), ("$verified", snapshot.Verified),
            ("$created", Time(snapshot.CreatedAt)), ("$hash", snapshot.SnapshotHash));

    /// <summary>
    /// The newest snapshot of the transaction, or null.
    /// </summary>
    public async Task<LocalSnapshotRecord?> GetSnapshotAsync(string transactionId, CancellationToken cancellationToken) =>
        (await QueryAsync(
            "SELECT " + SnapshotColumns + " FROM snapshots WHERE transaction_id = $transaction ORDER BY created_at DESC LIMIT 1",
            ReadSnapshot, cancellationToken, ("$transaction", transactionId))).SingleOrDefault();

    /// <summary>
    /// Returns null when no plan has the id.
    /// </summary>
    public async Task<LocalPlanRecord?> GetPlanAsync(string planId, CancellationToken cancellationToken) =>
        (await QueryAsync("SELECT " + PlanColumns + " FROM plans p WHERE p.plan_id = $id", ReadPlan, cancellationToken, ("$id", planId))).SingleOrDefault();

    /// <summary>
    /// An approval counts only as an APPROVE for this exact plan hash, with now in the half-open
    /// range from approved_at to expires_at. For one valid from T to T plus one hour, now equal to
    /// T matches and now equal to T plus one hour does not. The text comparison works because Time
    /// writes fixed-width UTC strings, and the newest match wins.
    /// </summary>
    public async Task<LocalApprovalRecord?> GetValidApprovalAsync(string planId, string planHash, DateTimeOffset now, CancellationToken cancellationToken) =>
        (await QueryAsync(
            "SELECT approval_id, plan_id, plan_version, plan_hash, project_fingerprint, decision, signed_by, signature, approved_at, expires_at " +
            "FROM approvals WHERE plan_id = $plan AND plan_hash = $hash AND decision = 'APPROVE' AND approved_at <= $now AND expires_at > $now " +
            "ORDER BY approved_at DESC LIMIT 1",
            reader => new LocalApprovalRecord(
                reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3), reader.GetString(4),
                reader.GetString(5), reader.GetString(6), reader.GetString(7), ReadTime(reader, 8), ReadTime(reader, 9)),
            cancellationToken,
            ("$plan", planId), ("$hash", planHash), ("$now", Time(now)))).SingleOrDefault();

    /// <summary>
    /// The limit caps the recent tasks only; every CANDIDATE or APPROVED plan of the project is
    /// listed. Outbox counts cover the whole database.
    /// </summary>
    public async Task<WorkspaceSummary> GetWorkspaceSummaryAsync(string projectId, int limit, CancellationToken cancellationToken)
    {
        // The project's most recently updated tasks, capped at limit.
        var tasks = await QueryAsync(
            "SELECT " + TaskColumns + " FROM tasks WHERE project_id = $project ORDER BY updated_at DESC LIMIT $limit",
            ReadTask, cancellationToken, ("$project", projectId), ("$limit", limit));
        // No limit here: every CANDIDATE or APPROVED plan of the project is returned, newest
        // received first.
        var plans = await QueryAsync(
            "SELECT " + PlanColumns + " FROM plans p JOIN tasks k ON k.task_id = p.task_id " +
            "WHERE k.project_id = $project AND p.status IN ('CANDIDATE','APPROVED') ORDER BY p.received_at DESC",
            ReadPlan, cancellationToken, ("$project", projectId));
        // Three scalar subqueries in one SELECT give exactly one row, so Single cannot fail on row
        // count. Only the first is scoped to the project. Pending means neither sent nor
        // dead-lettered, dead letter means unsent but dead-lettered, and sent rows fall in neither
        // count.
        var counts = (await QueryAsync(
            "SELECT (SELECT COUNT(*) FROM " + TransactionProjectJoin + " WHERE k.project_id = $project AND t.status = 'RECONCILE_REQUIRED'), " +
            "(SELECT COUNT(*) FROM outbox WHERE sent_at IS NULL AND dead_lettered_at IS NULL), " +
            "(SELECT COUNT(*) FROM outbox WHERE sent_at IS NULL AND dead_lettered_at IS NOT NULL)",
            reader => (Reconcile: reader.GetInt32(0), Pending: reader.GetInt32(1), DeadLetter: reader.GetInt32(2)),
            cancellationToken, ("$project", projectId))).Single();
        return new WorkspaceSummary(projectId, tasks, plans, counts.Reconcile, counts.Pending, counts.DeadLetter);
    }

    /// <summary>
    /// Tasks: COMPLETED, FAILED, CANCELLED or PLAN_REJECTED (counted as cancelled), and every other
    /// status as active, so the four counts add up to the total. Outbox counts cover the whole
    /// database.
    /// </summary>
    public async Task<LocalEngineeringProgressFacts> GetEngineeringProgressFactsAsync(string projectId, CancellationToken cancellationToken)
    {
        // One parameter tuple is reused by the four project-scoped count queries; the outbox query
        // takes none.
        var project = ("$project", (object?)projectId);
        // Maps each status present to its count; statuses without rows are absent and read as zero
        // through Count below.
        var tasks = await CountByAsync("SELECT status, COUNT(*) FROM tasks WHERE project_id = $project GROUP BY status", cancellationToken, project);
        var plans = await CountByAsync(
            "SELECT p.status, COUNT(*) FROM plans p JOIN tasks k ON k.task_id = p.task_id WHERE k.project_id = $project GROUP BY p.status",
            cancellationToken, project);
        // The CASE folds every running status into one ACTIVE key and keeps closed statuses as
        // they are; GROUP BY 1 groups on that folded value, so 2 EXECUTING and 1 READY give ACTIVE
        // = 3.
        var transactions = await CountByAsync(
            "SELECT CASE WHEN t.status IN (" + ActiveTransactionStatuses + ") THEN 'ACTIVE' ELSE t.status END, COUNT(*) FROM " +
            TransactionProjectJoin + " WHERE k.project_id = $project GROUP BY 1",
            cancellationToken, project);
        // Counts stored execution evidence by outcome; transactions without evidence are not
        // counted here.
        var outcomes = await CountByAsync("SELECT outcome, COUNT(*) FROM execution_evidence WHERE project_id = $project GROUP BY outcome", cancellationToken, project);
        // sent_at is tested first, so a sent row counts as SENT even when dead_lettered_at is also
        // set, and PENDING is whatever remains.
        var outbox = await CountByAsync(
            "SELECT CASE WHEN sent_at IS NOT NULL THEN 'SENT' WHEN dead_lettered_at IS NOT NULL THEN 'DEAD_LETTER' ELSE 'PENDING' END, COUNT(*) FROM outbox GROUP BY 1",
            cancellationToken);
        // MAX ignores NULL, so a source with no rows drops out; when all three are empty the
        // result is NULL and lastActivity is null. Comparing the text values finds the latest time
        // because of Time's fixed format.
        var lastActivity = (await QueryAsync(
            "SELECT MAX(at) FROM (SELECT MAX(updated_at) AS at FROM tasks WHERE project_id = $project " +
            "UNION ALL SELECT MAX(t.updated_at) FROM " + TransactionProjectJoin + " WHERE k.project_id = $project " +
            "UNION ALL SELECT MAX(updated_at) FROM execution_evidence WHERE project_id = $project)",
            reader => reader.IsDBNull(0) ? (DateTimeOffset?)null : ReadTime(reader, 0), cancellationToken, ("$project", projectId))).Single();

        // Sums the listed keys, taking a missing key as zero, so several statuses can be merged
        // into one figure.
        int Count(Dictionary<string, int> counts, params string[] keys) => keys.Sum(key => counts.GetValueOrDefault(key));
        // Counts every status present, whether or not it is named below.
        var totalTasks = tasks.Values.Sum();
        var completed = Count(tasks, "COMPLETED");
        var failed = Count(tasks, "FAILED");
        // Example: 10 tasks with 4 COMPLETED, 1 FAILED, 2 CANCELLED and 1 PLAN_REJECTED give
        // cancelled 3 and active 10 - 4 - 1 - 3 = 2; any status not named here lands in active.
        var cancelled = Count(tasks, "CANCELLED", "PLAN_REJECTED");
        // Plan and transaction totals include statuses that no named figure covers, so their parts
        // need not add up to the total; FAILED and ROLLBACK_FAILED are reported as one figure.
        return new LocalEngineeringProgressFacts(
            projectId,
            totalTasks, completed, failed, cancelled, totalTasks - completed - failed - cancelled,
            plans.Values.Sum(), Count(plans, "CANDIDATE"), Count(plans, "APPROVED"), Count(plans, "COMMITTED"), Count(plans, "REJECTED"),
            transactions.Values.Sum(), Count(transactions, "ACTIVE"), Count(transactions, "COMMITTED"), Count(transactions, "ROLLED_BACK"),
            Count(transactions, "FAILED", "ROLLBACK_FAILED"), Count(transactions, "RECONCILE_REQUIRED"),
            outcomes.Values.Sum(), Count(outcomes, "COMPILE_FAILED"), Count(outcomes, "POSTCONDITION_FAILED"), Count(outcomes, "FINALIZATION_FAILED"),
            outbox.Values.Sum(), Count(outbox, "PENDING"), Count(outbox, "SENT"), Count(outbox, "DEAD_LETTER"),
            lastActivity);
    }

    /// <summary>
    /// Lists transactions of the project in the recovery statuses, most recently updated first,
    /// each with its recorded steps and newest snapshot.
    /// </summary>
    public async Task<IReadOnlyList<LocalRecoveryRecord>> GetRecoveryItemsAsync(string projectId, int limit, CancellationToken cancellationToken)
    {
        // Each record starts with a null Snapshot and empty Steps; the loop below fills both.
        var items = await QueryAsync(
            "SELECT t.transaction_id, t.plan_id, t.plan_version, p.task_id, t.status, p.status, p.plan_hash, t.created_at, t.updated_at FROM " +
            TransactionProjectJoin + " WHERE k.project_id = $project AND t.status IN (" + RecoveryTransactionStatuses + ") " +
            "ORDER BY t.updated_at DESC LIMIT $limit",
            reader => new LocalRecoveryRecord(
                reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3), reader.GetString(4),
                reader.GetString(5), reader.GetString(6), ReadTime(reader, 7), ReadTime(reader, 8), null, []),
            cancellationToken, ("$project", projectId), ("$limit", limit));
        var result = new List<LocalRecoveryRecord>(items.Count);
        // Each item costs two more queries, each on its own connection, so limit also bounds this
        // work.
        foreach (var item in items)
        {
            // Ordering by rowid follows insertion order, so steps come back in the order they were
            // recorded; error_code and result_hash may be NULL.
            var steps = await QueryAsync(
                "SELECT step_id, status, error_code, result_hash, updated_at FROM transaction_steps WHERE transaction_id = $transaction ORDER BY rowid",
                reader => new LocalRecoveryStepRecord(reader.GetString(0), reader.GetString(1), ReadString(reader, 2), ReadString(reader, 3), ReadTime(reader, 4)),
                cancellationToken, ("$transaction", item.TransactionId));
            // with copies the record, setting the newest snapshot (or null) from GetSnapshotAsync
            // and the steps just read.
            result.Add(item with { Snapshot = await GetSnapshotAsync(item.TransactionId, cancellationToken), Steps = steps });
        }
        return result;
    }

    /// <summary>
    /// The evidence and the outbox rows are written in one database transaction.
    /// </summary>
    public async Task FinalizeExecutionAsync(
        string projectId,
        LocalExecutionEvidenceRecord evidence,
        CancellationToken cancellationToken,
        IReadOnlyList<LocalOutboxSubmission>? outboxMessages = null)
    {
        // One connection holds the transaction, so every write below goes through this connection.
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // If anything throws before CommitAsync, disposing the uncommitted transaction rolls it
        // back, so neither the evidence nor any outbox message is kept.
        await using var transaction = connection.BeginTransaction();
        // OR REPLACE lets a later finalization that conflicts on a uniqueness constraint replace
        // stored evidence. A null report or diff is stored as SQL NULL, and others are serialized
        // with the same options GetExecutionHistoryAsync uses to read them.
        await ExecuteAsync(connection,
            "INSERT OR REPLACE INTO execution_evidence (transaction_id, project_id, outcome, compile_report_json, final_diff_json, updated_at) " +
            "VALUES ($transaction, $project, $outcome, $report, $diff, $updated)",
            cancellationToken,
            ("$transaction", evidence.TransactionId), ("$project", projectId), ("$outcome", evidence.Outcome),
            ("$report", evidence.CompileReport is null ? null : JsonSerializer.Serialize(evidence.CompileReport, ZenrerioJson.SerializerOptions)),
            ("$diff", evidence.FinalDiff is null ? null : JsonSerializer.Serialize(evidence.FinalDiff, ZenrerioJson.SerializerOptions)),
            ("$updated", Time(evidence.UpdatedAt)));
        // A null list means no outbox rows; each message is handed the same connection, so it
        // falls inside the transaction.
        foreach (var message in outboxMessages ?? [])
            await InsertOutboxAsync(connection, message.MessageType, message.AggregateId, message.PayloadJson, cancellationToken);
        // Only here do the evidence and outbox rows become visible together.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Closed transactions of the project, newest first. A transaction without evidence reports its
    /// status as outcome. Stored evidence counts as intact when it parses, names this transaction,
    /// the compile report hash recomputes and the final diff validates.
    /// </summary>
    public Task<IReadOnlyList<LocalExecutionHistoryRecord>> GetExecutionHistoryAsync(string projectId, int limit, CancellationToken cancellationToken) =>
        QueryAsync(
            "SELECT t.transaction_id, t.plan_id, t.plan_version, p.plan_hash, p.task_id, t.status, t.created_at, t.updated_at, " +
            "e.outcome, e.compile_report_json, e.final_diff_json, e.transaction_id IS NOT NULL FROM " + TransactionProjectJoin +
            " LEFT JOIN execution_evidence e ON e.transaction_id = t.transaction_id AND e.project_id = $project " +
            "WHERE k.project_id = $project AND t.status NOT IN (" + ActiveTransactionStatuses + ") ORDER BY t.updated_at DESC LIMIT $limit",
            reader =>
            {
                var transactionId = reader.GetString(0);
                // Column 11 is 1 when the LEFT JOIN found evidence for this transaction under the
                // same project, and 0 otherwise.
                var hasEvidence = reader.GetBoolean(11);
                ClientCompileReport? report = null;
                LocalFinalDiffEvidence? finalDiff = null;
                // Without evidence the error is fixed text and no parsing is tried.
                string? error = hasEvidence ? null : "No execution evidence is stored.";
                if (hasEvidence)
                {
                    try
                    {
                        // A NULL column leaves that part null, which EvidenceError accepts.
                        report = ReadString(reader, 9) is { } reportJson ? JsonSerializer.Deserialize<ClientCompileReport>(reportJson, ZenrerioJson.SerializerOptions) : null;
                        finalDiff = ReadString(reader, 10) is { } diffJson ? JsonSerializer.Deserialize<LocalFinalDiffEvidence>(diffJson, ZenrerioJson.SerializerOptions) : null;
                        // A null error means every part present passed its checks.
                        error = EvidenceError(transactionId, report, finalDiff);
                    }
                    catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidDataException or ArgumentException)
                    {
                        // Only these exception types become the row's error; any other exception
                        // ends the whole query. Parts parsed before the failure stay set.
                        error = exception.Message;
                    }
                }
                // Outcome falls back to the transaction status when no evidence outcome is stored;
                // the intact flag needs both stored evidence and no error.
                return new LocalExecutionHistoryRecord(
                    transactionId, reader.GetString(1), reader.GetInt32(2), reader.GetString(3), reader.GetString(4), reader.GetString(5),
                    ReadTime(reader, 6), ReadTime(reader, 7), ReadString(reader, 8) ?? reader.GetString(5),
                    report, finalDiff, hasEvidence, hasEvidence && error is null, error);
            },
            cancellationToken, ("$project", projectId), ("$limit", limit));

    /// <summary>
    /// Returns the first failed check as text, or null when all pass; report checks run before diff
    /// checks, and an absent part passes.
    /// </summary>
    private static string? EvidenceError(string transactionId, ClientCompileReport? report, LocalFinalDiffEvidence? finalDiff)
    {
        if (report is not null)
        {
            if (report.TransactionId != transactionId)
                return "Compile report belongs to another transaction.";
            // The hash is recomputed with ZenrerioJson.CanonicalSha256 over the report, given the
            // names report_hash and signature, and must equal the stored ReportHash.
            if (report.ReportHash != ZenrerioJson.CanonicalSha256(report, "report_hash", "signature"))
                return "Compile report hash is invalid.";
        }
        if (finalDiff is not null)
        {
            if (finalDiff.TransactionId != transactionId)
                return "Final Diff belongs to another transaction.";
            // Validate reports problems by throwing; the history query turns the exception types
            // it catches into the row's error text.
            finalDiff.Validate();
        }
        return null;
    }

    /// <summary>
    /// Replaces a conflicting conversation row wholesale, as SaveTaskAsync does for tasks.
    /// </summary>
    public Task SaveAgentConversationAsync(LocalAgentConversationRecord conversation, CancellationToken cancellationToken) =>
        ExecuteAsync(
            "INSERT OR REPLACE INTO agent_conversations (" + ConversationColumns + ") VALUES ($id, $project, $title, $created, $updated)",
            cancellationToken,
            ("$id", conversation.ConversationId), ("$project", conversation.ProjectId), ("$title", conversation.Title),
            ("$created", Time(conversation.CreatedAt)), ("$updated", Time(conversation.UpdatedAt)));

    /// <summary>
    /// Saving a message also moves its conversation's UpdatedAt forward to the message time.
    /// </summary>
    public async Task SaveAgentMessageAsync(string projectId, LocalAgentMessageRecord message, CancellationToken cancellationToken)
    {
        // The message insert and the conversation update share one transaction, so either both are
        // saved or neither is.
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await ExecuteAsync(connection,
            "INSERT OR REPLACE INTO agent_messages (message_id, project_id, conversation_id, role, content, task_id, metadata_json, created_at) " +
            "VALUES ($id, $project, $conversation, $role, $content, $task, $metadata, $created)",
            cancellationToken,
            ("$id", message.MessageId), ("$project", projectId), ("$conversation", message.ConversationId), ("$role", message.Role),
            ("$content", message.Content), ("$task", message.TaskId), ("$metadata", message.MetadataJson), ("$created", Time(message.CreatedAt)));
        // MAX over the two texts keeps the later time, so saving an older message never moves
        // updated_at back. If the project has no conversation with this id, no row changes and the
        // message is still saved.
        await ExecuteAsync(connection,
            "UPDATE agent_conversations SET updated_at = MAX(updated_at, $created) WHERE conversation_id = $conversation AND project_id = $project",
            cancellationToken,
            ("$conversation", message.ConversationId), ("$project", projectId), ("$created", Time(message.CreatedAt)));
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// The project's most recently active conversations, capped at limit.
    /// </summary>
    public Task<IReadOnlyList<LocalAgentConversationRecord>> GetAgentConversationsAsync(string projectId, int limit, CancellationToken cancellationToken) =>
        QueryAsync(
            "SELECT " + ConversationColumns + " FROM agent_conversations WHERE project_id = $project ORDER BY updated_at DESC LIMIT $limit",
            reader => new LocalAgentConversationRecord(reader.GetString(0), reader.GetString(1), reader.GetString(2), ReadTime(reader, 3), ReadTime(reader, 4)),
            cancellationToken, ("$project", projectId), ("$limit", limit));

    /// <summary>
    /// The newest messages up to the limit, returned oldest first.
    /// </summary>
    public Task<IReadOnlyList<LocalAgentMessageRecord>> GetAgentMessagesAsync(
        string projectId,
        string conversationId,
        int limit,
        CancellationToken cancellationToken) =>
        QueryAsync(
            "SELECT message_id, conversation_id, role, content, task_id, metadata_json, created_at FROM (" +
            "SELECT *, rowid AS position FROM agent_messages WHERE project_id = $project AND conversation_id = $conversation " +
            "ORDER BY created_at DESC, position DESC LIMIT $limit) ORDER BY created_at, position",
            reader => new LocalAgentMessageRecord(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                ReadString(reader, 4), ReadString(reader, 5), ReadTime(reader, 6)),
            cancellationToken, ("$project", projectId), ("$conversation", conversationId), ("$limit", limit));

    /// <summary>
    /// Deletes the conversation, its messages and its draft records, and returns those drafts so
    /// their folders can be removed. An unknown conversation deletes nothing.
    /// </summary>
    public async Task<LocalAgentConversationDeletionResult> DeleteAgentConversationAsync(
        string projectId,
        string conversationId,
        CancellationToken cancellationToken)
    {
        // The selection names only this conversation id, and only within the project.
        var (count, drafts) = await DeleteConversationsAsync(
            "SELECT conversation_id FROM agent_conversations WHERE project_id = $project AND conversation_id = $conversation",
            cancellationToken, ("$project", projectId), ("$conversation", conversationId));
        // count > 0 tells whether the conversation row existed; when it did not, the subquery
        // matched nothing, so no messages or drafts were touched either.
        return new LocalAgentConversationDeletionResult(count > 0, drafts);
    }

    public async Task<LocalAgentConversationPurgeResult> PurgeAgentConversationsAsync(
        string projectId,
        DateTimeOffset updatedBefore,
        CancellationToken cancellationToken)
    {
        // Strictly older: a conversation whose updated_at equals updatedBefore is kept. The
        // comparison uses the text Time writes.
        var (count, drafts) = await DeleteConversationsAsync(
            "SELECT conversation_id FROM agent_conversations WHERE project_id = $project AND updated_at < $before",
            cancellationToken, ("$project", projectId), ("$before", Time(updatedBefore)));
        // Returns how many conversations were removed, along with their drafts.
        return new LocalAgentConversationPurgeResult(count, drafts);
    }

    /// <summary>
    /// Deletes the conversations the selection names (project-scoped through $project), with
    /// their messages and drafts, in one database transaction.
    /// </summary>
    private async Task<(int Count, IReadOnlyList<LocalEngineeringCodeDraftRecord> Drafts)> DeleteConversationsAsync(
        string selection,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] values)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        // The selection becomes a subquery, and project_id is checked again on each table, so rows
        // of another project that share a conversation id are not removed.
        var scope = " WHERE project_id = $project AND conversation_id IN (" + selection + ")";
        // Drafts are read before they are deleted, so the caller still gets their folder paths.
        var drafts = await QueryAsync(connection, "SELECT " + DraftColumns + " FROM engineering_code_drafts" + scope, ReadDraft, cancellationToken, values);
        // Drafts and messages go while the conversations still exist, because the subquery reads
        // agent_conversations; deleting conversations first would leave it matching nothing.
        await ExecuteAsync(connection, "DELETE FROM engineering_code_drafts" + scope, cancellationToken, values);
        await ExecuteAsync(connection, "DELETE FROM agent_messages" + scope, cancellationToken, values);
        // The rows this DELETE affects give the number of conversations removed.
        var count = await ExecuteAsync(connection, "DELETE FROM agent_conversations" + scope, cancellationToken, values);
        // Nothing is removed unless all four statements succeed.
        await transaction.CommitAsync(cancellationToken);
        return (count, drafts);
    }

    /// <summary>
    /// Replaces a conflicting candidate row wholesale; null response and error values are stored as
    /// SQL NULL.
    /// </summary>
    public Task SaveAssetCandidateAsync(LocalAssetCandidateRecord candidate, CancellationToken cancellationToken) =>
        ExecuteAsync(
            "INSERT OR REPLACE INTO asset_candidates (candidate_id, project_id, name, asset_type, plc_family, source_relative_path, manifest_json, " +
            "status, cloud_response_json, review_response_json, last_error, created_at, updated_at) " +
            "VALUES ($id, $project, $name, $type, $family, $path, $manifest, $status, $cloud, $review, $error, $created, $updated)",
            cancellationToken,
            ("$id", candidate.CandidateId), ("$project", candidate.ProjectId), ("$name", candidate.Name), ("$type", candidate.AssetType),
            ("$family", candidate.PlcFamily), ("$path", candidate.SourceRelativePath), ("$manifest", candidate.ManifestJson),
            ("$status", candidate.Status), ("$cloud", candidate.CloudResponseJson), ("$review", candidate.ReviewResponseJson),
            ("$error", candidate.LastError), ("$created", Time(candidate.CreatedAt)), ("$updated", Time(candidate.UpdatedAt)));

    /// <summary>
    /// ReadString keeps the cloud, review and error columns null where they are NULL.
    /// </summary>
    public Task<IReadOnlyList<LocalAssetCandidateRecord>> GetAssetCandidatesAsync(
        string projectId,
        int limit,
        CancellationToken cancellationToken) =>
        QueryAsync(
            "SELECT candidate_id, project_id, name, asset_type, plc_family, source_relative_path, manifest_json, status, " +
            "cloud_response_json, review_response_json, last_error, created_at, updated_at FROM asset_candidates " +
            "WHERE project_id = $project ORDER BY updated_at DESC LIMIT $limit",
            reader => new LocalAssetCandidateRecord(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
                reader.GetString(5), reader.GetString(6), reader.GetString(7), ReadString(reader, 8), ReadString(reader, 9),
                ReadString(reader, 10), ReadTime(reader, 11), ReadTime(reader, 12)),
            cancellationToken, ("$project", projectId), ("$limit", limit));

    /// <summary>
    /// Parameters follow the order of DraftColumns, which ReadDraft reads back in the same order.
    /// </summary>
    public Task SaveEngineeringCodeDraftAsync(LocalEngineeringCodeDraftRecord draft, CancellationToken cancellationToken) =>
        ExecuteAsync(
            "INSERT OR REPLACE INTO engineering_code_drafts (" + DraftColumns + ") " +
            "VALUES ($id, $project, $conversation, $message, $directory, $manifest, $hash, $status, $findings, $created, $error)",
            cancellationToken,
            ("$id", draft.DraftId), ("$project", draft.ProjectId), ("$conversation", draft.ConversationId), ("$message", draft.MessageId),
            ("$directory", draft.DirectoryPath), ("$manifest", draft.ManifestJson), ("$hash", draft.ManifestHash),
            ("$status", draft.ValidationStatus), ("$findings", draft.FindingCount), ("$created", Time(draft.CreatedAt)), ("$error", draft.IntegrityError));

    /// <summary>
    /// The project's newest drafts by creation time, capped at limit.
    /// </summary>
    public Task<IReadOnlyList<LocalEngineeringCodeDraftRecord>> GetEngineeringCodeDraftsAsync(
        string projectId,
        int limit,
        CancellationToken cancellationToken) =>
        QueryAsync(
            "SELECT " + DraftColumns + " FROM engineering_code_drafts WHERE project_id = $project ORDER BY created_at DESC LIMIT $limit",
            ReadDraft, cancellationToken, ("$project", projectId), ("$limit", limit));

    /// <summary>
    /// Ordinals follow TaskColumns.
    /// </summary>
    private static LocalTaskRecord ReadTask(SqliteDataReader reader) =>
        new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), ReadTime(reader, 4), ReadTime(reader, 5));

    /// <summary>
    /// Ordinals follow PlanColumns; column 7, the transaction attempt, may be NULL.
    /// </summary>
    private static LocalPlanRecord ReadPlan(SqliteDataReader reader) =>
        new(reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3), reader.GetString(4),
            reader.GetString(5), ReadTime(reader, 6), ReadString(reader, 7));

    /// <summary>
    /// Ordinals follow SnapshotColumns; column 7, snapshot_hash, may be NULL.
    /// </summary>
    private static LocalSnapshotRecord ReadSnapshot(SqliteDataReader reader) =>
        new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
            reader.GetBoolean(5), ReadTime(reader, 6), ReadString(reader, 7));

    /// <summary>
    /// Ordinals follow DraftColumns; column 10, integrity_error, may be NULL.
    /// </summary>
    private static LocalEngineeringCodeDraftRecord ReadDraft(SqliteDataReader reader) =>
        new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
            reader.GetString(5), reader.GetString(6), reader.GetString(7), reader.GetInt32(8), ReadTime(reader, 9), ReadString(reader, 10));

    /// <summary>
    /// Expects rows of a text key and a count. The callers' GROUP BY keeps the keys unique, as
    /// ToDictionary requires, and ordinal comparison makes case matter.
    /// </summary>
    private async Task<Dictionary<string, int>> CountByAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] values) =>
        (await QueryAsync(sql, reader => (Key: reader.GetString(0), Count: reader.GetInt32(1)), cancellationToken, values))
            .ToDictionary(item => item.Key, item => item.Count, StringComparer.Ordinal);

    /// <summary>
    /// The caller owns the opened connection and must dispose it.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Opens a connection just for this statement and returns the number of rows changed.
    /// </summary>
    internal async Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] values)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        return await ExecuteAsync(connection, sql, cancellationToken, values);
    }

    /// <summary>
    /// Runs on the given connection, so the statement takes part in any transaction open on it.
    /// </summary>
    private static async Task<int> ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] values)
    {
        await using var command = CreateCommand(connection, sql, values);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Opens a connection just for this query and closes it once all rows are read.
    /// </summary>
    internal async Task<IReadOnlyList<T>> QueryAsync<T>(string sql, Func<SqliteDataReader, T> read, CancellationToken cancellationToken, params (string Name, object? Value)[] values)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        return await QueryAsync(connection, sql, read, cancellationToken, values);
    }

    /// <summary>
    /// All rows are read into a list before the reader and connection are disposed. read must copy
    /// values out of the current row, because the reader moves on to the next.
    /// </summary>
    private static async Task<IReadOnlyList<T>> QueryAsync<T>(
        SqliteConnection connection,
        string sql,
        Func<SqliteDataReader, T> read,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] values)
    {
        await using var command = CreateCommand(connection, sql, values);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<T>();
        while (await reader.ReadAsync(cancellationToken))
            result.Add(read(reader));
        return result;
    }

    /// <summary>
    /// Commands join the connection's open transaction, if any, as Microsoft.Data.Sqlite requires.
    /// </summary>
    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, (string Name, object? Value)[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Converts to UTC and writes the round-trip format, which for UTC is fixed width with seven
    /// fraction digits and a trailing Z, so comparing the text compares the instants. The original
    /// offset is dropped: a time at +02:00 is stored as the same instant in UTC.
    /// </summary>
    internal static string Time(DateTimeOffset value) => value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind reads the trailing Z as UTC, so the result has offset zero whatever offset was
    /// saved.
    /// </summary>
    internal static DateTimeOffset ReadTime(SqliteDataReader reader, int ordinal) =>
        DateTimeOffset.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Gives null for a NULL column instead of parsing it.
    /// </summary>
    private static DateTimeOffset? ReadTimeOrNull(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : ReadTime(reader, ordinal);

    /// <summary>
    /// Maps SQL NULL to null, so nullable text columns need no separate check at each call.
    /// </summary>
    internal static string? ReadString(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
}
