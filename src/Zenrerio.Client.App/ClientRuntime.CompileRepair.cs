/*
 * Turns a stored compile failure into a cloud-generated repair plan, then checks that plan locally
 * before it can be reviewed. GenerateCompileRepairPlanAsync first checks the local evidence: the
 * history record, the base plan hash, and the snapshot file and manifest hashes. It also confirms
 * the signer identity. Only then does it send the compile report and repair request, and it checks
 * each cloud answer against the local request. The smaller helpers read and bound agent tool
 * arguments, build tool result envelopes and the tool's JSON schema, and build the project
 * context. That context is cached per task in workspace files named "cloud-{taskId}-…json" and is
 * reused only when its identity fields and canonical hash still match.
 */
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Diagnostics;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.Security;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;
using Zenrerio.Client.Domain;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime : IAsyncDisposable
{
    /// <summary>
    /// Returns an anonymous object that becomes the agent tool's result. Every failed check throws,
    /// and all local checks run before the first cloud call, so a bad transaction, plan or snapshot
    /// sends nothing. After that the order is fixed: compile report, repair request, generation,
    /// binding checks, then either an idempotent early return or a local save, validation, upload
    /// and audit.
    /// </summary>
    private async Task<object> GenerateCompileRepairPlanAsync(
        IReadOnlyDictionary<string, JsonElement> arguments,
        ProjectProbe? project,
        CancellationToken cancellationToken)
    {
        // The open project's fingerprint is needed below to match the snapshot and to validate the
        // new plan.
        if (project is null)
            throw new InvalidOperationException("TIA 工程当前不可用，不能校验 Repair Plan。");
        var transactionId = ReadAgentStringArgument(arguments, "transaction_id");
        // The limits of 128 object ids and 32 replacement steps match the maxItems values in
        // RepairPlanAgentToolSchema.
        var changedObjectIds = ReadAgentStringArrayArgument(arguments, "changed_object_ids", 128);
        var replacementSteps = ReadAgentReplacementSteps(arguments, 32);

        // Only the latest 200 history entries of the configured project are searched, so an older
        // transaction id is reported as missing. SingleOrDefault throws if two entries share the
        // id.
        var record = (await _workspace.GetExecutionHistoryAsync(_settings.ProjectId, 200, cancellationToken))
            .SingleOrDefault(item => string.Equals(item.TransactionId, transactionId, StringComparison.Ordinal))
            ?? throw new InvalidDataException("执行证据 " + transactionId + " 不存在或不属于当前工程。");
        // The outcome must be exactly "COMPILE_FAILED", with integrity-checked evidence and an
        // attached compile report; any other outcome, such as success, is refused.
        if (record.Outcome != "COMPILE_FAILED" || !record.EvidenceIntegrityValid || record.CompileReport is null)
            throw new InvalidDataException("Repair Plan 只能基于完整且验证通过的编译失败证据生成。");
        var report = record.CompileReport;

        // The report's PlanId names the plan that failed to compile; its stored payload must still
        // parse and its own hash must verify.
        var basePlan = await _workspace.GetPlanAsync(report.PlanId, cancellationToken)
            ?? throw new InvalidDataException("编译失败对应的原 Plan 已不存在。");
        var baseDocument = EngineeringPlanDocument.Parse(basePlan.PayloadJson);
        if (!baseDocument.HashIsValid)
            throw new InvalidDataException("原 Plan Hash 校验失败。");

        // The snapshot is looked up by the failed transaction id. It must be marked verified,
        // carry a non-blank hash and belong to the project that is open now.
        var executionSnapshot = await _workspace.GetSnapshotAsync(transactionId, cancellationToken);
        if (executionSnapshot is null || !executionSnapshot.Verified || string.IsNullOrWhiteSpace(executionSnapshot.SnapshotHash))
            throw new InvalidDataException("Repair Plan 缺少已验证的原 transaction Snapshot。");
        if (!string.Equals(executionSnapshot.ProjectFingerprint, project.ProjectFingerprint, StringComparison.Ordinal))
            throw new InvalidDataException("当前 TIA 工程与 Repair Snapshot 的工程指纹不一致。");
        // The stored hashes are not trusted as is: the archive is hashed again, as a whole and for
        // its manifest.json entry. IsSha256Hash runs first, so a malformed stored hash fails
        // before any file is read.
        var snapshotPath = ValidateRecoverySnapshotPath(executionSnapshot.LocalUri);
        if (!IsSha256Hash(executionSnapshot.SnapshotHash)
            || !string.Equals(HashFile(snapshotPath), executionSnapshot.SnapshotHash, StringComparison.Ordinal)
            || !string.Equals(HashZipEntry(snapshotPath, "manifest.json"), executionSnapshot.ObjectManifestHash, StringComparison.Ordinal))
            throw new InvalidDataException("Repair Snapshot 的整包或 Manifest Hash 校验失败。");
        // The repair request is derived from the base plan, the failure report and the snapshot
        // id. The scope validator then checks the agent's object ids and replacement steps against
        // that request before anything leaves the client.
        var repairSubmission = CompileRepairRequestBuilder.Build(baseDocument.Plan, report, executionSnapshot.SnapshotId);
        RepairPlanScopeValidator.Validate(baseDocument.Plan, repairSubmission.RepairRequest, changedObjectIds, replacementSteps);

        // The report must have been signed with this client's current key id; a report signed
        // under another key is refused here.
        var signer = _approvalSigner ?? throw new InvalidOperationException("Client 签名密钥尚未初始化。");
        if (!string.Equals(report.SignedBy, signer.KeyId, StringComparison.Ordinal))
            throw new InvalidDataException("Compile Report 签名身份与当前 Device ID 不一致。");
        var httpClient = _cloudHttpClient ?? throw new InvalidOperationException("Cloud 客户端尚未初始化。");
        // The transport check runs on the configured base address before any cloud client object
        // is built.
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            httpClient.BaseAddress,
            "Agent Compile Repair Plans");
        // The cloud identity is created for the base plan's task id, so the reports and the repair
        // plan are sent under that task.
        var cloudClient = new ZenrerioCloudClient(httpClient, _settings.CreateIdentity(baseDocument.Plan.TaskId));
        var engineering = new ZenrerioCloudEngineeringClient(cloudClient);
        // The compile report is uploaded before the repair request that was built from it.
        await engineering.SubmitCompileReportAsync(
            BuildCompileReportSubmission(transactionId, report, signer),
            cancellationToken);

        var repairReceipt = await engineering.SubmitRepairRequestAsync(repairSubmission, cancellationToken);
        // The receipt must accept the request and echo both the repair request id and the new
        // transaction attempt id that were built locally.
        if (!repairReceipt.Accepted
            || !string.Equals(repairReceipt.RepairRequestId, repairSubmission.RepairRequest.RepairRequestId, StringComparison.Ordinal)
            || !string.Equals(repairReceipt.NewTransactionAttemptId, repairSubmission.NewTransactionAttemptId, StringComparison.Ordinal))
            throw new InvalidDataException("Cloud Repair Request receipt 与本地请求绑定不一致。");

        // Generation is keyed by the base plan id, and the immutable goal hash is the base plan's
        // goal hash. ApprovalGranted is false, and the result is saved below only as a CANDIDATE.
        var generated = await engineering.GenerateRepairPlanAsync(
            baseDocument.Plan.PlanId,
            new RepairPlanGenerateRequest
            {
                RepairRequestId = repairReceipt.RepairRequestId,
                ImmutableGoalHash = baseDocument.Plan.GoalHash,
                ChangedObjectIds = changedObjectIds,
                ReplacementSteps = replacementSteps,
                ModelProvider = "zenrerio_cloud_agent",
                ModelVersion = "engineering-agent",
                PromptVersion = "compile-repair-agent/v1",
                PolicyVersion = "client-repair-policy/v1",
                ApprovalGranted = false,
            },
            cancellationToken);
        // Generated: the fields checked below tie the plan back to the base plan version, the
        // repair round, the error fingerprint and the attempt id from the receipt.
        var repairPlan = generated.Document.Plan;
        if (!string.Equals(repairPlan.RepairOfPlanId, baseDocument.Plan.PlanId, StringComparison.Ordinal)
            || repairPlan.RepairOfPlanVersion != baseDocument.Plan.PlanVersion
            || repairPlan.RepairRound != repairSubmission.RepairRequest.RepairRound
            || !string.Equals(repairPlan.ErrorFingerprint, repairSubmission.RepairRequest.ErrorFingerprint, StringComparison.Ordinal)
            || !string.Equals(generated.NewTransactionAttemptId, repairReceipt.NewTransactionAttemptId, StringComparison.Ordinal))
            throw new InvalidDataException("Cloud Repair Plan 与原 Plan、错误指纹或 transaction attempt 绑定不一致。");
        // Both sides are sorted in ordinal order before comparing, so order does not matter but
        // duplicates do. For replacement steps s2 and s1 the expected list is [s1, s2]. A plan
        // listing ["s2","s1"] passes, while ["s1"] or ["s1","s1","s2"] fails, and so does a null
        // list.
        var expectedChangedSteps = replacementSteps.Select(step => step.StepId).OrderBy(item => item, StringComparer.Ordinal).ToArray();
        if (repairPlan.ChangedStepIds is null
            || !repairPlan.ChangedStepIds.OrderBy(item => item, StringComparer.Ordinal).SequenceEqual(expectedChangedSteps))
            throw new InvalidDataException("Cloud Repair Plan changed_step_ids 与 replacement steps 不一致。");

        // A plan with the same id already stored means this is a retry. Version, hash and attempt
        // id must agree, and then the stored status is returned without saving, validating,
        // uploading or auditing again.
        var existingRepairPlan = await _workspace.GetPlanAsync(repairPlan.PlanId, cancellationToken);
        if (existingRepairPlan is not null)
        {
            if (existingRepairPlan.PlanVersion != repairPlan.PlanVersion
                || !string.Equals(existingRepairPlan.PlanHash, repairPlan.PlanHash, StringComparison.Ordinal)
                || !string.Equals(existingRepairPlan.TransactionAttemptId, generated.NewTransactionAttemptId, StringComparison.Ordinal))
                throw new InvalidDataException("本地 Repair Plan 与 Cloud 幂等重试结果发生冲突。");
            // next_required_action is review only while the stored plan is still CANDIDATE; any
            // later status is kept as it is.
            return new
            {
                plan_id = repairPlan.PlanId,
                plan_version = repairPlan.PlanVersion,
                plan_hash = repairPlan.PlanHash,
                repair_of_plan_id = repairPlan.RepairOfPlanId,
                repair_round = repairPlan.RepairRound,
                changed_step_ids = repairPlan.ChangedStepIds,
                transaction_attempt_id = generated.NewTransactionAttemptId,
                requires_reapproval = generated.RequiresReapproval,
                status = existingRepairPlan.Status,
                locally_persisted = true,
                next_required_action = existingRepairPlan.Status == "CANDIDATE" ? "local_plan_review_and_approval" : "preserve_existing_local_plan_state",
            };
        }
        // One timestamp is shared by the task record, the plan record, the validation context and
        // the audit event.
        var now = DateTimeOffset.UtcNow;
        var payloadJson = JsonSerializer.Serialize(repairPlan, ZenrerioJson.SerializerOptions);
        // The new plan is stored with status CANDIDATE and the attempt id returned by the cloud.
        var repairRecord = new LocalPlanRecord(
            repairPlan.PlanId,
            repairPlan.TaskId,
            repairPlan.PlanVersion,
            repairPlan.PlanHash,
            payloadJson,
            "CANDIDATE",
            now,
            generated.NewTransactionAttemptId);
        // The binding is loaded from the base plan, not from the repair plan. The conditions are
        // observed for the repair plan at its own context version.
        var binding = await LoadPlanBindingAsync(basePlan, project.ProjectFingerprint, cancellationToken);
        var observed = await ObservePlanConditionsAsync(
            repairPlan,
            project.ProjectFingerprint,
            repairPlan.ContextRef.ContextVersion,
            project.Capabilities,
            cancellationToken);
        // Validation is computed first, but the task is still moved to PLAN_REVIEW and the plan is
        // saved whatever the result. An invalid result is uploaded and audited before the throw at
        // the end.
        var validation = ValidateLocalPlan(repairRecord, project.ProjectFingerprint, project.Capabilities, observed, binding);
        await _workspace.SaveTaskAsync(new LocalTaskRecord(repairPlan.TaskId, _settings.ProjectId, "PLAN_REVIEW", repairPlan.ContextRef.ContextVersion, now, now), cancellationToken);
        await _workspace.SavePlanAsync(repairRecord, cancellationToken);
        // The validation id is "validation_" plus the plan id. The context carries the ids and
        // hashes of the plan's references and the set of its artifact ids.
        var validationResult = validation.ToContract(
            "validation_" + repairPlan.PlanId,
            repairPlan,
            new PlanValidationContext(
                _settings.TenantId,
                _settings.ProjectId,
                repairPlan.TaskId,
                project.ProjectFingerprint,
                repairPlan.ContextRef.ContextVersion,
                repairPlan.ContextRef.ContextHash,
                repairPlan.CapabilityManifestRef.ManifestId,
                repairPlan.CapabilityManifestRef.ManifestHash,
                project.Capabilities,
                now,
                _settings.UserId,
                _settings.SessionId,
                repairPlan.CompatibilityResolutionRef.ResolutionId,
                repairPlan.CompatibilityResolutionRef.ResolutionHash,
                repairPlan.Artifacts.Select(item => item.ArtifactId).ToHashSet(StringComparer.Ordinal)));
        await engineering.SubmitPlanValidationAsync(repairPlan.PlanId, validationResult, cancellationToken);
        // The event level is WARNING when validation passes and ERROR when it fails. The event
        // links the task, the repair plan, the failed transaction and the failed step.
        await _auditLog.AppendAsync(new AuditEvent(now, validation.IsValid ? "WARNING" : "ERROR", "agent.compile_repair.plan_generated", repairPlan.TaskId, repairPlan.PlanId, transactionId, repairSubmission.RepairRequest.FailedStepId, new Dictionary<string, object?>
        {
            ["base_plan_id"] = baseDocument.Plan.PlanId,
            ["repair_request_id"] = repairReceipt.RepairRequestId,
            ["repair_round"] = repairPlan.RepairRound,
            ["changed_step_count"] = expectedChangedSteps.Length,
            ["requires_reapproval"] = generated.RequiresReapproval,
            ["local_validation"] = validation.Decision.ToString(),
        }), cancellationToken);
        // All issue messages are joined into one exception message, separated by "；".
        if (!validation.IsValid)
            throw new InvalidOperationException("Repair Plan 未通过本地校验：" + string.Join("；", validation.Issues.Select(item => item.Message)));
        return new
        {
            plan_id = repairPlan.PlanId,
            plan_version = repairPlan.PlanVersion,
            plan_hash = repairPlan.PlanHash,
            repair_of_plan_id = repairPlan.RepairOfPlanId,
            repair_round = repairPlan.RepairRound,
            changed_step_ids = repairPlan.ChangedStepIds,
            transaction_attempt_id = generated.NewTransactionAttemptId,
            requires_reapproval = generated.RequiresReapproval,
            status = "CANDIDATE",
            next_required_action = "local_plan_review_and_approval",
        };
    }

    /// <summary>
    /// Non-string items are mapped to null, so they fail the blank check. The 1..maximum count is
    /// checked before duplicates are removed. Distinct then keeps the first-seen order:
    /// ["a","b","a"] counts as 3 and returns ["a","b"]. The Cast only ever sees non-null strings.
    /// </summary>
    private static IReadOnlyList<string> ReadAgentStringArrayArgument(
        IReadOnlyDictionary<string, JsonElement> arguments,
        string name,
        int maximum)
    {
        if (!arguments.TryGetValue(name, out var value) || value.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"Agent tool argument {name} must be an array.");
        var values = value.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.String
            ? item.GetString()
            : null).ToArray();
        if (values.Length == 0 || values.Length > maximum || values.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException($"Agent tool argument {name} is empty or exceeds its limit.");
        return values.Distinct(StringComparer.Ordinal).Cast<string>().ToArray();
    }

    /// <summary>
    /// The count must be 1..maximum and the raw JSON may be at most 262,144 UTF-8 bytes (256 KiB).
    /// Only then is it deserialized. Shape errors are rethrown as InvalidDataException, keeping the
    /// JsonException as the inner exception.
    /// </summary>
    private static IReadOnlyList<EngineeringPlanStep> ReadAgentReplacementSteps(
        IReadOnlyDictionary<string, JsonElement> arguments,
        int maximum)
    {
        if (!arguments.TryGetValue("replacement_steps", out var value) || value.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Agent tool argument replacement_steps must be an array.");
        if (value.GetArrayLength() == 0 || value.GetArrayLength() > maximum)
            throw new InvalidDataException("Agent replacement_steps is empty or exceeds its limit.");
        if (Encoding.UTF8.GetByteCount(value.GetRawText()) > 262_144)
            throw new InvalidDataException("Agent replacement_steps exceeds the 256 KiB payload limit.");
        try
        {
            return JsonSerializer.Deserialize<EngineeringPlanStep[]>(value.GetRawText(), ZenrerioJson.SerializerOptions)
                ?? throw new InvalidDataException("Agent replacement_steps payload is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Agent replacement_steps does not match EngineeringPlanStep.", exception);
        }
    }

    /// <summary>
    /// A success result has no error code or message, and the result object is serialized with the
    /// shared JSON options.
    /// </summary>
    private static EngineeringAgentToolResult SuccessfulAgentToolResult(EngineeringAgentToolCall call, object result) =>
        new(
            call.ToolCallId,
            call.Tool,
            true,
            JsonSerializer.SerializeToElement(result, ZenrerioJson.SerializerOptions),
            null,
            null);

    /// <summary>
    /// With no explicit files the message is returned unchanged. Otherwise a blank line, a heading
    /// line and one "- path" line per file are appended.
    /// </summary>
    private static string BindAgentUserMessageContext(string userMessage, IReadOnlyList<string> explicitFilePaths) =>
        explicitFilePaths.Count == 0
            ? userMessage
            : userMessage + Environment.NewLine + Environment.NewLine + "本轮上下文文件：" + Environment.NewLine +
              string.Join(Environment.NewLine, explicitFilePaths.Select(path => "- " + path));

    /// <summary>
    /// A failure result still carries a JSON payload, an empty object, next to the error code and
    /// message.
    /// </summary>
    private static EngineeringAgentToolResult FailedAgentToolResult(EngineeringAgentToolCall call, string code, string message) =>
        new(
            call.ToolCallId,
            call.Tool,
            false,
            JsonSerializer.SerializeToElement(new { }, ZenrerioJson.SerializerOptions),
            code,
            message);

    /// <summary>
    /// The argument must be present, a JSON string and not blank. Unlike the optional reader, no
    /// length cap is applied here.
    /// </summary>
    private static string ReadAgentStringArgument(IReadOnlyDictionary<string, JsonElement> arguments, string name)
    {
        if (!arguments.TryGetValue(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidDataException($"Agent tool argument {name} is required.");
        return value.GetString()!;
    }

    /// <summary>
    /// An absent argument gives null. A present one, including a JSON null, must be a non-blank
    /// string of at most 128 characters, or the call throws.
    /// </summary>
    private static string? ReadOptionalAgentStringArgument(
        IReadOnlyDictionary<string, JsonElement> arguments,
        string name)
    {
        if (!arguments.TryGetValue(name, out var value))
            return null;
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidDataException($"Agent tool argument {name} must be a non-empty string when provided.");
        var text = value.GetString()!;
        if (text.Length > 128)
            throw new InvalidDataException($"Agent tool argument {name} exceeds 128 characters.");
        return text;
    }

    /// <summary>
    /// An absent argument gives the default. Otherwise it must be a JSON number that fits Int32 and
    /// lies in the inclusive range. With range 1-50, 0 and 2.5 throw, and 50 is accepted.
    /// </summary>
    private static int ReadAgentIntArgument(
        IReadOnlyDictionary<string, JsonElement> arguments,
        string name,
        int defaultValue,
        int minimum,
        int maximum)
    {
        if (!arguments.TryGetValue(name, out var value))
            return defaultValue;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var parsed) || parsed < minimum || parsed > maximum)
            throw new InvalidDataException($"Agent tool argument {name} must be an integer in {minimum}-{maximum}.");
        return parsed;
    }

    private static object RepairPlanAgentToolSchema() => new
    {
        type = "object",
        additionalProperties = false,
        required = (string[])["transaction_id", "changed_object_ids", "replacement_steps"],
        properties = new
        {
            transaction_id = new { type = "string", minLength = 1, maxLength = 128 },
            changed_object_ids = new
            {
                type = "array",
                minItems = 1,
                maxItems = 128,
                items = new { type = "string", minLength = 1, maxLength = 128 },
            },
            replacement_steps = new
            {
                type = "array",
                minItems = 1,
                maxItems = 32,
                items = new
                {
                    type = "object",
                    description = "Full replacement EngineeringPlanStep. Keep step_id, capability_name, capability_version_constraint and object scope bound to the base Plan.",
                    additionalProperties = false,
                    required = (string[])["step_id", "capability_name", "capability_version_constraint", "arguments", "depends_on", "input_artifact_ids", "output_bindings", "risk_level", "approval_policy", "idempotency_key", "timeout_seconds", "retry_policy", "rollback_policy", "preconditions", "postconditions"],
                    properties = new
                    {
                        step_id = new { type = "string" },
                        capability_name = new { type = "string" },
                        capability_version_constraint = new { type = "string" },
                        arguments = new { type = "object" },
                        depends_on = new { type = "array", items = new { type = "string" } },
                        input_artifact_ids = new { type = "array", items = new { type = "string" } },
                        output_bindings = new { type = "object" },
                        risk_level = new { type = "string", @enum = new[] { "low", "medium", "high", "critical" } },
                        approval_policy = new { type = "string", @enum = new[] { "none", "client_policy", "client_required", "tenant_and_client_required" } },
                        idempotency_key = new { type = "string" },
                        timeout_seconds = new { type = "integer", minimum = 1, maximum = 3600 },
                        retry_policy = new { type = "object" },
                        rollback_policy = new { type = "object" },
                        preconditions = new { type = "array" },
                        postconditions = new { type = "array" },
                    },
                },
            },
        },
    };

    /// <summary>
    /// A JSON null name throws InvalidDataException. A definition without a "name" property throws
    /// from GetProperty instead.
    /// </summary>
    private static string? ReadToolDefinitionName(object definition)
    {
        var element = JsonSerializer.SerializeToElement(definition, ZenrerioJson.SerializerOptions);
        return element.GetProperty("name").GetString()
            ?? throw new InvalidDataException("Agent tool definition has no name.");
    }

    /// <summary>
    /// Returns null unless the summary is an object whose named property is a JSON string.
    /// </summary>
    private static string? ReadSummaryString(JsonElement summary, string name) =>
        summary.ValueKind == JsonValueKind.Object
            && summary.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

    /// <summary>
    /// Each evidence reference becomes a snake_case object, and its stored locator text is parsed
    /// into embedded JSON.
    /// </summary>
    private static object[] BuildModelEvidenceReferences(ComputedLocalContext context) =>
        context.Manifest.EvidenceRefs.Select(reference => new
        {
            evidence_id = reference.EvidenceId,
            evidence_hash = reference.Hash,
            evidence_version = reference.Version,
            locator = ParseLocator(reference.LocatorJson),
            classification = reference.Classification,
        }).ToArray();

    private static IReadOnlyDictionary<string, object?> RedactProjectSummaryForCloud(
        IReadOnlyDictionary<string, object?> summary)
    {
        // The project path, the engineering DLL path and the project author stay on the client.
        var redacted = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (key, value) in summary)
        {
            // Keys are matched exactly and case-sensitively; every other entry is copied into a
            // new dictionary, and the input is not changed.
            if (key is not ("project_path" or "project_author" or "engineering_dll_path"))
                redacted[key] = value;
        }

        return redacted;
    }

    /// <summary>
    /// Clone keeps the element valid after the document is disposed. Locator text that is not valid
    /// JSON becomes an empty object.
    /// </summary>
    private static JsonElement ParseLocator(string locatorJson)
    {
        try { using var document = JsonDocument.Parse(locatorJson); return document.RootElement.Clone(); }
        catch (JsonException) { return JsonSerializer.SerializeToElement(new { }); }
    }

    /// <summary>
    /// The redacted summary is serialized to UTF-8 bytes and hashed. When an evidence store exists,
    /// those bytes are saved as evidence and referenced from the context. Without a store the
    /// context is built with no evidence references.
    /// </summary>
    private async Task<ComputedLocalContext> BuildContextAsync(
        string taskId,
        ProjectProbe project,
        DateTimeOffset now,
        int version,
        CancellationToken cancellationToken)
    {
        var references = new List<ContextEvidencePointer>();
        var summaryBytes = JsonSerializer.SerializeToUtf8Bytes(RedactProjectSummaryForCloud(project.Summary), ZenrerioJson.SerializerOptions);
        // The evidence id is derived from the task id, so rebuilding a context for the same task
        // reuses the id.
        var evidenceId = "tia-project-summary-" + taskId;
        var evidenceHash = HashBytes(summaryBytes);
        if (_evidenceStore is not null)
        {
            await _evidenceStore.SaveAsync(new LocalEvidence(
                evidenceId,
                _settings.ProjectId,
                version,
                "TIA_PROJECT_SUMMARY",
                evidenceHash,
                JsonSerializer.Serialize(new { project_id = _settings.ProjectId, task_id = taskId }),
                "engineering_project_metadata",
                summaryBytes,
                now), cancellationToken);
            references.Add(new ContextEvidencePointer(
                evidenceId,
                version,
                evidenceHash,
                JsonSerializer.Serialize(new { project_id = _settings.ProjectId, task_id = taskId }),
                "engineering_project_metadata"));
        }

        // The context id "ctx_" plus the task id is the value BuildOrLoadCloudContextAsync later
        // compares against a cached file.
        return ProjectContextBuilder.Build(
            "ctx_" + taskId,
            version,
            _settings.ProjectId,
            project.ProjectFingerprint,
            references,
            now);
    }

    /// <summary>
    /// A cached context is reused only if its id, version, project id and fingerprint match and its
    /// stored hash equals the canonical SHA-256 of its manifest. Otherwise the context is rebuilt
    /// and the cache file overwritten.
    /// </summary>
    private async Task<ComputedLocalContext> BuildOrLoadCloudContextAsync(
        string taskId,
        ProjectProbe project,
        DateTimeOffset now,
        int version,
        CancellationToken cancellationToken)
    {
        var path = Path.Combine(WorkspacePath, "cloud-" + taskId + "-context.json");
        if (File.Exists(path))
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<ComputedLocalContext>(await File.ReadAllTextAsync(path, cancellationToken), ZenrerioJson.SerializerOptions);
                if (loaded is not null
                    && string.Equals(loaded.Manifest.ContextId, "ctx_" + taskId, StringComparison.Ordinal)
                    && loaded.Manifest.ContextVersion == version
                    && string.Equals(loaded.Manifest.ProjectId, _settings.ProjectId, StringComparison.Ordinal)
                    && string.Equals(loaded.Manifest.ProjectFingerprint, project.ProjectFingerprint, StringComparison.Ordinal)
                    && string.Equals(loaded.ContextHash, ZenrerioJson.CanonicalSha256(loaded.Manifest), StringComparison.Ordinal))
                    return loaded;
            }
            catch (JsonException)
            {
            }
            catch (IOException)
            {
            }
        }

        var context = await BuildContextAsync(taskId, project, now, version, cancellationToken);
        await PersistContextAsync(taskId, context, cancellationToken);
        return context;
    }

    /// <summary>
    /// The write goes through AtomicFile to the same path that BuildOrLoadCloudContextAsync reads.
    /// </summary>
    private async Task PersistContextAsync(string taskId, ComputedLocalContext context, CancellationToken cancellationToken)
    {
        var path = Path.Combine(WorkspacePath, "cloud-" + taskId + "-context.json");
        await AtomicFile.WriteAllTextAsync(path, JsonSerializer.Serialize(context, ZenrerioJson.SerializerOptions), cancellationToken);
    }

    /// <summary>
    /// The binding file sits beside the context file, named "cloud-{taskId}-binding.json" from the
    /// binding's task id.
    /// </summary>
    private async Task PersistPlanBindingAsync(PlanBinding binding, CancellationToken cancellationToken)
    {
        var path = Path.Combine(WorkspacePath, "cloud-" + binding.TaskId + "-binding.json");
        await AtomicFile.WriteAllTextAsync(path, JsonSerializer.Serialize(binding, ZenrerioJson.SerializerOptions), cancellationToken);
    }
}
