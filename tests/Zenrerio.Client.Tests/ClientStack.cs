/*
 * An xUnit collection fixture shared by every test class marked with the ClientStack collection.
 * InitializeAsync starts the cloud fixture first, then one worker process on a copy of the example
 * project, and waits until the worker answers. Tests create runtimes from Settings in temporary
 * directories the stack records. DisposeAsync kills every worker it started, disposes the cloud
 * and deletes those directories.
 */
using System.Diagnostics;
using System.Text.Json;
using Zenrerio.Client.App;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;
using Zenrerio.CloudService.Tests;

namespace Zenrerio.Client.Tests;

/// <summary>
/// The three starts of the README for the client's jobs: the cloud stand-in, the worker on the TIA
/// stand-in with a copy of the example project, and runtimes created by the client's factory.
/// </summary>
public sealed class ClientStack : IAsyncLifetime
{
    private readonly StandInFixture _cloud = new();
    private readonly List<string> _directories = [];
    /// <summary>
    /// Every worker process started here is kept for DisposeAsync, including extra ones tests start
    /// through StartWorkerAsync.
    /// </summary>
    private readonly List<Process> _workers = [];

    public Uri Cloud => _cloud.BaseAddress;

    public string ProjectDirectory { get; private set; } = null!;

    public string PipeName { get; private set; } = null!;

    /// <summary>
    /// A new settings object on each read; it uses PipeName and ProjectDirectory, so it is only
    /// usable after InitializeAsync.
    /// </summary>
    public ClientSettings Settings => new()
    {
        TenantId = "tenant_line",
        UserId = "user_eng",
        ProjectId = "project_line1",
        SessionId = "session_1",
        DeviceId = "device_1",
        WorkerPipeName = PipeName,
        ProjectPath = Path.Combine(ProjectDirectory, "Example.ap18"),
        CloudEndpoint = Cloud.ToString(),
    };

    public Task<ClientRuntime> NewRuntimeAsync() => ClientRuntime.CreateAsync(Settings, TempDirectory());

    /// <summary>
    /// Every directory handed out is recorded so DisposeAsync can delete it.
    /// </summary>
    public string TempDirectory()
    {
        var directory = Directory.CreateTempSubdirectory("zenrerio-stack-").FullName;
        _directories.Add(directory);
        return directory;
    }

    public async Task InitializeAsync()
    {
        // The default PipeName and ProjectDirectory come from the first worker, which the Settings
        // of every runtime point at.
        await _cloud.InitializeAsync();
        (PipeName, var project) = await StartWorkerAsync();
        ProjectDirectory = Path.GetDirectoryName(project)!;
    }

    /// <summary>Starts a worker on a fresh copy of the example project; returns its pipe and project file once it answers.</summary>
    public async Task<(string Pipe, string Project)> StartWorkerAsync()
    {
        var directory = TempDirectory();
        // Only the top-level files of the example project are copied, so each worker edits its own
        // copy.
        foreach (var file in Directory.GetFiles(Path.Combine(StandInFixture.Checkout, "stubs", "TiaExampleProject")))
            File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        var pipe = "zc-" + Guid.NewGuid().ToString("N")[..12];
        var project = Path.Combine(directory, "Example.ap18");
        // The worker gets its pipe, a fresh adapters directory, the tia-root directory under stubs
        // and the copied project file.
        _workers.Add(StandInFixture.StartBuilt(Path.Combine("src", "Zenrerio.TiaWorker", "Zenrerio.TiaWorker"),
            ["--pipe", pipe, "--adapters", TempDirectory(), "--tia-root", Path.Combine(StandInFixture.Checkout, "stubs", "tia-root"), "--project", project]));
        // A tia.session.status call with a 30-second timeout serves as the readiness check; if it
        // fails, StartWorkerAsync fails with the worker's error message.
        var status = await new NamedPipeTiaWorkerClient(pipe, TimeSpan.FromSeconds(30), 4 << 20).ExecuteAsync(
            new WorkerCommand(WorkerProtocolVersions.V1, "ready", "t", "s", "tia.session.status", new Dictionary<string, JsonElement>(), null, 30),
            CancellationToken.None);
        Assert.True(status.Success, status.ErrorMessage);
        return (pipe, project);
    }

    public async Task DisposeAsync()
    {
        foreach (var worker in _workers)
        {
            // The whole process tree is killed, so children of the worker do not outlive the
            // tests.
            if (!worker.HasExited) worker.Kill(entireProcessTree: true);
            worker.Dispose();
        }
        await _cloud.DisposeAsync();
        foreach (var directory in _directories)
        {
            // An IOException while deleting, such as from a file still in use, is ignored so the
            // remaining directories are still removed.
            try { Directory.Delete(directory, true); } catch (IOException) { }
        }
    }
}

/// <summary>
/// Binds the collection name to one ClientStack instance shared by every class in that collection.
/// </summary>
[CollectionDefinition(nameof(ClientStack))]
public sealed class ClientStackCollection : ICollectionFixture<ClientStack>;
