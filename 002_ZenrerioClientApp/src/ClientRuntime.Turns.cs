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
    internal async Task<CloudAgentSessionResult> DispatchCloudToLocalAsync<TRequest>(
        ComputedLocalContext context,
        Cloud.ZenrerioCloudClient cloud,
        Cloud.ZenrerioCloudRuntimeClient runtime,
        TRequest request,
        string taskId,
        DateTimeOffset startedAt,
        string projectFingerprint,
        CloudAgentSessionCheckpoint? initialCheckpoint,
        CancellationToken cancellationToken)
        where TRequest : notnull
    {
        var checkpointPath = Path.Combine(WorkspacePath, $"cloud-{taskId}-checkpoint.json");
        // On resume the stored model request is reused instead of reserializing the caller's
        // request. The replayed turn then sends exactly what the interrupted one sent.
        var modelRequest = initialCheckpoint?.ModelRequest?.Clone()
                           ?? JsonSerializer.SerializeToElement(request, ZenrerioJson.SerializerOptions);
        var accessController = new Cloud.EngineeringAgentAccessController(
            null,
            null,
            initialCheckpoint?.AccessState,
            initialCheckpoint?.ToolCalls ?? 0);
        // A resumed turn keeps its saved counters and sequence numbers. Fingerprint, model
        // request, start time and access state are always overwritten, so a recovered checkpoint
        // matches the request actually being replayed.
        var outerCheckpoint = (initialCheckpoint ?? new CloudAgentSessionCheckpoint(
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
            null)) with
            {
                ProjectFingerprint = projectFingerprint,
                ModelRequest = modelRequest,
                StartedAt = startedAt,
                ContainsEngineeringData = true,
                AccessState = accessController.Snapshot(),
            };
        // The checkpoint is written before the session starts, so a crash during the first tool
        // call still leaves a recoverable file.
        PersistCloudCheckpoint(checkpointPath, outerCheckpoint);
        var session = new Cloud.ZenrerioCloudAgentSession(cloud);

        try
        {
            var result = await session.RunAsync(
                modelRequest,
                async (call, ct) =>
                {
                    var traceArgs = call.Arguments.Clone();
                    // Arguments are cloned before the access check so the path reported in a
                    // rejection comes from the same copy that was checked. A missing "path"
                    // property yields an empty string in the error details.
                    var traceError = AccessError(accessController, call, traceArgs);
                    var execution = traceError is null
                        ? ExecuteModelTool(context, call)
                        : LocalToolExecution.Rejected(new ToolError(
                            traceError.Code,
                            traceError.Message,
                            false,
                            null,
                            new Dictionary<string, object?> { ["path"] = traceArgs.TryGetProperty("path", out var path) ? path.ToString() : "" }));
                    var callHash = ToolCallHash(call);
                    // The envelope is serialized even for rejected or failed calls, because the
                    // call hash and the submitted request always need a result shape. Only
                    // successful calls carry the result hash.
                    var resultJson = JsonSerializer.SerializeToElement(execution.Envelope);
                    var resultHash = HashJson(resultJson, "tool_result_hash");
                    // The encrypted result bundle is dropped from the request once the access
                    // controller reports its limit reached. The status and hashes are still
                    // submitted, so the cloud sees the call outcome without the payload.
                    var resultBundle = EncryptedBundle(resultJson, 262_144);
                    var request = new ToolResultRequest(
                        taskId,
                        outerCheckpoint.LastAckedEventSeq,
                        call.ToolCallId,
                        call.IdempotencyKey,
                        execution.Failure is null
                            ? resultBundle.SchemaVersion
                            : EncryptedBundle.ErrorSchemaVersion,
                        execution.Failure is null ? ToolExecutionStatus.Succeeded : ToolExecutionStatus.Failed,
                        callHash,
                        execution.Failure is null ? resultHash : null,
                        execution.Failure,
                        execution.Failure is null && !accessController.LimitReached ? resultBundle : null);
                    return request;
                },
                state => outerCheckpoint = PersistCloudCheckpoint(
                    checkpointPath,
                    state,
                    projectFingerprint,
                    modelRequest,
                    startedAt,
                    widened: state.SafetyWidened,
                    limitReached: state.LimitReached,
                    contextVersion: context.Manifest.ContextVersion,
                    accessState: accessController.Snapshot()),
                new Cloud.CloudAgentSessionOptions(3, 20, 100, null, 262_144, 32),
                runtime.SubmitToolResultAsync,
                null,
                null,
                outerCheckpoint,
                cancellationToken,
                null,
                (_, _, _) => Task.CompletedTask);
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
            await _auditLog.AppendAsync(new AuditEvent(completedAt, status == "COMPLETED" ? "INFO" : "WARNING", "cloud.agent.turn.completed", taskId, Metadata: new Dictionary<string, object?> { ["tool_calls"] = result.ToolCalls, ["accepted_results"] = result.AcceptedResults, ["final_event"] = result.FinalEvent, ["last_event_seq"] = result.LastAckedEventSeq, ["cloud_status"] = result.TaskStatus.ToString(), ["required_action"] = result.RequiredAction?.ToString() }), _shutdown.Token);
            // Only terminal cloud states delete the checkpoint. Waiting or reconcile states keep
            // it for a later resume.
            if (result.TaskStatus is CloudTaskStatus.Completed or CloudTaskStatus.Cancelled or CloudTaskStatus.Failed)
            {
                TryDeleteCheckpoint(checkpointPath);
            }
            return result;
        }
        finally
        {
            // FinishCloudTurn runs even when the session throws or is cancelled.
            FinishCloudTurn(taskId);
        }
    }

    internal async Task<EngineeringAgentTurnResult> DispatchLegacyConversationToLocalAsync(
        ProjectProbe project,
        string conversationId,
        string taskId,
        string fileInventoryHash,
        DateTimeOffset startedAt,
        Cloud.ZenrerioCloudClient cloud,
        LocalEngineeringFileTools? fileTools,
        CloudAgentSessionCheckpoint? initialCheckpoint,
        IReadOnlyList<string>? requestedFilePaths,
        string userMessage,
        IReadOnlyDictionary<string, string>? requestedFileContentHashes,
        int contextVersion,
        IReadOnlyList<EngineeringAgentConversationTurn>? conversation,
        object selectedContext,
        IReadOnlyList<object> tools,
        CancellationToken cancellationToken)
    {
        var checkpointPath = Path.Combine(WorkspacePath, $"agent-{taskId}-checkpoint.json");
        // Paths come from the checkpoint first, then the caller, then paths mentioned in the
        // message (at most 12), then an empty list. A resumed turn keeps its original file scope.
        var requestedPaths = initialCheckpoint?.AccessState?.ExplicitFilePaths ?? requestedFilePaths ?? fileTools?.FindMentionedPaths(userMessage, 12) ?? [];
        var requestedHashes = initialCheckpoint?.AccessState?.ExplicitFileContentHashes ?? requestedFileContentHashes ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var accessController = new Cloud.EngineeringAgentAccessController(
            fileInventoryHash,
            requestedPaths,
            initialCheckpoint?.AccessState,
            initialCheckpoint?.LegacyState?.ExecutedToolCalls ?? 0,
            allowedFileContentHashes: requestedHashes);
        var access = accessController.Snapshot();
        var modelRequest = initialCheckpoint?.ModelRequest?.Clone()
                           ?? JsonSerializer.SerializeToElement(new
                           {
                               context_version = contextVersion,
                               user_message = userMessage,
                               conversation = Cloud.ZenrerioEngineeringAgentClient.BoundConversation(conversation),
                               selected_context = selectedContext,
                               tools,
                               idempotency_key = $"{conversationId}:{taskId}:legacy",
                           }, ZenrerioJson.SerializerOptions);
        var toolAuthorizer = Cloud.EngineeringAgentToolAuthorizer.FromModelRequest(modelRequest);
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
            throw new InvalidDataException(
                "Agent recovery checkpoint protocol does not match the legacy session.");
        }
        PersistCloudCheckpoint(checkpointPath, outerCheckpoint);
        var session = new Cloud.ZenrerioLegacyEngineeringAgentSession(
            new Cloud.ZenrerioEngineeringAgentClient(cloud, true));
        var sessionResult = await session.RunAsync(
            contextVersion,
            userMessage,
            conversation,
            selectedContext,
            tools,
            conversationId + ":" + taskId,
            async (call, cancellationToken) =>
            {
                // The checks run in a fixed order: tool limit, authorization against the model
                // request, file availability, then per-call access. Each returns an error result
                // to the model rather than throwing.
                if (ExceedsToolLimit(accessController.ToolCalls))
                {
                    return new EngineeringAgentToolResult(new { error = "Per-turn tool limit reached." });
                }
                if (!toolAuthorizer.CanUse(call.Tool))
                {
                    return new EngineeringAgentToolResult(new { error = "Tool is not authorized by the model request." });
                }
                if (fileTools is null)
                {
                    return new EngineeringAgentToolResult(new { error = "Local engineering files are unavailable." });
                }
                // ArgumentsJson is assumed non-null. Malformed JSON throws JsonException, which
                // the catch below does not handle.
                var legacyArgs = JsonSerializer.Deserialize<JsonElement>(call.ArgumentsJson!, ZenrerioJson.SerializerOptions);
                var legacyError = AccessError(accessController, new Cloud.CloudToolCall(call.CallId, call.Tool, legacyArgs, call.IdempotencyKey), legacyArgs);
                if (legacyError is not null)
                {
                    return new EngineeringAgentToolResult(new { error = legacyError.Message });
                }
                try
                {
                    var args = JsonSerializer.Deserialize<ReadFileArguments>(call.ArgumentsJson!);
                    if (!string.Equals(call.Tool, "read_file", StringComparison.Ordinal) || args is null)
                    {
                        return new EngineeringAgentToolResult(new { error = "Tool is not implemented by the client." });
                    }
                    // maximum_lines is accepted as a number or numeric string and clamped to the
                    // range 1 through OfflineFileLineCap. For example, 0 becomes 1 and a value
                    // above the cap becomes the cap. A missing or unparsable value uses the cap.
                    var maximumLines = modelRequest.TryGetProperty("maximum_lines", out var maxLines)
                                       && maxLines.ValueKind is JsonValueKind.Number or JsonValueKind.String
                                       && maxLines.ToString() is { } maxLinesText
                                       && int.TryParse(maxLinesText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var requestedMax)
                                       ? Math.Min(Math.Max(1, requestedMax), Cloud.ZenrerioEngineeringAgentClient.OfflineFileLineCap)
                                       : Cloud.ZenrerioEngineeringAgentClient.OfflineFileLineCap;
                    // startLine defaults to 1 and endLine defaults to the line limit computed
                    // above. Reads are limited to the allowed content hashes.
                    var result = fileTools.Read(args.path!, args.startLine ?? 1, args.endLine ?? maximumLines, accessController.AllowedFileContentHashes);
                    // Each successful read is checkpointed immediately, so a resume can replay the
                    // result without reading the file again.
                    var executionCheckpoint = accessController.Snapshot() with
                    {
                        ToolResults = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
                        {
                            [call.CallId] = AtomicCheckpointFile.MinifiedJsonNode(result),
                        },
                    };
                    PersistLegacyAgentCheckpoint(
                        checkpointPath,
                        outerCheckpoint,
                        executionCheckpoint);
                    return new EngineeringAgentToolResult(result);
                }
                catch (Exception exc) when (exc is FileNotFoundException or DirectoryNotFoundException or InvalidDataException or ArgumentException or DecoderFallbackException)
                {
                    return new EngineeringAgentToolResult(new { error = "Unable to read the requested local file." });
                }
            },
            state =>
            {
                // The tool-results map from session state replaces the saved one only when the
                // session has executed at least as many calls as the access snapshot records;
                // otherwise the saved map is kept, so a stale state callback cannot erase results
                // already persisted by the read_file handler.
                outerCheckpoint = PersistLegacyAgentCheckpoint(
                    checkpointPath,
                    outerCheckpoint,
                    accessController.Snapshot() with
                    {
                        ToolResults = state.ExecutedToolCalls >= (outerCheckpoint.AccessState?.ToolCalls ?? 0)
                            ? new Dictionary<string, JsonElement>(state.ToolResults, StringComparer.Ordinal)
                            : outerCheckpoint.AccessState?.ToolResults ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal),
                    },
                    state);
            },
            outerCheckpoint.LegacyState,
            cancellationToken: cancellationToken);
        var response = sessionResult.Message;
        var completedAt = sessionResult.CompletedAt;
        var executedTraces = sessionResult.ToolTraces.Select(trace => new EngineeringAgentToolTrace(trace.Tool, trace.Success, trace.ErrorCode, trace.ErrorMessage)).ToArray();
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
        await _workspace.SaveAgentMessageAsync(_settings.ProjectId, new LocalAgentMessageRecord(AgentMessageId(taskId, "assistant", "terminal"), conversationId, "assistant", response, taskId, summaryJson, completedAt), cancellationToken);
        // Reaching the tool limit marks the local task FAILED, although the assistant's message is
        // still saved.
        var status = sessionResult.ToolLimitReached ? "FAILED" : "COMPLETED";
        await _workspace.SaveTaskAsync(new LocalTaskRecord(
            taskId,
            _settings.ProjectId,
            status,
            contextVersion,
            startedAt,
            completedAt), cancellationToken);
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
        return new EngineeringAgentTurnResult(
            taskId,
            conversationId,
            response,
            executedTraces,
            sessionResult.LegacyContractUsed,
            false);
    }
}
