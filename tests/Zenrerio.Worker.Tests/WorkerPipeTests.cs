/*
 * Runs the worker program end to end over its named pipe. Each test starts a WorkerProcess with a
 * chosen adapters folder and, where needed, a fake TIA install, then sends commands through
 * SendAsync and checks the returned WorkerResult fields. The tests cover runtime discovery and
 * plug-in loading, refusals when no runtime is present, the client's response-size and connect
 * limits, a bridge that floods standard error, and worker exit on a duplicate adapter ID.
 */
using System.Text.Json;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Worker.Tests;

public sealed class WorkerPipeTests
{
    private const string EchoPlugin = "Zenrerio.TiaAdapter.TestEcho";

    [Fact]
    public async Task StatusListsRuntimeAndAdapters_AndPluginIsUsed()
    {
        // The plug-in's own DLL carries FileVersion 18.0.1.0, so it also serves as the engineering DLL.
        var tiaRoot = WorkerProcess.TiaRoot(Path.Combine(AppContext.BaseDirectory, EchoPlugin + ".dll"));
        using var worker = new WorkerProcess(WorkerProcess.AdaptersWith(EchoPlugin), "--tia-root", tiaRoot);

        var status = await worker.SendAsync("tia.session.status");
        Assert.True(status.Success);
        var output = status.Output!;
        Assert.Equal("V18", output["selected_runtime"].GetProperty("MajorVersion").GetString());
        Assert.Equal("Update 1", output["selected_runtime"].GetProperty("UpdateVersion").GetString());
        // TiaRoot lays out exactly one Portal folder, so exactly one installed runtime is
        // expected.
        Assert.Single(output["installed_runtimes"].EnumerateArray());
        // Assert.Equal on sequences compares element by element, so both the set of loaded
        // adapters and their order are checked.
        Assert.Equal(
            ["siemens.openness.reflection", "test.echo"],
            output["loaded_adapters"].EnumerateArray().Select(item => item.GetString()));
        var capabilities = output["available_capabilities"].EnumerateArray().Select(item => item.GetString()).ToArray();
        Assert.Contains("test.echo", capabilities);
        Assert.Contains("tia.block.list", capabilities);

        // The echo adapter hands back the arguments it received together with the selected
        // runtime, so the value 7 should come back unchanged under arguments.value.
        var echo = await worker.SendAsync("test.echo", new() { ["value"] = JsonSerializer.SerializeToElement(7) });
        Assert.True(echo.Success, echo.ErrorMessage);
        Assert.Equal("V18", echo.Output!["runtime"].GetString());
        Assert.Equal(7, echo.Output["arguments"].GetProperty("value").GetInt32());

        // An adapter exception comes back as a failed result, and the worker keeps serving.
        var failed = await worker.SendAsync("test.fail");
        Assert.False(failed.Success);
        Assert.Equal("WORKER_INTERNAL_ERROR", failed.ErrorCode);
        Assert.Equal(SideEffectState.Unknown, failed.SideEffectState);
        Assert.True((await worker.SendAsync("tia.session.list")).Success);
    }

    [Fact]
    public async Task WithoutRuntime_RefusesProtocolAndCapabilities_AndTransportEnforcesLimits()
    {
        // An empty temp folder serves as the adapters directory, and no --tia-root is passed, so
        // no runtime is selected.
        using var worker = new WorkerProcess(WorkerProcess.TempDirectory());

        var status = await worker.SendAsync("tia.session.status");
        Assert.True(status.Success);
        Assert.Equal(JsonValueKind.Null, status.Output!["selected_runtime"].ValueKind);

        // The same capability is sent with an older protocol string, and it is refused by error
        // code even though it succeeded under V1.
        var wrongVersion = await worker.SendAsync("tia.session.status", protocolVersion: "zenrerio.tiaworker/v0");
        Assert.Equal("PROTOCOL_UNSUPPORTED", wrongVersion.ErrorCode);

        var noRuntime = await worker.SendAsync("tia.block.list");
        Assert.False(noRuntime.Success);
        Assert.Equal("TIA_RUNTIME_UNAVAILABLE", noRuntime.ErrorCode);

        // A 64-byte cap is smaller than the status response, so the client throws
        // InvalidDataException instead of returning a result.
        await Assert.ThrowsAsync<InvalidDataException>(() => worker.SendAsync("tia.session.status", maximumResponseBytes: 64));

        // Nothing listens on this random pipe name, so the 300 ms timeout makes the connect end in
        // cancellation.
        var absent = new NamedPipeTiaWorkerClient("zw-absent-" + Guid.NewGuid().ToString("N")[..8], TimeSpan.FromMilliseconds(300), 1024);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => absent.ExecuteAsync(
            new WorkerCommand(WorkerProtocolVersions.V1, "r", "t", "s", "tia.session.status", new Dictionary<string, JsonElement>(), null, 5),
            CancellationToken.None));
    }

    [Fact]
    public async Task BridgeThatLogsMuchToStandardError_StillAnswers()
    {
        // A V19 install, so that only this worker looks for the bridge the variable names.
        var tiaRoot = WorkerProcess.TiaRoot(Path.Combine(AppContext.BaseDirectory, EchoPlugin + ".dll"), "V19");
        // The script reads one command per line, pulls out the RequestId with sed, and writes
        // 20000 lines to standard error before answering. If the worker did not drain the bridge's
        // standard error, the bridge could stall on that write and never reply. The reply echoes
        // "expected" as the fingerprint, which matches SendAsync's default.
        var bridge = Path.Combine(WorkerProcess.TempDirectory(), "bridge.sh");
        File.WriteAllText(bridge, """
            #!/bin/sh
            while read -r line; do
              id=$(printf '%s' "$line" | sed 's/.*"RequestId":"\([^"]*\)".*/\1/')
              yes 'bridge: diagnostic line' | head -n 20000 >&2
              printf '{"RequestId":"%s","WorkerInstanceId":"bridge","Success":true,"SideEffectState":"NoneProven","ProjectFingerprintBefore":"expected","Output":{}}\n' "$id"
            done

            """);
        File.SetUnixFileMode(bridge, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // A child process takes its environment when it starts, so the variable is set just before
        // the worker is constructed and cleared right after.
        Environment.SetEnvironmentVariable("ZENRERIO_TIA_BRIDGE_V19", bridge);
        using var worker = new WorkerProcess(WorkerProcess.TempDirectory(), "--tia-root", tiaRoot);
        Environment.SetEnvironmentVariable("ZENRERIO_TIA_BRIDGE_V19", null);

        var result = await worker.SendAsync("tia.block.list");
        Assert.True(result.Success, $"{result.ErrorCode} {result.ErrorMessage}");
        Assert.Equal("bridge", result.WorkerInstanceId);
    }

    [Fact]
    public async Task DuplicateAdapterIdStopsTheWorker()
    {
        // Both plug-ins declare the adapter ID test.echo.
        using var worker = new WorkerProcess(WorkerProcess.AdaptersWith(EchoPlugin, "Zenrerio.TiaAdapter.TestEchoTwin"));
        // Standard error is read to its end before waiting for exit, so the worker cannot block on
        // a full redirected stream.
        var error = await worker.Process.StandardError.ReadToEndAsync();
        await worker.Process.WaitForExitAsync();

        Assert.Equal(1, worker.Process.ExitCode);
        Assert.Contains("Duplicate TIA adapter ID test.echo", error);
    }
}
