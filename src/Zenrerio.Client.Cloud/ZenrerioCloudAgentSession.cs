/*
 * Runs one cloud agent task to a terminal state by streaming its events, executing each requested
 * tool locally and submitting the results, and recovering from dropped streams through
 * reconciliation. RunAsync either creates the task or resumes from a checkpoint, then repeatedly
 * opens a model stream and hands every event to SessionState.ApplyCloudEvent. When a stream ends
 * or fails with a transport error, SessionState.ReconcileAsync asks the runtime what to do: replay
 * missed events through PullEventsAsync, resend pending tool results, or stop. SessionState holds
 * all progress (acked sequence, versions, pending results, counters) and reports it through the
 * checkpoint callback after each step that changes it, so a later run can resume from the last
 * checkpoint.
 */
using System.Text.Json;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

public sealed partial class ZenrerioCloudAgentSession
{
    private readonly ZenrerioCloudClient client;

    /// <summary>
    /// The client supplies task creation, default tool-result submission, the runtime API and the
    /// settings for the model stream.
    /// </summary>
    public ZenrerioCloudAgentSession(ZenrerioCloudClient client)
    {
        this.client = client;
    }

    /// <summary>
    /// Without initialCheckpoint, modelRequest must be a CreateModelTaskRequest, whose TaskId names
    /// the task; with one, the checkpoint's TaskId is used and modelRequest is never sent. The
    /// caller's executeToolAsync must return a result whose ResponseId and ToolCallId match the
    /// call, or the run throws.
    /// </summary>
    public async Task<CloudAgentSessionResult> RunAsync<TRequest>(
        TRequest modelRequest,
        Func<CloudToolCall, CancellationToken, Task<ToolResultRequest>> executeToolAsync,
        Action<CloudAgentSessionCheckpoint>? checkpoint = null,
        CloudAgentSessionOptions? options = null,
        Func<ToolResultRequest, CancellationToken, Task<ToolResultReceipt>>? submitToolResultAsync = null,
        Action<ToolResultRequest>? beforeSubmitToolResult = null,
        Action<ToolResultRequest, Exception>? toolResultSubmitFailed = null,
        CloudAgentSessionCheckpoint? initialCheckpoint = null,
        CancellationToken cancellationToken = default,
        Func<ToolResultRequest, CancellationToken, Task>? beforeSubmitToolResultAsync = null,
        Func<ToolResultRequest, Exception, CancellationToken, Task>? toolResultSubmitFailedAsync = null)
    {
        var settings = options ?? new CloudAgentSessionOptions();
        // Pending results from the checkpoint are keyed by tool call id; duplicates keep the later
        // entry, so two saved results for call "a" collapse to the second one. A null checkpoint
        // or list gives an empty dictionary.
        var pending = initialCheckpoint?.PendingResults?
            .GroupBy(result => result.ToolCallId)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal)
            ?? [];
        // Every counter and id resumes from the checkpoint, or starts at zero or null on a fresh
        // run. Submission falls back to the client's own SubmitToolResultAsync when no override is
        // given.
        var session = new SessionState
        {
            TaskId = initialCheckpoint is null
                ? modelRequest is CreateModelTaskRequest request
                    ? request.TaskId
                    : throw new ArgumentException("modelRequest must be CreateModelTaskRequest when initialCheckpoint is absent.")
                : initialCheckpoint.TaskId,
            LastAcked = initialCheckpoint?.LastAckedEventSeq ?? 0,
            CloudStateVersion = initialCheckpoint?.CloudStateVersion ?? 0,
            ContextVersion = initialCheckpoint?.ContextVersion ?? 0,
            ResumeToken = initialCheckpoint?.ResumeToken,
            LastResponseId = initialCheckpoint?.LastResponseId,
            LastToolCallId = initialCheckpoint?.LastToolCallId,
            LastToolResultId = initialCheckpoint?.LastToolResultId,
            ToolCalls = initialCheckpoint?.ToolCalls ?? 0,
            AcceptedResults = initialCheckpoint?.AcceptedResults ?? 0,
            BeforeSubmitToolResult = beforeSubmitToolResult,
            BeforeSubmitToolResultAsync = beforeSubmitToolResultAsync,
            ToolResultSubmitFailed = toolResultSubmitFailed,
            ToolResultSubmitFailedAsync = toolResultSubmitFailedAsync,
            SubmitResultAsync = submitToolResultAsync ?? client.SubmitToolResultAsync,
            Checkpoint = checkpoint,
            PendingResults = pending,
            Settings = settings,
            ExecuteToolAsync = executeToolAsync,
            Runtime = client.Runtime
        };
        // The stream client is disposed when RunAsync returns or throws, after all streams opened
        // from it are done.
        using var modelStream = new ZenrerioModelStreamClient(client, settings.HttpTimeout);

        // A fresh run creates the task before streaming. A resumed run reconciles first so missed
        // events and unsettled results are handled before a new stream opens; its return value is
        // not checked here because the loop condition reads SessionFinished.
        if (initialCheckpoint is null)
        {
            await client.CreateCloudAgentTaskAsync(modelRequest, cancellationToken);
        }
        else
        {
            await session.ReconcileAsync(cancellationToken);
        }

        // Each pass opens a new stream. The loop ends when an event or reconciliation sets
        // SessionFinished, or when reconciliation returns false.
        while (!session.SessionFinished)
        {
            // Per-stream state is reset, so ResponseToolCalls only covers tool calls seen on the
            // current stream.
            session.ContinuationRequested = false;
            session.ResponseToolCalls.Clear();

            await using var streamCursor = modelStream
                .StreamCloudAgentTaskAsync(session.TaskId, cancellationToken: cancellationToken)
                .GetAsyncEnumerator(cancellationToken);
            var modelStreamAvailable = true;
            while (modelStreamAvailable && !session.SessionFinished)
            {
                ModelStreamEvent current;
                try
                {
                    modelStreamAvailable = await streamCursor.MoveNextAsync();
                    if (!modelStreamAvailable)
                    {
                        break;
                    }

                    current = streamCursor.Current;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    await session.ReconcileAsync(cancellationToken);
                    break;
                }
                catch (TimeoutException)
                {
                    await session.ReconcileAsync(cancellationToken);
                    break;
                }
                catch (IOException)
                {
                    await session.ReconcileAsync(cancellationToken);
                    break;
                }
                catch (HttpRequestException)
                {
                    await session.ReconcileAsync(cancellationToken);
                    break;
                }

                // The typed event is re-serialized into the snake_case envelope that
                // PullEventsAsync also builds, so live and replayed events reach ApplyCloudEvent
                // in the same shape. The document is disposed after the event is applied, which is
                // why ParseArguments clones the values it keeps.
                using var envelope = JsonDocument.Parse(
                    JsonSerializer.Serialize(new
                    {
                        event_id = current.EventId,
                        event_seq = current.EventSequence,
                        event_type = current.EventType,
                        task_id = current.TaskId,
                        request_id = current.RequestId,
                        response_id = current.ResponseId,
                        cloud_state_version = current.CloudStateVersion,
                        context_version = current.ContextVersion,
                        payload = current.Payload
                    }, ZenrerioJson.SerializerOptions));
                await session.ApplyCloudEvent(current.EventType, envelope.RootElement, cancellationToken);
            }

            // The stream ended without a terminal event, so reconciliation decides whether to open
            // another stream (true) or stop (false).
            if (!session.SessionFinished)
            {
                if (!await session.ReconcileAsync(cancellationToken))
                {
                    break;
                }
            }
        }

        // The final checkpoint has already reached the checkpoint callback.
        return new CloudAgentSessionResult(
            session.TaskId,
            session.ToolCalls,
            session.AcceptedResults,
            session.LastAcked,
            session.FinalEvent ?? string.Empty,
            session.TerminalStatus,
            session.RequiredAction,
            session.FinalMessage ?? string.Empty);
    }

    private sealed partial class SessionState
    {
        /// <summary>
        /// Tool results recorded but not yet settled, keyed by tool call id. They are included in
        /// every checkpoint and resubmitted when the same call reappears or when reconciliation
        /// asks for it.
        /// </summary>
        public required Dictionary<string, ToolResultRequest> PendingResults { get; init; }
        public Action<CloudAgentSessionCheckpoint>? Checkpoint { get; init; }
        public required string TaskId { get; init; }
        /// <summary>
        /// Highest event sequence already applied. Events at or below it are skipped, and it is the
        /// cursor for replay and resume tokens.
        /// </summary>
        public long LastAcked { get; set; }
        public long CloudStateVersion { get; set; }
        public int ContextVersion { get; set; }
        public string? ResumeToken { get; set; }
        public string? LastResponseId { get; set; }
        public string? LastToolCallId { get; set; }
        public string? LastToolResultId { get; set; }
        public int ToolCalls { get; set; }
        public int AcceptedResults { get; set; }
        public required Func<ToolResultRequest, CancellationToken, Task<ToolResultReceipt>> SubmitResultAsync { get; init; }
        public Action<ToolResultRequest>? BeforeSubmitToolResult { get; init; }
        public Func<ToolResultRequest, CancellationToken, Task>? BeforeSubmitToolResultAsync { get; init; }
        public Action<ToolResultRequest, Exception>? ToolResultSubmitFailed { get; init; }
        public Func<ToolResultRequest, Exception, CancellationToken, Task>? ToolResultSubmitFailedAsync { get; init; }
        public ReconciliationAction? RequiredAction { get; set; }
        public CloudTaskStatus TerminalStatus { get; set; } = CloudTaskStatus.InProgress;
        public bool SessionFinished { get; set; }
        public string? FinalEvent { get; set; }
        /// <summary>
        /// Tool call ids executed or refused during this run, so a redelivered tool call with no
        /// pending result is acked without running the tool again.
        /// </summary>
        public HashSet<string> HandledToolCalls { get; } = new(StringComparer.Ordinal);
        public bool ContinuationRequested { get; set; }
        /// <summary>
        /// Response ids that produced a tool call on the current stream. response.completed uses
        /// this set to tell a turn that is waiting on tools from a finished one.
        /// </summary>
        public HashSet<string> ResponseToolCalls { get; } = new(StringComparer.Ordinal);
        public required CloudAgentSessionOptions Settings { get; init; }
        public string? FinalMessage { get; set; }
        public required Func<CloudToolCall, CancellationToken, Task<ToolResultRequest>> ExecuteToolAsync { get; init; }
        public required ZenrerioCloudRuntimeClient Runtime { get; init; }

        /// <summary>
        /// The pending results are copied into an array, so the checkpoint does not change when the
        /// dictionary changes later. Null entries are dropped and the timestamp is taken at
        /// emission.
        /// </summary>
        public void EmitCheckpoint()
        {
            var pendingSnapshot = PendingResults.Values
                .Where(result => result is not null)
                .Select(result => result!)
                .ToArray();
            Checkpoint?.Invoke(new CloudAgentSessionCheckpoint(
                TaskId,
                LastAcked,
                CloudStateVersion,
                ContextVersion,
                ResumeToken,
                LastResponseId,
                LastToolCallId,
                LastToolResultId,
                DateTimeOffset.UtcNow,
                ToolCalls,
                AcceptedResults,
                pendingSnapshot));
        }

        /// <summary>
        /// The synchronous hook runs before the asynchronous one. Both run before the result is
        /// acked and checkpointed, and before it is submitted.
        /// </summary>
        public async Task NotifyBeforeSubmit(ToolResultRequest result, CancellationToken cancellationToken)
        {
            BeforeSubmitToolResult?.Invoke(result);
            if (BeforeSubmitToolResultAsync is not null)
            {
                await BeforeSubmitToolResultAsync(result, cancellationToken);
            }
        }

        /// <summary>
        /// Applies one event in envelope form. A missing or non-integer event_seq throws. An event
        /// at or below LastAcked is ignored, which makes replays and redeliveries harmless.
        /// </summary>
        public async Task ApplyCloudEvent(string eventName, JsonElement envelope, CancellationToken cancellationToken)
        {
            if (!envelope.TryGetProperty("event_seq", out var sequenceNode) || !sequenceNode.TryGetInt64(out var sequence))
            {
                throw new InvalidDataException($"Cloud event {eventName} is missing event_seq.");
            }

            if (sequence <= LastAcked)
            {
                return;
            }

            if (envelope.TryGetProperty("cloud_state_version", out var stateVersionNode) &&
                stateVersionNode.TryGetInt64(out var stateVersion))
            {
                // Versions only move forward. An event carrying an older cloud_state_version or
                // context_version leaves the stored value unchanged.
                CloudStateVersion = Math.Max(CloudStateVersion, stateVersion);
            }

            if (envelope.TryGetProperty("context_version", out var contextVersionNode) &&
                contextVersionNode.TryGetInt32(out var contextVersion))
            {
                ContextVersion = Math.Max(ContextVersion, contextVersion);
            }

            if (envelope.TryGetProperty("response_id", out var responseNode))
            {
                // A null response_id keeps the previous id rather than clearing it.
                LastResponseId = responseNode.GetString() ?? LastResponseId;
            }

            // FinalEvent records the name of the most recent applied event, whatever its type, so
            // the result reports the last event seen.
            FinalEvent = eventName;
            // Tool call handling returns early on every path and acks its own sequence. The shared
            // ack and checkpoint at the end of this method only apply to the other event types.
            if (eventName == "tool_call.created")
            {
                if (!envelope.TryGetProperty("payload", out var payload) ||
                    !payload.TryGetProperty("tool_call", out var call))
                {
                    throw new InvalidDataException("Cloud Tool Call event payload is invalid.");
                }

                var responseId = envelope.TryGetProperty("response_id", out var callResponseNode)
                    ? callResponseNode.GetString()
                    : null;
                if (string.IsNullOrWhiteSpace(responseId))
                {
                    throw new InvalidDataException("Cloud Tool Call is missing response_id.");
                }

                // The tool name is read from "tool", with "name" as the fallback. Arguments are
                // read from "arguments", then from "function.arguments", and otherwise are absent,
                // which gives an empty dictionary.
                var toolCallId = call.TryGetProperty("id", out var idNode) ? idNode.GetString() : null;
                var tool = call.TryGetProperty("tool", out var toolNode)
                    ? toolNode.GetString()
                    : call.TryGetProperty("name", out var nameNode)
                        ? nameNode.GetString()
                        : null;
                if (string.IsNullOrWhiteSpace(toolCallId) || string.IsNullOrWhiteSpace(tool))
                {
                    throw new InvalidDataException("Cloud Tool Call must include id and tool.");
                }

                // The response id is recorded before arguments are parsed, so a later
                // response.completed for it is not treated as final even if parsing throws here.
                ResponseToolCalls.Add(responseId);
                var argumentsNode = call.TryGetProperty("arguments", out var arguments)
                    ? arguments
                    : call.TryGetProperty("function", out var function) &&
                      function.TryGetProperty("arguments", out var functionArguments)
                        ? functionArguments
                        : default;
                var callArguments = ParseArguments(argumentsNode);

                // A result already pending for this call, for example one restored from a
                // checkpoint, is resubmitted rather than running the tool again. The event is
                // acked only after the submission returns.
                if (PendingResults.TryGetValue(toolCallId, out var pending))
                {
                    LastToolCallId = toolCallId;
                    await SubmitToolResultAsync(pending, cancellationToken);
                    LastAcked = Math.Max(LastAcked, sequence);
                    EmitCheckpoint();
                    return;
                }

                // A call already handled in this run with no pending result (its result was
                // settled) is only acked.
                if (HandledToolCalls.Contains(toolCallId))
                {
                    LastAcked = Math.Max(LastAcked, sequence);
                    EmitCheckpoint();
                    return;
                }

                var toolCall = new CloudToolCall(responseId, toolCallId, tool, callArguments, sequence, ContextVersion);
                // The limit counts executed calls. With MaxToolCalls 3, the fourth call sees
                // ToolCalls 3, is not run, and gets a failed result with tool_limit 3 and
                // executed_tool_calls 3 under the idempotency key "<task>:<call>:limit".
                if (ToolCalls >= Settings.MaxToolCalls)
                {
                    var limitResult = new ToolResultRequest
                    {
                        ResponseId = toolCall.ResponseId,
                        ToolCallId = toolCall.ToolCallId,
                        ToolResultId = "result_" + toolCall.ToolCallId,
                        IdempotencyKey = TaskId + ":" + toolCall.ToolCallId + ":limit",
                        Status = ToolResultStatus.Failed,
                        Result = new Dictionary<string, object?>
                        {
                            ["tool_limit"] = Settings.MaxToolCalls,
                            ["executed_tool_calls"] = ToolCalls
                        },
                        Error = new ToolResultError
                        {
                            Code = "CLIENT_TOOL_CALL_LIMIT_EXCEEDED",
                            Message = "Client stopped this model turn because its tool execution limit was reached.",
                            Retryable = false
                        },
                        CompletedAt = DateTimeOffset.UtcNow
                    };
                    // Like a normal result, the refusal is recorded as pending, acked and
                    // checkpointed before it is submitted, so a crash during submission leaves it
                    // in the checkpoint for resending.
                    PendingResults[toolCall.ToolCallId] = limitResult;
                    LastToolCallId = toolCall.ToolCallId;
                    LastToolResultId = limitResult.ToolResultId;
                    await NotifyBeforeSubmit(limitResult, cancellationToken);
                    LastAcked = Math.Max(LastAcked, sequence);
                    HandledToolCalls.Add(toolCall.ToolCallId);
                    EmitCheckpoint();
                    await SubmitToolResultAsync(limitResult, cancellationToken);
                    // Unless the status has become Cancelled by the time submission returns, the
                    // session stops and asks for user review, and a final checkpoint records that
                    // status.
                    if (TerminalStatus != CloudTaskStatus.Cancelled)
                    {
                        TerminalStatus = CloudTaskStatus.RequiresClientReconciliation;
                        RequiredAction = ReconciliationAction.REQUIRE_USER_REVIEW;
                        SessionFinished = true;
                        ContinuationRequested = false;
                        FinalEvent = "client.tool_call_limit_exceeded";
                        FinalMessage = $"Client stopped the model turn after {Settings.MaxToolCalls} tool calls.";
                        EmitCheckpoint();
                    }
                    return;
                }

                // The count and LastToolCallId are checkpointed before the tool runs, so a restart
                // knows a call was in progress even if no result was saved.
                ToolCalls += 1;
                LastToolCallId = toolCall.ToolCallId;
                EmitCheckpoint();
                var result = await ExecuteToolAsync(toolCall, cancellationToken);
                // The result must name the same response and tool call, and its canonical
                // serialized size must not exceed MaxToolResultBytes. Either failure throws before
                // the result is recorded or acked, so the event is delivered again after a
                // restart.
                ValidateResultBinding(result, toolCall);
                if (ZenrerioJson.CanonicalBytes(result).Length > Settings.MaxToolResultBytes)
                {
                    throw new InvalidDataException("Tool Result exceeds the configured Client payload limit.");
                }

                // The order is: record as pending, notify, ack, mark handled, checkpoint, submit.
                // The checkpoint already holds the result when submission starts, so a failed
                // submission can be repeated from it.
                PendingResults[toolCall.ToolCallId] = result;
                LastToolResultId = result.ToolResultId;
                await NotifyBeforeSubmit(result, cancellationToken);
                LastAcked = Math.Max(LastAcked, sequence);
                HandledToolCalls.Add(toolCall.ToolCallId);
                EmitCheckpoint();
                await SubmitToolResultAsync(result, cancellationToken);
                return;
            }

            // The turn finishes only if this response had no tool calls, either seen on this
            // stream or listed as a non-empty tool_calls array in the payload. A message is taken
            // only when it is a JSON string.
            if (eventName == "response.completed")
            {
                var eventResponseId = envelope.TryGetProperty("response_id", out var completedResponseNode)
                    ? completedResponseNode.GetString()
                    : null;
                var completedResponseHasTools = eventResponseId is not null && ResponseToolCalls.Contains(eventResponseId);
                if (envelope.TryGetProperty("payload", out var payload) &&
                    payload.TryGetProperty("response", out var responsePayload))
                {
                    if (responsePayload.TryGetProperty("message", out var message) &&
                        message.ValueKind == JsonValueKind.String)
                    {
                        FinalMessage = message.GetString() ?? FinalMessage;
                    }

                    if (responsePayload.TryGetProperty("tool_calls", out var toolCalls) &&
                        toolCalls.ValueKind == JsonValueKind.Array)
                    {
                        completedResponseHasTools |= toolCalls.GetArrayLength() > 0;
                    }
                }
                if (!completedResponseHasTools)
                {
                    ContinuationRequested = false;
                    TerminalStatus = CloudTaskStatus.Completed;
                    SessionFinished = true;
                }
            }
            else if (eventName == "tool_result.accepted")
            {
                if (envelope.TryGetProperty("payload", out var payload))
                {
                    var resultId = payload.TryGetProperty("tool_result_id", out var resultNode)
                        ? resultNode.GetString()
                        : null;
                    var acceptedCallId = payload.TryGetProperty("tool_call_id", out var acceptedCallNode)
                        ? acceptedCallNode.GetString()
                        : null;
                    if (acceptedCallId is not null)
                    {
                        SettleAccepted(acceptedCallId, resultId);
                    }

                    if (payload.TryGetProperty("next_action", out var nextActionNode) &&
                        nextActionNode.ValueKind == JsonValueKind.String &&
                        TryReadNextAction(nextActionNode, out var nextAction))
                    {
                        ContinuationRequested = nextAction is ToolResultNextAction.CreateContinuation or ToolResultNextAction.WaitForCloud;
                        if (nextAction == ToolResultNextAction.RequireUserReview)
                        {
                            RequiredAction = ReconciliationAction.REQUIRE_USER_REVIEW;
                            TerminalStatus = CloudTaskStatus.RequiresClientReconciliation;
                            SessionFinished = true;
                        }
                        else if (nextAction == ToolResultNextAction.FailTerminal)
                        {
                            RequiredAction = ReconciliationAction.TASK_FAILED;
                            TerminalStatus = CloudTaskStatus.Failed;
                            SessionFinished = true;
                        }
                    }
                }
            }
            else if (eventName == "response.blocked")
            {
                TerminalStatus = CloudTaskStatus.RequiresClientReconciliation;
                RequiredAction = ReconciliationAction.REQUIRE_USER_REVIEW;
                SessionFinished = true;
            }
            else if (eventName == "response.error")
            {
                if (!envelope.TryGetProperty("payload", out var payload) ||
                    !payload.TryGetProperty("retryable", out var retryable) ||
                    retryable.ValueKind != JsonValueKind.True)
                {
                    TerminalStatus = CloudTaskStatus.RequiresClientReconciliation;
                    RequiredAction = ReconciliationAction.ClientTestFailure;
                    SessionFinished = true;
                }
            }

            // Every other event type, including names not handled above, is acked and checkpointed
            // here.
            LastAcked = Math.Max(LastAcked, sequence);
            EmitCheckpoint();
        }

        /// <summary>
        /// Mirrors NotifyBeforeSubmit: the synchronous hook runs before the asynchronous one, and
        /// each receives the failing exception.
        /// </summary>
        public async Task NotifySubmitFailed(
            ToolResultRequest result,
            Exception exception,
            CancellationToken cancellationToken)
        {
            ToolResultSubmitFailed?.Invoke(result, exception);
            if (ToolResultSubmitFailedAsync is not null)
            {
                await ToolResultSubmitFailedAsync(result, exception, cancellationToken);
            }
        }

        /// <summary>
        /// Replays the event log from LastAcked in pages of EventPageLimit, applying events in
        /// sequence order, and returns as soon as an event finishes the session.
        /// </summary>
        public async Task PullEventsAsync(CancellationToken cancellationToken)
        {
            long before;
            TaskEventLogResponse page;
            do
            {
                before = LastAcked;
                page = await Runtime.GetTaskEventsAsync(
                    TaskId,
                    LastAcked,
                    Settings.EventPageLimit,
                    cancellationToken);
                foreach (var logEntry in page.Events.OrderBy(item => item.EventSeq))
                {
                    // When the log entry nests its body under an object "payload", that object is
                    // used. Otherwise the whole entry payload becomes the payload, and missing
                    // versions fall back to the current values so Math.Max leaves them unchanged.
                    var payloadSource = logEntry.Payload.TryGetValue("payload", out var nestedPayload) &&
                                        nestedPayload.ValueKind == JsonValueKind.Object
                        ? nestedPayload
                        : JsonSerializer.SerializeToElement(logEntry.Payload, ZenrerioJson.SerializerOptions);
                    var responseId = logEntry.Payload.TryGetValue("response_id", out var responseValue)
                        ? responseValue.GetString()
                        : null;
                    var stateVersion = logEntry.Payload.TryGetValue("cloud_state_version", out var stateValue) &&
                                        stateValue.TryGetInt64(out var parsedState)
                        ? parsedState
                        : CloudStateVersion;
                    var contextVersion = logEntry.Payload.TryGetValue("context_version", out var contextValue) &&
                                         contextValue.TryGetInt32(out var parsedContext)
                        ? parsedContext
                        : ContextVersion;
                    using var canonical = JsonDocument.Parse(JsonSerializer.Serialize(new
                    {
                        event_id = logEntry.EventId,
                        event_seq = logEntry.EventSeq,
                        event_type = logEntry.EventType,
                        task_id = logEntry.TaskId,
                        response_id = responseId,
                        cloud_state_version = stateVersion,
                        context_version = contextVersion,
                        payload = payloadSource
                    }, ZenrerioJson.SerializerOptions));
                    await ApplyCloudEvent(logEntry.EventType, canonical.RootElement, cancellationToken);
                    if (SessionFinished)
                    {
                        return;
                    }
                }
            }
            while (page.Events.Count >= Settings.EventPageLimit && page.Events.Count > 0 && LastAcked > before);
        }

        /// <summary>
        /// Returns true when the caller should open a new stream, and false when the session is
        /// finished. The versions are read before the snapshot call so the reconcile request
        /// reports what the client held.
        /// </summary>
        public async Task<bool> ReconcileAsync(CancellationToken cancellationToken)
        {
            var clientStateVersion = CloudStateVersion;
            var clientContextVersion = ContextVersion;
            var snapshot = await Runtime.GetTaskSnapshotAsync(TaskId, cancellationToken);
            // A context version change counts as a mismatch only when both sides have a nonzero
            // version. A mismatch cancels the session before the runtime's reconcile is called.
            if (snapshot.ContextVersion > 0 && ContextVersion > 0 && snapshot.ContextVersion != ContextVersion)
            {
                RequiredAction = ReconciliationAction.TASK_CANCELLED;
                TerminalStatus = CloudTaskStatus.Cancelled;
                SessionFinished = true;
                FinalEvent = "reconcile.context_version_mismatch";
                EmitCheckpoint();
                return false;
            }
            var reconcile = await Runtime.ReconcileTaskAsync(
                TaskId,
                new ReconcileTaskRequest
                {
                    LastAckedEventSeq = LastAcked,
                    LastToolCallId = LastToolCallId,
                    LastToolResultId = LastToolResultId,
                    ClientStateVersion = clientStateVersion,
                    ContextVersion = clientContextVersion,
                    ResumeToken = ResumeToken
                },
                cancellationToken);
            CloudStateVersion = Math.Max(
                CloudStateVersion,
                Math.Max(snapshot.CloudStateVersion, reconcile.CloudStateVersion));
            // A snapshot context version of zero keeps the client's value.
            ContextVersion = snapshot.ContextVersion == 0 ? ContextVersion : snapshot.ContextVersion;
            RequiredAction = reconcile.RequiredAction;
            if (reconcile.RequiredAction == ReconciliationAction.TASK_COMPLETED)
            {
                TerminalStatus = CloudTaskStatus.Completed;
                SessionFinished = true;
                return false;
            }

            // Completion, user review, client test failure, failure and cancellation all end the
            // session. Only the cancellation path emits a checkpoint here.
            if (reconcile.RequiredAction is ReconciliationAction.REQUIRE_USER_REVIEW or ReconciliationAction.ClientTestFailure)
            {
                TerminalStatus = CloudTaskStatus.RequiresClientReconciliation;
                SessionFinished = true;
                return false;
            }

            if (reconcile.RequiredAction == ReconciliationAction.TASK_FAILED)
            {
                TerminalStatus = CloudTaskStatus.Failed;
                SessionFinished = true;
                return false;
            }

            if (reconcile.RequiredAction == ReconciliationAction.TASK_CANCELLED)
            {
                TerminalStatus = CloudTaskStatus.Cancelled;
                SessionFinished = true;
                FinalEvent = "reconcile.client_snapshot_required";
                EmitCheckpoint();
                return false;
            }

            // Replay runs before any resend, so results for calls that reappear in the log are
            // resubmitted through ApplyCloudEvent first, and a replay that reaches a terminal
            // event is caught below.
            if (reconcile.RequiredAction == ReconciliationAction.REPLAY_EVENTS)
            {
                await PullEventsAsync(cancellationToken);
            }

            // All pending results are resent for resume, replay or resend. The loop iterates over
            // a copy, so settling a result during submission does not break the enumeration. A
            // resend request with nothing pending cancels the session, because no result is left
            // to send.
            if (PendingResults.Count > 0 &&
                reconcile.RequiredAction is
                    ReconciliationAction.RESUME_STREAM or
                    ReconciliationAction.REPLAY_EVENTS or
                    ReconciliationAction.RESEND_TOOL_RESULT)
            {
                foreach (var pending in PendingResults.Values.ToArray())
                {
                    await SubmitToolResultAsync(pending, cancellationToken);
                }
            }
            else if (reconcile.RequiredAction == ReconciliationAction.RESEND_TOOL_RESULT)
            {
                TerminalStatus = CloudTaskStatus.Cancelled;
                SessionFinished = true;
                FinalEvent = "reconcile.tool_result_missing";
                EmitCheckpoint();
                return false;
            }

            if (SessionFinished)
            {
                return false;
            }

            // A new resume token is requested at the current LastAcked. A runtime failure is
            // ignored only when nothing has been acked yet, which keeps the previous token; in any
            // other case it propagates out of the run.
            try
            {
                var resume = await Runtime.CreateTaskResumeTokenAsync(
                    TaskId,
                    new CreateResumeTokenRequest(LastAcked),
                    cancellationToken);
                ResumeToken = resume.ResumeToken;
            }
            catch (ZenrerioCloudException) when (LastAcked == 0)
            {
            }

            EmitCheckpoint();
            return true;
        }
    }

    /// <summary>
    /// Absent or null arguments give an empty dictionary. A string is parsed as JSON, so
    /// "{\"path\":\"a\"}" gives one entry named path. Anything that is not an object, after that
    /// step, throws.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonElement> ParseArguments(JsonElement node)
    {
        if (node.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        }

        if (node.ValueKind == JsonValueKind.String)
        {
            using var parsed = JsonDocument.Parse(node.GetString() ?? "{}");
            // The element is cloned because the parsed document is disposed at the end of this
            // block.
            node = parsed.RootElement.Clone();
        }

        if (node.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Tool Call arguments must be a JSON object.");
        }

        // Each value is cloned so the dictionary outlives the event envelope it was read from.
        return node.EnumerateObject().ToDictionary(item => item.Name, item => item.Value.Clone(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Ordinal comparison: ids that differ only in case do not match.
    /// </summary>
    private static void ValidateResultBinding(ToolResultRequest result, CloudToolCall call)
    {
        if (!string.Equals(result.ResponseId, call.ResponseId, StringComparison.Ordinal) ||
            !string.Equals(result.ToolCallId, call.ToolCallId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Tool Result does not bind to the Cloud Tool Call.");
        }
    }
}
