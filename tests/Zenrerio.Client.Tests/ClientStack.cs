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
    private Process? _worker;

    public string ProjectDirectory { get; private set; } = null!;

    public string PipeName { get; } = "zc-" + Guid.NewGuid().ToString("N")[..12];

    public ClientSettings Settings => new()
    {
        TenantId = "tenant_line",
        UserId = "user_eng",
        ProjectId = "project_line1",
        SessionId = "session_1",
        DeviceId = "device_1",
        WorkerPipeName = PipeName,
        ProjectPath = Path.Combine(ProjectDirectory, "Example.ap18"),
        CloudEndpoint = _cloud.BaseAddress.ToString(),
    };

    public Task<ClientRuntime> NewRuntimeAsync() => ClientRuntime.CreateAsync(Settings, TempDirectory());

    public string TempDirectory()
    {
        var directory = Directory.CreateTempSubdirectory("zenrerio-stack-").FullName;
        _directories.Add(directory);
        return directory;
    }

    public async Task InitializeAsync()
    {
        await _cloud.InitializeAsync();
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Zenrerio.slnx"))) root = root.Parent!;
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        ProjectDirectory = TempDirectory();
        foreach (var file in Directory.GetFiles(Path.Combine(root.FullName, "stubs", "TiaExampleProject")))
            File.Copy(file, Path.Combine(ProjectDirectory, Path.GetFileName(file)));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[]
        {
            Path.Combine(root.FullName, "011_ZenrerioTiaWorker", "bin", configuration, "net10.0", "Zenrerio.TiaWorker.dll"),
            "--pipe", PipeName, "--adapters", TempDirectory(),
            "--tia-root", Path.Combine(root.FullName, "stubs", "tia-root"),
            "--project", Path.Combine(ProjectDirectory, "Example.ap18"),
        }) start.ArgumentList.Add(argument);
        _worker = Process.Start(start)!;
        _worker.OutputDataReceived += (_, _) => { };
        _worker.ErrorDataReceived += (_, _) => { };
        _worker.BeginOutputReadLine();
        _worker.BeginErrorReadLine();
        var status = await new NamedPipeTiaWorkerClient(PipeName, TimeSpan.FromSeconds(30), 4 << 20).ExecuteAsync(
            new WorkerCommand(WorkerProtocolVersions.V1, "ready", "t", "s", "tia.session.status", new Dictionary<string, JsonElement>(), null, 30),
            CancellationToken.None);
        Assert.True(status.Success, status.ErrorMessage);
    }

    public async Task DisposeAsync()
    {
        if (_worker is { HasExited: false }) _worker.Kill(entireProcessTree: true);
        _worker?.Dispose();
        await _cloud.DisposeAsync();
        foreach (var directory in _directories)
        {
            try { Directory.Delete(directory, true); } catch (IOException) { }
        }
    }
}

[CollectionDefinition(nameof(ClientStack))]
public sealed class ClientStackCollection : ICollectionFixture<ClientStack>;
