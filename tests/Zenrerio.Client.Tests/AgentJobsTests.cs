/*
 * Drives ClientRuntime instances from the shared ClientStack. An agent conversation answers from a
 * project file it reads, and a code answer is exported as a validated draft that conversation
 * deletion removes. A turn cut off during a tool call can be resumed. A cloud task runs its tool
 * call against the worker, and a second task is cancelled while a proxy pipe holds its call.
 */
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Zenrerio.Client.Application;
using Zenrerio.Client.App;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Client.Tests;

/// <summary>Agent chat, code drafts and cloud tasks through the runtime as the client's start creates it.</summary>
[Collection(nameof(ClientStack))]
public sealed class AgentJobsTests(ClientStack stack)
{
    [Fact]
    public async Task MessageAboutAFileIsAnsweredFromWhatTheToolRead_AndAnEmptyMessageIsRefused()
    {
        // Each runtime gets its own temporary workspace, while the cloud and worker are shared by
        // the collection.
        await using var runtime = await stack.NewRuntimeAsync();
        var conversation = await runtime.CreateAgentConversationAsync();

        var turn = await runtime.SendAgentMessageAsync(conversation.ConversationId, "What does FC_Alarm.scl do?");

        // FC_Alarm.scl is in the copy of the example project the worker opened, and the answer
        // quotes a line read through local.project.read_file.
        Assert.Contains(turn.ToolTraces, trace => trace.Tool == "local.project.read_file" && trace.Success);
        Assert.Contains("#Alarm := #Temperature > 80;", turn.Message);
        // A message of whitespace only is refused rather than sent.
        await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.SendAgentMessageAsync(conversation.ConversationId, "   "));
    }

    [Fact]
    public async Task CodeBlockExportsAValidDraft_AndDeleteRemovesDraftsAndCheckpoints()
    {
        await using var runtime = await stack.NewRuntimeAsync();
        var conversation = await runtime.CreateAgentConversationAsync();
        await runtime.SendAgentMessageAsync(conversation.ConversationId, "Show FC_Alarm.scl");
        var answer = (await runtime.GetAgentMessagesAsync(conversation.ConversationId)).Single(message => message.Role == "assistant");

        var draft = await runtime.ExportAgentCodeDraftAsync(conversation.ConversationId, answer.MessageId);

        Assert.Equal("PASSED", draft.ValidationStatus);
        Assert.Equal("scl", Assert.Single(draft.Files).Language);
        Assert.True(EngineeringCodeDraftValidator.VerifyExport(draft.DirectoryPath, draft.Manifest, out var error), error);
        // A file matching the agent checkpoint pattern is added to the workspace before the
        // delete; afterwards the conversation must report no recoverable turn.
        File.WriteAllText(Path.Combine(runtime.WorkspacePath, "agent-task_leftover-checkpoint.json"), "{}");
        Assert.True(await runtime.DeleteAgentConversationAsync(conversation.ConversationId));
        Assert.False(Directory.Exists(draft.DirectoryPath));
        Assert.False(await runtime.HasRecoverableAgentTurnAsync(conversation.ConversationId));
    }

    [Fact]
    public async Task TurnCutOffMidwayIsRecoverableAndResumesToItsAnswer()
    {
        // PdfPig writes a one-page PDF (595 by 842 points) holding the interlock sentence into the
        // project directory, where the agent's read tool can reach it.
        var builder = new PdfDocumentBuilder();
        builder.AddPage(595, 842).AddText("Interlock: stop the belt above 80 degrees", 12, new PdfPoint(50, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(Path.Combine(stack.ProjectDirectory, "interlock_manual.pdf"), builder.Build());
        await using var runtime = await stack.NewRuntimeAsync();
        var conversation = await runtime.CreateAgentConversationAsync();

        // The PDF is read through the extractor program, so the turn is still in its tool call when
        // its checkpoint appears; a new turn then cuts it off, as a second question from the user would.
        var turn = runtime.SendAgentMessageAsync(conversation.ConversationId, "Summarize interlock_manual.pdf");
        // Polls every 5 ms, for up to 30 seconds, for the checkpoint that shows the turn has
        // reached its tool call.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!Directory.EnumerateFiles(runtime.WorkspacePath, "agent-*-checkpoint.json").Any() && DateTime.UtcNow < deadline) await Task.Delay(5);
        // Sending on another conversation cuts off the first turn, which must then end with
        // OperationCanceledException.
        var other = await runtime.CreateAgentConversationAsync();
        await runtime.SendAgentMessageAsync(other.ConversationId, "What is the workspace progress?");
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => turn);

        Assert.True(await runtime.HasRecoverableAgentTurnAsync(conversation.ConversationId));
        var resumed = await runtime.ResumeAgentConversationAsync(conversation.ConversationId);
        Assert.Contains("stop the belt above 80 degrees", resumed.Message);
        // Once resumed to its answer, the turn is no longer recoverable.
        Assert.False(await runtime.HasRecoverableAgentTurnAsync(conversation.ConversationId));
    }

    [Fact]
    public async Task CloudTaskRunsItsToolCallLocallyAndCompletes_AndACancelledTaskEndsCancelled()
    {
        await using var runtime = await stack.NewRuntimeAsync();

        var result = await runtime.RunCloudAgentTurnAsync("List the tags of the PLC tag tables");

        Assert.Equal(CloudTaskStatus.Completed, result.TaskStatus);
        // One tool call was made and its single result accepted.
        Assert.Equal((1, 1), (result.ToolCalls, result.AcceptedResults));
        Assert.Contains("tia.tag.list", result.Message);

        // A second task is cancelled while its tool call is in the worker: a pipe in front of the
        // worker holds the call until the cancel has been answered.
        var held = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        // Pipe names are unique per run: "zp-" plus the first 12 hex digits of a new GUID.
        var proxy = "zp-" + Guid.NewGuid().ToString("N")[..12];
        using var stop = new CancellationTokenSource();
        // The proxy forwards every command to the stack's worker pipe, but holds tia.tag.list
        // until release completes. Its message limit 4 << 20 is 4,194,304 bytes.
        _ = new NamedPipeTiaWorkerServer(proxy, async (command, token) =>
        {
            if (command.CapabilityName == "tia.tag.list")
            {
                held.TrySetResult();
                await release.Task;
            }
            return await new NamedPipeTiaWorkerClient(stack.PipeName, TimeSpan.FromSeconds(10), 4 << 20).ExecuteAsync(command, token);
        }, 4 << 20).RunAsync(stop.Token);
        await using var proxied = await ClientRuntime.CreateAsync(stack.Settings with { WorkerPipeName = proxy }, stack.TempDirectory());
        var running = proxied.RunCloudAgentTurnAsync("List the tags of the PLC tag tables");
        // Waiting for held guarantees the task's call is inside the proxy, and its checkpoint
        // written, before cancelling.
        await held.Task.WaitAsync(TimeSpan.FromSeconds(60));
        var checkpoint = Directory.EnumerateFiles(proxied.WorkspacePath, "cloud-*-checkpoint.json").Single();
        // The task id is cut out of the file name: "cloud-task_9-checkpoint.json" gives "task_9".
        var taskId = Path.GetFileName(checkpoint)["cloud-".Length..^"-checkpoint.json".Length];

        var cancelled = await proxied.CancelCloudTaskAsync(taskId);
        // The held call is released only after the cancel has been answered.
        release.SetResult();

        Assert.Equal(("CANCELLED", taskId), (cancelled.Status, cancelled.TaskId));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        // Stopping the token ends the proxy server started with RunAsync.
        stop.Cancel();
    }
}
