// Stands in for the Zenrerio cloud model: model responses (JSON for the legacy agent loop, SSE for
// cloud tasks) and the native task runtime (tasks, stream, tool results, events, snapshot,
// reconcile, resume token, cancel). A turn asks for one offered tool, with arguments fitting its
// input schema, while no observation came back yet, and otherwise answers from the observations.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zenrerio.Client.Contracts;

namespace Zenrerio.CloudService;

public sealed class AgentTask(string taskId, ZenrerioRequestIdentity owner, string goal, JsonArray tools, int contextVersion)
{
    public string TaskId { get; } = taskId;
    public ZenrerioRequestIdentity Owner { get; } = owner;
    public string Goal { get; } = goal;
    public JsonArray Tools { get; } = tools;
    public int ContextVersion { get; } = contextVersion;
    public List<JsonObject> Events { get; } = [];
    public CloudTaskStatus Status { get; set; } = CloudTaskStatus.WaitingModel;
    public (string ResponseId, string ToolCallId, string Tool)? PendingCall { get; set; }
    public string? LastResponseId { get; set; }
    public Dictionary<string, ToolResultReceipt> Receipts { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, long> ResumeTokens { get; } = new(StringComparer.Ordinal);
    public DateTimeOffset UpdatedAt { get; private set; } = DateTimeOffset.UtcNow;
    private TaskCompletionSource changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public long LatestSeq => Events.Count;
    public bool Terminal => Status is CloudTaskStatus.Completed or CloudTaskStatus.Failed or CloudTaskStatus.Cancelled;
    public Task Changed => changed.Task;

    /// <summary>Adds one event (callers hold the task lock) and wakes the open streams.</summary>
    public long Append(string type, string? responseId, object payload)
    {
        var seq = Events.Count + 1;
        UpdatedAt = DateTimeOffset.UtcNow;
        LastResponseId = responseId ?? LastResponseId;
        Events.Add(Wire.Normalize(new JsonObject
        {
            ["event_id"] = $"evt_{TaskId}_{seq}",
            ["event_seq"] = seq,
            ["event_type"] = type,
            ["task_id"] = TaskId,
            ["request_id"] = TaskId + ":turn_1",
            ["response_id"] = responseId,
            ["cloud_state_version"] = seq,
            ["context_version"] = ContextVersion,
            ["payload"] = JsonSerializer.SerializeToNode(payload, Wire.Options),
            ["created_at"] = UpdatedAt,
        }));
        var previous = changed;
        changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        previous.SetResult();
        return seq;
    }
}

public static class AgentRoutes
{
    private const string ObservationPrefix = "Authoritative Client tool observations:";
    private static readonly string Secret = Guid.NewGuid().ToString("N");

    public static void Map(WebApplication app, CloudState state)
    {
        app.MapPost("/v1/model/responses", async (HttpContext context) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            if (context.Request.Headers.Accept.ToString().Contains("text/event-stream", StringComparison.Ordinal))
            {
                await StreamAsync(context, CreateTask(state, caller, body));
                return Results.Empty;
            }
            return Wire.Json(ModelTurn(state, caller, body));
        });

        app.MapPost("/v1/tasks", async (HttpContext context) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var task = CreateTask(state, caller, body["model_request"] as JsonObject
                ?? throw new CloudError(422, "MODEL_REQUEST_MISSING", "The task request carries no model_request object."));
            lock (task) return Wire.Json(Snapshot(task));
        });

        app.MapGet("/v1/tasks/{taskId}/stream", (HttpContext context, string taskId) => StreamAsync(context, FindTask(state, context, taskId)));

        app.MapPost("/v1/tool-results", async (HttpContext context) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var result = Wire.As<ToolResultRequest>(body);
            var task = FindTask(state, context, caller.TaskId);
            lock (task)
            {
                if (task.Receipts.TryGetValue(result.IdempotencyKey, out var seen))
                    return Wire.Json(seen with { Duplicate = true });
                if (task.PendingCall is not { } call || call.ToolCallId != result.ToolCallId || call.ResponseId != result.ResponseId)
                    throw new CloudError(409, "TOOL_CALL_NOT_PENDING", $"Tool call {result.ToolCallId} of response {result.ResponseId} is not awaiting a result.");
                var accepted = task.Append("tool_result.accepted", call.ResponseId, new
                {
                    tool_call_id = call.ToolCallId,
                    tool_result_id = result.ToolResultId,
                    next_action = ToolResultNextAction.CreateContinuation,
                });
                // The model continues under a new response and answers from the observation.
                var observation = new JsonObject
                {
                    ["tool"] = call.Tool,
                    ["success"] = result.Status == ToolResultStatus.Success,
                    ["result"] = body["result"]?.DeepClone(),
                    ["error_code"] = result.Error?.Code,
                    ["error_message"] = result.Error?.Message,
                };
                task.PendingCall = null;
                task.Status = CloudTaskStatus.Completed;
                task.Append("response.completed", Wire.Id("resp", task.TaskId, result.ToolResultId), new
                {
                    response = new { message = Answer(task.Goal, [observation]), tool_calls = Array.Empty<object>() },
                });
                var receipt = new ToolResultReceipt
                {
                    Accepted = true,
                    TaskId = task.TaskId,
                    ResponseId = call.ResponseId,
                    ToolCallId = call.ToolCallId,
                    ToolResultId = result.ToolResultId,
                    Status = result.Status,
                    ResultHash = ZenrerioJson.CanonicalSha256(body["result"] ?? new JsonObject()),
                    EventSeq = accepted,
                    CloudStateVersion = task.LatestSeq,
                    NextAction = ToolResultNextAction.CreateContinuation,
                    ReceivedAt = DateTimeOffset.UtcNow,
                };
                task.Receipts[result.IdempotencyKey] = receipt;
                return Wire.Json(receipt);
            }
        });

        app.MapGet("/v1/tasks/{taskId}/events", (HttpContext context, string taskId, long after_seq, int limit) =>
        {
            var task = FindTask(state, context, taskId);
            lock (task)
            {
                var events = task.Events.Where(item => (long)item["event_seq"]! > after_seq).Take(Math.Clamp(limit, 1, 1000)).Select(item => new
                {
                    task_id = taskId,
                    turn_id = 1,
                    step_id = (long)item["event_seq"]!,
                    event_seq = (long)item["event_seq"]!,
                    event_id = (string)item["event_id"]!,
                    event_type = (string)item["event_type"]!,
                    payload = new JsonObject
                    {
                        ["payload"] = item["payload"]!.DeepClone(),
                        ["response_id"] = item["response_id"]?.DeepClone(),
                        ["cloud_state_version"] = item["cloud_state_version"]!.DeepClone(),
                        ["context_version"] = item["context_version"]!.DeepClone(),
                    },
                    created_at = item["created_at"]!.DeepClone(),
                }).ToArray();
                return Wire.Json(new { task_id = taskId, events });
            }
        });

        // A task this cloud never saw answers as gone, so a client resuming it stops cleanly.
        app.MapGet("/v1/tasks/{taskId}/snapshot", (HttpContext context, string taskId) =>
        {
            if (TryFindTask(state, context, taskId) is not { } task)
                return Wire.Json(new { task_id = taskId, task_status = CloudTaskStatus.DISCONNECTED, current_turn = 0, current_step = 0, latest_event_seq = 0, cloud_state_version = 0, context_version = 0, updated_at = DateTimeOffset.UtcNow });
            lock (task) return Wire.Json(Snapshot(task));
        });

        app.MapPost("/v1/tasks/{taskId}/reconcile", async (HttpContext context, string taskId) =>
        {
            var request = Wire.As<ReconcileTaskRequest>((await Wire.ReadAsync(context)).Body);
            if (TryFindTask(state, context, taskId) is not { } task)
                return Wire.Json(new ReconcileTaskResponse { CloudStateVersion = 0, TaskStatus = CloudTaskStatus.Cancelled, LatestEventSeq = 0, RequiredAction = ReconciliationAction.TASK_CANCELLED });
            lock (task)
            {
                var action = task.Status switch
                {
                    CloudTaskStatus.Cancelled => ReconciliationAction.TASK_CANCELLED,
                    CloudTaskStatus.Failed => ReconciliationAction.TASK_FAILED,
                    _ when request.LastAckedEventSeq < task.LatestSeq => ReconciliationAction.REPLAY_EVENTS,
                    CloudTaskStatus.Completed => ReconciliationAction.TASK_COMPLETED,
                    // Every event is acked, so the client holds the result of the pending call.
                    CloudTaskStatus.WaitingToolResult => ReconciliationAction.RESEND_TOOL_RESULT,
                    _ => ReconciliationAction.RESUME_STREAM,
                };
                return Wire.Json(new ReconcileTaskResponse { CloudStateVersion = task.LatestSeq, TaskStatus = task.Status, LatestEventSeq = task.LatestSeq, RequiredAction = action });
            }
        });

        app.MapPost("/v1/tasks/{taskId}/resume-token", async (HttpContext context, string taskId) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var request = Wire.As<CreateResumeTokenRequest>(body);
            var task = FindTask(state, context, taskId);
            lock (task)
            {
                if (request.LastAckedEventSeq < 0 || request.LastAckedEventSeq > task.LatestSeq)
                    throw new CloudError(409, "RESUME_POSITION_INVALID", $"Event {request.LastAckedEventSeq} is beyond the task's latest event {task.LatestSeq}.");
                var token = Wire.Id("rt", Secret, taskId, request.LastAckedEventSeq, caller.DeviceId);
                task.ResumeTokens[token] = request.LastAckedEventSeq;
                return Wire.Json(new TaskResumeToken { TaskId = taskId, LastAckedEventSeq = request.LastAckedEventSeq, ResumeToken = token, ClientDeviceId = caller.DeviceId, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) });
            }
        });

        app.MapPost("/v1/model/cancel", async (HttpContext context) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var request = Wire.As<CancelModelRequest>(body);
            var task = FindTask(state, context, caller.TaskId);
            lock (task)
            {
                if (!task.Terminal)
                {
                    task.Status = CloudTaskStatus.Cancelled;
                    task.PendingCall = null;
                    task.Append("response.cancelled", request.ResponseId ?? task.LastResponseId, new { reason = request.Reason });
                }
                var status = JsonSerializer.SerializeToElement(task.Status, Wire.Options).GetString()!;
                return Wire.Json(new CancelModelResponse { Status = status, TaskId = task.TaskId, ResponseId = request.ResponseId ?? task.LastResponseId ?? "" });
            }
        });
    }

    /// <summary>
    /// One JSON model turn. The full request carries available_tools; the legacy one embeds them in
    /// user_message under AVAILABLE_TOOLS. Observations come back as the last conversation turn.
    /// </summary>
    private static object ModelTurn(CloudState state, ZenrerioRequestIdentity caller, JsonObject body)
    {
        var userMessage = Wire.Text(body, "user_message") ?? throw new CloudError(422, "USER_MESSAGE_MISSING", "user_message is required.");
        var conversation = (body["conversation"] as JsonArray ?? []).OfType<JsonObject>().ToArray();
        var tools = body["available_tools"] as JsonArray ?? ParseTools(Section(userMessage, "AVAILABLE_TOOLS:\n", "\n\nPROJECT_CONTEXT:", last: false));
        var request = Section(userMessage, "CURRENT_REQUEST:\n", null, last: true) ?? Section(userMessage, "User request:\n", null, last: false) ?? userMessage;
        var last = conversation.LastOrDefault();
        var observations = Wire.Text(last, "content") is { } content && content.StartsWith(ObservationPrefix, StringComparison.Ordinal)
            ? JsonNode.Parse(content[ObservationPrefix.Length..]) as JsonArray
            : null;
        int sequence;
        lock (state) sequence = state.ModelTurns[caller.TaskId] = state.ModelTurns.GetValueOrDefault(caller.TaskId) + 1;
        var responseId = Wire.Id("resp", caller.TaskId, Wire.Text(body, "idempotency_key") ?? Guid.NewGuid().ToString());
        var summary = new { provider = "zenrerio-cloud-stand-in", model = "stand-in-v1", offered_tools = tools.Count, observations = observations?.Count ?? 0 };
        if (observations is null && PickTool(tools, request) is { } choice)
        {
            var callId = Wire.Id("call", responseId, choice.Tool);
            var tag = "<zenrerio_tool_call>" + new JsonObject { ["tool"] = choice.Tool, ["arguments"] = choice.Arguments.DeepClone() }.ToJsonString() + "</zenrerio_tool_call>";
            return new
            {
                message = tag,
                tool_calls = new[] { new { id = callId, tool_call_id = callId, tool = choice.Tool, arguments = choice.Arguments } },
                response_id = responseId,
                event_sequence = sequence,
                summary,
            };
        }
        // The question is the last user turn that is not an observation, else this request.
        var question = conversation.LastOrDefault(turn => Wire.Text(turn, "role") == "user" && Wire.Text(turn, "content")?.StartsWith(ObservationPrefix, StringComparison.Ordinal) == false);
        return new
        {
            message = Answer(observations is null ? request : Wire.Text(question, "content") ?? request, observations?.OfType<JsonObject>().ToArray() ?? []),
            tool_calls = Array.Empty<object>(),
            response_id = responseId,
            event_sequence = sequence,
            summary,
        };
    }

    /// <summary>Creates the caller's task once (repeats return it) and emits its first model turn.</summary>
    private static AgentTask CreateTask(CloudState state, ZenrerioRequestIdentity caller, JsonObject modelRequest)
    {
        lock (state)
        {
            if (state.Tasks.TryGetValue(caller.TaskId, out var existing))
                return existing.Owner.TenantId == caller.TenantId && existing.Owner.ProjectId == caller.ProjectId
                    ? existing
                    : throw new CloudError(409, "TASK_ID_TAKEN", $"Task {caller.TaskId} belongs to another project.");
            var goal = Wire.Text(modelRequest, "goal") ?? Wire.Text(modelRequest, "user_message")
                ?? throw new CloudError(422, "GOAL_MISSING", "The model request has no goal.");
            var tools = (modelRequest["tools"] ?? modelRequest["available_tools"]) as JsonArray ?? [];
            var task = new AgentTask(caller.TaskId, caller, goal, (JsonArray)tools.DeepClone(), (int?)modelRequest["context_version"] ?? 0);
            var responseId = Wire.Id("resp", caller.TaskId, Wire.Text(modelRequest, "idempotency_key") ?? goal);
            lock (task)
            {
                if (PickTool(task.Tools, goal) is { } choice)
                {
                    var callId = Wire.Id("call", responseId, choice.Tool);
                    task.Status = CloudTaskStatus.WaitingToolResult;
                    task.PendingCall = (responseId, callId, choice.Tool);
                    task.Append("tool_call.created", responseId, new { tool_call = new { id = callId, tool = choice.Tool, arguments = choice.Arguments } });
                }
                else
                {
                    task.Status = CloudTaskStatus.Completed;
                    task.Append("response.completed", responseId, new { response = new { message = Answer(goal, []), tool_calls = Array.Empty<object>() } });
                }
            }
            state.Tasks[caller.TaskId] = task;
            return task;
        }
    }

    /// <summary>
    /// Writes the task's events as SSE from Last-Event-ID (or a resume token's position), keeps
    /// the stream open while the task waits, and ends it after the terminal event.
    /// </summary>
    private static async Task StreamAsync(HttpContext context, AgentTask task)
    {
        long after = long.TryParse(context.Request.Headers["Last-Event-ID"].ToString(), out var lastEventId) ? lastEventId : 0;
        var resumeToken = context.Request.Headers["X-Zenrerio-Resume-Token"].ToString();
        if (resumeToken.Length > 0)
        {
            lock (task)
            {
                if (!task.ResumeTokens.TryGetValue(resumeToken, out var acked))
                    throw new CloudError(401, "RESUME_TOKEN_INVALID", "The resume token was not issued for this task.");
                after = Math.Max(after, acked);
            }
        }
        context.Response.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-cache";
        try
        {
            while (true)
            {
                JsonObject[] events;
                Task changed;
                bool terminal;
                lock (task)
                {
                    events = task.Events.Where(item => (long)item["event_seq"]! > after).ToArray();
                    changed = task.Changed;
                    terminal = task.Terminal;
                }
                var text = new StringBuilder();
                foreach (var item in events)
                {
                    text.Append($"id: {item["event_seq"]}\nevent: {item["event_type"]}\ndata: {item.ToJsonString(Wire.Options)}\n\n");
                    after = (long)item["event_seq"]!;
                }
                await context.Response.WriteAsync(text.ToString(), context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
                if (terminal) return;
                if (await Task.WhenAny(changed, Task.Delay(TimeSpan.FromSeconds(15), context.RequestAborted)) != changed)
                    await context.Response.WriteAsync(": keep-alive\n\n", context.RequestAborted);
            }
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
        }
    }

    private static object Snapshot(AgentTask task) => new TaskStateSnapshot
    {
        TaskId = task.TaskId,
        TaskStatus = task.Status,
        CurrentTurn = 1,
        CurrentStep = task.LatestSeq,
        LatestEventSeq = task.LatestSeq,
        CloudStateVersion = task.LatestSeq,
        ContextVersion = task.ContextVersion,
        ToolCallState = task.PendingCall is { } call
            ? new Dictionary<string, JsonElement> { [call.ToolCallId] = JsonSerializer.SerializeToElement(new { tool = call.Tool, response_id = call.ResponseId, status = "WAITING_RESULT" }) }
            : new Dictionary<string, JsonElement>(),
        ToolResultState = task.Receipts.Values.ToDictionary(item => item.ToolResultId, item => JsonSerializer.SerializeToElement(new { tool_call_id = item.ToolCallId, result_hash = item.ResultHash })),
        CompletionState = task.Terminal
            ? new Dictionary<string, JsonElement> { ["status"] = JsonSerializer.SerializeToElement(task.Status, Wire.Options) }
            : new Dictionary<string, JsonElement>(),
        UpdatedAt = task.UpdatedAt,
    };

    private static AgentTask? TryFindTask(CloudState state, HttpContext context, string taskId)
    {
        var caller = Wire.Caller(context);
        lock (state)
            return state.Tasks.TryGetValue(taskId, out var task) && task.Owner.TenantId == caller.TenantId && task.Owner.ProjectId == caller.ProjectId ? task : null;
    }

    private static AgentTask FindTask(CloudState state, HttpContext context, string taskId) =>
        TryFindTask(state, context, taskId) ?? throw Wire.NotFound("Task", taskId);

    private sealed record ToolChoice(string Tool, JsonObject Arguments, int Score, int Required);

    /// <summary>
    /// The offered tool whose name and description share the most words with the request (then the
    /// one needing the fewest arguments, then the first offered), among those whose required
    /// arguments can be filled from their schema.
    /// </summary>
    private static ToolChoice? PickTool(JsonArray tools, string request)
    {
        var words = Words(request);
        ToolChoice? best = null;
        foreach (var tool in tools.OfType<JsonObject>())
        {
            if (Wire.Text(tool, "name") is not { Length: > 0 } name) continue;
            var schema = (tool["input_schema"] ?? tool["inputSchema"] ?? tool["parameters"]) as JsonObject;
            var arguments = new JsonObject();
            var required = (Get(schema, "required") as JsonArray ?? []).Select(item => item?.ToString() ?? "").ToArray();
            var properties = Get(schema, "properties") as JsonObject;
            var fillable = true;
            foreach (var property in required)
            {
                if (Fill(properties?[property] as JsonObject, request) is { } value) arguments[property] = value;
                else fillable = false;
            }
            if (!fillable) continue;
            var choice = new ToolChoice(name, arguments, Words(name + " " + Wire.Text(tool, "description")).Count(words.Contains), required.Length);
            if (best is null || choice.Score > best.Score || (choice.Score == best.Score && choice.Required < best.Required)) best = choice;
        }
        return best;
    }

    /// <summary>A value fitting one property schema, or null when none can be derived.</summary>
    private static JsonNode? Fill(JsonObject? schema, string request)
    {
        if (Get(schema, "enum") is JsonArray { Count: > 0 } options) return options[0]!.DeepClone();
        switch (Wire.Text(schema, "type"))
        {
            case "integer":
            case "number":
                return JsonValue.Create(Get(schema, "minimum") is JsonValue minimum && minimum.TryGetValue<long>(out var low) ? low : 0L);
            case "boolean":
                return JsonValue.Create(false);
            case "object":
                return new JsonObject();
            case "array":
                return new JsonArray();
            case "string" when Get(schema, "pattern") is null:
                // The longest word of the request, within the schema's length bounds.
                var token = request.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(item => item.Trim('"', '\'', ',', '?', '!', '。', '，', '？')).MaxBy(item => item.Length) ?? "";
                var max = Get(schema, "maxLength") is JsonValue maxValue && maxValue.TryGetValue<int>(out var bound) ? bound : 256;
                token = token.Length > max ? token[..max] : token;
                return token.Length >= (Get(schema, "minLength") is JsonValue minValue && minValue.TryGetValue<int>(out var min) ? min : 1) ? JsonValue.Create(token) : null;
            default:
                return null;
        }
    }

    /// <summary>A schema keyword in its JSON Schema spelling or as the client's snake_case serializer wrote it.</summary>
    private static JsonNode? Get(JsonObject? schema, string keyword) =>
        schema?[keyword] ?? schema?[JsonNamingPolicy.SnakeCaseLower.ConvertName(keyword)];

    private static HashSet<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]{3,}").Select(match => match.Value).ToHashSet(StringComparer.Ordinal);

    /// <summary>The text after a heading of the client's prompt; the request is its last section.</summary>
    private static string? Section(string text, string start, string? end, bool last)
    {
        var from = last ? text.LastIndexOf(start, StringComparison.Ordinal) : text.IndexOf(start, StringComparison.Ordinal);
        if (from < 0) return null;
        from += start.Length;
        var to = end is null ? -1 : text.IndexOf(end, from, StringComparison.Ordinal);
        return (to < 0 ? text[from..] : text[from..to]).Trim();
    }

    private static JsonArray ParseTools(string? json)
    {
        try
        {
            return json is null ? [] : JsonNode.Parse(json) as JsonArray ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>The answer: each observation's tool, outcome and the top-level facts of its result.</summary>
    private static string Answer(string question, IReadOnlyList<JsonObject> observations)
    {
        var text = new StringBuilder($"Request: {(question.Length > 200 ? question[..200] + "…" : question)}\n");
        if (observations.Count == 0)
            return text.Append("No read-only project tool fits this request, so no project evidence was observed; the answer cannot rely on project facts.").ToString();
        text.Append($"Based on {observations.Count} client tool observation(s):");
        foreach (var observation in observations)
        {
            var tool = Wire.Text(observation, "tool") ?? "tool";
            if (observation["success"]?.GetValueKind() != JsonValueKind.True)
            {
                text.Append($"\n- {tool} failed: {Wire.Text(observation, "error_code")} {Wire.Text(observation, "error_message")}".TrimEnd());
                continue;
            }
            var facts = observation["result"] is JsonObject result
                ? result.Take(8).Select(item => item.Value switch
                {
                    JsonArray array => $"{item.Key}: {array.Count} item(s)",
                    JsonObject obj => $"{item.Key}: {obj.Count} field(s)",
                    null => $"{item.Key}: null",
                    var value => $"{item.Key}={(value.ToString() is { Length: > 60 } shown ? shown[..60] + "…" : value.ToString())}",
                })
                : [observation["result"]?.ToJsonString() ?? "no result"];
            text.Append($"\n- {tool}: {string.Join(", ", facts)}");
        }
        return text.ToString();
    }
}
