/*
 * This part of ClientRuntime answers evidence tool calls, approves engineering plans, and checks
 * the local side of worker-run transactions. An evidence request is answered only when the
 * fragment is listed in the current context manifest and its version, hash and locator all match
 * the stored copy. ApproveAsync loads the plan, probes the project, validates the plan locally,
 * signs a ten-minute approval, saves it, marks the plan APPROVED and writes an audit event. Worker
 * commands go over a named pipe after their project arguments are pinned to the active settings.
 * Helpers read worker output, build signed final-diff evidence, and confine recovery snapshots to
 * the workspace or project roots with no reparse points along the path.
 */
using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Diagnostics;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.Security;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime : IAsyncDisposable
{
    /// <summary>
    /// Store for approvals and plan records, and the workspace summary from which active plans are
    /// looked up.
    /// </summary>
    private readonly SqliteWorkspaceStore _workspace;
    /// <summary>
    /// When this is null, evidence tool calls return an EVIDENCE_STORE_UNAVAILABLE failure result
    /// instead of throwing.
    /// </summary>
    private IEvidenceStore? _evidenceStore;
    private readonly JsonLineAuditLog _auditLog;
    /// <summary>
    /// Must be set before ApproveAsync runs; if it is null, approval throws after the plan has been
    /// loaded but before anything is saved.
    /// </summary>
    private EcdsaP256PayloadSigner? _approvalSigner;
    /// <summary>
    /// ApproveAsync passes this token to every step it awaits.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Source of the tenant, user, session, device, project id, project path and pipe name used
    /// throughout this file.
    /// </summary>
    private ClientSettings _settings;

    /// <summary>
    /// Used as the fallback snapshot root and is always one of the allowed recovery snapshot roots.
    /// </summary>
    public string WorkspacePath { get; }

    /// <summary>
    /// 搜索本地 Evidence，但仅属于当前 Context Manifest 的片段可以被读取。
    /// </summary>
    private async Task<ToolResultRequest> ExecuteLocalEvidenceToolCallAsync(
        string taskId,
        CloudToolCall call,
        ComputedLocalContext context,
        CancellationToken cancellationToken)
    {
        if (_evidenceStore is null)
        {
            return FailedToolResult(taskId, call.ResponseId, call.ToolCallId, "EVIDENCE_STORE_UNAVAILABLE", "Local Evidence is unavailable on this Client.");
        }

        // All five arguments are required, and each string must be non-blank. The reason argument
        // is only checked for presence; its value is discarded.
        if (!TryReadString(call.Arguments, "evidence_id", out var evidenceId)
            || !TryReadString(call.Arguments, "expected_hash", out var expectedHash)
            || !TryReadInt(call.Arguments, "source_version", out var sourceVersion)
            || !call.Arguments.TryGetValue("locator", out var locatorNode)
            || locatorNode.ValueKind != JsonValueKind.Object
            || !TryReadString(call.Arguments, "reason", out _))
        {
            return FailedToolResult(taskId, call.ResponseId, call.ToolCallId, "EVIDENCE_ARGUMENT_INVALID", "Evidence tool requires evidence_id, expected_hash, source_version, locator and reason.");
        }

        // Id and version must both match (id compared ordinally), so a manifest entry with the
        // same id but another version does not qualify.
        var allowed = context.Manifest.EvidenceRefs.FirstOrDefault(item =>
            string.Equals(item.EvidenceId, evidenceId, StringComparison.Ordinal) &&
            item.Version == sourceVersion);
        // The caller's hash is compared against the manifest entry here and against the stored
        // fragment below, so all three values must agree.
        if (allowed is null || !string.Equals(allowed.Hash, expectedHash, StringComparison.Ordinal))
        {
            return FailedToolResult(taskId, call.ResponseId, call.ToolCallId, "EVIDENCE_REFERENCE_MISMATCH", "Evidence is not part of the current Context or its hash/version changed.");
        }

        // A fragment that is missing, or whose stored content hash differs from the expected hash,
        // is reported as EVIDENCE_NOT_FOUND.
        var evidence = await _evidenceStore.GetAsync(_settings.ProjectId, evidenceId, sourceVersion, cancellationToken);
        if (evidence is null || !string.Equals(evidence.ContentHash, expectedHash, StringComparison.Ordinal))
        {
            return FailedToolResult(taskId, call.ResponseId, call.ToolCallId, "EVIDENCE_NOT_FOUND", "The requested local Evidence fragment was not found.");
        }

        // The root element is cloned because the JsonDocument is disposed when the using block
        // ends, and its elements are unusable after that.
        JsonElement evidenceLocator;
        try
        {
            using var document = JsonDocument.Parse(evidence.LocatorJson);
            evidenceLocator = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return FailedToolResult(taskId, call.ResponseId, call.ToolCallId, "EVIDENCE_LOCATOR_INVALID", "The stored Evidence locator is not valid JSON.");
        }
        // The stored and requested locators are compared by their ZenrerioJson.CanonicalSha256
        // values, not by raw text.
        if (ZenrerioJson.CanonicalSha256(evidenceLocator) != ZenrerioJson.CanonicalSha256(locatorNode))
        {
            return FailedToolResult(taskId, call.ResponseId, call.ToolCallId, "EVIDENCE_LOCATOR_MISMATCH", "The requested Evidence locator does not match the stored fragment.");
        }

        // The limit applies to the raw byte length before decoding: 200,000 bytes passes and
        // 200,001 bytes fails.
        if (evidence.Content.Length > 200_000)
        {
            return FailedToolResult(taskId, call.ResponseId, call.ToolCallId, "EVIDENCE_TOO_LARGE", "The requested Evidence fragment exceeds the Cloud context limit.");
        }

        // UTF8.GetString replaces invalid byte sequences with U+FFFD rather than throwing.
        var text = System.Text.Encoding.UTF8.GetString(evidence.Content);
        return new ToolResultRequest
        {
            ResponseId = call.ResponseId,
            ToolCallId = call.ToolCallId,
            ToolResultId = "result_" + call.ToolCallId,
            IdempotencyKey = taskId + ':' + call.ToolCallId + ":result",
            Status = ToolResultStatus.Success,
            Result = new Dictionary<string, object?>
            {
                ["evidence_id"] = evidence.EvidenceId,
                ["evidence_type"] = evidence.EvidenceType,
                ["version"] = evidence.Version,
                ["hash"] = evidence.ContentHash,
                ["locator"] = evidenceLocator,
                ["classification"] = evidence.Classification,
                ["content"] = text
            },
            ContextDiff = new Dictionary<string, object?>
            {
                ["context_version"] = context.Manifest.ContextVersion,
                ["context_hash"] = context.ContextHash,
                ["project_fingerprint"] = context.Manifest.ProjectFingerprint
            },
            ClientRuntimeFingerprint = Hash(typeof(ClientRuntime).Assembly.FullName ?? "Zenrerio.Client"),
            CompletedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Empty and whitespace-only strings count as missing. On failure the out value is an empty
    /// string.
    /// </summary>
    private static bool TryReadString(IReadOnlyDictionary<string, JsonElement> values, string name, out string value)
    {
        if (values.TryGetValue(name, out var element)
            && element.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(element.GetString()))
        {
            value = element.GetString()!;
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Only a JSON number that fits an int is read; a string such as "3" or null for
    /// source_version returns false.
    /// </summary>
    private static bool TryReadInt(IReadOnlyDictionary<string, JsonElement> values, string name, out int value)
    {
        if (values.TryGetValue(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Mutates the caller's dictionary. A supplied project_id or project_path that differs from the
    /// settings throws rather than being silently overridden. project_id is compared ordinally and
    /// project_path case-insensitively.
    /// </summary>
    private void AddProjectArguments(IDictionary<string, JsonElement> arguments)
    {
        if (arguments.TryGetValue("project_id", out var projectId))
        {
            if (projectId.ValueKind != JsonValueKind.String
                || !string.Equals(projectId.GetString(), _settings.ProjectId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Worker command project_id does not match the active Client project.");
            }
        }
        // The value is rewritten even when it already matched, so the element always comes from
        // the settings.
        arguments["project_id"] = JsonSerializer.SerializeToElement(_settings.ProjectId);

        if (!string.IsNullOrWhiteSpace(_settings.ProjectPath))
        {
            if (arguments.TryGetValue("project_path", out var projectPath))
            {
                if (projectPath.ValueKind != JsonValueKind.String
                    || !string.Equals(projectPath.GetString(), _settings.ProjectPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Worker command project_path does not match the active Client project.");
                }
            }
            arguments["project_path"] = JsonSerializer.SerializeToElement(_settings.ProjectPath);
            return;
        }

        // With no configured project path, any supplied project_path throws, even if it is empty.
        if (arguments.ContainsKey("project_path"))
        {
            throw new InvalidDataException("Worker command cannot supply project_path when the Client has no bound TIA project.");
        }
    }

    /// <summary>
    /// Retryable defaults to false. Failure results carry no Result, ContextDiff or runtime
    /// fingerprint.
    /// </summary>
    private static ToolResultRequest FailedToolResult(string taskId, string responseId, string toolCallId, string code, string message, bool retryable = false)
    {
        return new ToolResultRequest
        {
            ResponseId = responseId,
            ToolCallId = toolCallId,
            ToolResultId = "result_" + toolCallId,
            IdempotencyKey = taskId + ':' + toolCallId + ":result",
            Status = ToolResultStatus.Failed,
            Error = new ToolResultError { Code = code, Message = message, Retryable = retryable },
            CompletedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Passing allowApproved lets an already APPROVED plan go through again, and each call creates
    /// a new approval record with a fresh id.
    /// </summary>
    public async Task ApproveAsync(string planId, int expectedPlanVersion, string expectedPlanHash)
    {
        // The scope returned by EnterOperation is held until the method returns.
        using var operation = EnterOperation();
        var plan = await LoadCurrentPlanForActionAsync(planId, expectedPlanVersion, expectedPlanHash, "CANDIDATE", _shutdown.Token, allowApproved: true);
        var approvalSigner = _approvalSigner ?? throw new InvalidOperationException("审批签名密钥尚未初始化。");
        // A fresh probe supplies the fingerprint that the conditions, validation and signed
        // approval are all bound to.
        var probe = await ProbeProjectAsync("approve_" + plan.TaskId, _shutdown.Token);
        var projectFingerprint = probe.ProjectFingerprint;
        var planDocument = EngineeringPlanDocument.Parse(plan.PayloadJson);
        var binding = await LoadPlanBindingAsync(plan, projectFingerprint, _shutdown.Token);
        // A stored binding's context version is preferred; without a binding, the plan's own
        // context reference is used.
        var contextVersion = binding?.ContextVersion ?? planDocument.Plan.ContextRef.ContextVersion;
        var conditions = await ObservePlanConditionsAsync(planDocument.Plan, projectFingerprint, contextVersion, probe.Capabilities, _shutdown.Token);
        var validation = ValidateLocalPlan(plan, projectFingerprint, probe.Capabilities, conditions, binding);
        if (!validation.IsValid)
        {
            // All validation issue messages are joined into one exception message.
            throw new InvalidOperationException("Plan 未通过本地校验：" + string.Join("；", validation.Issues.Select(issue => issue.Message)));
        }
        var now = DateTimeOffset.UtcNow;
        // The approval expires ten minutes after the same timestamp used for its creation and the
        // audit event.
        var approval = new ApprovalAuthorizationService(approvalSigner).CreateApproval(
            $"approval_{Guid.NewGuid():N}",
            plan,
            projectFingerprint,
            _settings.UserId,
            now,
            now.AddMinutes(10));
        // The approval is saved before the plan status. If the plan save fails, an approval exists
        // while the plan stays CANDIDATE, and a retry writes another approval.
        await _workspace.SaveApprovalAsync(approval, _shutdown.Token);
        await _workspace.SavePlanAsync(plan with { Status = "APPROVED" }, _shutdown.Token);
        // The audit records the OS user name as signed_by, which is separate from _settings.UserId
        // used in the approval itself.
        await _auditLog.AppendAsync(new AuditEvent(now, "INFO", "plan.approved", plan.TaskId, plan.PlanId, null, null,
            new Dictionary<string, object?> { ["signed_by"] = Environment.UserName }), _shutdown.Token);
    }

    private async Task<LocalFinalDiffEvidence> BuildFinalDiffEvidenceAsync(
        string transactionId,
        string snapshotPath,
        string projectFingerprintBefore,
        string projectFingerprintAfter,
        IReadOnlySet<string> capabilities,
        EcdsaP256PayloadSigner signer,
        CancellationToken cancellationToken)
    {
        string diffCapability;
        // When both capabilities are present, snapshot comparison is preferred over diff
        // generation.
        if (capabilities.Contains("tia.snapshot.compare"))
        {
            diffCapability = "tia.snapshot.compare";
        }
        else if (capabilities.Contains("tia.diff.generate"))
        {
            diffCapability = "tia.diff.generate";
        }
        else
        {
            throw new InvalidOperationException("当前 TIA Runtime 没有最终快照对比能力，不能提交工程事务。");
        }

        // The command is checked against the post-change fingerprint and is given a 300-second
        // timeout.
        var verification = await ExecuteWorkerCommandAsync(
            transactionId,
            $"final_diff_{Guid.NewGuid():N}",
            diffCapability,
            new Dictionary<string, JsonElement>
            {
                ["snapshot_path"] = JsonSerializer.SerializeToElement(snapshotPath)
            },
            projectFingerprintAfter,
            300,
            cancellationToken);
        EnsureWorkerSuccess(verification, "TIA 最终快照对比失败。");
        // A missing or non-boolean equal value throws, so the evidence always records a definite
        // true or false.
        if (!TryReadOutputBool(verification, "equal", out var equal))
        {
            throw new InvalidDataException("TIA 最终快照对比没有返回确定的 equal 状态。");
        }

        // Only non-blank strings are kept, up to LocalFinalDiffEvidence.MaxChangedObjects.
        var changedObjects = ReadOutputStringArray(verification, "changed_objects", LocalFinalDiffEvidence.MaxChangedObjects);
        // The worker's changed_count is preferred because the list may be truncated. For example,
        // a count of 500 with a capped list still records 500; without a count, the list length is
        // used.
        var changedCount = verification.Output is not null
            && verification.Output.TryGetValue("changed_count", out var changedCountElement)
            && changedCountElement.TryGetInt32(out var executorCount)
                ? executorCount
                : changedObjects.Count;
        var evidence = LocalFinalDiffEvidence.Create(
            transactionId,
            projectFingerprintBefore,
            projectFingerprintAfter,
            equal,
            changedCount,
            changedObjects,
            DateTimeOffset.UtcNow,
            signer.KeyId);
        // The signature is computed over the created record and then attached through a with-copy.
        return evidence with { Signature = signer.Sign(evidence, "signature").Value };
    }

    private async Task<LocalPlanRecord> LoadCurrentPlanForActionAsync(
        string planId,
        int expectedPlanVersion,
        string expectedPlanHash,
        string expectedStatus,
        CancellationToken cancellationToken,
        bool allowApproved = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(planId);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedPlanHash);

        // Only plans in the summary's ActivePlans can be found, so ended plans and plans from
        // other projects fail here.
        var summary = await _workspace.GetWorkspaceSummaryAsync(_settings.ProjectId, limit: 1, cancellationToken);
        var plan = summary.ActivePlans.SingleOrDefault(item => string.Equals(item.PlanId, planId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Plan " + planId + " 不存在、已结束或不属于当前工程。");
        // Version and hash are checked before status, so a stale caller view fails with the
        // refresh message first.
        if (plan.PlanVersion != expectedPlanVersion || !string.Equals(plan.PlanHash, expectedPlanHash, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Plan 版本或 Hash 已变化，请刷新并重新审核。");
        }
        if (!string.Equals(plan.Status, expectedStatus, StringComparison.Ordinal))
        {
            // The only exception to the status check is when the caller allows it, expects
            // CANDIDATE, and the plan is already APPROVED.
            var approvedRetry = allowApproved
                && string.Equals(expectedStatus, "CANDIDATE", StringComparison.Ordinal)
                && string.Equals(plan.Status, "APPROVED", StringComparison.Ordinal);
            if (!approvedRetry)
            {
                throw new InvalidOperationException($"Plan 当前状态为 {plan.Status}，预期状态为 {expectedStatus}。");
            }
        }

        // The built review is discarded; only an exception thrown while building it stops the
        // action.
        EngineeringPlanReviewBuilder.Build(plan);
        return plan;
    }

    private CompileReportSubmission BuildCompileReportSubmission(
        string transactionId,
        ClientCompileReport compileReport,
        EcdsaP256PayloadSigner signer)
    {
        // SignatureValid is computed by verifying the report against this signer's own key id. A
        // false result is recorded but does not stop the submission from being built.
        var attestation = new CompileReportAttestation
        {
            AttestationId = "compile-attestation_" + transactionId,
            SourceReference = "client:" + _settings.DeviceId + ':' + transactionId,
            ReportHash = compileReport.ReportHash,
            SignatureValid = signer.Verify(compileReport, new PayloadSignature(
                EcdsaP256PayloadSigner.AlgorithmName,
                signer.KeyId,
                compileReport.Signature), "signature"),
            VerifiedAt = DateTimeOffset.UtcNow
        };

        return new CompileReportSubmission(compileReport, attestation);
    }


    /// <summary>
    /// The envelope pairs the submission with the settings-derived identity and is serialized with
    /// ZenrerioJson.SerializerOptions.
    /// </summary>
    private LocalOutboxSubmission CreateCompileReportOutbox(string taskId, CompileReportSubmission submission)
    {
        return new LocalOutboxSubmission(
            "COMPILE_REPORT",
            taskId,
            JsonSerializer.Serialize(new DurableCompileReportEnvelope(CreateDurableIdentity(taskId), submission), ZenrerioJson.SerializerOptions));
    }

    private LocalOutboxSubmission CreateRepairRequestOutbox(string taskId, RepairRequestSubmission submission)
    {
        return new LocalOutboxSubmission(
            "REPAIR_REQUEST",
            taskId,
            JsonSerializer.Serialize(new DurableRepairRequestEnvelope(CreateDurableIdentity(taskId), submission), ZenrerioJson.SerializerOptions));
    }

    /// <summary>
    /// The identity comes entirely from the settings, plus the given task id.
    /// </summary>
    private DurableClientIdentity CreateDurableIdentity(string taskId)
    {
        return new DurableClientIdentity(
            _settings.TenantId,
            _settings.UserId,
            _settings.ProjectId,
            _settings.SessionId,
            taskId,
            _settings.DeviceId);
    }

    private LocalPlanValidationResult ValidateLocalPlan(
        LocalPlanRecord record,
        string projectFingerprint,
        IReadOnlySet<string>? supportedCapabilities = null,
        IReadOnlyDictionary<string, System.Text.Json.JsonElement>? observedConditionValues = null,
        PlanBinding? binding = null)
    {
        var document = EngineeringPlanDocument.Parse(record.PayloadJson);
        // Without a stored binding, the plan's own references fill every field, and ContextHash is
        // passed into both hash slots.
        var resolvedBinding = binding ?? new PlanBinding(
            record.TaskId,
            document.Plan.ContextRef.ContextId,
            document.Plan.ContextRef.ContextVersion,
            document.Plan.ContextRef.ContextHash,
            document.Plan.ContextRef.ContextHash,
            document.Plan.CapabilityManifestRef.ManifestId,
            document.Plan.CapabilityManifestRef.ManifestHash,
            document.Plan.CompatibilityResolutionRef.ResolutionId,
            document.Plan.CompatibilityResolutionRef.ResolutionHash,
            projectFingerprint);

        // PlanValidator.KnownCapabilities is used when no supported set is given, and the plan's
        // artifact ids form an ordinal set.
        var context = new PlanValidationContext(
            _settings.TenantId,
            _settings.ProjectId,
            record.TaskId,
            projectFingerprint,
            resolvedBinding.ContextVersion,
            resolvedBinding.ContextHash,
            resolvedBinding.ManifestId,
            resolvedBinding.ManifestHash,
            supportedCapabilities ?? PlanValidator.KnownCapabilities,
            DateTimeOffset.UtcNow,
            _settings.UserId,
            _settings.SessionId,
            resolvedBinding.ResolutionId,
            resolvedBinding.ResolutionHash,
            document.Plan.Artifacts.Select(item => item.ArtifactId).ToHashSet(StringComparer.Ordinal),
            observedConditionValues);

        return new PlanValidator().Validate(document, context);
    }

    private async Task<string> GetCurrentProjectFingerprintAsync(string taskId, CancellationToken cancellationToken)
    {
        var probe = await ProbeProjectAsync("fingerprint_" + taskId, cancellationToken);
        return probe.ProjectFingerprint;
    }

    private async Task<WorkerResult> ExecuteWorkerCommandAsync(
        string transactionId,
        string stepId,
        string capability,
        IDictionary<string, JsonElement> arguments,
        string expectedFingerprint,
        int timeoutSeconds,
        CancellationToken cancellationToken)
    {
        // Responses are capped at 4 × 1024 × 1024 = 4,194,304 bytes.
        const int maximumResponseBytes = 4 * 1024 * 1024;
        // Project arguments are added to the caller's dictionary before it is copied into the
        // command, so the caller sees them too.
        AddProjectArguments(arguments);
        var client = new NamedPipeTiaWorkerClient(
            _settings.WorkerPipeName,
            TimeSpan.FromSeconds(10),
            maximumResponseBytes);
        // Each call opens a new pipe client with a ten-second TimeSpan setting and sends a fresh
        // request id.
        return await client.ExecuteAsync(new WorkerCommand(
            WorkerProtocolVersions.V1,
            $"request_{Guid.NewGuid():N}",
            transactionId,
            stepId,
            capability,
            arguments.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal),
            expectedFingerprint,
            timeoutSeconds), cancellationToken);
    }

    /// <summary>
    /// The thrown message combines the caller's text with the worker's error code and error
    /// message.
    /// </summary>
    private static void EnsureWorkerSuccess(WorkerResult result, string message)
    {
        if (!result.Success)
        {
            throw new InvalidOperationException($"{message} {result.ErrorCode}: {result.ErrorMessage}");
        }
    }

    /// <summary>
    /// The root is the project path if it is an existing directory, its parent if it is an existing
    /// file, and otherwise the workspace. For example, an existing file C:\p\a.ap17 with
    /// transaction tx gives C:\p\.zenrerio\snapshots\tx.zip.
    /// </summary>
    private string GetSnapshotPath(string transactionId)
    {
        var projectPath = _settings.ProjectPath;
        var root = !string.IsNullOrWhiteSpace(projectPath) && (Directory.Exists(projectPath) || File.Exists(projectPath))
            ? Directory.Exists(projectPath) ? projectPath : Path.GetDirectoryName(projectPath)
            : WorkspacePath;

        return Path.Combine(root!, ".zenrerio", "snapshots", transactionId + ".zip");
    }

    /// <summary>
    /// Returns null when Output or the key is missing. Non-string elements are returned as their
    /// raw JSON text.
    /// </summary>
    private static string? ReadOutputString(WorkerResult result, string name)
    {
        if (result.Output is null || !result.Output.TryGetValue(name, out var element))
        {
            return null;
        }
        return element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : element.ToString();
    }

    /// <summary>
    /// Only JSON true or false counts; the strings "true" or "1" return false.
    /// </summary>
    private static bool TryReadOutputBool(WorkerResult result, string name, out bool value)
    {
        if (result.Output is not null
            && result.Output.TryGetValue(name, out var element)
            && element.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            value = element.GetBoolean();
            return true;
        }
        value = false;
        return false;
    }

    /// <summary>
    /// A missing key or non-array value yields an empty list. Non-string and blank items are
    /// skipped before the limit is applied.
    /// </summary>
    private static IReadOnlyList<string> ReadOutputStringArray(WorkerResult result, string name, int limit)
    {
        if (result.Output is null
            || !result.Output.TryGetValue(name, out var element)
            || element.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return element.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
            .Take(limit)
            .Select(item => item.GetString()!)
            .ToArray();
    }

    private string ValidateRecoverySnapshotPath(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        if (value.StartsWith("local://", StringComparison.OrdinalIgnoreCase) || !Path.IsPathRooted(value))
        {
            throw new InvalidDataException("Snapshot path is not a rooted local file.");
        }

        var fullPath = Path.GetFullPath(value);
        if (!string.Equals(Path.GetExtension(fullPath), ".zip", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Snapshot file is not a ZIP archive.");
        }

        var allowedRoots = new List<string> { Path.GetFullPath(WorkspacePath) };
        if (!string.IsNullOrWhiteSpace(_settings.ProjectPath))
        {
            var fullConfiguredPath = Path.GetFullPath(_settings.ProjectPath);
            // Unlike GetSnapshotPath, a configured path that is not an existing directory is
            // treated as a file, and its parent is allowed even if that parent does not exist.
            var projectRoot = Directory.Exists(fullConfiguredPath)
                ? fullConfiguredPath
                : Path.GetDirectoryName(fullConfiguredPath);
            if (!string.IsNullOrWhiteSpace(projectRoot))
            {
                allowedRoots.Add(Path.GetFullPath(projectRoot));
            }
        }

        // Roots are tried in order, workspace first; the first containing root is used for the
        // reparse-point walk.
        var root = allowedRoots.FirstOrDefault(candidate => IsPathBelow(fullPath, candidate))
            ?? throw new InvalidDataException("Snapshot path is outside the Client workspace and configured project roots.");
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("Snapshot file was not found.", fullPath);
        }

        EnsureNoReparsePoints(root, fullPath);
        return fullPath;
    }

    /// <summary>
    /// Case-insensitive on Windows and case-sensitive elsewhere. The appended separator stops
    /// sibling prefixes from matching: root C:\ws rejects C:\ws2\a.zip, while the root path itself
    /// returns true.
    /// </summary>
    private static bool IsPathBelow(string path, string root)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var prefix = normalizedRoot + Path.DirectorySeparatorChar;
        return string.Equals(path, normalizedRoot, comparison) || path.StartsWith(prefix, comparison);
    }

    /// <summary>
    /// The root and every segment from it down to the file, including the file itself, are checked
    /// for the reparse-point attribute.
    /// </summary>
    private static void EnsureNoReparsePoints(string root, string path)
    {
        var current = Path.GetFullPath(root);
        if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidDataException("Snapshot root cannot be a symbolic link or reparse point.");
        }
        foreach (var segment in Path.GetRelativePath(current, path).Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
            {
                throw new InvalidDataException("Snapshot path cannot contain a symbolic link or reparse point.");
            }
        }
    }

    /// <summary>
    /// Archives with more than 10,000 entries are rejected. The name must match exactly one entry
    /// ordinally, and that entry's uncompressed length is capped at 16 × 1024 × 1024 = 16,777,216
    /// bytes before hashing.
    /// </summary>
    private static string HashZipEntry(string archivePath, string entryName)
    {
        using var archive = System.IO.Compression.ZipFile.OpenRead(archivePath);
        if (archive.Entries.Count > 10_000)
        {
            throw new InvalidDataException("Snapshot archive contains too many entries.");
        }
        var matches = archive.Entries.Where(candidate => string.Equals(candidate.FullName, entryName, StringComparison.Ordinal)).ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidDataException($"Snapshot archive must contain exactly one {entryName} entry.");
        }
        var entry = matches[0];
        if (entry.Length > 16L * 1024L * 1024L)
        {
            throw new InvalidDataException($"Snapshot archive entry {entryName} exceeds the verification limit.");
        }
        using var stream = entry.Open();
        return "sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// 71 is the 7-character "sha256:" prefix plus 64 hex digits. Uppercase digits fail, matching
    /// the lowercase output of HashZipEntry.
    /// </summary>
    private static bool IsSha256Hash(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length == 71
            && value.StartsWith("sha256:", StringComparison.Ordinal)
            && value.AsSpan(7).IndexOfAnyExcept("0123456789abcdef") < 0;
    }
}
