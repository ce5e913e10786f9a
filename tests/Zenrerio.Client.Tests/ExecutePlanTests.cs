using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Zenrerio.Client.App;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Client.Tests;

/// <summary>
/// The cloud stand-in (stubs/CloudService) on a free port and, per test, the worker on the TIA
/// stand-in with a fresh copy of the example project; both run from their build output.
/// </summary>
public sealed class StandIns : IAsyncLifetime
{
    private readonly List<Process> _processes = [];
    private readonly List<string> _directories = [];

    public static string Checkout { get; } = FindCheckout();

    public Uri Cloud { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            Cloud = new Uri($"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        }
        var service = Path.Combine(Checkout, "stubs", "CloudService");
        Start(Path.Combine(service, "bin", Configuration, "net10.0", "Zenrerio.CloudService.dll"), "--urls", Cloud.ToString());
        using var probe = new HttpClient { BaseAddress = Cloud };
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var response = await probe.GetAsync("/v1/capabilities/catalog");
                return;
            }
            catch (HttpRequestException) when (attempt < 150)
            {
                await Task.Delay(200);
            }
        }
    }

    /// <summary>Starts a worker on a copy of the example project; returns its pipe and the project file.</summary>
    public (string Pipe, string Project) StartWorker()
    {
        var directory = Directory.CreateTempSubdirectory("zenrerio-execute-").FullName;
        _directories.Add(directory);
        var project = Path.Combine(directory, "Example.ap18");
        File.Copy(Path.Combine(Checkout, "stubs", "TiaExampleProject", "Example.ap18"), project);
        var pipe = "zx-" + Guid.NewGuid().ToString("N")[..12];
        Start(Path.Combine(Checkout, "011_ZenrerioTiaWorker", "bin", Configuration, "net10.0", "Zenrerio.TiaWorker.dll"),
            "--pipe", pipe, "--adapters", Path.Combine(directory, "adapters"),
            "--tia-root", Path.Combine(Checkout, "stubs", "tia-root"), "--project", project);
        return (pipe, project);
    }

    public Task DisposeAsync()
    {
        foreach (var process in _processes)
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            process.WaitForExit();
            process.Dispose();
        }
        foreach (var directory in _directories) Directory.Delete(directory, true);
        return Task.CompletedTask;
    }

    private static string Configuration => new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    private Process Start(string assembly, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(assembly);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["ZENRERIO_CLOUD_CERT_DIR"] = Path.Combine(Checkout, "stubs", "CloudService", ".cert");
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    private static string FindCheckout()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Zenrerio.slnx"))) root = root.Parent ?? throw new DirectoryNotFoundException("Zenrerio.slnx not found.");
        return root.FullName;
    }
}

public sealed class ExecutePlanTests(StandIns standIns) : IClassFixture<StandIns>, IDisposable
{
    private readonly string _workspace = Directory.CreateTempSubdirectory("zenrerio-client-").FullName;

    public void Dispose() => Directory.Delete(_workspace, true);

    [Fact]
    public async Task ApprovedPlanCommitsOnACleanCompileAndItsCompileReportReachesTheCloud()
    {
        var (settings, _) = Settings();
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
        var receipt = await new ZenrerioCloudEngineeringClient(new ZenrerioCloudClient(new HttpClient { BaseAddress = standIns.Cloud }, settings.CreateIdentity(plan.TaskId)))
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
        var (settings, pipe) = Settings();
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

    private (ClientSettings Settings, string Pipe) Settings()
    {
        var (pipe, project) = standIns.StartWorker();
        return (new ClientSettings
        {
            TenantId = "tenant_t",
            UserId = "user_u",
            ProjectId = "project_p",
            SessionId = "session_s",
            DeviceId = "device_d",
            WorkerPipeName = pipe,
            ProjectPath = project,
            CloudEndpoint = standIns.Cloud.ToString(),
        }, pipe);
    }

    /// <summary>Waits until the outbox pump has nothing pending; gives the total, sent and dead-lettered counts.</summary>
    private async Task<(int Total, int Sent, int DeadLetter)> DeliveredOutboxAsync()
    {
        var store = new SqliteWorkspaceStore(Path.Combine(_workspace, "workspace.db"));
        for (var attempt = 0; ; attempt++)
        {
            var facts = await store.GetEngineeringProgressFactsAsync("project_p", default);
            if (facts.PendingOutboxCount == 0 || attempt == 150)
                return (facts.TotalOutboxCount, facts.SentOutboxCount, facts.DeadLetterOutboxCount);
            await Task.Delay(200);
        }
    }
}
