/*
 * Builds the fixtures the pipe tests rely on: unique folders under the system temp path, a fake
 * TIA install tree, an adapters folder of copied plug-in DLLs, and a worker process bound to a
 * unique pipe. SendAsync creates a new client for every command, so each call is a separate
 * connection to the same pipe.
 */
using System.Diagnostics;
using System.Text.Json;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Worker.Tests;

/// <summary>
/// Starts the built worker program from the test output folder with the given options, on a
/// fresh pipe name, and kills it on dispose.
/// </summary>
internal sealed class WorkerProcess : IDisposable
{
    private readonly Process _process;

    public WorkerProcess(string adaptersDirectory, params string[] extraArguments)
    {
        // Twelve hex characters of a new GUID keep pipe names distinct between tests.
        PipeName = "zw-" + Guid.NewGuid().ToString("N")[..12];
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Zenrerio.TiaWorker"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The pipe and adapters options always come first, and extra arguments such as --tia-root
        // follow in the order given.
        foreach (var argument in new[] { "--pipe", PipeName, "--adapters", adaptersDirectory }.Concat(extraArguments))
        {
            start.ArgumentList.Add(argument);
        }

        _process = Process.Start(start)!;
    }

    public string PipeName { get; }

    public Process Process => _process;

    /// <summary>
    /// The defaults are a 20-second timeout, a 4 MiB response cap and "expected" as the
    /// fingerprint. Each call gets a fresh request ID.
    /// </summary>
    public Task<WorkerResult> SendAsync(
        string capability,
        Dictionary<string, JsonElement>? arguments = null,
        string protocolVersion = WorkerProtocolVersions.V1,
        int maximumResponseBytes = 4 * 1024 * 1024,
        string? expectedFingerprint = "expected") =>
        new NamedPipeTiaWorkerClient(PipeName, TimeSpan.FromSeconds(20), maximumResponseBytes).ExecuteAsync(
            new WorkerCommand(
                protocolVersion,
                "request_" + Guid.NewGuid().ToString("N"),
                "transaction",
                "step",
                capability,
                arguments ?? new Dictionary<string, JsonElement>(),
                expectedFingerprint,
                60),
            CancellationToken.None);

    public void Dispose()
    {
        // Killing the whole tree also ends any child the worker started, such as the bridge
        // script. WaitForExit then makes sure the process has fully ended before it is disposed.
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
        }

        _process.WaitForExit();
        _process.Dispose();
    }

    /// <summary>
    /// Lays out a TIA install under a fresh root the way the scanner expects it, with the given
    /// file as its engineering DLL.
    /// </summary>
    public static string TiaRoot(string engineeringDll, string major = "V18")
    {
        var root = TempDirectory();
        // The resulting path is Siemens/Automation/Portal
        // <major>/PublicAPI/<major>/Siemens.Engineering.dll under the fresh root.
        var publicApi = Directory.CreateDirectory(Path.Combine(root, "Siemens", "Automation", "Portal " + major, "PublicAPI", major));
        File.Copy(engineeringDll, Path.Combine(publicApi.FullName, "Siemens.Engineering.dll"));
        return root;
    }

    public static string TempDirectory() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenrerio-worker-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static string AdaptersWith(params string[] plugins)
    {
        var directory = TempDirectory();
        foreach (var plugin in plugins)
        {
            // Each DLL is copied from the test output folder. File.Copy throws if the same plug-in
            // name is given twice.
            File.Copy(Path.Combine(AppContext.BaseDirectory, plugin + ".dll"), Path.Combine(directory, plugin + ".dll"));
        }

        return directory;
    }
}
