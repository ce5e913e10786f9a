using System.Text.Json;
using Zenrerio.Client.Cloud;

namespace Zenrerio.Cloud.Tests;

public sealed class LegacyAgentSessionTests
{
    [Fact]
    public async Task ChatTurnRunsTheRequestedToolAndAnswersFromItsObservation()
    {
        // The fake answers by round: a request that already carries tool observations gets the
        // final answer, and any other request gets one tool call.
        var cloud = new FakeCloud((_, body) => body.Contains("Authoritative Client tool observations", StringComparison.Ordinal)
            ? FakeCloud.Json("""{"message":"The project has 3 blocks.","tool_calls":[],"response_id":"resp_2","event_sequence":2,"summary":{"provider":"stand-in","model":"m1"}}""")
            : FakeCloud.Json("""{"message":"","tool_calls":[{"tool_call_id":"call_1","tool":"local.workspace.progress","arguments":{}}],"response_id":"resp_1","event_sequence":1}"""));
        var states = new List<LegacyEngineeringAgentSessionState>();

        // The session must run the requested tool, post its result back, and return the second
        // round's answer.
        var result = await new ZenrerioLegacyEngineeringAgentSession(new ZenrerioEngineeringAgentClient(cloud.Client(), legacyOnly: true)).RunAsync(
            1,
            "How far is the project?",
            [],
            new { project = "Demo" },
            [new { name = "local.workspace.progress", description = "Progress", input_schema = new { type = "object" } }],
            "conversation_1:task_1",
            (call, _) => Task.FromResult(new EngineeringAgentToolResult(call.ToolCallId, call.Tool, true, JsonSerializer.SerializeToElement(new { blocks = 3 }))),
            states.Add);

        Assert.Equal(("The project has 3 blocks.", "resp_2", true), (result.Message, result.ResponseId, result.LegacyContractUsed));
        Assert.Equal(new EngineeringAgentToolTrace("local.workspace.progress", true, null, null), Assert.Single(result.ToolTraces));
        Assert.Equal("stand-in", result.Summary.GetProperty("provider").GetString());
        Assert.Equal(2, cloud.Requests.Count);
        using var second = JsonDocument.Parse(cloud.Requests[1].Body);
        // The idempotency key is the caller's conversation key plus a round suffix, so
        // "conversation_1:task_1" becomes "conversation_1:task_1:round_2" on the second request.
        Assert.Equal("conversation_1:task_1:round_2", second.RootElement.GetProperty("idempotency_key").GetString());
        // The tool's JSON result must appear in the last conversation entry the cloud receives.
        Assert.Contains("\"blocks\":3", second.RootElement.GetProperty("conversation").EnumerateArray().Last().GetProperty("content").GetString());
    }

    [Fact]
    public async Task OverlongMessageAndRefusedToolsEachRoundStayWithinCheckpointBounds()
    {
        static Task<LegacyEngineeringAgentSessionResult> RunAsync(FakeCloud cloud, LegacyEngineeringAgentSessionOptions? options = null) =>
            new ZenrerioLegacyEngineeringAgentSession(new ZenrerioEngineeringAgentClient(cloud.Client(), legacyOnly: true)).RunAsync(
                1, "How far is the project?", [], new { project = "Demo" },
                [new { name = "local.workspace.progress", description = "Progress", input_schema = new { type = "object" } }],
                "conversation_1:task_1",
                (call, _) => Task.FromResult(new EngineeringAgentToolResult(call.ToolCallId, call.Tool, true, JsonSerializer.SerializeToElement(new { blocks = 3 }))),
                _ => { }, options: options);
        // Two calls in one response, so each round uses up two calls of the budget.
        const string twoCalls = """[{"tool_call_id":"call_1","tool":"local.workspace.progress","arguments":{}},{"tool_call_id":"call_2","tool":"local.workspace.progress","arguments":{}}]""";

        // A message over the 131072-character bound together with a tool call.
        var longMessage = await RunAsync(new FakeCloud((_, body) => body.Contains("Authoritative Client tool observations", StringComparison.Ordinal)
            ? FakeCloud.Json("""{"message":"Done.","tool_calls":[],"response_id":"resp_2","event_sequence":2}""")
            : FakeCloud.Json($$"""{"message":"{{new string('x', 140_000)}}","tool_calls":{{twoCalls}},"response_id":"resp_1","event_sequence":1}""")));
        // A 140000-character message with tool calls must not end the session; the answer must
        // come from the round after the tools ran.
        Assert.Equal("Done.", longMessage.Message);

        // The model keeps asking for two tools a round after the two-call budget is spent.
        var limited = await RunAsync(
            new FakeCloud((_, _) => FakeCloud.Json($$"""{"message":"","tool_calls":{{twoCalls}},"response_id":"resp_1","event_sequence":1}""")),
            new LegacyEngineeringAgentSessionOptions(MaxToolRounds: 3, MaxCallsPerRound: 2, MaxToolCalls: 2));
        Assert.True(limited.ToolLimitReached);
        // Only successful traces are counted here, so calls refused over the budget may still
        // appear as traces.
        Assert.Equal(2, limited.ToolTraces.Count(trace => trace.Success));
    }
}
