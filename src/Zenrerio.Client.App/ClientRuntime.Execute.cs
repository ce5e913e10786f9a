using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Diagnostics;
using Zenrerio.Client.Domain;
using Zenrerio.Client.Security;
using Zenrerio.Client.WorkerProtocol;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime
{
    /// <summary>
    /// 执行已审批的 Plan：重新探测工程并校验审批与 Plan，在执行日志中开启事务，写入前先做快照，
    /// 下载并校验制品，按依赖顺序执行步骤，然后编译。编译干净且后置条件成立时提交（最终 Diff 与
    /// 编译报告一并落盘并放入 Outbox）；否则回滚，编译报告放入 Outbox，编译失败时再放入修复请求。
    /// 返回该事务的本地执行记录。
    /// </summary>
    public async Task<LocalExecutionHistoryRecord> ExecutePlanAsync(string planId, int expectedPlanVersion, string expectedPlanHash)
    {
        using var operation = EnterOperation();
        var cancellationToken = _shutdown.Token;
        var plan = await LoadCurrentPlanForActionAsync(planId, expectedPlanVersion, expectedPlanHash, "APPROVED", cancellationToken);
        var signer = _approvalSigner ?? throw new InvalidOperationException("审批签名密钥尚未初始化。");
        var probe = await ProbeProjectAsync("execute_" + plan.TaskId, cancellationToken);
        var fingerprintBefore = probe.ProjectFingerprint;
        var now = DateTimeOffset.UtcNow;
        var approval = await _workspace.GetValidApprovalAsync(plan.PlanId, plan.PlanHash, now, cancellationToken);
        if (approval is null || !new ApprovalAuthorizationService(signer).Verify(approval, fingerprintBefore, now))
        {
            throw new InvalidOperationException("Plan 没有对当前工程有效的审批，请重新审批。");
        }
        var document = EngineeringPlanDocument.Parse(plan.PayloadJson);
        var binding = await LoadPlanBindingAsync(plan, fingerprintBefore, cancellationToken);
        var conditions = await CollectConditionEvidenceAsync(document.Plan, false, fingerprintBefore, binding.ContextVersion, probe.Capabilities, approvalPresent: true, cancellationToken);
        var validation = ValidateLocalPlan(plan, fingerprintBefore, probe.Capabilities, conditions, binding);
        if (!validation.IsValid)
        {
            throw new InvalidOperationException("Plan 未通过本地校验：" + string.Join("；", validation.Issues.Select(issue => issue.Message)));
        }
        var steps = OrderSteps(document.Plan.Steps);
        var runtime = BuildTiaRuntimeDescriptor(probe.Runtime);

        // A repair plan runs under the transaction attempt id its repair request announced.
        var transactionId = plan.TransactionAttemptId ?? $"tx_{Guid.NewGuid():N}";
        await _journal.InitializeTransactionAsync(transactionId, plan.PlanId, plan.PlanVersion, cancellationToken);
        await _journal.TransitionTransactionAsync(transactionId, TransactionStatus.Validating, TransactionStatus.Ready, cancellationToken);
        var status = TransactionStatus.Ready;
        async Task MoveAsync(TransactionStatus next)
        {
            await _journal.TransitionTransactionAsync(transactionId, status, next, cancellationToken);
            status = next;
        }

        var fingerprint = fingerprintBefore;
        var snapshotPath = GetSnapshotPath(transactionId);
        string outcome;
        try
        {
            var snapshotResult = await ExecuteWorkerCommandAsync(transactionId, "snapshot", "tia.snapshot.create",
                new Dictionary<string, JsonElement> { ["snapshot_path"] = JsonSerializer.SerializeToElement(snapshotPath) },
                fingerprint, 300, cancellationToken);
            EnsureWorkerSuccess(snapshotResult, "TIA 执行前快照失败。");
            snapshotPath = ReadOutputString(snapshotResult, "snapshot_path") ?? snapshotPath;
            var snapshot = new LocalSnapshotRecord(
                ReadOutputString(snapshotResult, "snapshot_id") ?? transactionId,
                transactionId,
                fingerprintBefore,
                ReadOutputString(snapshotResult, "object_manifest_hash") ?? string.Empty,
                snapshotPath,
                TryReadOutputBool(snapshotResult, "verified", out var verified) && verified,
                DateTimeOffset.UtcNow,
                ReadOutputString(snapshotResult, "snapshot_hash"));
            await _workspace.SaveSnapshotAsync(snapshot, cancellationToken);
            var artifactPaths = await DownloadPlanArtifactsAsync(document.Plan, fingerprintBefore, runtime, approvalVerified: true, cancellationToken);

            await MoveAsync(TransactionStatus.Executing);
            foreach (var step in steps)
            {
                var decision = await _journal.TryStartStepAsync(transactionId, step.StepId, step.IdempotencyKey, cancellationToken);
                if (decision == StepStartDecision.AlreadyCompleted)
                {
                    fingerprint = (await _journal.GetCompletedStepResultAsync(transactionId, step.StepId, cancellationToken)).ProjectFingerprintAfter ?? fingerprint;
                    continue;
                }
                if (decision != StepStartDecision.Started)
                {
                    throw new InvalidOperationException($"Step {step.StepId} 的上次结果不确定，需要先对账。");
                }

                var arguments = step.Arguments.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
                BindArtifactArguments(arguments, step, artifactPaths);
                WorkerResult? result = null;
                string? error = null;
                try
                {
                    result = await ExecuteWorkerCommandAsync(transactionId, step.StepId, step.CapabilityName, arguments, fingerprint, step.TimeoutSeconds, cancellationToken);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    error = exception.GetType().Name + ": " + exception.Message;
                }
                // Without a worker answer the step's effect is unknown, so it is marked for
                // reconciliation rather than as a clean failure.
                if (result is not { Success: true })
                {
                    await _journal.MarkStepFailedAsync(transactionId, step.StepId, result?.ErrorCode ?? "TIA_STEP_FAILED", result is null, cancellationToken);
                    throw new InvalidOperationException($"Step {step.StepId} 执行失败：" + (error ?? $"{result!.ErrorCode}: {result.ErrorMessage}"));
                }

                fingerprint = result.ProjectFingerprintAfter ?? fingerprint;
                var planEvent = new PlanEvent
                {
                    EventId = $"event_{transactionId}_{step.StepId}",
                    TaskId = plan.TaskId,
                    PlanId = plan.PlanId,
                    TransactionId = transactionId,
                    EventSeq = await _journal.NextEventSequenceAsync(plan.TaskId, cancellationToken),
                    EventType = "plan.step.completed",
                    Payload = new Dictionary<string, object?>
                    {
                        ["step_id"] = step.StepId,
                        ["capability_name"] = step.CapabilityName,
                        ["result_hash"] = result.ResultHash,
                        ["project_fingerprint_after"] = result.ProjectFingerprintAfter
                    },
                    CreatedAt = DateTimeOffset.UtcNow
                };
                await _journal.CompleteStepAndEnqueueAsync(transactionId, step.StepId, result, JsonSerializer.Serialize(planEvent, ZenrerioJson.SerializerOptions), cancellationToken);
            }

            await MoveAsync(TransactionStatus.Compiling);
            var report = await CompilePlanAsync(plan, document, transactionId, fingerprint, runtime, signer, snapshotPath, cancellationToken);
            fingerprint = report.ProjectFingerprintAfter;
            outcome = "COMPILE_FAILED";
            if (report.CompileSuccess)
            {
                var observed = await CollectConditionEvidenceAsync(document.Plan, true, fingerprint, binding.ContextVersion, probe.Capabilities, approvalPresent: true, cancellationToken);
                var postconditions = document.Plan.Postconditions.Concat(document.Plan.Steps.SelectMany(step => step.Postconditions));
                outcome = ConditionObservationEvaluator.Evaluate(postconditions, observed).Count == 0 ? "COMMITTED" : "POSTCONDITION_FAILED";
            }

            var outbox = new List<LocalOutboxSubmission> { CreateCompileReportOutbox(plan.TaskId, BuildCompileReportSubmission(transactionId, report, signer)) };
            if (outcome == "COMMITTED")
            {
                var finalDiff = await BuildFinalDiffEvidenceAsync(transactionId, snapshotPath, fingerprintBefore, fingerprint, probe.Capabilities, signer, cancellationToken);
                await _workspace.FinalizeExecutionAsync(_settings.ProjectId, new LocalExecutionEvidenceRecord(transactionId, outcome, report, finalDiff, DateTimeOffset.UtcNow), cancellationToken, outbox);
                await MoveAsync(TransactionStatus.Committed);
                await _workspace.SavePlanAsync(plan with { Status = "COMMITTED" }, cancellationToken);
            }
            else
            {
                status = await TryRollbackAsync(transactionId, snapshotPath, fingerprint, cancellationToken) ? TransactionStatus.RolledBack : TransactionStatus.RollbackFailed;
                // A repair request needs a failed compile; a plan past its repair rounds still
                // keeps its compile evidence.
                if (!report.CompileSuccess)
                {
                    try
                    {
                        outbox.Add(CreateRepairRequestOutbox(plan.TaskId, CompileRepairRequestBuilder.Build(document.Plan, report, snapshot.SnapshotId)));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                await _workspace.FinalizeExecutionAsync(_settings.ProjectId, new LocalExecutionEvidenceRecord(transactionId, outcome, report, null, DateTimeOffset.UtcNow), cancellationToken, outbox);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Before the first write there is nothing to undo and the transaction just fails;
            // after it the snapshot is restored. Cancellation leaves the transaction for recovery.
            var rolledBack = status is TransactionStatus.Executing or TransactionStatus.Compiling
                && await TryRollbackAsync(transactionId, snapshotPath, fingerprint, CancellationToken.None);
            if (status is TransactionStatus.Ready)
            {
                await _journal.TransitionTransactionAsync(transactionId, status, TransactionStatus.Failed, CancellationToken.None);
            }
            throw new InvalidOperationException($"Plan 执行失败，事务 {transactionId}{(rolledBack ? " 已回滚" : string.Empty)}：{exception.Message}", exception);
        }

        await _auditLog.AppendAsync(new AuditEvent(DateTimeOffset.UtcNow, outcome == "COMMITTED" ? "INFO" : "WARNING", "plan.executed", plan.TaskId, plan.PlanId, transactionId, null,
            new Dictionary<string, object?> { ["outcome"] = outcome, ["transaction_status"] = status.ToString() }), cancellationToken);
        return (await _workspace.GetExecutionHistoryAsync(_settings.ProjectId, 20, cancellationToken))
            .First(item => string.Equals(item.TransactionId, transactionId, StringComparison.Ordinal));
    }
}
