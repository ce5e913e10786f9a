/*
 * Implements the capability adapter contract for tests, declaring runtime V18 and two capability
 * names. Successful results report no side effects and hand the expected project fingerprint back
 * unchanged.
 */
using System.Text.Json;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.TiaWorker;

namespace Zenrerio.TiaAdapter.TestEcho;

/// <summary>
/// Test plug-in: test.echo answers with the runtime and arguments it saw, test.fail throws.
/// </summary>
public sealed class EchoAdapter : ITiaCapabilityAdapter
{
    public string AdapterId => "test.echo";
    public IReadOnlySet<string> SupportedRuntimeVersions { get; } = new HashSet<string> { "V18" };
    public IReadOnlySet<string> Capabilities { get; } = new HashSet<string> { "test.echo", "test.fail" };

    /// <summary>
    /// The method is not async, so the test.fail exception is thrown during the call itself rather
    /// than carried in a faulted task.
    /// </summary>
    public Task<WorkerResult> ExecuteAsync(InstalledTiaRuntime runtime, WorkerCommand command, CancellationToken cancellationToken) =>
        command.CapabilityName == "test.fail"
            ? throw new InvalidOperationException("test adapter failed")
            : Task.FromResult(new WorkerResult(
                command.RequestId,
                "test-echo",
                true,
                SideEffectState.NotExecuted,
                command.ExpectedProjectFingerprint,
                Output: new Dictionary<string, JsonElement>
                {
                    ["runtime"] = JsonSerializer.SerializeToElement(runtime.MajorVersion),
                    ["arguments"] = JsonSerializer.SerializeToElement(command.Arguments),
                }));
}
