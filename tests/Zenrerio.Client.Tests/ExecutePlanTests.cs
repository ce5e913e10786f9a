using System.Text.Json;
using Zenrerio.Client.App;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Client.Tests;

[Collection(nameof(ClientStack))]
public sealed class ExecutePlanTests(ClientStack stack) : IDisposable
{
    private readonly string _workspace = Directory.CreateTempSubdirectory("zenrerio-client-").FullName;

    public void Dispose() => Directory.Delete(_workspace, true);

    [Fact]
    public async Task GoalGivesAValidatedPlanWithItsReview_AndApprovalIsSignedOnlyForItsExactHash()
    {
        await using var runtime = await stack.NewRuntimeAsync();

        var plan = await runtime.GenerateEngineeringPlanAsync("List the tags and compile the blocks");

        Assert.Equal("CANDIDATE", plan.Status);
        var review = EngineeringPlanReviewBuilder.Build(plan);
        Assert.Equal(plan.PlanHash, review.PlanHash);
        // After the discovery step, the capabilities the goal names, in the catalog's order.
        Assert.Equal(["tia.project.read_summary", "tia.tag.list", "tia.block.list", "tia.compile.blocks"], review.Steps.Select(step => step.CapabilityName));
        await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.ApproveAsync(plan.PlanId, plan.PlanVersion, "sha256:" + new string('0', 64)));
        await runtime.ApproveAsync(plan.PlanId, plan.PlanVersion, plan.PlanHash);
        var approval = await new SqliteWorkspaceStore(Path.Combine(runtime.WorkspacePath, "workspace.db")).GetValidApprovalAsync(plan.PlanId, plan.PlanHash, DateTimeOffset.UtcNow, default);
        Assert.Equal((stack.Settings.UserId, true), (approval!.SignedBy, approval.Signature.Length > 0));
    }

    [Fact]
    public async Task ApprovedPlanCommitsOnACleanCompileAndItsCompileReportReachesTheCloud()
    {
        var (settings, _) = await SettingsAsync();
        await using var runtime = await ClientRuntime.CreateAsync(settings, _workspace);
        var plan = await runtime.GenerateEngineeringPlanAsync("Read the project summary and compile the PLC program");
        await runtime.ApproveAsync(plan.PlanId, plan.PlanVersion, plan.PlanHash);

        var execution = await runtime.ExecutePlanAsync(plan.PlanId, plan.PlanVersion, plan.PlanHash);

        Assert.Equal(("COMMITTED", "COMMITTED", true), (execution.Outcome, execution.TransactionStatus, execution.EvidenceIntegrityValid));
        Assert.True(execution.CompileReport!.CompileSuccess);
        Assert.True(execution.FinalDiff!.Equal);
        // A committed plan is no longer active, so it cannot run a second time.
        await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.ExecutePlanAsync(plan.PlanId, plan.PlanVersion, plan.PlanHash));
        // The step's plan event and the compile report were delivered; the cloud already holds the report.
        Assert.Equal((2, 2, 0), await DeliveredOutboxAsync());
        var report = execution.CompileReport;
        var receipt = await new ZenrerioCloudEngineeringClient(new ZenrerioCloudClient(new HttpClient { BaseAddress = stack.Cloud }, settings.CreateIdentity(plan.TaskId)))
            .SubmitCompileReportAsync(new CompileReportSubmission(report, new CompileReportAttestation
            {
                AttestationId = "attestation_check",
                SourceReference = "test",
                ReportHash = report.ReportHash,
                SignatureValid = true,
                VerifiedAt = DateTimeOffset.UtcNow
            }), default);
        Assert.True(receipt.Duplicate);
    }

    [Fact]
    public async Task PlanWhoseBlockDoesNotCloseRollsBackAndQueuesARepairRequest()
    {
        var (settings, pipe) = await SettingsAsync();
        await using var runtime = await ClientRuntime.CreateAsync(settings, _workspace);
        var conversation = await runtime.CreateAgentConversationAsync();
        // The assistant's draft replaces Speed_Scale; the local preflight reads the end keyword in
        // any case, the stand-in compiler only in capitals, so the imported block does not close.
        await new SqliteWorkspaceStore(Path.Combine(_workspace, "workspace.db")).SaveAgentMessageAsync(settings.ProjectId, new LocalAgentMessageRecord(
            "message_1", conversation.ConversationId, "assistant",
            "```scl\nFUNCTION \"Speed_Scale\" : Int\nBEGIN\n    #Speed_Scale := 0;\nend_function\n```\n", null, null, DateTimeOffset.UtcNow), default);
        var draft = await runtime.ExportAgentCodeDraftAsync(conversation.ConversationId, "message_1");
        var plan = await runtime.GenerateEngineeringPlanFromCodeDraftAsync(draft.DraftId);
        await runtime.ApproveAsync(plan.PlanId, plan.PlanVersion, plan.PlanHash);

        var execution = await runtime.ExecutePlanAsync(plan.PlanId, plan.PlanVersion, plan.PlanHash);

        Assert.Equal(("COMPILE_FAILED", "ROLLED_BACK", true), (execution.Outcome, execution.TransactionStatus, execution.EvidenceIntegrityValid));
        Assert.Contains(execution.CompileReport!.Diagnostics, item => item.Severity == "ERROR" && item.Message.Contains("Speed_Scale"));
        Assert.Null(execution.FinalDiff);
        // Three step events, the compile report and the repair request (which the cloud accepts
        // only for a compile report it holds) were delivered.
        Assert.Equal((5, 5, 0), await DeliveredOutboxAsync());
        // The snapshot restored Speed_Scale: the whole program compiles clean again.
        var compile = await new NamedPipeTiaWorkerClient(pipe, TimeSpan.FromSeconds(20), 4 * 1024 * 1024).ExecuteAsync(new WorkerCommand(
            WorkerProtocolVersions.V1, "request_check", "check", "check", "tia.compile.blocks",
            new Dictionary<string, JsonElement> { ["all"] = JsonSerializer.SerializeToElement(true), ["project_id"] = JsonSerializer.SerializeToElement(settings.ProjectId) },
            execution.CompileReport.ProjectFingerprintAfter, 60), default);
        Assert.True(compile.Success, compile.ErrorMessage);
        Assert.Equal(0, compile.Output!["error_count"].GetInt32());
    }

    /// <summary>A worker of its own on a fresh project copy, since execution changes the project.</summary>
    private async Task<(ClientSettings Settings, string Pipe)> SettingsAsync()
    {
        var (pipe, project) = await stack.StartWorkerAsync();
        return (stack.Settings with { WorkerPipeName = pipe, ProjectPath = project }, pipe);
    }

    /// <summary>Waits until the outbox pump has nothing pending; gives the total, sent and dead-lettered counts.</summary>
    private async Task<(int Total, int Sent, int DeadLetter)> DeliveredOutboxAsync()
    {
        var store = new SqliteWorkspaceStore(Path.Combine(_workspace, "workspace.db"));
        for (var attempt = 0; ; attempt++)
        {
            var facts = await store.GetEngineeringProgressFactsAsync(stack.Settings.ProjectId, default);
            if (facts.PendingOutboxCount == 0 || attempt == 150)
                return (facts.TotalOutboxCount, facts.SentOutboxCount, facts.DeadLetterOutboxCount);
            await Task.Delay(200);
        }
    }
}
