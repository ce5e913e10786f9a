/*
 * Exercises SqliteWorkspaceStore against a real SQLite file. It covers tasks, plans and approvals,
 * conversations with their messages and code drafts, asset candidates, the outbox lease, retry and
 * dead-letter cycle, transaction transitions, finalized execution evidence, encrypted evidence and
 * the recovery report on open. Each test instance opens a fresh store in its constructor, which is
 * why RecoveryReport starts as CREATED. Some tests open a second store or a raw SqliteConnection
 * on the same file to set up states directly. Dispose clears SQLite's connection pools before
 * deleting the directory, because pooled connections keep the database file open.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Domain;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.Security;

namespace Zenrerio.Persistence.Tests;

public sealed class WorkspaceStoreTests : IDisposable
{
    /// <summary>
    /// Every timestamp in the tests is derived from this fixed instant, so ordering and expiry
    /// checks are deterministic.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 3, 1, 8, 0, 0, TimeSpan.FromHours(8));
    /// <summary>
    /// Nothing in the test creates this directory, yet Dispose deletes it, so the store is expected
    /// to create it when it opens the database.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "zenrerio-persistence-" + Guid.NewGuid().ToString("N"));
    private readonly SqliteWorkspaceStore _store;
    private readonly CancellationToken _ct = CancellationToken.None;

    public WorkspaceStoreTests()
    {
        _store = new SqliteWorkspaceStore(DatabasePath);
    }

    private string DatabasePath => Path.Combine(_directory, "workspace.db");

    public void Dispose()
    {
        // Without clearing the pools, an idle pooled connection can still hold the database file
        // and the directory delete can fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task TaskPlanAndApprovalAreStoredAndTheValidApprovalIsBoundToPlanHashAndTime()
    {
        // task-old is COMPLETED and older, so it counts in the progress facts but falls outside
        // the one-item RecentTasks list below.
        await _store.SaveTaskAsync(new LocalTaskRecord("task-old", "p1", "COMPLETED", 1, T0, T0), _ct);
        var task = new LocalTaskRecord("task-1", "p1", "WAITING_MODEL", 2, T0, T0.AddMinutes(1));
        await _store.SaveTaskAsync(task, _ct);
        // Saving the same TaskId again replaces the row: the facts below still count two tasks,
        // and the summary returns the PLAN_REVIEW version.
        await _store.SaveTaskAsync(task with { Status = "PLAN_REVIEW", UpdatedAt = T0.AddMinutes(2) }, _ct);
        var plan = new LocalPlanRecord("plan-1", "task-1", 1, "sha256:a", "{}", "CANDIDATE", T0);
        await _store.SavePlanAsync(plan, _ct);
        // plan-2 belongs to the same task but is REJECTED, so it is left out of ActivePlans and
        // counted in RejectedPlans.
        await _store.SavePlanAsync(plan with { PlanId = "plan-2", Status = "REJECTED" }, _ct);

        Assert.Equal(plan, await _store.GetPlanAsync("plan-1", _ct));
        Assert.Null(await _store.GetPlanAsync("missing", _ct));
        var summary = await _store.GetWorkspaceSummaryAsync("p1", limit: 1, _ct);
        // With limit 1, only the most recently updated task (task-1 at T0+2) is returned.
        Assert.Equal([task with { Status = "PLAN_REVIEW", UpdatedAt = T0.AddMinutes(2) }], summary.RecentTasks);
        Assert.Equal(["plan-1"], summary.ActivePlans.Select(item => item.PlanId));
        // Plans carry no project id, yet the summary scopes them by project through their task, so
        // project "other" sees no plans.
        Assert.Empty((await _store.GetWorkspaceSummaryAsync("other", 10, _ct)).ActivePlans);
        var facts = await _store.GetEngineeringProgressFactsAsync("p1", _ct);
        // Expected counts: two tasks, one COMPLETED (task-old), one active (task-1 in
        // PLAN_REVIEW), one CANDIDATE plan (plan-1) and one REJECTED plan (plan-2).
        Assert.Equal((2, 1, 1, 1, 1), (facts.TotalTasks, facts.CompletedTasks, facts.ActiveTasks, facts.CandidatePlans, facts.RejectedPlans));

        // Re-saving plan-1 as APPROVED replaces it in place, and the plan stays in ActivePlans
        // with its new status.
        await _store.SavePlanAsync(plan with { Status = "APPROVED" }, _ct);
        var approval = new LocalApprovalRecord("approval-1", "plan-1", 1, "sha256:a", "sha256:f", "APPROVE", "user", "sig", T0, T0.AddMinutes(10));
        await _store.SaveApprovalAsync(approval, _ct);
        // The lookup at T0+5 falls inside the approval's window from T0 to T0+10, and the plan
        // hash matches, so the approval is returned.
        Assert.Equal(approval, await _store.GetValidApprovalAsync("plan-1", "sha256:a", T0.AddMinutes(5), _ct));
        Assert.Equal("APPROVED", (await _store.GetWorkspaceSummaryAsync("p1", 1, _ct)).ActivePlans.Single().Status);
        // A different plan hash finds no approval, so changing the plan invalidates its approval.
        Assert.Null(await _store.GetValidApprovalAsync("plan-1", "sha256:changed", T0.AddMinutes(5), _ct));
        // At exactly T0+10 the approval counts as expired, so the expiry bound is exclusive.
        Assert.Null(await _store.GetValidApprovalAsync("plan-1", "sha256:a", T0.AddMinutes(10), _ct));
    }

    [Fact]
    public async Task ConversationKeepsItsMessagesInOrderAndItsDeleteReturnsItsDrafts()
    {
        await _store.SaveAgentConversationAsync(new LocalAgentConversationRecord("c1", "p1", "新对话", T0, T0), _ct);
        await _store.SaveAgentConversationAsync(new LocalAgentConversationRecord("c2", "p1", "other", T0, T0), _ct);
        // m1 and m2 share a timestamp, so the expected m1-then-m2 order needs a tie-break beyond
        // CreatedAt.
        await _store.SaveAgentMessageAsync("p1", new LocalAgentMessageRecord("m1", "c1", "user", "question", "task-1", null, T0.AddMinutes(1)), _ct);
        await _store.SaveAgentMessageAsync("p1", new LocalAgentMessageRecord("m2", "c1", "assistant", "answer", "task-1", "{}", T0.AddMinutes(1)), _ct);
        await _store.SaveAgentMessageAsync("p1", new LocalAgentMessageRecord("m3", "c1", "user", "again", null, null, T0.AddMinutes(2)), _ct);
        var draft = new LocalEngineeringCodeDraftRecord("draft-1", "p1", "c1", "m2", "/drafts/draft-1", "{}", "sha256:m", "PASSED", 0, T0);
        await _store.SaveEngineeringCodeDraftAsync(draft, _ct);
        await _store.SaveEngineeringCodeDraftAsync(draft with { DraftId = "draft-2", ConversationId = "c2" }, _ct);

        // A limit of 2 returns the newest two messages, still in ascending order, so the store
        // keeps the tail in chronological order.
        Assert.Equal(["m2", "m3"], (await _store.GetAgentMessagesAsync("p1", "c1", 2, _ct)).Select(item => item.MessageId));
        Assert.Equal(["m1", "m2", "m3"], (await _store.GetAgentMessagesAsync("p1", "c1", 10, _ct)).Select(item => item.MessageId));
        // Messages are filtered by project as well as by conversation.
        Assert.Empty(await _store.GetAgentMessagesAsync("other-project", "c1", 10, _ct));
        // c1 was saved with UpdatedAt T0, and saving its messages moved that to m3's time (T0+2),
        // which puts it first in the list.
        Assert.Equal(T0.AddMinutes(2), (await _store.GetAgentConversationsAsync("p1", 10, _ct)).First().UpdatedAt);

        // Deleting under the wrong project reports Deleted false, and the later successful delete
        // shows that c1 survived it.
        Assert.False((await _store.DeleteAgentConversationAsync("other-project", "c1", _ct)).Deleted);
        var deletion = await _store.DeleteAgentConversationAsync("p1", "c1", _ct);
        Assert.True(deletion.Deleted);
        // The deletion returns only the drafts tied to c1; draft-2 in c2 stays stored.
        Assert.Equal([draft], deletion.EngineeringCodeDrafts);
        Assert.Empty(await _store.GetAgentMessagesAsync("p1", "c1", 10, _ct));
        Assert.Equal(["draft-2"], (await _store.GetEngineeringCodeDraftsAsync("p1", 10, _ct)).Select(item => item.DraftId));
        Assert.Equal(["c2"], (await _store.GetAgentConversationsAsync("p1", 10, _ct)).Select(item => item.ConversationId));
        // Repeating the delete is a no-op: it reports Deleted false and returns no drafts.
        var again = await _store.DeleteAgentConversationAsync("p1", "c1", _ct);
        Assert.False(again.Deleted);
        Assert.Empty(again.EngineeringCodeDrafts);
    }

    [Fact]
    public async Task AssetCandidateIsUpsertedById()
    {
        var candidate = new LocalAssetCandidateRecord("cand-1", "p1", "Motor", "FB", "S7-1500", "src/motor.scl", "{}", "PREPARED", null, null, null, T0, T0);
        await _store.SaveAssetCandidateAsync(candidate, _ct);
        // The same CandidateId with a new status and cloud response replaces the row, so the list
        // holds only the submitted version.
        var submitted = candidate with { Status = "SUBMITTED", CloudResponseJson = "{\"id\":1}", UpdatedAt = T0.AddMinutes(1) };
        await _store.SaveAssetCandidateAsync(submitted, _ct);

        Assert.Equal([submitted], await _store.GetAssetCandidatesAsync("p1", 100, _ct));
        Assert.Empty(await _store.GetAssetCandidatesAsync("p2", 100, _ct));
    }

    [Fact]
    public async Task OutboxIsClaimedWithALeaseSentRetriedDeadLetteredAndRequeued()
    {
        await _store.EnqueueOutboxAsync("TOOL_RESULT", "task-1", "{\"a\":1}", _ct);
        await _store.EnqueueOutboxAsync("PLAN_EVENT", "tx-1", "{\"b\":2}", _ct);

        // Claims hand out rows oldest first with a five-minute lease and a ClaimToken; while the
        // lease holds, later claims skip the row, which is why the third claim is empty.
        var first = Assert.Single(await _store.ClaimPendingOutboxAsync(1, TimeSpan.FromMinutes(5), _ct));
        Assert.Equal(("TOOL_RESULT", 0), (first.MessageType, first.Attempt));
        var second = Assert.Single(await _store.ClaimPendingOutboxAsync(10, TimeSpan.FromMinutes(5), _ct));
        Assert.Equal("PLAN_EVENT", second.MessageType);
        Assert.Empty(await _store.ClaimPendingOutboxAsync(10, TimeSpan.FromMinutes(5), _ct));

        // Marking a row sent needs its matching token and succeeds only once; the repeated call
        // with the same token returns false.
        Assert.False(await _store.MarkOutboxSentAsync(first.Id, "wrong-token", _ct));
        Assert.True(await _store.MarkOutboxSentAsync(first.Id, first.ClaimToken!, _ct));
        Assert.False(await _store.MarkOutboxSentAsync(first.Id, first.ClaimToken!, _ct));

        var failure = new OutboxFailure("CLOUD_UNAVAILABLE", "503", Retryable: true);
        // The arguments are a maximum of 2 attempts and a retry in one hour. The row's Attempt
        // becomes 1, the error code is recorded, the claim token is cleared and the row stays
        // pending but cannot be claimed before next_attempt_at.
        Assert.True(await _store.MarkOutboxAttemptFailedAsync(second.Id, second.ClaimToken!, 2, DateTimeOffset.UtcNow.AddHours(1), failure, _ct));
        var waiting = Assert.Single(await _store.ReadPendingOutboxAsync(10, _ct));
        Assert.Equal((1, "CLOUD_UNAVAILABLE", (string?)null), (waiting.Attempt, waiting.LastErrorCode, waiting.ClaimToken));
        Assert.Empty(await _store.ClaimPendingOutboxAsync(10, TimeSpan.FromMinutes(5), _ct));

        // This call uses a token that was already cleared, and its result is not asserted; the row
        // must still be pending afterwards.
        await _store.MarkOutboxAttemptFailedAsync(second.Id, second.ClaimToken!, 2, DateTimeOffset.UtcNow, failure, _ct);
        Assert.Single(await _store.ReadPendingOutboxAsync(10, _ct));
        // The raw UPDATE clears next_attempt_at so the row can be claimed now rather than after
        // the one-hour backoff.
        await using (var connection = new SqliteConnection($"Data Source={DatabasePath}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE outbox SET next_attempt_at = NULL";
            command.ExecuteNonQuery();
        }
        var retry = Assert.Single(await _store.ClaimPendingOutboxAsync(10, TimeSpan.FromMinutes(5), _ct));
        // This failure brings Attempt to 2, reaching the maximum of 2, so the row moves to dead
        // letter instead of back to pending.
        Assert.True(await _store.MarkOutboxAttemptFailedAsync(retry.Id, retry.ClaimToken!, 2, DateTimeOffset.UtcNow, failure, _ct));
        Assert.Empty(await _store.ReadPendingOutboxAsync(10, _ct));
        var dead = Assert.Single(await _store.ReadDeadLetterOutboxAsync(10, _ct));
        Assert.Equal((2, true), (dead.Attempt, dead.DeadLetteredAt is not null));
        var summary = await _store.GetWorkspaceSummaryAsync("p1", 1, _ct);
        // The p1 summary counts the dead-lettered row even though the enqueue calls took no
        // project id.
        Assert.Equal((0, 1), (summary.PendingOutboxCount, summary.DeadLetterOutboxCount));

        // Requeueing succeeds once per dead-lettered row; the second call finds nothing to
        // requeue.
        Assert.True(await _store.RequeueDeadLetterAsync(dead.Id, _ct));
        Assert.False(await _store.RequeueDeadLetterAsync(dead.Id, _ct));
        var requeued = Assert.Single(await _store.ClaimPendingOutboxAsync(10, TimeSpan.FromMinutes(5), _ct));
        // A maximum of 10 attempts would still allow retries, but a non-retryable failure sends
        // the row straight to dead letter.
        Assert.True(await _store.MarkOutboxAttemptFailedAsync(requeued.Id, requeued.ClaimToken!, 10, DateTimeOffset.UtcNow, failure with { Retryable = false }, _ct));
        Assert.Single(await _store.ReadDeadLetterOutboxAsync(10, _ct));
    }

    [Fact]
    public async Task StaleTransactionTransitionIsRefusedAndTheRowKeepsItsState()
    {
        // A newly initialized transaction starts in VALIDATING.
        await _store.InitializeTransactionAsync("tx-1", "plan-1", 1, _ct);
        Assert.Null(await _store.GetTransactionAsync("missing", _ct));
        Assert.Equal(new LocalTransactionRecord("tx-1", "plan-1", 1, "VALIDATING"), await _store.GetTransactionAsync("tx-1", _ct));

        await _store.TransitionTransactionAsync("tx-1", TransactionStatus.Validating, TransactionStatus.Ready, _ct);
        await _store.TransitionTransactionAsync("tx-1", TransactionStatus.Ready, TransactionStatus.Executing, _ct);
        await _store.TransitionTransactionAsync("tx-1", TransactionStatus.Executing, TransactionStatus.RollingBack, _ct);
        // A transition whose expected current state differs from the stored state throws, as does
        // one for an unknown id, and the row keeps ROLLING_BACK.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _store.TransitionTransactionAsync("tx-1", TransactionStatus.Executing, TransactionStatus.Committed, _ct));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _store.TransitionTransactionAsync("missing", TransactionStatus.Validating, TransactionStatus.Ready, _ct));
        Assert.Equal("ROLLING_BACK", (await _store.GetTransactionAsync("tx-1", _ct))!.Status);
        // ROLLING_BACK still counts as an active transaction for plan-1 version 1, and
        // ROLLBACK_FAILED no longer does.
        Assert.NotNull(await _store.GetActiveTransactionForPlanAsync("plan-1", 1, _ct));
        await _store.TransitionTransactionAsync("tx-1", TransactionStatus.RollingBack, TransactionStatus.RollbackFailed, _ct);
        Assert.Equal("ROLLBACK_FAILED", (await _store.GetTransactionAsync("tx-1", _ct))!.Status);
        Assert.Null(await _store.GetActiveTransactionForPlanAsync("plan-1", 1, _ct));
    }

    [Fact]
    public async Task FinalizedExecutionWritesItsOutboxRowsAndHistoryChecksTheEvidence()
    {
        await _store.SaveTaskAsync(new LocalTaskRecord("task-1", "p1", "FAILED", 1, T0, T0), _ct);
        await _store.SavePlanAsync(new LocalPlanRecord("plan-1", "task-1", 1, "sha256:a", "{}", "APPROVED", T0), _ct);
        await _store.InitializeTransactionAsync("tx-1", "plan-1", 1, _ct);
        // The transition from Validating straight to Failed is accepted.
        await _store.TransitionTransactionAsync("tx-1", TransactionStatus.Validating, TransactionStatus.Failed, _ct);
        var fingerprint = "sha256:" + new string('0', 64);
        // The report holds one ERROR diagnostic, and the same key id "key-1" is given to both the
        // report builder and the diff evidence.
        var report = CompileReportBuilder.Build("report-1", "plan-1", 1, "tx-1", new CompileTarget("BLOCK_SET", ["FB1"]),
            new TiaRuntimeDescriptor("V20", "20", "1", "20.0.1", "rt", new Dictionary<string, IReadOnlyList<string>>()),
            [new CompileDiagnostic("d1", "ERROR", "E1", "broken", "FB1", "line 1")], fingerprint, "key-1");
        var diff = LocalFinalDiffEvidence.Create("tx-1", fingerprint, fingerprint, true, 0, [], T0, "key-1") with { Signature = "sig" };
        // The outbox submissions are stored together with the evidence and come back as pending
        // rows in the order given.
        await _store.FinalizeExecutionAsync("p1", new LocalExecutionEvidenceRecord("tx-1", "COMPILE_FAILED", report, diff, T0), _ct,
            [new LocalOutboxSubmission("COMPILE_REPORT", "task-1", "{}"), new LocalOutboxSubmission("REPAIR_REQUEST", "task-1", "{}")]);

        var intact = Assert.Single(await _store.GetExecutionHistoryAsync("p1", 10, _ct));
        // Reading history re-checks the stored evidence, which is reported valid with no error.
        Assert.Equal(("COMPILE_FAILED", true, (string?)null), (intact.Outcome, intact.EvidenceIntegrityValid, intact.EvidenceError));
        Assert.Equal(report.ReportHash, intact.CompileReport!.ReportHash);
        Assert.Equal(["COMPILE_REPORT", "REPAIR_REQUEST"], (await _store.ReadPendingOutboxAsync(10, _ct)).Select(item => item.MessageType));
        // The COMPILE_FAILED outcome counts once in the progress facts.
        Assert.Equal(1, (await _store.GetEngineeringProgressFactsAsync("p1", _ct)).CompileFailureCount);

        // Finalizing tx-1 again replaces its evidence, since history still has a single row.
        // ErrorCount is changed after the report was built and its ReportHash is kept, so history
        // reports the evidence invalid with an error.
        await _store.FinalizeExecutionAsync("p1", new LocalExecutionEvidenceRecord("tx-1", "COMPILE_FAILED", report with { ErrorCount = 0 }, diff, T0), _ct);
        var tampered = Assert.Single(await _store.GetExecutionHistoryAsync("p1", 10, _ct));
        Assert.Equal((true, false), (tampered.HasEvidence, tampered.EvidenceIntegrityValid));
        Assert.NotNull(tampered.EvidenceError);
    }

    [Fact]
    public async Task EvidenceIsStoredProtectedAndReadBackOnlyForItsVersion()
    {
        // Each run uses a fresh random 32-byte key for the AES-GCM protector that the evidence
        // store applies to content.
        using var protector = new AesGcmPayloadProtector(RandomNumberGenerator.GetBytes(32));
        var evidenceStore = new SqliteEvidenceStore(_store, protector);
        var content = Encoding.UTF8.GetBytes("{\"project\":\"secret-line\"}");
        var evidence = new LocalEvidence("ev-1", "p1", 2, "TIA_PROJECT_SUMMARY", "sha256:c", "{\"task_id\":\"t\"}", "engineering_project_metadata", content, T0);
        await evidenceStore.SaveAsync(evidence, _ct);

        // Reads must match project, evidence id and version; another version or another project
        // returns null.
        var read = await evidenceStore.GetAsync("p1", "ev-1", 2, _ct);
        Assert.NotNull(read);
        Assert.Equal(content, read.Content);
        Assert.Equal(evidence with { Content = read.Content }, read);
        Assert.Null(await evidenceStore.GetAsync("p1", "ev-1", 1, _ct));
        Assert.Null(await evidenceStore.GetAsync("p2", "ev-1", 2, _ct));
        // The plaintext must appear in neither the database file nor its write-ahead log, because
        // recent writes may still be held only in the -wal file.
        Assert.DoesNotContain("secret-line", Encoding.UTF8.GetString(File.ReadAllBytes(DatabasePath)) + ReadWal());
    }

    [Fact]
    public async Task OpeningReportsCreatedHealthyOrQuarantined()
    {
        Assert.Equal("CREATED", _store.RecoveryReport.Status);
        await _store.SaveTaskAsync(new LocalTaskRecord("task-1", "p1", "COMPLETED", 1, T0, T0), _ct);
        // Opening a second store on the existing file reports HEALTHY.
        Assert.Equal("HEALTHY", new SqliteWorkspaceStore(DatabasePath).RecoveryReport.Status);

        // Pools are cleared so no pooled connection still holds the file while it is overwritten.
        SqliteConnection.ClearAllPools();
        // 4096 bytes of 'x' replace the file, so it is no longer a SQLite database, and the WAL is
        // removed so it cannot supply pages on open.
        File.WriteAllBytes(DatabasePath, Encoding.ASCII.GetBytes(new string('x', 4096)));
        File.Delete(DatabasePath + "-wal");
        var reopened = new SqliteWorkspaceStore(DatabasePath);
        // The damaged file is kept in the quarantine directory under its original name, and the
        // store carries on with an empty database, so no tasks are found.
        Assert.Equal("QUARANTINED", reopened.RecoveryReport.Status);
        Assert.True(File.Exists(Path.Combine(reopened.RecoveryReport.QuarantineDirectory!, "workspace.db")));
        Assert.Empty((await reopened.GetWorkspaceSummaryAsync("p1", 10, _ct)).RecentTasks);
    }

    /// <summary>
    /// Returns empty text when there is no WAL file, so the assertion above works in either case.
    /// </summary>
    private string ReadWal() => File.Exists(DatabasePath + "-wal") ? Encoding.UTF8.GetString(File.ReadAllBytes(DatabasePath + "-wal")) : "";
}
