/*
 * Runs agent turns against the Cloud in three forms: a generic cloud task session, a legacy
 * engineering-agent session, and a native engineering-agent task session that may return null so
 * the turn can be rerun through the legacy one. Each method builds a CloudAgentSessionCheckpoint
 * or restores a given one, and rewrites it to a per-task JSON file in the workspace through
 * callbacks as session state and access state change. Tool calls go to local executors, and in the
 * two agent sessions they pass an EngineeringAgentAccessController first. Task records, audit
 * events and, for agent turns, the assistant message are saved afterwards, and the checkpoint file
 * is deleted only once the outcome is final. Each checkpoint records its SessionProtocol, and the
 * two agent sessions refuse a checkpoint from the other protocol.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.ComponentModel.DataAnnotations;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Diagnostics;
using Zenrerio.Client.Security;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.Domain;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime
{
    /// <summary>
    /// Runs one cloud task for the caller's request and maps the cloud status to a local task
    /// status. It starts a new task, or resumes from initialCheckpoint when one is given, and
    /// returns the session result whatever status the session ended in.
    /// </summary>
    private async Task<CloudAgentSessionResult> RunCloudSessionCoreAsync<TRequest>(
        string taskId,
        TRequest request,
        Cloud.ZenrerioCloudClient cloud,
        Cloud.ZenrerioCloudRuntimeClient runtime,
        string projectFingerprint,
        ComputedLocalContext context,
        DateTimeOffset startedAt,
        CloudAgentSessionCheckpoint? initialCheckpoint,
        CancellationToken cancellationToken)
        where TRequest : notnull
    {
        // The "cloud-" prefix keeps this file apart from the "agent-" files of the
        // engineering-agent sessions, even when they share a task id.
        var checkpointPath = Path.Combine(WorkspacePath, $"cloud-{taskId}-checkpoint.json");
        // On resume the stored model request is reused instead of reserializing the caller's
        // request. The replayed turn then sends exactly what the interrupted one sent.
        var modelRequest = initialCheckpoint?.ModelRequest?.Clone()
                           ?? JsonSerializer.SerializeToElement(request, ZenrerioJson.SerializerOptions);
        // The controller is given a null inventory hash and no file paths. It only carries the
        // restored access state and tool count, and its snapshot is what Stamp writes into every
        // checkpoint.
        var accessController = new Cloud.EngineeringAgentAccessController(
            null,
            null,
            initialCheckpoint?.AccessState,
            initialCheckpoint?.ToolCalls ?? 0);
        // Tool calls of this session do not pass the controller, so its access state stays as
        // it was restored.
        var access = accessController.Snapshot();
        // A resumed turn keeps its saved counters and sequence numbers. Fingerprint, model
        // request, start time and access state are always overwritten, so a recovered checkpoint
        // matches the request actually being replayed.
        CloudAgentSessionCheckpoint Stamp(CloudAgentSessionCheckpoint checkpoint) => checkpoint with
        {
            ProjectFingerprint = projectFingerprint,
            ModelRequest = modelRequest,
            StartedAt = startedAt,
            ContainsEngineeringData = true,
            AccessState = access,
        };
        // A fresh turn starts with zero counters, the manifest's context version and the "native"
        // protocol. Stamp then fills in the fingerprint, model request, start time and access
        // state.
        var outerCheckpoint = Stamp(initialCheckpoint ?? new CloudAgentSessionCheckpoint(
            taskId,
            0,
            0,
            context.Manifest.ContextVersion,
            null,
            null,
            null,
            null,
            startedAt,
            0,
            0,
            null,
            null,
            null,
            null,
            null,
            null,
            "native",
            null,
            false,
            null));
        // The checkpoint is written before the session starts, so a crash during the first tool
        // call still leaves a recoverable file.
        PersistCloudCheckpoint(checkpointPath, outerCheckpoint);
        // One session object serves the whole turn. Resume information reaches it only through the
        // checkpoint argument below.
        var session = new Cloud.ZenrerioCloudAgentSession(cloud);

        try
        {
            // A fresh turn creates the cloud task from the model request; only a resumed turn
            // hands the session the checkpoint it continues from.
            var result = await session.RunAsync<object>(
                initialCheckpoint is null ? new CreateModelTaskRequest(taskId, modelRequest) : modelRequest,
                (call, ct) => ExecuteCloudToolCallAsync(taskId, call, projectFingerprint, context, ct),
                state => PersistCloudCheckpoint(checkpointPath, outerCheckpoint = Stamp(state)),
                new Cloud.CloudAgentSessionOptions(3, 20, 100, null, 262_144, 32),
                runtime.SubmitToolResultAsync,
                null,
                null,
                initialCheckpoint,
                cancellationToken);
            // The completion time comes from the local clock after the session returns, not from
            // the cloud result.
            var completedAt = DateTimeOffset.UtcNow;
            // Any status not listed, including ones added later to the enum, maps to
            // RECONCILE_REQUIRED rather than being treated as finished.
            var status = result.TaskStatus switch
            {
                CloudTaskStatus.Completed => "COMPLETED",
                CloudTaskStatus.Cancelled => "CANCELLED",
                CloudTaskStatus.Failed => "FAILED",
                CloudTaskStatus.WaitingModel => "WAITING_MODEL",
                CloudTaskStatus.WaitingToolResult => "WAITING_TOOL_RESULT",
                _ => "RECONCILE_REQUIRED",
            };
            // Task and audit records use the shutdown token, not the caller's token, so a
            // cancelled turn still records its outcome.
            await _workspace.SaveTaskAsync(new LocalTaskRecord(taskId, _settings.ProjectId, status, context.Manifest.ContextVersion, startedAt, completedAt), _shutdown.Token);
            // Severity is INFO only for COMPLETED. Every other mapped status, including the
            // waiting ones, is logged as WARNING together with the session's counters and last
            // acknowledged event sequence.
            await _auditLog.AppendAsync(new AuditEvent(completedAt, status == "COMPLETED" ? "INFO" : "WARNING", "cloud.agent.turn.completed", taskId, Metadata: new Dictionary<string, object?> { ["tool_calls"] = result.ToolCalls, ["accepted_results"] = result.AcceptedResults, ["final_event"] = result.FinalEvent, ["last_event_seq"] = result.LastAckedEventSeq, ["cloud_status"] = result.TaskStatus.ToString(), ["required_action"] = result.RequiredAction?.ToString() }), _shutdown.Token);
            // Only terminal cloud states delete the checkpoint. Waiting or reconcile states keep
            // it for a later resume.
            if (result.TaskStatus is CloudTaskStatus.Completed or CloudTaskStatus.Cancelled or CloudTaskStatus.Failed)
            {
                TryDeleteCheckpoint(checkpointPath);
            }
            // The result is returned for every status. For non-terminal ones the checkpoint file
            // is still on disk.
            return result;
        }
        finally
        {
            // FinishCloudTurn runs even when the session throws or is cancelled.
            FinishCloudTurn(taskId);
        }
    }

    /// <summary>
    /// Runs one engineering-agent turn through the legacy session. Each tool is checked against the
    /// model request's authorizer and then run behind the access controller. Afterwards the
    /// assistant message, task record and audit event are written, and only then is the checkpoint
    /// deleted.
    /// </summary>
    private async Task<EngineeringAgentTurnResult> RunLegacyEngineeringAgentSessionAsync(
        string taskId,
        string conversationId,
        string userMessage,
        int contextVersion,
        IReadOnlyList<EngineeringAgentConversationTurn>? conversation,
        object selectedContext,
        IReadOnlyList<object> tools,
        ProjectProbe? project,
        LocalEngineeringFileTools? fileTools,
        string? fileInventoryHash,
        IReadOnlyList<string>? requestedFilePaths,
        IReadOnlyDictionary<string, string>? requestedFileContentHashes,
        Cloud.ZenrerioCloudClient cloud,
        DateTimeOffset startedAt,
        CancellationToken cancellationToken,
        CloudAgentSessionCheckpoint? initialCheckpoint)
    {
        // The native agent session uses this same path, so both agent protocols share one file per
        // task. The SessionProtocol check below is what keeps them apart.
        var checkpointPath = Path.Combine(WorkspacePath, $"agent-{taskId}-checkpoint.json");
        // The unmetered count is seeded from the legacy state's executed tool calls. The native
        // session seeds it from ToolCalls instead.
        var (requestedPaths, requestedHashes, accessController) = CreateAgentFileAccess(
            initialCheckpoint, requestedFilePaths, requestedFileContentHashes, fileTools, userMessage, fileInventoryHash,
            initialCheckpoint?.LegacyState?.ExecutedToolCalls ?? 0);
        var access = accessController.Snapshot();
        // The conversation is bounded before sending, and the idempotency key ends in ":legacy".
        // For example, conversation "c1" and task "t9" give "c1:t9:legacy".
        var modelRequest = initialCheckpoint?.ModelRequest?.Clone()
                           ?? JsonSerializer.SerializeToElement(new
                           {
                               context_version = contextVersion,
                               user_message = userMessage,
                               conversation = Cloud.ZenrerioEngineeringAgentClient.BoundConversation(conversation),
                               selected_context = selectedContext,
                               available_tools = tools,
                               idempotency_key = $"{conversationId}:{taskId}:legacy",
                           }, ZenrerioJson.SerializerOptions);
        // The authorizer is built from the model request, which is the restored one on resume. A
        // resumed turn therefore allows the tools of its original request, not the tools list
        // passed in now.
        var toolAuthorizer = Cloud.EngineeringAgentToolAuthorizer.FromModelRequest(modelRequest);
        // A fresh checkpoint is marked "legacy", and whether it holds engineering data is taken
        // from the transport check on the HTTP client. A restored checkpoint keeps all its fields
        // except AccessState.
        var outerCheckpoint = (initialCheckpoint ?? new CloudAgentSessionCheckpoint(
            taskId,
            0,
            0,
            contextVersion,
            null,
            null,
            null,
            null,
            startedAt,
            0,
            0,
            null,
            project?.ProjectFingerprint,
            modelRequest,
            conversationId,
            fileInventoryHash,
            startedAt,
            "legacy",
            null,
            ZenrerioCloudTransportSecurity.CanTransmitEngineeringData(cloud.HttpClient),
            null)) with
            {
                AccessState = access,
            };
        // A checkpoint written by the native cloud session cannot be resumed here. Continuing
        // would mix incompatible session state.
        if (!string.Equals(outerCheckpoint.SessionProtocol, "legacy", StringComparison.Ordinal))
        {
            // The throw comes before any write, so the existing checkpoint file is left as it was.
            throw new InvalidDataException(
                "Agent recovery checkpoint protocol does not match the legacy session.");
        }
        // This first write happens before the session runs, so even a turn that fails on its first
        // call leaves a resumable file.
        PersistCloudCheckpoint(checkpointPath, outerCheckpoint);
        // The session wraps a new engineering-agent client over the same cloud client.
        var session = new Cloud.ZenrerioLegacyEngineeringAgentSession(
            new Cloud.ZenrerioEngineeringAgentClient(cloud, true));
        // Both callbacks reassign outerCheckpoint, so each write builds on the previous one. The
        // access callback replaces only the access state, and the state callback stores the
        // session state with a fresh controller snapshot. Tools rejected by the authorizer get a
        // failed result without reaching the controller or the access callback.
        var sessionResult = await session.RunAsync(
            contextVersion,
            userMessage,
            conversation,
            selectedContext,
            tools,
            conversationId + ":" + taskId,
            // Each call passes the per-turn access controller (budget, file scope, replay) before the
            // agent tool executor runs it; both the reservation and the session state are
            // checkpointed, so a resumed turn replays finished calls without running them again.
            (call, token) => !toolAuthorizer.CanUse(call.Tool)
                ? Task.FromResult(FailedAgentToolResult(call, "TOOL_NOT_AUTHORIZED", "Tool is not authorized by the model request."))
                : accessController.ExecuteAsync(
                    call,
                    (guarded, guardedToken) => ExecuteEngineeringAgentToolAsync(
                        taskId, guarded, project, fileTools, fileInventoryHash ?? string.Empty,
                        requestedPaths, requestedHashes, cloud, guardedToken),
                    access => outerCheckpoint = PersistLegacyAgentCheckpoint(checkpointPath, outerCheckpoint, access),
                    token),
            state => outerCheckpoint = PersistLegacyAgentCheckpoint(
                checkpointPath,
                outerCheckpoint,
                accessController.Snapshot(),
                state),
            outerCheckpoint.LegacyState,
            cancellationToken: cancellationToken);
        // Message and completion time come from the session result, not from the local clock.
        var response = sessionResult.Message;
        var completedAt = sessionResult.CompletedAt;
        // Traces are copied into the local trace type, and their count is the tool_calls figure in
        // the summary and the audit event.
        var executedTraces = sessionResult.ToolTraces.Select(trace => new EngineeringAgentToolTrace(trace.Tool, trace.Success, trace.ErrorCode, trace.ErrorMessage)).ToArray();
        // The summary stores the response id, the event sequence and the provider and model read
        // from the session's summary. It is saved as JSON with the assistant message.
        var summaryJson = JsonSerializer.Serialize(new
        {
            response_id = sessionResult.ResponseId,
            event_sequence = sessionResult.EventSequence,
            legacy_contract_used = sessionResult.LegacyContractUsed,
            provider = ReadSummaryString(sessionResult.Summary, "provider"),
            model = ReadSummaryString(sessionResult.Summary, "model"),
            tool_calls = executedTraces.Length,
            tool_limit_reached = sessionResult.ToolLimitReached,
        }, ZenrerioJson.SerializerOptions);
        // Unlike RunCloudSessionCoreAsync, these record writes use the caller's token, not the
        // shutdown token.
        await _workspace.SaveAgentMessageAsync(_settings.ProjectId, new LocalAgentMessageRecord(AgentMessageId(taskId, "assistant", "terminal"), conversationId, "assistant", response, taskId, summaryJson, completedAt), cancellationToken);
        // Reaching the tool limit marks the local task FAILED, although the assistant's message is
        // still saved.
        var status = sessionResult.ToolLimitReached ? "FAILED" : "COMPLETED";
        // The local task record uses the same context version that was sent in the model request.
        await _workspace.SaveTaskAsync(new LocalTaskRecord(
            taskId,
            _settings.ProjectId,
            status,
            contextVersion,
            startedAt,
            completedAt), cancellationToken);
        // The audit event notes whether this turn resumed from a checkpoint and whether the legacy
        // contract was used.
        await _auditLog.AppendAsync(new AuditEvent(
            OccurredAt: completedAt,
            Severity: sessionResult.ToolLimitReached ? "WARNING" : "INFO",
            EventType: "agent.conversation.turn.completed",
            TaskId: taskId,
            Metadata: new Dictionary<string, object?>
            {
                ["conversation_id"] = conversationId,
                ["tool_calls"] = executedTraces.Length,
                ["legacy_contract"] = sessionResult.LegacyContractUsed,
                ["provider"] = ReadSummaryString(sessionResult.Summary, "provider"),
                ["model"] = ReadSummaryString(sessionResult.Summary, "model"),
                ["resumed"] = initialCheckpoint is not null,
            }),
            cancellationToken);
        // The legacy checkpoint is deleted only after the message, task and audit records are
        // written. If any of those writes fails, the checkpoint remains for recovery.
        TryDeleteCheckpoint(checkpointPath);
        // The traces returned here are the copied ones built above.
        return new EngineeringAgentTurnResult(
            taskId,
            conversationId,
            response,
            executedTraces,
            sessionResult.LegacyContractUsed,
            false);
    }

    /// <summary>
    /// The turn's file scope and its access controller. Paths come from the checkpoint first, then
    /// the caller, then paths mentioned in the message (at most 12), then an empty list. A resumed
    /// turn keeps its original file scope.
    /// </summary>
    private static (IReadOnlyList<string> Paths, IReadOnlyDictionary<string, string> Hashes, Cloud.EngineeringAgentAccessController Controller) CreateAgentFileAccess(
        CloudAgentSessionCheckpoint? initialCheckpoint,
        IReadOnlyList<string>? requestedFilePaths,
        IReadOnlyDictionary<string, string>? requestedFileContentHashes,
        LocalEngineeringFileTools? fileTools,
        string userMessage,
        string? fileInventoryHash,
        int unmeteredToolCalls)
    {
        var paths = initialCheckpoint?.AccessState?.ExplicitFilePaths ?? requestedFilePaths ?? fileTools?.FindMentionedPaths(userMessage, EngineeringAgentAccessController.MaxExplicitFilePaths) ?? [];
        // The default hash map ignores case when comparing paths. Hash maps taken from the
        // checkpoint or the caller keep their own comparer.
        var hashes = initialCheckpoint?.AccessState?.ExplicitFileContentHashes ?? requestedFileContentHashes ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The caller chooses which counter seeds unmeteredToolCalls: the legacy state's executed
        // calls or the checkpoint's ToolCalls.
        return (paths, hashes, new Cloud.EngineeringAgentAccessController(
            fileInventoryHash, paths, initialCheckpoint?.AccessState, unmeteredToolCalls, explicitFileContentHashes: hashes));
    }

    /// <summary>
    /// Runs one agent turn as a native Cloud task: the model asks for tools over the task stream,
    /// each call passes the access controller and runs locally, and its result is posted back.
    /// Returns null, with nothing stored, when fallback is allowed and the Cloud offers no native
    /// task route, so the caller reruns the turn through the legacy session.
    /// </summary>
    private async Task<EngineeringAgentTurnResult?> TryRunNativeEngineeringAgentSessionAsync(
        string taskId,
        string conversationId,
        string userMessage,
        int contextVersion,
        IReadOnlyList<EngineeringAgentConversationTurn> conversation,
        object selectedContext,
        IReadOnlyList<object> tools,
        ProjectProbe? project,
        LocalEngineeringFileTools? fileTools,
        string? fileInventoryHash,
        IReadOnlyList<string>? explicitFilePaths,
        IReadOnlyDictionary<string, string>? explicitFileContentHashes,
        Cloud.ZenrerioCloudClient cloud,
        DateTimeOffset startedAt,
        List<EngineeringAgentToolTrace> trace,
        CancellationToken cancellationToken,
        CloudAgentSessionCheckpoint? initialCheckpoint,
        bool allowLegacyFallback)
    {
        // This is the same file name as the legacy session's, so the protocol check below decides
        // which session may use a checkpoint.
        var checkpointPath = Path.Combine(WorkspacePath, $"agent-{taskId}-checkpoint.json");
        // The tool count is seeded from the checkpoint's ToolCalls. The legacy session uses its
        // own executed-call counter for this.
        var (paths, hashes, accessController) = CreateAgentFileAccess(
            initialCheckpoint, explicitFilePaths, explicitFileContentHashes, fileTools, userMessage, fileInventoryHash,
            initialCheckpoint?.ToolCalls ?? 0);
        // The conversation is sent unbounded here, and the key ends in ":native", so the same
        // conversation and task give different keys for the two protocols.
        var modelRequest = initialCheckpoint?.ModelRequest?.Clone()
                           ?? JsonSerializer.SerializeToElement(new
                           {
                               context_version = contextVersion,
                               user_message = userMessage,
                               conversation,
                               selected_context = selectedContext,
                               available_tools = tools,
                               idempotency_key = $"{conversationId}:{taskId}:native",
                           }, ZenrerioJson.SerializerOptions);
        // A restored checkpoint is used as it is, including its saved access state. A fresh one
        // takes its access state from the controller just built.
        var outerCheckpoint = initialCheckpoint ?? new CloudAgentSessionCheckpoint(
            taskId, 0, 0, contextVersion, null, null, null, null, startedAt,
            ProjectFingerprint: project?.ProjectFingerprint,
            ModelRequest: modelRequest,
            ConversationId: conversationId,
            FileInventoryHash: fileInventoryHash,
            StartedAt: startedAt,
            SessionProtocol: "native",
            ContainsEngineeringData: ZenrerioCloudTransportSecurity.CanTransmitEngineeringData(cloud.HttpClient),
            AccessState: accessController.Snapshot());
        // A checkpoint written by the legacy session is refused here before the session starts.
        if (!string.Equals(outerCheckpoint.SessionProtocol, "native", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Agent recovery checkpoint protocol does not match the native session.");
        }
        // Nothing is written before the session runs. The file is written, or rewritten on resume,
        // only when a callback fires.
        var session = new Cloud.ZenrerioCloudAgentSession(cloud);
        CloudAgentSessionResult result;
        try
        {
            // The session uses the same limits as RunCloudSessionCoreAsync, and results go back
            // through cloud.Runtime.SubmitToolResultAsync.
            result = await session.RunAsync<object>(
                initialCheckpoint is null ? new CreateModelTaskRequest(taskId, modelRequest) : modelRequest,
                async (call, token) =>
                {
                    // The cloud call is rebuilt as an agent tool call. The access callback
                    // rewrites only AccessState on the current checkpoint.
                    var executed = await accessController.ExecuteAsync(
                        new EngineeringAgentToolCall(call.ToolCallId, call.Tool, call.Arguments),
                        (guarded, guardedToken) => ExecuteEngineeringAgentToolAsync(
                            taskId, guarded, project, fileTools, fileInventoryHash ?? string.Empty,
                            paths, hashes, cloud, guardedToken),
                        access => PersistCloudCheckpoint(checkpointPath, outerCheckpoint = outerCheckpoint with { AccessState = access }),
                        token);
                    // Each call the controller returns is traced, whether it failed or succeeded.
                    // The trace list belongs to the caller, so entries added before an exception
                    // stay visible to it, and a non-empty trace also blocks the legacy fallback.
                    trace.Add(new EngineeringAgentToolTrace(executed.Tool, executed.Success, executed.ErrorCode, executed.ErrorMessage));
                    if (!executed.Success)
                    {
                        // Missing error details are filled in: the code becomes "TOOL_FAILED" and
                        // the message becomes the tool name.
                        return FailedToolResult(taskId, call.ResponseId, call.ToolCallId, executed.ErrorCode ?? "TOOL_FAILED", executed.ErrorMessage ?? executed.Tool);
                    }
                    // Result ids come from the tool call id. For task "t9" and call "c3" they are
                    // "result_c3" and "t9:c3:result", so resending the same call's result carries
                    // the same key. An object result becomes a dictionary of its properties, and
                    // any other value is wrapped under "value": 42 becomes {"value": 42}. Elements
                    // are cloned so they outlive the result document.
                    return new ToolResultRequest
                    {
                        ResponseId = call.ResponseId,
                        ToolCallId = call.ToolCallId,
                        ToolResultId = "result_" + call.ToolCallId,
                        IdempotencyKey = taskId + ":" + call.ToolCallId + ":result",
                        Status = ToolResultStatus.Success,
                        Result = executed.Result.ValueKind == JsonValueKind.Object
                            ? executed.Result.EnumerateObject().ToDictionary(item => item.Name, item => (object)item.Value.Clone(), StringComparer.Ordinal)
                            : new Dictionary<string, object> { ["value"] = executed.Result.Clone() },
                        CompletedAt = DateTimeOffset.UtcNow,
                    };
                },
                state => PersistCloudCheckpoint(checkpointPath, outerCheckpoint = state with
                {
                    ProjectFingerprint = outerCheckpoint.ProjectFingerprint,
                    ModelRequest = modelRequest,
                    ConversationId = conversationId,
                    FileInventoryHash = outerCheckpoint.FileInventoryHash,
                    StartedAt = startedAt,
                    SessionProtocol = "native",
                    ContainsEngineeringData = outerCheckpoint.ContainsEngineeringData,
                    AccessState = accessController.Snapshot(),
                }),
                new Cloud.CloudAgentSessionOptions(3, 20, 100, null, 262_144, 32),
                cloud.Runtime.SubmitToolResultAsync,
                null,
                null,
                initialCheckpoint,
                cancellationToken);
        }
        catch (ZenrerioCloudException exception) when (allowLegacyFallback
            && initialCheckpoint is null
            && trace.Count == 0
            && exception.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed or System.Net.HttpStatusCode.NotImplemented)
        {
            // The fallback applies only to a fresh turn with no executed tool and a 404, 405 or
            // 501 status. Any checkpoint a callback may already have written is removed before
            // returning null.
            TryDeleteCheckpoint(checkpointPath);
            return null;
        }

        // Completion time is taken locally once the session has returned without throwing.
        var completedAt = DateTimeOffset.UtcNow;
        // A failed or cancelled task drops its checkpoint and throws without saving a task record,
        // a message or an audit event.
        if (result.TaskStatus is CloudTaskStatus.Failed or CloudTaskStatus.Cancelled)
        {
            TryDeleteCheckpoint(checkpointPath);
            throw new InvalidOperationException($"Agent Cloud 任务结束于 {result.TaskStatus}：{result.Message}");
        }
        // WaitingModel, WaitingToolResult and any other non-completed status land here. The task
        // is recorded as RECONCILE_REQUIRED and the result carries true as its final flag.
        if (result.TaskStatus is not CloudTaskStatus.Completed)
        {
            // The task is still open in the Cloud: the checkpoint stays for ResumeAgentConversationAsync.
            await _workspace.SaveTaskAsync(new LocalTaskRecord(taskId, _settings.ProjectId, "RECONCILE_REQUIRED", contextVersion, startedAt, completedAt), cancellationToken);
            return new EngineeringAgentTurnResult(taskId, conversationId, result.Message ?? "Agent 任务已中断，可以恢复后继续。", trace, false, true);
        }
        // A completed task with no message is saved with an empty string.
        var message = result.Message ?? string.Empty;
        // The summary marks the native protocol, the session's final event and the number of
        // traced calls.
        var summaryJson = JsonSerializer.Serialize(new { protocol = "native", final_event = result.FinalEvent, tool_calls = trace.Count }, ZenrerioJson.SerializerOptions);
        await _workspace.SaveAgentMessageAsync(_settings.ProjectId, new LocalAgentMessageRecord(AgentMessageId(taskId, "assistant", "terminal"), conversationId, "assistant", message, taskId, summaryJson, completedAt), cancellationToken);
        await _workspace.SaveTaskAsync(new LocalTaskRecord(taskId, _settings.ProjectId, "COMPLETED", contextVersion, startedAt, completedAt), cancellationToken);
        await _auditLog.AppendAsync(new AuditEvent(
            completedAt,
            "INFO",
            "agent.conversation.turn.completed",
            taskId,
            Metadata: new Dictionary<string, object?>
            {
                ["conversation_id"] = conversationId,
                ["tool_calls"] = trace.Count,
                ["protocol"] = "native",
                ["resumed"] = initialCheckpoint is not null,
            }),
            cancellationToken);
        // As in the legacy session, the checkpoint is deleted only after the message, task and
        // audit writes have finished.
        TryDeleteCheckpoint(checkpointPath);
        // The caller's trace list is returned as it is, with every call this turn executed.
        return new EngineeringAgentTurnResult(taskId, conversationId, message, trace, false);
    }

    /// <summary>
    /// Writes the legacy turn's checkpoint with the current access state and, when given, the
    /// session state, and returns what was written.
    /// </summary>
    private CloudAgentSessionCheckpoint PersistLegacyAgentCheckpoint(
        string path,
        CloudAgentSessionCheckpoint checkpoint,
        EngineeringAgentAccessState access,
        LegacyEngineeringAgentSessionState? state = null)
    {
        // When state is null, the previous LegacyState is kept, so writes that only change access
        // never drop the session state from an earlier write.
        var updated = checkpoint with
        {
            UpdatedAt = DateTimeOffset.UtcNow,
            AccessState = access,
            LegacyState = state ?? checkpoint.LegacyState,
        };
        PersistCloudCheckpoint(path, updated);
        return updated;
    }
}
