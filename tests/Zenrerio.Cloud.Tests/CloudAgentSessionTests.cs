using System.Net;
using System.Text.Json;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Cloud.Tests;

public sealed class CloudAgentSessionTests
{
    private const string Snapshot = """
        {"task_id":"task_1","task_status":"WAITING_MODEL","current_turn":1,"current_step":0,"latest_event_seq":0,
         "cloud_state_version":1,"context_version":1,"updated_at":"2030-01-01T00:00:00Z"}
        """;

    private const string Receipt = """
        {"accepted":true,"task_id":"task_1","response_id":"resp_1","tool_call_id":"call_1","tool_result_id":"result_call_1",
         "status":"success","result_hash":"sha256:00","event_seq":2,"cloud_state_version":2,"next_action":"CONTINUE_MODEL",
         "received_at":"2030-01-01T00:00:01Z"}
        """;

    private const string ToolCallEvent =
        "event: tool_call.created\ndata: {\"event_seq\":1,\"response_id\":\"resp_1\",\"context_version\":1,\"payload\":{\"tool_call\":{\"id\":\"call_1\",\"tool\":\"tia.project.read_summary\",\"arguments\":\"{\\\"detail\\\":true}\"}}}\n\n";

    [Fact]
    public async Task NewTaskRunsItsToolCallLocallyAndCompletes()
    {
        var stream = ToolCallEvent +
            "event: tool_result.accepted\ndata: {\"event_seq\":2,\"response_id\":\"resp_1\",\"payload\":{\"tool_call_id\":\"call_1\",\"tool_result_id\":\"result_call_1\",\"next_action\":\"CONTINUE_MODEL\"}}\n\n" +
            "event: response.completed\ndata: {\"event_seq\":3,\"response_id\":\"resp_2\",\"payload\":{\"response\":{\"message\":\"Done\",\"tool_calls\":[]}}}\n\n";
        var cloud = new FakeCloud((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/v1/tasks" => FakeCloud.Json(Snapshot),
            "/v1/tasks/task_1/stream" => FakeCloud.Sse(stream),
            "/v1/tool-results" => FakeCloud.Json(Receipt),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        var client = cloud.Client();
        var executed = new List<CloudToolCall>();
        var checkpoints = new List<CloudAgentSessionCheckpoint>();
        var modelRequest = JsonSerializer.SerializeToElement(new { goal = "Read the project summary" });

        var result = await new ZenrerioCloudAgentSession(client).RunAsync(
            new CreateModelTaskRequest("task_1", modelRequest),
            (call, _) =>
            {
                executed.Add(call);
                return Task.FromResult(Result(call.ResponseId, call.ToolCallId));
            },
            checkpoints.Add);

        Assert.Equal(
            new CloudAgentSessionResult("task_1", 1, 1, 3, "response.completed", CloudTaskStatus.Completed, null, "Done"),
            result);
        var call = Assert.Single(executed);
        Assert.True(call.Arguments["detail"].GetBoolean());
        Assert.Equal(["/v1/tasks", "/v1/tasks/task_1/stream", "/v1/tool-results"], cloud.Requests.Select(item => item.PathAndQuery));
        using var created = JsonDocument.Parse(cloud.Requests[0].Body);
        Assert.Equal("Read the project summary", created.RootElement.GetProperty("model_request").GetProperty("goal").GetString());
        using var submitted = JsonDocument.Parse(cloud.Requests[2].Body);
        Assert.Equal(("success", "device_a"), (submitted.RootElement.GetProperty("status").GetString(), submitted.RootElement.GetProperty("device_id").GetString()));
        Assert.Empty(checkpoints[^1].PendingResults!);
    }

    [Fact]
    public async Task ResumedTaskResendsItsPendingResultWithoutRunningTheToolAgain()
    {
        var cloud = new FakeCloud((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/v1/tasks/task_1/snapshot" => FakeCloud.Json(Snapshot),
            "/v1/tasks/task_1/reconcile" => FakeCloud.Json("""{"cloud_state_version":2,"task_status":"WAITING_TOOL_RESULT","latest_event_seq":1,"required_action":"RESEND_TOOL_RESULT"}"""),
            "/v1/tool-results" => FakeCloud.Json(Receipt),
            "/v1/tasks/task_1/resume-token" => FakeCloud.Json("""{"task_id":"task_1","last_acked_event_seq":1,"resume_token":"resume_1"}"""),
            "/v1/tasks/task_1/stream" => FakeCloud.Sse(ToolCallEvent +
                "event: response.completed\ndata: {\"event_seq\":2,\"response_id\":\"resp_2\",\"payload\":{\"response\":{\"message\":\"Done\"}}}\n\n"),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        var checkpoint = new CloudAgentSessionCheckpoint(
            "task_1", 1, 1, 1, null, "resp_1", "call_1", "result_call_1", DateTimeOffset.UtcNow,
            ToolCalls: 1, PendingResults: [Result("resp_1", "call_1")]);
        var checkpoints = new List<CloudAgentSessionCheckpoint>();

        var result = await new ZenrerioCloudAgentSession(cloud.Client()).RunAsync(
            JsonSerializer.SerializeToElement(new { goal = "Read the project summary" }),
            (_, _) => throw new InvalidOperationException("The tool ran twice."),
            checkpoints.Add,
            initialCheckpoint: checkpoint);

        Assert.Equal((CloudTaskStatus.Completed, 1, 1, 2L), (result.TaskStatus, result.ToolCalls, result.AcceptedResults, result.LastAckedEventSeq));
        Assert.Equal(
            ["/v1/tasks/task_1/snapshot", "/v1/tasks/task_1/reconcile", "/v1/tool-results", "/v1/tasks/task_1/resume-token", "/v1/tasks/task_1/stream"],
            cloud.Requests.Select(item => item.PathAndQuery));
        Assert.Contains(checkpoints, item => item.ResumeToken == "resume_1");
    }

    private static ToolResultRequest Result(string responseId, string toolCallId) => new()
    {
        ResponseId = responseId,
        ToolCallId = toolCallId,
        ToolResultId = "result_" + toolCallId,
        IdempotencyKey = "task_1:" + toolCallId + ":result",
        Status = ToolResultStatus.Success,
        Result = new Dictionary<string, object> { ["project"] = "Demo" },
    };
}
