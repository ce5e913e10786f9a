/*
 * Checks the locally stored binding and context of a plan before it runs. It also probes the
 * configured TIA project through a named-pipe worker to get a fingerprint, runtime and
 * capabilities, lists the Cloud tool catalogue, manages encrypted agent checkpoint files in
 * WorkspacePath, and runs Cloud tool calls. Plan files and checkpoint files are found by task id
 * in their names (cloud-{task}-binding.json, cloud-{task}-context.json,
 * agent-{task}-checkpoint.json). Checkpoint reads and writes all go through _checkpointStore and
 * bind each record to its file name plus task id. A Cloud tool call is checked for transport,
 * allowlist, probe flag and project binding before it reaches the worker, and most failures come
 * back as failed tool results instead of exceptions.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Security;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime : IAsyncDisposable
{
    /// <summary>
    /// Returns the binding only after three checks pass: the binding file matches the task and the
    /// current project fingerprint, the plan document's Context, Manifest and Compatibility
    /// references equal the binding's, and the stored context file agrees with the binding and with
    /// its own recomputed hash. Any mismatch throws, so a plan never runs against drifted inputs.
    /// </summary>
    private async Task<PlanBinding> LoadPlanBindingAsync(
        LocalPlanRecord plan,
        string projectFingerprint,
        CancellationToken cancellationToken)
    {
        var bindingPath = Path.Combine(WorkspacePath, $"cloud-{plan.TaskId}-binding.json");
        if (!File.Exists(bindingPath))
        {
            throw new InvalidOperationException($"Plan {plan.PlanId} 没有本地绑定快照，不能执行。请重新生成 Plan。");
        }

        PlanBinding? binding;
        try
        {
            // Only JSON parse errors are wrapped as InvalidDataException; file read errors
            // propagate unchanged.
            binding = JsonSerializer.Deserialize<PlanBinding>(
                await File.ReadAllTextAsync(bindingPath, cancellationToken),
                ZenrerioJson.SerializerOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Plan 本地绑定记录损坏，不能执行。", exception);
        }

        // A file holding the JSON literal null deserializes to null and is rejected here like a
        // task or fingerprint mismatch.
        if (binding is null
            || !string.Equals(binding.TaskId, plan.TaskId, StringComparison.Ordinal)
            || !string.Equals(binding.ProjectFingerprint, projectFingerprint, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Plan 本地绑定与当前工程不一致，不能执行。");
        }

        var document = EngineeringPlanDocument.Parse(plan.PayloadJson);
        // The plan's ContextHash is compared to binding.ContextHash, while the local context file
        // is later compared to binding.LocalContextHash; the binding carries both hashes.
        if (!string.Equals(document.Plan.ContextRef.ContextId, binding.ContextId, StringComparison.Ordinal)
            || document.Plan.ContextRef.ContextVersion != binding.ContextVersion
            || !string.Equals(document.Plan.ContextRef.ContextHash, binding.ContextHash, StringComparison.Ordinal)
            || !string.Equals(document.Plan.CapabilityManifestRef.ManifestId, binding.ManifestId, StringComparison.Ordinal)
            || !string.Equals(document.Plan.CapabilityManifestRef.ManifestHash, binding.ManifestHash, StringComparison.Ordinal)
            || !string.Equals(document.Plan.CompatibilityResolutionRef.ResolutionId, binding.ResolutionId, StringComparison.Ordinal)
            || !string.Equals(
                document.Plan.CompatibilityResolutionRef.ResolutionHash,
                binding.ResolutionHash,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Plan 引用的 Context、Manifest 或 Compatibility 已漂移，不能执行。");
        }

        var contextPath = Path.Combine(WorkspacePath, $"cloud-{plan.TaskId}-context.json");
        if (!File.Exists(contextPath))
        {
            throw new InvalidOperationException("Plan 的本地 Context 已丢失，不能执行。请重新生成 Plan。");
        }

        try
        {
            var context = JsonSerializer.Deserialize<ComputedLocalContext>(
                await File.ReadAllTextAsync(contextPath, cancellationToken),
                ZenrerioJson.SerializerOptions);
            // The final condition recomputes the canonical SHA-256 of the manifest, so a manifest
            // edited on disk while its stored hash is left unchanged is rejected.
            if (context is null
                || !string.Equals(context.Manifest.ContextId, binding.ContextId, StringComparison.Ordinal)
                || context.Manifest.ContextVersion != binding.ContextVersion
                || !string.Equals(
                    context.Manifest.ProjectFingerprint,
                    projectFingerprint,
                    StringComparison.Ordinal)
                || !string.Equals(context.ContextHash, binding.LocalContextHash, StringComparison.Ordinal)
                || !string.Equals(
                    context.ContextHash,
                    ZenrerioJson.CanonicalSha256(context.Manifest),
                    StringComparison.Ordinal))
            {
                // This throw is inside the try, but only JsonException is caught, so it propagates
                // as InvalidOperationException.
                throw new InvalidOperationException("Plan 的本地 Context 校验失败，不能执行。");
            }
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Plan 本地 Context 记录损坏，不能执行。", exception);
        }

        return binding;
    }

    /// <summary>
    /// Makes two calls in a row on one worker client: tia.session.status picks the runtime and the
    /// capability set, then tia.project.read_summary in probe mode supplies the summary and may
    /// replace the fingerprint hash.
    /// </summary>
    private async Task<ProjectProbe> ProbeProjectAsync(string taskId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_settings.ProjectPath))
        {
            throw new InvalidOperationException("请先在设置中配置真实 TIA 工程路径。");
        }

        var projectPath = _settings.ProjectPath;
        if (!Directory.Exists(projectPath) && !File.Exists(projectPath))
        {
            throw new InvalidOperationException($"TIA 工程路径不存在：{projectPath}");
        }

        // The provisional hash of "ProjectId:path" stands in as the command fingerprint for both
        // probes, because the real fingerprint is not known yet. It is also the fallback runtime
        // fingerprint.
        var provisional = Hash(_settings.ProjectId + ":" + projectPath);
        var worker = new NamedPipeTiaWorkerClient(_settings.WorkerPipeName, TimeSpan.FromSeconds(5), 4194304);
        var result = await worker.ExecuteAsync(new WorkerCommand(
            WorkerProtocolVersions.V1,
            "probe_" + taskId,
            "probe_" + taskId,
            "probe",
            "tia.session.status",
            new Dictionary<string, JsonElement>
            {
                ["project_path"] = JsonSerializer.SerializeToElement(projectPath),
                ["project_id"] = JsonSerializer.SerializeToElement(_settings.ProjectId),
            },
            provisional,
            15), cancellationToken);
        if (!result.Success)
        {
            throw new InvalidOperationException(result.ErrorMessage ?? "TIA Worker 状态探测失败。");
        }

        var runtimeFingerprint = provisional;
        InstalledRuntimeSummary? selectedRuntime = null;
        // The runtime fingerprint is replaced only when selected_runtime is an object that yields
        // a complete summary with a non-blank fingerprint.
        if (result.Output is not null
            && result.Output.TryGetValue("selected_runtime", out var selected)
            && selected.ValueKind == JsonValueKind.Object)
        {
            selectedRuntime = TryReadRuntimeSummary(selected);
            if (selectedRuntime is not null && !string.IsNullOrWhiteSpace(selectedRuntime.RuntimeFingerprint))
            {
                runtimeFingerprint = selectedRuntime.RuntimeFingerprint;
            }
        }
        // A successful status call still fails here if the worker reported no usable runtime
        // summary.
        if (selectedRuntime is null)
        {
            throw new InvalidOperationException("未检测到兼容的 Siemens Openness V17-V20 Runtime。");
        }
        var fingerprint = ProjectFingerprintBuilder.BuildFromProjectPath(
            _settings.ProjectId,
            runtimeFingerprint,
            "attached",
            projectPath,
            5000);
        // Starts as the status output but is replaced as a whole by the read_summary output when
        // that is present, so later keys come from the second call alone.
        var summary = result.Output?.ToDictionary(item => item.Key, item => (object)item.Value, StringComparer.Ordinal)
            ?? new Dictionary<string, object>();
        // Capabilities come only from the status call's available_capabilities array; JSON null
        // entries are dropped, and a missing or non-array value gives an empty set.
        var capabilities = result.Output is not null
                           && result.Output.TryGetValue("available_capabilities", out var capabilityElement)
                           && capabilityElement.ValueKind == JsonValueKind.Array
            ? capabilityElement.EnumerateArray().Select(item => item.GetString()).Where(item => item is not null)
                .Cast<string>().ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        // Every non-cancellation failure of the second probe, including its own unsuccessful
        // result, is rethrown with a "semantic probe failed" prefix, so callers see one error
        // shape.
        try
        {
            var summaryResult = await worker.ExecuteAsync(new WorkerCommand(
                WorkerProtocolVersions.V1,
                "project_probe_" + taskId,
                "probe_" + taskId,
                "project_probe",
                "tia.project.read_summary",
                new Dictionary<string, JsonElement>
                {
                    ["project_path"] = JsonSerializer.SerializeToElement(projectPath),
                    ["project_id"] = JsonSerializer.SerializeToElement(_settings.ProjectId),
                    ["probe"] = JsonSerializer.SerializeToElement(true),
                },
                provisional,
                60), cancellationToken);
            if (!summaryResult.Success)
            {
                throw new InvalidOperationException(summaryResult.ErrorMessage ?? "TIA project summary probe failed.");
            }

            if (summaryResult.Output is not null)
            {
                summary = summaryResult.Output.ToDictionary(item => item.Key, item => (object)item.Value, StringComparer.Ordinal);
                if (summaryResult.Output.TryGetValue("project_fingerprint", out var hashElement)
                    && hashElement.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(hashElement.GetString()))
                {
                    // A non-blank project_fingerprint string from the worker overrides the locally
                    // built hash while the other fingerprint fields stay as built.
                    fingerprint = fingerprint with { Hash = hashElement.GetString()! };
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new InvalidOperationException(
                "TIA project semantic probe failed: " + exception.Message,
                exception);
        }

        // Open mode falls back to "attached" when the key is missing or null. Writable is true
        // only for a JsonElement of kind True, so a string "true" gives false.
        return new ProjectProbe(
            fingerprint.Hash,
            summary,
            capabilities,
            selectedRuntime,
            summary.TryGetValue("project_open_mode", out var mode) ? mode?.ToString() ?? "attached" : "attached",
            summary.TryGetValue("project_writable", out var writable) && writable is JsonElement writeElement
            && writeElement.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// Each field may appear in snake, camel or Pascal case, and the first name whose value is a
    /// string wins. If any of the five fields is missing or not a string, the result is null, not a
    /// partial summary.
    /// </summary>
    private static InstalledRuntimeSummary? TryReadRuntimeSummary(JsonElement node)
    {
        string? Read(params string[] names)
        {
            foreach (var name in names)
            {
                if (node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString();
                }
            }
            return null;
        }

        var major = Read("major_version", "majorVersion", "MajorVersion");
        var update = Read("update_version", "updateVersion", "UpdateVersion");
        var dllVersion = Read("engineering_dll_version", "engineeringDllVersion", "EngineeringDllVersion");
        var dllPath = Read("engineering_dll_path", "engineeringDllPath", "EngineeringDllPath");
        var runtimeFingerprint = Read("runtime_fingerprint", "runtimeFingerprint", "RuntimeFingerprint");
        return major is null || update is null || dllVersion is null || dllPath is null || runtimeFingerprint is null
            ? null
            : new InstalledRuntimeSummary(major, update, dllVersion, dllPath, runtimeFingerprint);
    }

    /// <summary>
    /// Produces "sha256:" plus the lowercase hex digest of the file contents, the same form the
    /// evidence tool schema expects for expected_hash.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return "sha256:" + Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Only the evidence tool has a strict schema with required fields and additionalProperties
    /// false; every TIA tool gets the permissive default object schema.
    /// </summary>
    private static object[] BuildCloudToolDefinitions()
    {
        return
        [
            ToolDefinition("get_local_evidence_fragment", "Read one explicitly referenced local Evidence fragment by id, version, hash and locator.", new { type = "object", additionalProperties = false, required = new[] { "evidence_id", "locator", "expected_hash", "source_version", "reason" }, properties = new { evidence_id = new { type = "string" }, locator = new { type = "object" }, expected_hash = new { type = "string", description = "sha256:<digest>" }, source_version = new { type = "integer", minimum = 0 }, reason = new { type = "string" } } }),
            ToolDefinition("tia.project.read_summary", "Read a summary of the attached TIA project."),
            ToolDefinition("tia.project.check_consistency", "Check the attached TIA project for consistency."),
            ToolDefinition("tia.hardware.read", "Read hardware summary from the attached TIA project."),
            ToolDefinition("tia.hardware.read_network", "Read the hardware network summary."),
            ToolDefinition("tia.hardware.read_io", "Read the project IO summary."),
            ToolDefinition("tia.tag.list", "List PLC tags using the local TIA Worker."),
            ToolDefinition("tia.tag.read", "Read a PLC tag using the local TIA Worker."),
            ToolDefinition("tia.block.list", "List program blocks using the local TIA Worker."),
            ToolDefinition("tia.block.read", "Read a program block summary using the local TIA Worker."),
            ToolDefinition("tia.xref.search_tag", "Search tag cross references using the local TIA Worker."),
            ToolDefinition("tia.xref.search_address", "Search address cross references using the local TIA Worker."),
            ToolDefinition("tia.xref.search_block", "Search block cross references using the local TIA Worker."),
            ToolDefinition("tia.xref.read_call_graph", "Read the local block call graph."),
            ToolDefinition("tia.xref.read_readwrite_graph", "Read the local tag read/write graph."),
            ToolDefinition("tia.compile.read_result", "Read the latest local TIA compile result.")
        ];
    }

    private static object ToolDefinition(string name, string description, object? inputSchema = null)
    {
        // With no schema given, the tool accepts any object with extra properties allowed.
        return new { name, description, inputSchema = inputSchema ?? new { type = "object", additionalProperties = true } };
    }

    /// <summary>
    /// Without a checkpoint store this throws PlatformNotSupportedException instead of writing the
    /// checkpoint unprotected.
    /// </summary>
    private void PersistCloudCheckpoint(string path, CloudAgentSessionCheckpoint checkpoint)
    {
        (_checkpointStore ?? throw new PlatformNotSupportedException(
            "Cloud Agent checkpoints require Windows DPAPI protection.")).Write(path, CheckpointBinding(path, checkpoint.TaskId), checkpoint);
    }

    /// <summary>
    /// After the store reads the record under the file-and-task binding, it also rejects a task id
    /// or session protocol that doesn't match. Only then is a legacy plaintext record rewritten
    /// through the store, so just valid records are migrated.
    /// </summary>
    private CloudAgentSessionCheckpoint ReadCloudCheckpoint(string path, string expectedTaskId)
    {
        var store = _checkpointStore ?? throw new PlatformNotSupportedException(
            "Cloud Agent checkpoints require Windows DPAPI protection.");
        var result = store.Read<CloudAgentSessionCheckpoint>(path, CheckpointBinding(path, expectedTaskId), true);
        if (!string.Equals(result.Value.TaskId, expectedTaskId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Cloud Task 恢复检查点与 Task ID 不匹配。");
        }

        if (result.Value.SessionProtocol is not ("native" or "legacy"))
        {
            throw new InvalidDataException("Cloud Task 恢复检查点包含未知的 Agent 协议。");
        }

        // Rewriting with the same binding replaces the plaintext file in place; this happens as a
        // side effect of any read, including the scans below.
        if (result.WasLegacyPlaintext)
        {
            store.Write(path, CheckpointBinding(path, expectedTaskId), result.Value);
        }

        return result.Value;
    }

    /// <summary>
    /// Scans at most the 200 most recently written checkpoint files, newest first, and returns the
    /// first whose conversation matches and whose ModelRequest is a JSON object. It returns null if
    /// none does.
    /// </summary>
    private CloudAgentSessionCheckpoint? FindRecoverableAgentCheckpoint(string conversationId)
    {
        const int maximumCandidates = 200;
        foreach (var path in Directory.EnumerateFiles(WorkspacePath, "agent-*-checkpoint.json")
                     .Select(item => new FileInfo(item))
                     .OrderByDescending(item => item.LastWriteTimeUtc)
                     .Take(maximumCandidates)
                     .Select(item => item.FullName))
        {
            var fileName = Path.GetFileName(path);
            // The name is checked again with ordinal prefix and suffix tests before the task id is
            // cut out of it.
            if (!fileName.StartsWith("agent-", StringComparison.Ordinal)
                || !fileName.EndsWith("-checkpoint.json", StringComparison.Ordinal))
            {
                continue;
            }

            // The slice strips "agent-" (6 characters) and "-checkpoint.json" (16 characters); for
            // example, "agent-task_ab-checkpoint.json" gives "task_ab".
            var taskId = fileName[6..^16];
            // Names whose task id doesn't start with task_, is longer than 128 characters, or has
            // characters other than ASCII letters, digits and underscore are skipped without being
            // decrypted.
            if (!taskId.StartsWith("task_", StringComparison.Ordinal) || taskId.Length > 128
                || taskId.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_'))
            {
                continue;
            }

            try
            {
                // The filename-derived task id doubles as the expected id, so a record whose
                // stored TaskId differs from its file name fails as InvalidDataException and is
                // skipped.
                var checkpoint = ReadCloudCheckpoint(path, taskId);
                if (string.Equals(checkpoint.ConversationId, conversationId, StringComparison.Ordinal)
                    && checkpoint.ModelRequest is { ValueKind: JsonValueKind.Object })
                {
                    return checkpoint;
                }
            }
            catch (Exception exception)
                when (exception is InvalidDataException or JsonException or CryptographicException)
            {
                // An unrelated or corrupted checkpoint is skipped; the scan remains bounded.
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike the recovery scan, this takes up to 500 files in enumeration order and deletes every
    /// checkpoint whose conversation matches, not just the first.
    /// </summary>
    private void DeleteAgentCheckpointsForConversation(string conversationId)
    {
        const int maximumCandidates = 500;
        foreach (var path in Directory.EnumerateFiles(WorkspacePath, "agent-*-checkpoint.json")
                     .Take(maximumCandidates))
        {
            var fileName = Path.GetFileName(path);
            if (!fileName.StartsWith("agent-", StringComparison.Ordinal)
                || !fileName.EndsWith("-checkpoint.json", StringComparison.Ordinal))
            {
                continue;
            }

            var taskId = fileName[6..^16];
            if (!taskId.StartsWith("task_", StringComparison.Ordinal) || taskId.Length > 128
                || taskId.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_'))
            {
                continue;
            }

            try
            {
                // Each file is read and checked first, so only records that decrypt and match
                // their own file name can be deleted.
                if (string.Equals(ReadCloudCheckpoint(path, taskId).ConversationId,
                        conversationId, StringComparison.Ordinal))
                {
                    TryDeleteCheckpoint(path);
                }
            }
            catch (Exception exception)
                when (exception is InvalidDataException or JsonException or CryptographicException)
            {
                // Keep unrelated or damaged encrypted records untouched.
            }
        }
    }

    /// <summary>
    /// The binding is the bare file name plus task id, e.g. "agent-task_1-checkpoint.json:task_1",
    /// so it changes when the file is renamed or the task id differs.
    /// </summary>
    private static string CheckpointBinding(string path, string taskId)
    {
        return Path.GetFileName(path) + ":" + taskId;
    }

    /// <summary>
    /// Gives a fixed id for the same task, role and boundary (64 lowercase hex characters after the
    /// prefix). The NUL separators keep ("a","bc") and ("ab","c") from hashing alike.
    /// </summary>
    private static string AgentMessageId(string taskId, string role, string boundary)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes($"{taskId}\0{role}\0{boundary}"));
        return "message_agent_" + Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Best effort: IO and access errors are ignored and the file is left in place.
    /// </summary>
    private static void TryDeleteCheckpoint(string path)
    {
        try { if (File.Exists(path)) { File.Delete(path); } }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The checks run in a fixed order: encrypted-transport gate, evidence routing, alias mapping,
    /// the tia. allowlist, probe rejection, and project arguments. Only then is the worker called,
    /// and the result is wrapped with ids tied to the tool call.
    /// </summary>
    private async Task<ToolResultRequest> ExecuteCloudToolCallAsync(string taskId, CloudToolCall call, string projectFingerprint, ComputedLocalContext context, CancellationToken cancellationToken)
    {
        var toolCallId = call.ToolCallId;
        var responseId = call.ResponseId;
        var name = call.Tool;
        // The transport check runs before any routing, so a tool that needs encryption is refused
        // whenever no Cloud client exists or it can't carry engineering data.
        if (ZenrerioCloudTransportSecurity.RequiresEncryptedEngineeringAgentTool(name)
            && (_cloudHttpClient is null || !ZenrerioCloudTransportSecurity.CanTransmitEngineeringData(_cloudHttpClient)))
        {
            return FailedToolResult(taskId, responseId, toolCallId, "INSECURE_ENGINEERING_TRANSPORT",
                "Client blocked TIA/Evidence data over an unencrypted Cloud connection.", false);
        }
        if (name == "get_local_evidence_fragment")
        {
            return await ExecuteLocalEvidenceToolCallAsync(taskId, call, context, cancellationToken);
        }
        // The tia_project_discovery alias maps to tia.project.read_summary and must still pass the
        // prefix and CloudAgentReadCapabilities checks.
        var requestedTool = name == "tia_project_discovery" ? "tia.project.read_summary" : name;
        if (!requestedTool.StartsWith("tia.", StringComparison.Ordinal) || !CloudAgentReadCapabilities.Contains(requestedTool))
        { return FailedToolResult(taskId, responseId, toolCallId, "TOOL_UNSUPPORTED", "Unsupported Cloud tool " + name + ".", false); }
        var arguments = call.Arguments.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
        // An explicit probe=true is refused, and any other probe value is removed next, so the
        // worker never receives a probe flag from the Cloud.
        if (arguments.TryGetValue("probe", out var probe) && probe.ValueKind == JsonValueKind.True)
        {
            return FailedToolResult(taskId, responseId, toolCallId, "TOOL_ARGUMENT_INVALID", "Cloud tools cannot request probe mode.", false);
        }
        arguments.Remove("probe");
        try
        {
            // Only an InvalidDataException from adding the project arguments becomes
            // TOOL_PROJECT_BINDING_MISMATCH; other exceptions propagate.
            AddProjectArguments(arguments);
        }
        catch (InvalidDataException)
        {
            return FailedToolResult(
                taskId,
                responseId,
                toolCallId,
                "TOOL_PROJECT_BINDING_MISMATCH",
                ZenrerioAgentFailurePolicy.DescribeToolFailure("TOOL_PROJECT_BINDING_MISMATCH"),
                false);
        }

        // Each call gets a new worker client with a 3-second timeout, shorter than the 5 seconds
        // used for probing.
        var worker = new NamedPipeTiaWorkerClient(_settings.WorkerPipeName, TimeSpan.FromSeconds(3), 4194304);
        WorkerResult result;
        try
        {
            // The request id is a new GUID for each execution, while "tool_" plus the tool call id
            // stays stable for the same Cloud call.
            result = await worker.ExecuteAsync(new WorkerCommand(WorkerProtocolVersions.V1, "request_" + Guid.NewGuid().ToString("N"), "tool_" + toolCallId, toolCallId, requestedTool, arguments, projectFingerprint, 30), cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The last flag is true here, the same flag set on the failure path when the worker
            // reports a possible side effect.
            return FailedToolResult(
                taskId,
                responseId,
                toolCallId,
                "WORKER_CALL_FAILED",
                ZenrerioAgentFailurePolicy.DescribeToolFailure("WORKER_CALL_FAILED"),
                true);
        }
        if (!result.Success)
        {
            // The worker's error code is normalized with WORKER_STEP_FAILED as fallback, and the
            // returned message comes from the failure policy, not from the worker's raw text.
            var failureCode = ZenrerioAgentFailurePolicy.NormalizeToolErrorCode(
                result.ErrorCode,
                "WORKER_STEP_FAILED");
            return FailedToolResult(taskId, responseId, toolCallId, failureCode,
                ZenrerioAgentFailurePolicy.DescribeToolFailure(failureCode),
                result.SideEffectState is SideEffectState.PossibleSideEffect);
        }
        var output = result.Output?.ToDictionary(item => item.Key, item => (object)item.Value, StringComparer.Ordinal)
            ?? new Dictionary<string, object>();
        // The result id and idempotency key derive only from task and tool call ids, so repeating
        // one call produces identical keys. ContextDiff echoes the context version, hash and
        // fingerprint the call ran against.
        return new ToolResultRequest
        {
            ResponseId = responseId,
            ToolCallId = toolCallId,
            ToolResultId = "result_" + toolCallId,
            IdempotencyKey = taskId + ":" + toolCallId + ":result",
            Status = ToolResultStatus.Success,
            Result = output,
            ContextDiff = new Dictionary<string, object> { ["context_version"] = context.Manifest.ContextVersion, ["context_hash"] = context.ContextHash, ["project_fingerprint"] = projectFingerprint },
            ClientRuntimeFingerprint = Hash(typeof(ClientRuntime).Assembly.FullName ?? "Zenrerio.Client"),
            CompletedAt = DateTimeOffset.UtcNow,
        };
    }
}
