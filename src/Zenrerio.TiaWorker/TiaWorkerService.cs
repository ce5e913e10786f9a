/*
 * Routes worker protocol commands to an adapter that supports both the selected TIA runtime and
 * the requested capability, then validates the adapter's result before returning it. The runtime
 * is chosen once in the constructor, and project-bound adapters receive the project path there,
 * before any command runs. Status and list commands are answered locally from the scanned runtimes
 * and adapters. Every failure echoes the command's request ID and expected fingerprint.
 */
using System.Text.Json;
using Zenrerio.Client.WorkerProtocol;

namespace Zenrerio.TiaWorker;

public sealed class TiaWorkerService
{
    private readonly IReadOnlyList<InstalledTiaRuntime> _runtimes;
    private readonly IReadOnlyList<ITiaCapabilityAdapter> _adapters;
    private readonly InstalledTiaRuntime? _runtime;

    public TiaWorkerService(
        IReadOnlyList<InstalledTiaRuntime> runtimes,
        string? requestedRuntime,
        IReadOnlyList<ITiaCapabilityAdapter>? adapters = null,
        string? projectPath = null)
    {
        _runtimes = runtimes;
        _adapters = adapters ?? Array.Empty<ITiaCapabilityAdapter>();
        // An explicit request wins; otherwise the version is inferred from the project path, so
        // "plant.ap18" gives "V18". If a version is named but not installed, the runtime stays
        // null with no fallback. With no version at all, the first runtime is used, which is the
        // newest when the list comes from Scan.
        this._runtime = (requestedRuntime ?? InferRuntimeVersion(projectPath)) is { } runtimeVersion
            ? runtimes.FirstOrDefault(item => item.MajorVersion.Equals(
                runtimeVersion,
                StringComparison.OrdinalIgnoreCase))
            : runtimes.FirstOrDefault();
        // A null project path is passed through as is.
        foreach (var adapter in _adapters.OfType<ITiaProjectBoundCapabilityAdapter>())
        {
            adapter.ConfigureProjectPath(projectPath);
        }
    }

    public async Task<WorkerResult> ExecuteAsync(
        WorkerCommand command,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (command.ProtocolVersion != WorkerProtocolVersions.V1)
        {
            return Failure(command, "PROTOCOL_UNSUPPORTED", "Unsupported Worker protocol.");
        }

        // These are checked before the runtime, so status still answers when no runtime was found.
        if (command.CapabilityName is "tia.session.status" or "tia.session.list")
        {
            return Status(command);
        }

        if (_runtime is null)
        {
            return Failure(
                command,
                "TIA_RUNTIME_UNAVAILABLE",
                "No compatible TIA V17-V20 PublicAPI runtime was detected.");
        }

        // The first match in list order wins, which is the lowest AdapterId when the list comes
        // from the loader.
        var adapter = _adapters.FirstOrDefault(candidate =>
            candidate.SupportedRuntimeVersions.Contains(_runtime.MajorVersion) &&
            candidate.Capabilities.Contains(command.CapabilityName));
        if (adapter is null)
        {
            return Failure(
                command,
                "CAPABILITY_ADAPTER_NOT_INSTALLED",
                command.CapabilityName + " requires the Siemens Openness adapter built for " + _runtime.MajorVersion + ".");
        }
        using var adapterCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source fires on either the caller's token or the per-command timeout.
        adapterCancellation.CancelAfter(TimeSpan.FromSeconds(command.TimeoutSeconds));
        WorkerResult result;
        try
        {
            result = await adapter.ExecuteAsync(_runtime, command, adapterCancellation.Token);
        }
        catch (OperationCanceledException) when (adapterCancellation.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // The filter reports a timeout only when the timeout, not the caller, cancelled the
            // run. A caller cancellation propagates as an exception. Side effects are Unknown
            // because the adapter may have acted partly.
            return Failure(
                command,
                "WORKER_COMMAND_TIMEOUT",
                $"Worker command exceeded its {command.TimeoutSeconds}s timeout.",
                SideEffectState.Unknown);
        }
        // Rejects a result bound to another request, so a stale or crossed answer is never
        // returned for this command. The adapter has already run, so the side effects are Unknown.
        if (!string.Equals(result.RequestId, command.RequestId, StringComparison.Ordinal))
        {
            return Failure(command, "WORKER_RESULT_BINDING_MISMATCH", "Adapter returned a result for a different request.", SideEffectState.Unknown);
        }

        // An exact ordinal match is required: the adapter must have seen the project in the state
        // the command expected.
        if (!string.Equals(
            result.ProjectFingerprintBefore,
            command.ExpectedProjectFingerprint,
            StringComparison.Ordinal))
        {
            return Failure(
                command,
                "WORKER_PROJECT_FINGERPRINT_MISMATCH",
                "Adapter observed a different project fingerprint.",
                SideEffectState.Unknown);
        }

        return result;
    }

    private WorkerResult Status(WorkerCommand command)
    {
        var output = new Dictionary<string, JsonElement>
        {
            ["runtime_available"] = JsonSerializer.SerializeToElement(_runtime is not null),
            ["selected_runtime"] = JsonSerializer.SerializeToElement(_runtime),
            ["installed_runtimes"] = JsonSerializer.SerializeToElement(_runtimes),
            ["loaded_adapters"] = JsonSerializer.SerializeToElement(_adapters.Select(adapter => adapter.AdapterId)),
            ["available_capabilities"] = JsonSerializer.SerializeToElement(_runtime is null
                ? Array.Empty<string>()
                : _adapters
                    .Where(adapter => adapter.SupportedRuntimeVersions.Contains(_runtime.MajorVersion))
                    .SelectMany(adapter => adapter.Capabilities)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .ToArray()),
        };
        // Nothing is touched, so the side-effect state is Certain and both fingerprints echo the
        // expected one.
        return new WorkerResult(
            command.RequestId,
            "tia_worker_probe",
            true,
            SideEffectState.Certain,
            command.ExpectedProjectFingerprint,
            command.ExpectedProjectFingerprint,
            Output: output);
    }

    /// <summary>
    /// Failures raised before any adapter runs use the enum's default state; those raised after it
    /// runs pass Unknown explicitly.
    /// </summary>
    private static WorkerResult Failure(
        WorkerCommand command,
        string code,
        string message,
        SideEffectState sideEffectState = default) => new(
        command.RequestId,
        "tia_worker_probe",
        false,
        sideEffectState,
        command.ExpectedProjectFingerprint,
        ErrorCode: code,
        ErrorMessage: message);

    /// <summary>
    /// Checks the path itself first, then the top-level files when the path is a directory, and
    /// returns the first name with extension .ap17 to .ap20. For example, "plant.ap19" gives
    /// ".ap19", which has length 5 and suffix "19", so it returns "V19". ".ap16" is ignored.
    /// </summary>
    public static string? InferRuntimeVersion(string? projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            return null;
        }

        IEnumerable<string> candidates = new[] { projectPath };
        if (Directory.Exists(projectPath))
        {
            try
            {
                // If the listing cannot be started, only the path itself is checked.
                candidates = candidates.Concat(Directory.EnumerateFiles(
                    projectPath,
                    "*",
                    SearchOption.TopDirectoryOnly));
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
        }

        foreach (var candidate in candidates)
        {
            var extension = Path.GetExtension(candidate);
            if (extension.Length == 5 && extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase) &&
                extension[3..] is "17" or "18" or "19" or "20")
            {
                return "V" + extension[3..];
            }
        }

        return null;
    }
}
