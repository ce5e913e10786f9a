/*
 * Runs TIA Portal engineering commands for a worker in one of two ways. If a bridge executable
 * exists for the runtime, each command goes to it as one JSON line. Otherwise the
 * Siemens.Engineering assembly is driven in-process through reflection. ExecuteAsync picks the
 * route. In-process, EnsureSession opens, attaches or reuses a session, the live project
 * fingerprint is checked against the command's expected one, Dispatch runs the capability, and the
 * project is fingerprinted again. The session objects are shared state guarded by _gate, while the
 * bridge process and its stderr buffer are guarded by _bridgeGate. Each capability returns a flat
 * dictionary of JSON values, which Success or Failure wraps into a WorkerResult with fingerprints,
 * a hash and a side-effect state.
 */
using System.Reflection;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.WorkerProtocol;

namespace Zenrerio.TiaWorker;

/// <summary>
/// Serves both adapter interfaces over at most one TIA session and one bridge process at a time.
/// Dispose ends the session, kills any bridge and disposes the bridge semaphore, so later bridge
/// calls on this instance throw.
/// </summary>
public sealed class SiemensOpennessReflectionAdapter : ITiaCapabilityAdapter, ITiaProjectBoundCapabilityAdapter, IDisposable
{
    /// <summary>
    /// Major versions that ExecuteCore accepts, matched ignoring case, so "v19" passes as well as
    /// "V19". The bridge route does not consult this set.
    /// </summary>
    private static readonly IReadOnlySet<string> RuntimeVersions = new HashSet<string>(["V17", "V18", "V19", "V20"], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Capability names advertised through Capabilities. They are compared ordinally, so a caller
    /// must match case exactly.
    /// </summary>
    private static readonly IReadOnlySet<string> SupportedCapabilities = new HashSet<string>(
    [
        "tia.session.list", "tia.session.status", "tia.project.attach", "tia.project.open", "tia.project.read_summary",
        "tia.project.check_consistency", "tia.project.save", "tia.project.close", "tia.hardware.read", "tia.hardware.read_network",
        "tia.hardware.read_io", "tia.hardware.modify_address", "tia.tag.list", "tia.tag.read", "tia.tag.create", "tia.tag.update", "tia.tag.update_address",
        "tia.tag.update_type", "tia.tag.cleanup", "tia.block.list", "tia.block.read", "tia.block.inspect", "tia.block.export",
        "tia.block.import", "tia.block.create", "tia.block.delete", "tia.source.generate_scl", "tia.source.generate_lad", "tia.source.import_awl",
        "tia.source.import", "tia.source.compile", "tia.compile.block", "tia.compile.blocks", "tia.compile.software", "tia.compile.read_result",
        "tia.snapshot.create", "tia.snapshot.compare", "tia.snapshot.restore", "tia.diff.generate", "tia.rollback", "tia.xref.search_tag",
        "tia.xref.search_address", "tia.xref.search_block", "tia.xref.read_call_graph", "tia.xref.read_readwrite_graph"
    ], StringComparer.Ordinal);
    /// <summary>
    /// Writing keeps the PascalCase property names of the envelope classes. Reading accepts any
    /// casing, so a bridge may answer with requestId or RequestId.
    /// </summary>
    private static readonly JsonSerializerOptions BridgeJsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Held for the whole of ExecuteCore, so the reflection-held session below is used by one
    /// command at a time.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The TIA Portal instance, its open project and the PLC software found in it are held as plain
    /// objects, because their types are only known at run time. EnsureSession sets them and
    /// DisposeSession clears them together.
    /// </summary>
    private object? _tia;
    private object? _project;
    private object? _plc;
    /// <summary>
    /// Loaded from the runtime's EngineeringDllPath in EnsureSession. Each lookup of engineering
    /// enums and service types (ImportOptions, ExportOptions, compiler and cross-reference types)
    /// goes through it, so those helpers need a session to have been started.
    /// </summary>
    private Assembly? _engineeringAssembly;
    /// <summary>
    /// Set by ConfigureProjectPath. ReadProjectPath falls back to it only when the command carries
    /// no project_path.
    /// </summary>
    private string? _projectPath;
    /// <summary>
    /// The resolved .ap file of the current session. EnsureSession compares against it to decide on
    /// reuse, and ResolveArtifactPath uses its folder as an artifact root.
    /// </summary>
    private string? _openedPath;
    /// <summary>
    /// The output of the latest CompileBlocks call, returned unchanged by tia.compile.read_result.
    /// DisposeSession does not clear it, so it survives a session change until the next compile.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement>? _lastCompileOutput;
    /// <summary>
    /// Holds one of "detached", "attached", "primary" or "secondary". ProjectSummary reports the
    /// project as writable only for attached and primary.
    /// </summary>
    private string _openMode = "detached";
    /// <summary>
    /// The running bridge and the path it was started from. EnsureBridgeProcess reuses the process
    /// only while it is alive and the path is unchanged.
    /// </summary>
    private Process? _bridgeProcess;
    private string? _bridgePath;
    /// <summary>
    /// Collects the bridge's stderr lines, which arrive on the event thread. Every access locks on
    /// the builder itself. It is cleared at the start of each request, so the diagnostics belong to
    /// that request.
    /// </summary>
    private readonly StringBuilder _bridgeErrors = new();
    /// <summary>
    /// Lets one bridge request run at a time, because requests and replies share one stdin/stdout
    /// pair and are paired only by their order.
    /// </summary>
    private readonly SemaphoreSlim _bridgeGate = new(1, 1);

    public string AdapterId => "siemens.openness.reflection";
    public IReadOnlySet<string> SupportedRuntimeVersions => RuntimeVersions;
    public IReadOnlySet<string> Capabilities => SupportedCapabilities;

    public void ConfigureProjectPath(string? projectPath)
    {
        // A null or blank path clears the configured path. Any other path is made absolute now, so
        // a later change of working directory does not move it.
        _projectPath = string.IsNullOrWhiteSpace(projectPath) ? null : Path.GetFullPath(projectPath);
    }

    /// <summary>
    /// When a bridge executable is found, it handles the command and the engineering assembly is
    /// not loaded in-process. Otherwise ExecuteCore runs on the thread pool. If the token is
    /// already cancelled before the task starts, the task is cancelled without running.
    /// </summary>
    public Task<WorkerResult> ExecuteAsync(InstalledTiaRuntime runtime, WorkerCommand command, CancellationToken cancellationToken)
    {
        if (FindBridge(runtime) is { } bridgePath)
            return ExecuteBridgeAsync(bridgePath, command, cancellationToken);

        return Task.Run(() => ExecuteCore(runtime, command, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Sends one command to the bridge and reads back one reply. The semaphore keeps a second
    /// caller waiting until this exchange has finished or failed.
    /// </summary>
    private async Task<WorkerResult> ExecuteBridgeAsync(string bridgePath, WorkerCommand command, CancellationToken cancellationToken)
    {
        // The wait honours cancellation and throws before the semaphore is taken, so the finally
        // below only releases a semaphore that was acquired.
        await _bridgeGate.WaitAsync(cancellationToken);
        try
        {
            // On this route probe counts only as a JSON true value; a string "true" is not treated
            // as a probe here.
            var probe = command.Arguments.TryGetValue("probe", out var probeValue) &&
                        probeValue.ValueKind == JsonValueKind.True &&
                        probeValue.GetBoolean();
            // This may start a new process, for example after the previous one exited or was reset
            // by the catch below.
            var process = EnsureBridgeProcess(bridgePath);
            lock (_bridgeErrors) _bridgeErrors.Clear();
            try
            {
                // One request is one JSON line, and the reply is expected as the next line of
                // standard output.
                await process.StandardInput.WriteLineAsync(SerializeBridgeCommand(command));
                await process.StandardInput.FlushAsync(cancellationToken);
                var line = await process.StandardOutput.ReadLineAsync(cancellationToken);
                if (string.IsNullOrWhiteSpace(line))
                {
                    // A blank line is treated as the bridge dying. The stderr written during this
                    // request is the diagnostics, taken once the process has exited and closed that
                    // stream.
                    await process.WaitForExitAsync(cancellationToken);
                    string diagnostics;
                    lock (_bridgeErrors) diagnostics = _bridgeErrors.ToString();
                    throw new InvalidOperationException($"Siemens Openness bridge returned no result. {diagnostics}");
                }

                // Parsing or binding can throw InvalidDataException, which reaches the catch
                // below, so a malformed reply also discards the process.
                return NormalizeBridgeResult(command, DeserializeBridgeResult(line), probe);
            }
            catch
            {
                // Any failure, including cancellation, kills the bridge. The next request then
                // starts a fresh process instead of reading a reply left over from this one.
                ResetBridgeProcess();
                throw;
            }
        }
        finally
        {
            _bridgeGate.Release();
        }
    }

    /// <summary>
    /// Copies the command's fields into the wire envelope with the shared options. TimeoutSeconds
    /// is passed on as it is; the worker side itself waits only on the cancellation token.
    /// </summary>
    internal static string SerializeBridgeCommand(WorkerCommand command) => JsonSerializer.Serialize(new BridgeCommandEnvelope
    {
        RequestId = command.RequestId,
        TransactionId = command.TransactionId,
        StepId = command.StepId,
        CapabilityName = command.CapabilityName,
        Arguments = command.Arguments,
        ExpectedProjectFingerprint = command.ExpectedProjectFingerprint,
        TimeoutSeconds = command.TimeoutSeconds
    }, BridgeJsonOptions);

    /// <summary>
    /// Turns one reply line into a WorkerResult and refuses replies that cannot be bound to a
    /// request. A JSON literal null deserializes to null and is refused as empty. Broken JSON
    /// becomes InvalidDataException. A missing RequestId or WorkerInstanceId is refused, and so is
    /// a side-effect state that Enum.TryParse cannot read (case is ignored, so "committed" passes).
    /// A missing ProjectFingerprintBefore is replaced before the WorkerResult is built.
    /// </summary>
    internal static WorkerResult DeserializeBridgeResult(string json)
    {
        BridgeResultEnvelope envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<BridgeResultEnvelope>(json, BridgeJsonOptions) ??
                       throw new InvalidDataException("Siemens Openness bridge returned an empty Worker Result.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Siemens Openness bridge returned malformed JSON.", exception);
        }

        if (string.IsNullOrWhiteSpace(envelope.RequestId) || string.IsNullOrWhiteSpace(envelope.WorkerInstanceId))
            throw new InvalidDataException("Siemens Openness bridge result is missing its request or Worker binding.");
        if (!Enum.TryParse<SideEffectState>(envelope.SideEffectState, ignoreCase: true, out var sideEffectState))
            throw new InvalidDataException($"Siemens Openness bridge returned an invalid side-effect state: {envelope.SideEffectState}.");

        return new WorkerResult(
            envelope.RequestId,
            envelope.WorkerInstanceId,
            envelope.Success,
            sideEffectState,
            envelope.ProjectFingerprintBefore ?? string.Empty,
            envelope.ProjectFingerprintAfter,
            envelope.ResultHash,
            envelope.ErrorCode,
            envelope.ErrorMessage,
            envelope.Output);
    }

    internal static WorkerResult NormalizeBridgeResult(WorkerCommand command, WorkerResult result, bool probe)
    {
        // A reply bound to another request is never passed on. It becomes a failure in
        // Verification state, because its side effects are unknown.
        if (!string.Equals(result.RequestId, command.RequestId, StringComparison.Ordinal))
        {
            return Failure(
                command,
                "WORKER_RESULT_BINDING_MISMATCH",
                "Bridge returned a result for a different request.",
                SideEffectState.Verification);
        }

        // A missing output becomes an empty dictionary. ResultHash is recomputed here from the
        // output with HashJson, replacing any hash the bridge sent, so it is computed the same way
        // as the in-process Success path.
        var output = result.Output ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var normalized = result with { ResultHash = HashJson(output), Output = output };
        // A probe skips the fingerprint check. Before becomes the expected fingerprint. After
        // takes a non-blank project_fingerprint string from the output, then the bridge's after,
        // then the bridge's before. Example: with no project_fingerprint in the output and a null
        // after from the bridge, after is the bridge's before.
        if (probe)
        {
            var probeAfter = normalized.ProjectFingerprintAfter;
            if (output.TryGetValue("project_fingerprint", out var probeFingerprint) &&
                probeFingerprint.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(probeFingerprint.GetString()))
            {
                probeAfter = probeFingerprint.GetString();
            }

            return normalized with
            {
                ProjectFingerprintBefore = command.ExpectedProjectFingerprint,
                ProjectFingerprintAfter = probeAfter ?? result.ProjectFingerprintBefore
            };
        }

        // Outside a probe, the bridge's observed before must equal the expected fingerprint
        // exactly. On a mismatch, a call the bridge reported as successful becomes a failure in
        // Verification state, since it already ran against a differing project. A failed call
        // keeps the bridge's own state. Both observed fingerprints are kept, but the output and
        // result hash are dropped.
        if (!string.Equals(result.ProjectFingerprintBefore, command.ExpectedProjectFingerprint, StringComparison.Ordinal))
        {
            return Failure(
                command,
                "TIA_PROJECT_FINGERPRINT_MISMATCH",
                "The live TIA project differs from the expected Client fingerprint.",
                result.Success ? SideEffectState.Verification : result.SideEffectState,
                result.ProjectFingerprintBefore) with
            {
                ProjectFingerprintAfter = result.ProjectFingerprintAfter
            };
        }

        return normalized;
    }

    private Process EnsureBridgeProcess(string bridgePath)
    {
        // The path comparison ignores case, as Windows file names do.
        if (_bridgeProcess is { HasExited: false } && string.Equals(_bridgePath, bridgePath, StringComparison.OrdinalIgnoreCase))
            return _bridgeProcess;

        // A dead process or a different bridge path is replaced. The old process is killed first,
        // so the adapter holds only one bridge process at a time.
        ResetBridgeProcess();
        // The process is kept and reused across requests. All three streams are redirected,
        // because requests and replies travel over stdin/stdout and diagnostics come from stderr.
        var startInfo = new ProcessStartInfo
        {
            FileName = bridgePath,
            Arguments = "--server",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start the Siemens Openness bridge.");
        // Stderr is drained as it is written, so a bridge that logs much cannot fill the pipe and
        // block before its reply.
        process.ErrorDataReceived += (_, error) => { if (error.Data is not null) lock (_bridgeErrors) _bridgeErrors.AppendLine(error.Data); };
        // Starts the asynchronous stderr reads that raise ErrorDataReceived. Without this call the
        // handler above would never run.
        process.BeginErrorReadLine();
        // Path and process are stored only after a successful start, so a failed start leaves both
        // fields cleared by the reset above.
        _bridgePath = bridgePath;
        _bridgeProcess = process;
        return process;
    }

    /// <summary>
    /// The process is detached from the fields before it is killed, so even a failing kill leaves
    /// the adapter ready to start a new bridge. The whole process tree is killed.
    /// </summary>
    private void ResetBridgeProcess()
    {
        var process = _bridgeProcess;
        _bridgeProcess = null;
        _bridgePath = null;
        if (process is null)
            return;

        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
            // A failed bridge process must not block closing or retrying the TIA session.
        }
        process.Dispose();
    }

    /// <summary>
    /// Returns the first candidate that exists: the per-version environment variable, then a
    /// bridges/&lt;version&gt; subfolder, then the application folder. Example: for MajorVersion
    /// V19 it checks ZENRERIO_TIA_BRIDGE_V19, then bridges\V19\Zenrerio.TiaBridge.V19.exe, then
    /// Zenrerio.TiaBridge.V19.exe beside the worker. An unset or blank variable is skipped.
    /// </summary>
    private static string? FindBridge(InstalledTiaRuntime runtime)
    {
        return new[]
        {
            Environment.GetEnvironmentVariable($"ZENRERIO_TIA_BRIDGE_{runtime.MajorVersion}"),
            Path.Combine(AppContext.BaseDirectory, "bridges", runtime.MajorVersion, $"Zenrerio.TiaBridge.{runtime.MajorVersion}.exe"),
            Path.Combine(AppContext.BaseDirectory, $"Zenrerio.TiaBridge.{runtime.MajorVersion}.exe")
        }.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));
    }

    /// <summary>
    /// The wire shape of one request line. Property names are written exactly as declared here.
    /// </summary>
    private sealed class BridgeCommandEnvelope
    {
        public required string RequestId { get; init; }
        public required string TransactionId { get; init; }
        public required string StepId { get; init; }
        public required string CapabilityName { get; init; }
        public required IReadOnlyDictionary<string, JsonElement> Arguments { get; init; }
        public required string ExpectedProjectFingerprint { get; init; }
        public int TimeoutSeconds { get; init; }
    }

    /// <summary>
    /// The wire shape of one reply line. Every field is optional when parsing, and
    /// DeserializeBridgeResult enforces the fields a result needs. Success defaults to false when
    /// it is absent.
    /// </summary>
    private sealed class BridgeResultEnvelope
    {
        public string? RequestId { get; init; }
        public string? WorkerInstanceId { get; init; }
        public bool Success { get; init; }
        public string? SideEffectState { get; init; }
        public string? ProjectFingerprintBefore { get; init; }
        public string? ProjectFingerprintAfter { get; init; }
        public string? ResultHash { get; init; }
        public string? ErrorCode { get; init; }
        public string? ErrorMessage { get; init; }
        public IReadOnlyDictionary<string, JsonElement>? Output { get; init; }
    }

    /// <summary>
    /// Holds _gate for the whole command, so session setup, fingerprinting and dispatch of one
    /// command never interleave with another command's.
    /// </summary>
    private WorkerResult ExecuteCore(InstalledTiaRuntime runtime, WorkerCommand command, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This is checked before any session work, so an unsupported runtime never gets its
            // engineering assembly loaded.
            if (!RuntimeVersions.Contains(runtime.MajorVersion))
                return Failure(command, "TIA_RUNTIME_UNSUPPORTED", $"Runtime {runtime.MajorVersion} is outside V17-V20.");

            var projectPath = ReadProjectPath(command);
            // Only the session list and status commands may run without a project path. The path
            // comes from the argument, then the configured path, then ZENRERIO_TIA_PROJECT_PATH.
            if (string.IsNullOrWhiteSpace(projectPath) && command.CapabilityName is not ("tia.session.list" or "tia.session.status"))
                return Failure(command, "TIA_PROJECT_PATH_REQUIRED", "A .ap17/.ap18/.ap19/.ap20 project path is required.");

            try
            {
                // Opens, attaches or reuses the session for this path. The two session
                // capabilities do not force a session.
                if (command.CapabilityName is not ("tia.session.list" or "tia.session.status"))
                    EnsureSession(projectPath!, runtime);

                // Without a path, before is set to the expected fingerprint, so the check below
                // cannot fail.
                var before = projectPath is null ? command.ExpectedProjectFingerprint : ComputeProjectFingerprint(command, runtime, projectPath);
                var probe = ReadBool(command, "probe");
                // A probe reports fingerprints without requiring them to match. For any other
                // command a mismatch stops before Dispatch, so nothing runs against an unexpected
                // project, and the observed fingerprint is returned.
                if (!probe && projectPath is not null && !string.Equals(before, command.ExpectedProjectFingerprint, StringComparison.Ordinal))
                    return Failure(command, "TIA_PROJECT_FINGERPRINT_MISMATCH", "The live TIA project differs from the expected Client fingerprint.", observedBefore: before);

                var output = Dispatch(runtime, command, projectPath, cancellationToken);
                // The project is fingerprinted again after the command, except when there is no
                // path or the command closed the session. After tia.project.close, _project is
                // null and after equals before.
                var after = projectPath is null || _project is null ? before : ComputeProjectFingerprint(command, runtime, projectPath);
                // A probe reports the expected fingerprint as before, so the caller gets back its
                // own baseline.
                var reportedBefore = probe ? command.ExpectedProjectFingerprint : before;
                var success = Success(command, reportedBefore, after, output);
                // A probe can return a fresh project_fingerprint in its output, and that value
                // then replaces after.
                if (probe && output.TryGetValue("project_fingerprint", out var observedFingerprint))
                    success = success with { ProjectFingerprintAfter = observedFingerprint.GetString() ?? after };
                return success;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on as an exception rather than turned into a failure
                // result.
                throw;
            }
            catch (Exception exception)
            {
                // Reflection wraps engineering exceptions in TargetInvocationException, so the
                // innermost message is the one reported.
                var message = Unwrap(exception);
                // Capabilities that can change the project report a failure in Verification state,
                // as the project may already be partly changed. Read-only capabilities report
                // NoneProven.
                var mutating = command.CapabilityName is "tia.block.import" or "tia.project.save" or "tia.source.import" or "tia.compile.block" or "tia.source.import_awl"
                                   or "tia.tag.create" or "tia.tag.update" or "tia.tag.update_address" or "tia.tag.update_type" or "tia.tag.cleanup"
                                   or "tia.compile.blocks" or "tia.compile.software"
                               || command.CapabilityName is "tia.hardware.modify_address" or "tia.block.create" or "tia.block.delete" or "tia.snapshot.restore" or "tia.rollback";
                return Failure(command, "TIA_OPERATION_FAILED", message, mutating ? SideEffectState.Verification : SideEffectState.NoneProven);
            }
        }
    }

    /// <summary>
    /// Maps the capability name to its handler. The handlers rely on _project, _plc and
    /// _engineeringAssembly, which ExecuteCore sets up through EnsureSession before calling here
    /// for every capability except the two session ones.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> Dispatch(InstalledTiaRuntime runtime, WorkerCommand command, string? projectPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // tia.compile.read_result returns the stored output of the last compile, or
        // available=false if none has run. tia.source.compile, tia.compile.blocks and
        // tia.compile.software compile every block, while tia.compile.block compiles one. Unknown
        // names throw, and ExecuteCore turns that into TIA_OPERATION_FAILED.
        return command.CapabilityName switch
        {
            "tia.project.attach" or "tia.project.open" or "tia.project.read_summary" => ProjectSummary(runtime, command, projectPath!),
            "tia.project.check_consistency" => ProjectConsistency(),
            "tia.project.save" => SaveProject(),
            "tia.project.close" => CloseProject(),
            "tia.hardware.read" => HardwareSummary(),
            "tia.hardware.read_network" => NetworkSummary(),
            "tia.hardware.read_io" => IoSummary(),
            "tia.hardware.modify_address" => ModifyAddress(command),
            "tia.tag.list" => ListTags(),
            "tia.tag.read" => ReadTag(command),
            "tia.tag.create" => CreateOrUpdateTag(command, true),
            "tia.tag.update" or "tia.tag.update_address" or "tia.tag.update_type" => CreateOrUpdateTag(command, false),
            "tia.tag.cleanup" => CleanupTags(command),
            "tia.block.list" => ListBlocksOutput(),
            "tia.block.inspect" or "tia.block.read" => ReadBlock(command),
            "tia.block.export" => ExportBlock(command),
            "tia.block.import" => ImportBlock(command),
            "tia.block.create" => CreateBlock(command),
            "tia.block.delete" => DeleteBlock(command),
            "tia.source.generate_scl" or "tia.source.generate_lad" => GenerateSource(command),
            "tia.source.import_awl" or "tia.source.import" => ImportSource(command),
            "tia.source.compile" => CompileBlocks(command, all: true),
            "tia.compile.block" => CompileBlocks(command, all: false),
            "tia.compile.blocks" or "tia.compile.software" => CompileBlocks(command, all: true),
            "tia.compile.read_result" => _lastCompileOutput ?? new Dictionary<string, JsonElement> { ["available"] = JsonSerializer.SerializeToElement(false) },
            "tia.snapshot.create" => CreateSnapshot(command),
            "tia.diff.generate" or "tia.snapshot.compare" => CompareSnapshot(command),
            "tia.snapshot.restore" or "tia.rollback" => RestoreSnapshot(command),
            "tia.xref.search_tag" => SearchCrossReferences(command, "tag"),
            "tia.xref.search_address" => SearchCrossReferences(command, "address"),
            "tia.xref.search_block" => SearchCrossReferences(command, "block"),
            "tia.xref.read_call_graph" => ReadCrossReferenceGraph(command, readWrite: false),
            "tia.xref.read_readwrite_graph" => ReadCrossReferenceGraph(command, readWrite: true),
            _ => throw new InvalidOperationException($"Unsupported Siemens capability {command.CapabilityName}.")
        };
    }

    /// <summary>
    /// Blocks and tags are enumerated once and reused for both the counts and the semantic
    /// manifest. project_writable is true only for attached or primary sessions, so a secondary
    /// open reports read-only.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> ProjectSummary(InstalledTiaRuntime runtime, WorkerCommand command, string projectPath)
    {
        var blocks = EnumerateBlocks().ToArray();
        var tags = EnumerateTags().ToArray();
        var fingerprint = ComputeProjectFingerprint(command, runtime, projectPath);
        var semanticObjects = BuildSemanticObjects(blocks, tags);
        return Values(
            ("project_name", Text(GetProperty(_project!, "Name"))),
            ("project_path", Text(projectPath)),
            ("project_author", Text(GetProperty(_project!, "Author"))),
            ("project_version", Text(GetProperty(_project!, "Version"))),
            ("last_modified", Text(GetProperty(_project!, "LastModified"))),
            ("project_open_mode", Text(_openMode)),
            ("project_writable", Bool(_openMode is "attached" or "primary")),
            ("project_fingerprint", Text(fingerprint)),
            ("runtime_major_version", Text(runtime.MajorVersion)),
            ("engineering_dll_version", Text(runtime.EngineeringDllVersion)),
            ("block_count", Number(blocks.Length)),
            ("tag_count", Number(tags.Length)),
            ("device_count", Number(Items(GetProperty(_project!, "Devices")).Count())),
            ("semantic_objects", JsonSerializer.SerializeToElement(semanticObjects)),
            ("semantic_manifest_hash", Text(HashJson(semanticObjects))));
    }

    /// <summary>
    /// Builds one entry per block, tag and hardware item, each with a kind, a stable identity and a
    /// content hash. The entries are sorted by their serialized JSON, so the list, and with it
    /// semantic_manifest_hash, does not depend on the order in which TIA enumerates objects.
    /// </summary>
    private IReadOnlyList<object> BuildSemanticObjects(IEnumerable<BlockInfo> blocks, IEnumerable<TagInfo> tags)
    {
        var objects = new List<object>();
        foreach (var block in blocks)
        {
            string hash;
            // A block's hash comes from its exported XML, normalized by HashTiaExport. If the
            // export throws, a hash of the block's listed metadata is used instead, so one block
            // that cannot be exported does not stop the summary.
            try { hash = HashFileExport(block.Raw); }
            catch { hash = HashJson(new { block.Type, block.Number, block.Name, block.Language, block.Consistency }); }
            objects.Add(new
            {
                Kind = "PROGRAM_BLOCK",
                Stable = $"{block.Type}:{block.Number}:{block.Name}",
                Hash = hash
            });
        }

        foreach (var tag in tags)
        {
            objects.Add(new
            {
                Kind = "PLC_TAG",
                Stable = tag.Table + ":" + tag.Name,
                Hash = HashJson(new
                {
                    tag.Table,
                    tag.Name,
                    tag.DataType,
                    tag.Address,
                    tag.Comment
                })
            });
        }

        foreach (var device in Items(GetProperty(_project!, "Devices")))
        {
            AddSemanticDeviceObjects(objects, device, "");
        }

        return objects
            .OrderBy(item => JsonSerializer.Serialize(item), StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Adds an entry for a device item and recurses into its children, building the stable identity
    /// as a slash path. Example: a device PLC_1 holding Rack_0, which holds CPU, yields PLC_1,
    /// PLC_1/Rack_0 and PLC_1/Rack_0/CPU. The hash covers name, classification, type identifier,
    /// position, and each address's IoType, StartAddress and Length.
    /// </summary>
    private static void AddSemanticDeviceObjects(ICollection<object> objects, object item, string parent)
    {
        var name = GetString(GetProperty(item, "Name")) ?? "";
        var stable = string.IsNullOrWhiteSpace(parent) ? name : parent + "/" + name;
        objects.Add(new
        {
            Kind = "HARDWARE_MODULE",
            Stable = stable,
            Hash = HashJson(new
            {
                Name = name,
                Classification = GetString(GetProperty(item, "Classification")),
                TypeIdentifier = GetString(GetProperty(item, "TypeIdentifier")),
                Position = GetProperty(item, "PositionNumber"),
                Addresses = GetComposition(item, "Addresses").Select(address => new
                {
                    IoType = GetString(GetAttribute(address, "IoType")),
                    StartAddress = GetString(GetAttribute(address, "StartAddress")),
                    Length = GetString(GetAttribute(address, "Length"))
                }).ToArray()
            })
        });

        foreach (var child in Items(GetProperty(item, "DeviceItems")))
        {
            AddSemanticDeviceObjects(objects, child, stable);
        }
    }

    /// <summary>
    /// Only blocks whose IsConsistent reads as false count as inconsistent; a block whose flag
    /// could not be read is counted as consistent. Example: flags true, unreadable and false give
    /// consistent=false with one inconsistent block name.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> ProjectConsistency()
    {
        var blocks = EnumerateBlocks().ToArray();
        var inconsistent = blocks.Where(item => item.Consistency == false).Select(item => item.Name).ToArray();
        return Values(("consistent", Bool(inconsistent.Length == 0)), ("block_count", Number(blocks.Length)), ("inconsistent_blocks", JsonSerializer.SerializeToElement(inconsistent)));
    }

    private IReadOnlyDictionary<string, JsonElement> SaveProject()
    {
        // saved_at is the worker's UTC clock after Save returned, not a time read from TIA.
        InvokeBest(_project!, "Save");
        return Values(("saved", Bool(true)), ("saved_at", Text(DateTimeOffset.UtcNow)));
    }

    private IReadOnlyDictionary<string, JsonElement> CloseProject()
    {
        // Ends the whole session and kills any bridge process. ExecuteCore then skips the after
        // fingerprint, because _project is now null.
        DisposeSession();
        return Values(("closed", Bool(true)));
    }

    /// <summary>
    /// Lists each top-level device with its full item tree, built by DeviceObject.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> HardwareSummary()
    {
        var devices = new List<object>();
        foreach (var device in Items(GetProperty(_project!, "Devices")))
            devices.Add(DeviceObject(device));
        return Values(("devices", JsonSerializer.SerializeToElement(devices)), ("device_count", Number(devices.Count)));
    }

    /// <summary>
    /// Lists subnets with their nodes. A node without a readable Name falls back to its ToString,
    /// and Type is the node's CLR type name.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> NetworkSummary()
    {
        var subnets = new List<object>();
        foreach (var subnet in Items(GetProperty(_project!, "Subnets")))
        {
            var nodes = Items(GetProperty(subnet, "Nodes")).Select(node => new
            {
                Name = GetString(GetProperty(node, "Name")) ?? node.ToString(),
                Type = node.GetType().FullName
            }).ToArray();
            subnets.Add(new { Name = GetString(GetProperty(subnet, "Name")), TypeIdentifier = GetString(GetProperty(subnet, "TypeIdentifier")), NetType = GetString(GetProperty(subnet, "NetType")), Nodes = nodes });
        }
        return Values(("subnets", JsonSerializer.SerializeToElement(subnets)), ("subnet_count", Number(subnets.Count)));
    }

    /// <summary>
    /// Collects every device item, at any depth, that has at least one address.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> IoSummary()
    {
        var ioModules = new List<object>();
        foreach (var device in Items(GetProperty(_project!, "Devices")))
            WalkIoItems(Items(GetProperty(device, "DeviceItems")), device, ioModules);
        return Values(("io_modules", JsonSerializer.SerializeToElement(ioModules)), ("io_module_count", Number(ioModules.Count)));
    }

    private void WalkIoItems(IEnumerable<object> items, object parent, ICollection<object> result)
    {
        foreach (var item in items)
        {
            var addresses = new List<object>();
            foreach (var address in GetComposition(item, "Addresses"))
            {
                addresses.Add(new
                {
                    IoType = GetAttribute(address, "IoType"),
                    StartAddress = GetAttribute(address, "StartAddress"),
                    Length = GetAttribute(address, "Length")
                });
            }
            // An item without addresses is left out of the result, but the recursion below still
            // walks its children.
            if (addresses.Count > 0)
            {
                result.Add(new
                {
                    Name = GetString(GetProperty(item, "Name")),
                    Classification = GetString(GetProperty(item, "Classification")),
                    TypeIdentifier = GetString(GetProperty(item, "TypeIdentifier")),
                    Position = GetProperty(item, "PositionNumber"),
                    Addresses = addresses
                });
            }
            WalkIoItems(Items(GetProperty(item, "DeviceItems")), item, result);
        }
    }

    /// <summary>
    /// Sets StartAddress on every address whose IoType contains io_type, on every item named
    /// device_item (case ignored) anywhere in any device. If nothing matches it throws, so the
    /// command fails instead of reporting success after changing nothing.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> ModifyAddress(WorkerCommand command)
    {
        var target = RequiredString(command, "device_item", "item");
        var ioType = RequiredString(command, "io_type");
        var start = RequiredInt(command, "start_address", "start");
        var updated = false;
        foreach (var device in Items(GetProperty(_project!, "Devices")))
            updated |= SetIoAddress(Items(GetProperty(device, "DeviceItems")), target, ioType, start);
        if (!updated) throw new InvalidOperationException($"I/O device item {target} with {ioType} address was not found.");
        return Values(("updated", Bool(true)), ("device_item", Text(target)), ("io_type", Text(ioType)), ("start_address", Number(start)));
    }

    /// <summary>
    /// Returns true if any match was updated in these items or their subtrees. Example: io_type
    /// "Input" matches an address whose IoType text contains "input" in any case, and two items
    /// with the target name in different devices are both changed.
    /// </summary>
    private bool SetIoAddress(IEnumerable<object> items, string target, string ioType, int start)
    {
        var updated = false;
        foreach (var item in items)
        {
            if (string.Equals(GetString(GetProperty(item, "Name")), target, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var address in GetComposition(item, "Addresses"))
                {
                    // The match is a case-insensitive substring test on the IoType text, not an
                    // equality test. A missing IoType is read as empty text.
                    if ((GetString(GetAttribute(address, "IoType")) ?? string.Empty).Contains(ioType, StringComparison.OrdinalIgnoreCase))
                    {
                        SetPropertyOrAttribute(address, "StartAddress", start);
                        updated = true;
                    }
                }
            }
            updated |= SetIoAddress(Items(GetProperty(item, "DeviceItems")), target, ioType, start);
        }
        return updated;
    }

    private IReadOnlyDictionary<string, JsonElement> ListTags()
    {
        // The field names match the rows that snapshots write to tags.json.
        var tags = EnumerateTags().Select(item => new { table = item.Table, name = item.Name, data_type = item.DataType, logical_address = item.Address, comment = item.Comment }).ToArray();
        return Values(("tags", JsonSerializer.SerializeToElement(tags)), ("tag_count", Number(tags.Length)));
    }

    /// <summary>
    /// Returns the first tag with this name across all tables, in enumeration order, so a name used
    /// in two tables yields the first table's tag.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> ReadTag(WorkerCommand command)
    {
        var name = RequiredString(command, "name", "tag_name");
        var tag = EnumerateTags().FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                  ?? throw new InvalidOperationException($"PLC tag {name} was not found.");
        return Values(("table", Text(tag.Table)), ("name", Text(tag.Name)), ("data_type", Text(tag.DataType)), ("logical_address", Text(tag.Address)), ("comment", Text(tag.Comment)));
    }

    /// <summary>
    /// tia.tag.create updates the tag if it already exists, while the update capabilities refuse a
    /// missing tag. The table defaults to DefaultTagTable when neither table nor tag_table is
    /// given.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> CreateOrUpdateTag(WorkerCommand command, bool create)
    {
        var tableName = ReadString(command, "table") ?? ReadString(command, "tag_table") ?? "DefaultTagTable";
        var name = RequiredString(command, "name", "tag_name");
        var table = FindTagTable(tableName) ?? throw new InvalidOperationException($"PLC tag table {tableName} was not found.");
        var tags = GetProperty(table, "Tags") ?? throw new InvalidOperationException("PLC tag table has no Tags collection.");
        var existing = Items(tags).FirstOrDefault(item => string.Equals(GetString(GetProperty(item, "Name")), name, StringComparison.OrdinalIgnoreCase));
        if (existing is null && !create) throw new InvalidOperationException($"PLC tag {name} was not found.");
        // A create for a tag that already exists updates it, and is reported as an update.
        var created = existing is null;
        if (existing is null)
        {
            existing = InvokeBest(tags, "Create", name) ?? throw new InvalidOperationException("TIA TagTable.Tags.Create(string) is unavailable.");
        }

        // A blank or missing argument leaves the property unchanged, and a property that is not
        // writable is skipped without error. The reply reads the values back, so it shows what the
        // tag holds after the writes.
        SetIfPresent(existing, "LogicalAddress", ReadString(command, "logical_address", "address"));
        SetIfPresent(existing, "DataTypeName", ReadString(command, "data_type", "datatype"));
        var comment = ReadString(command, "comment");
        if (!string.IsNullOrWhiteSpace(comment)) SetComment(existing, comment);
        return Values(("created", Bool(created)), ("updated", Bool(!created)), ("table", Text(tableName)), ("name", Text(name)), ("logical_address", Text(GetString(GetProperty(existing, "LogicalAddress")))), ("data_type", Text(GetString(GetProperty(existing, "DataTypeName")))));
    }

    /// <summary>
    /// Removes every tag in the table whose name contains name_pattern (case ignored), and only
    /// when confirm=true. Without a pattern, the search text is empty, which every name contains,
    /// so the whole table is removed.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> CleanupTags(WorkerCommand command)
    {
        if (!ReadBool(command, "confirm")) throw new InvalidOperationException("tia.tag.cleanup requires confirm=true.");
        var tableName = ReadString(command, "table") ?? ReadString(command, "tag_table") ?? "DefaultTagTable";
        var pattern = ReadString(command, "name_pattern") ?? "";
        var table = FindTagTable(tableName) ?? throw new InvalidOperationException($"PLC tag table {tableName} was not found.");
        var tags = GetProperty(table, "Tags") ?? throw new InvalidOperationException("PLC tag table has no Tags collection.");
        // The candidates are copied into an array first, so deleting does not change the
        // collection while it is being enumerated.
        var candidates = Items(tags).Where(tag => GetString(GetProperty(tag, "Name"))?.Contains(pattern, StringComparison.OrdinalIgnoreCase) == true).ToArray();
        var removed = 0;
        foreach (var candidate in candidates)
        {
            // Remove is tried only when the collection has no Delete taking the tag. A void Delete
            // returns null, so a call that does not throw counts as removed.
            try { InvokeBest(tags, "Delete", candidate); }
            catch (MissingMethodException) { InvokeBest(tags, "Remove", candidate); }
            removed++;
        }
        return Values(("removed", Number(removed)), ("table", Text(tableName)), ("name_pattern", Text(pattern)));
    }

    private IReadOnlyDictionary<string, JsonElement> ListBlocksOutput()
    {
        // consistent may be null here when IsConsistent could not be read.
        var blocks = EnumerateBlocks().Select(item => new { type = item.Type, number = item.Number, name = item.Name, language = item.Language, consistent = item.Consistency }).ToArray();
        return Values(("blocks", JsonSerializer.SerializeToElement(blocks)), ("block_count", Number(blocks.Length)));
    }

    /// <summary>
    /// Unlike the block list, an unreadable consistency is reported as false here. An optional
    /// export_path also exports the block's XML, placed under an artifact root.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> ReadBlock(WorkerCommand command)
    {
        var block = FindBlock(command) ?? throw new InvalidOperationException("Requested PLC block was not found.");
        var output = new Dictionary<string, JsonElement> { ["type"] = Text(block.Type), ["number"] = Number(block.Number), ["name"] = Text(block.Name), ["language"] = Text(block.Language), ["consistent"] = Bool(block.Consistency == true) };
        var exportPath = ReadString(command, "export_path");
        if (!string.IsNullOrWhiteSpace(exportPath))
        {
            var artifact = ResolveArtifactPath(exportPath);
            ExportBlockObject(block.Raw, artifact);
            // The reported export_path is the path ResolveArtifactPath wrote to.
            output["export_path"] = Text(artifact);
        }
        return output;
    }

    /// <summary>
    /// The default artifact is &lt;block name&gt;.xml under the first artifact root. content_hash
    /// is the hash of the raw file, not the normalized HashTiaExport hash that snapshots use.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> ExportBlock(WorkerCommand command)
    {
        var block = FindBlock(command) ?? throw new InvalidOperationException("Requested PLC block was not found.");
        var artifact = ResolveArtifactPath(ReadString(command, "artifact_path", "output_path") ?? block.Name + ".xml");
        ExportBlockObject(block.Raw, artifact);
        return Values(("artifact_path", Text(artifact)), ("content_hash", Text(HashFile(artifact))), ("size_bytes", Number(new FileInfo(artifact).Length)), ("block_name", Text(block.Name)), ("block_number", Number(block.Number)));
    }

    /// <summary>
    /// The XML file must exist. It is imported into the top-level block group with the Override
    /// import option.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> ImportBlock(WorkerCommand command)
    {
        var artifact = ResolveInputPath(RequiredString(command, "artifact_path", "xml_path", "source_path"));
        var blocks = GetProperty(GetProperty(_plc!, "BlockGroup")!, "Blocks") ?? throw new InvalidOperationException("PLC block collection is unavailable.");
        var options = _engineeringAssembly!.GetType("Siemens.Engineering.ImportOptions") ?? throw new InvalidOperationException("TIA ImportOptions type is unavailable.");
        InvokeBest(blocks, "Import", new FileInfo(artifact), Enum.Parse(options, "Override"));
        return Values(("imported", Bool(true)), ("artifact_path", Text(artifact)), ("content_hash", Text(HashFile(artifact))));
    }

    /// <summary>
    /// block_type defaults to FC. The number is optional, and the reply shows -1 when none was
    /// given. created is false when the chosen API method returned no object.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> CreateBlock(WorkerCommand command)
    {
        var blocks = GetProperty(GetProperty(_plc!, "BlockGroup") ?? throw new InvalidOperationException("PLC block group is unavailable."), "Blocks") ?? throw new InvalidOperationException("PLC block collection is unavailable.");
        var name = RequiredString(command, "name", "block_name");
        var type = ReadString(command, "block_type") ?? "FC";
        var number = ReadInt(command, "number", "block_number");
        var created = TryCreateBlock(blocks, name, type, number);
        return Values(("created", Bool(created is not null)), ("name", Text(name)), ("block_type", Text(type)), ("number", Number(number ?? -1)));
    }

    /// <summary>
    /// The block is looked up before confirm is checked, so an unknown block fails with not-found
    /// even when confirm is missing.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> DeleteBlock(WorkerCommand command)
    {
        var block = FindBlock(command) ?? throw new InvalidOperationException("Requested PLC block was not found.");
        if (!ReadBool(command, "confirm")) throw new InvalidOperationException("tia.block.delete requires confirm=true.");
        var blocks = GetProperty(GetProperty(_plc!, "BlockGroup")!, "Blocks");
        // Deletion goes through the collection's Delete(block), and without one through the block's
        // own Delete. A void Delete returns null, so a call that does not throw has deleted the block.
        try { InvokeBest(blocks!, "Delete", block.Raw); }
        catch (MissingMethodException)
        {
            try { InvokeBest(block.Raw, "Delete"); }
            catch (MissingMethodException) { throw new InvalidOperationException("TIA block Delete API is unavailable."); }
        }
        return Values(("deleted", Bool(true)), ("name", Text(block.Name)), ("number", Number(block.Number)));
    }

    /// <summary>
    /// Writes the given source text to a file and touches no TIA object. The lad capability gets a
    /// .xml default name, and anything else gets .scl. The file is written as UTF-8 without a
    /// byte-order mark.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> GenerateSource(WorkerCommand command)
    {
        var content = ReadString(command, "content") ?? ReadString(command, "source") ?? string.Empty;
        if (content.Length == 0) throw new InvalidOperationException("Source content is required.");
        var extension = command.CapabilityName.EndsWith("lad", StringComparison.Ordinal) ? ".xml" : ".scl";
        var artifact = ResolveArtifactPath(ReadString(command, "artifact_path", "output_path") ?? "generated" + extension);
        File.WriteAllText(artifact, content, new UTF8Encoding(false));
        return Values(("artifact_path", Text(artifact)), ("content_hash", Text(HashFile(artifact))), ("size_bytes", Number(new FileInfo(artifact).Length)));
    }

    /// <summary>
    /// Replaces any external source with the same name, creates a new one from the file, and
    /// generates blocks from it. The source name defaults to the file name without its extension,
    /// so Motor.scl becomes Motor.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> ImportSource(WorkerCommand command)
    {
        var artifact = ResolveInputPath(RequiredString(command, "source_path", "artifact_path"));
        var sources = GetProperty(GetProperty(_plc!, "ExternalSourceGroup") ?? throw new InvalidOperationException("PLC ExternalSourceGroup is unavailable."), "ExternalSources") ?? throw new InvalidOperationException("PLC ExternalSources collection is unavailable.");
        var name = ReadString(command, "source_name") ?? Path.GetFileNameWithoutExtension(artifact);
        var existing = InvokeBest(sources, "Find", name);
        if (existing is not null) InvokeBest(existing, "Delete");
        var source = InvokeBest(sources, "CreateFromFile", name, artifact) ?? throw new InvalidOperationException("ExternalSources.CreateFromFile is unavailable.");
        InvokeBest(source, "GenerateBlocksFromSource");
        return Values(("imported", Bool(true)), ("source_name", Text(name)), ("source_path", Text(artifact)), ("content_hash", Text(HashFile(artifact))));
    }

    /// <summary>
    /// The query is the first string found among several argument names. For tag searches, tags
    /// match on name or table; for address searches, on logical address. For block searches, blocks
    /// match on name, type or number. The cross-reference entries of each matching object are then
    /// filtered again by the same query.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> SearchCrossReferences(WorkerCommand command, string searchKind)
    {
        var query = RequiredString(command, "query", "term", "name", "tag_name", "address", "block_name");
        var matches = new List<object>();
        if (searchKind is "tag" or "address")
        {
            foreach (var tag in EnumerateTags())
            {
                if (searchKind == "tag" && XrefMatches(query, new[] { tag.Name, tag.Table })) matches.AddRange(ReadCrossReferenceEntries(tag.Raw, query));
                if (searchKind == "address" && XrefMatches(query, new[] { tag.Address })) matches.AddRange(ReadCrossReferenceEntries(tag.Raw, query));
            }
        }

        if (searchKind == "block")
        {
            foreach (var block in EnumerateBlocks())
            {
                if (XrefMatches(query, new[] { block.Name, block.Type, block.Number.ToString() }))
                    matches.AddRange(ReadCrossReferenceEntries(block.Raw, query));
            }
        }

        return Values(("query", Text(query)), ("search_kind", Text(searchKind)), ("matches", JsonSerializer.SerializeToElement(matches)), ("match_count", Number(matches.Count)));
    }

    /// <summary>
    /// Collects edges from every block, or only from blocks matching the optional filter. The
    /// entries are taken unfiltered and serialized to JSON, so their anonymous fields can be read
    /// back by name. The read-write graph keeps only edges whose location names an access.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> ReadCrossReferenceGraph(WorkerCommand command, bool readWrite)
    {
        var filter = ReadString(command, "query", "term", "block_name");
        var edges = new List<object>();
        foreach (var block in EnumerateBlocks())
        {
            if (!string.IsNullOrWhiteSpace(filter) && !XrefMatches(filter, new[] { block.Name, block.Type, block.Number.ToString() }))
                continue;

            // With includeUnmatched true, AddCrossReferenceSource never compares the query, so a
            // null filter is never read.
            foreach (var entry in ReadCrossReferenceEntries(block.Raw, filter!, includeUnmatched: true))
            {
                var element = JsonSerializer.SerializeToElement(entry);
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("source", out var source) || !element.TryGetProperty("reference", out var reference))
                    continue;
                var location = element.TryGetProperty("location", out var locationValue) ? locationValue : default;
                var access = location.ValueKind == JsonValueKind.Object && location.TryGetProperty("access", out var accessValue)
                    ? accessValue.GetString()
                    : null;
                if (readWrite && string.IsNullOrWhiteSpace(access))
                    continue;
                edges.Add(new
                {
                    Source = source,
                    Reference = reference,
                    Access = access,
                    ReferenceType = location.ValueKind == JsonValueKind.Object && location.TryGetProperty("reference_type", out var refType)
                        ? refType.GetString()
                        : null,
                    ReferenceLocation = location.ValueKind == JsonValueKind.Object && location.TryGetProperty("reference_location", out var refLocation)
                        ? refLocation.GetString()
                        : null
                });
            }
        }

        return Values(("graph_type", Text(readWrite ? "read_write" : "call")), ("edges", JsonSerializer.SerializeToElement(edges)), ("edge_count", Number(edges.Count)));
    }

    /// <summary>
    /// Returns the cross-references of one object through its CrossReferenceService. A missing
    /// service, or any failure while reading, returns whatever was collected so far instead of
    /// throwing. The AllObjects filter is passed when its enum type exists; otherwise the
    /// parameterless overload is called.
    /// </summary>
    private List<object> ReadCrossReferenceEntries(object target, string query, bool includeUnmatched = false)
    {
        var result = new List<object>();
        object? service;
        try { service = GetService(target, "Siemens.Engineering.CrossReference.CrossReferenceService"); }
        catch { return result; }
        if (service is null)
            return result;

        try
        {
            var filterType = _engineeringAssembly?.GetType("Siemens.Engineering.CrossReference.CrossReferenceFilter");
            var filter = filterType is null ? null : Enum.Parse(filterType, "AllObjects");
            var xref = filter is null ? InvokeBest(service, "GetCrossReferences") : InvokeBest(service, "GetCrossReferences", filter);
            foreach (var source in Items(GetProperty(xref, "Sources")))
                AddCrossReferenceSource(result, source, query, includeUnmatched);
        }
        catch
        {
        }

        return result;
    }

    /// <summary>
    /// Flattens source, reference and location into one entry per location, then recurses into
    /// child sources. A query must appear in at least one of the fifteen fields read here. Access
    /// and reference type are reported but not matched against the query.
    /// </summary>
    private void AddCrossReferenceSource(ICollection<object> result, object source, string query, bool includeUnmatched)
    {
        var sourceFields = new[]
        {
            GetString(GetProperty(source, "Name")),
            GetString(GetProperty(source, "Address")),
            GetString(GetProperty(source, "Path")),
            GetString(GetProperty(source, "TypeName")),
            GetString(GetProperty(source, "Device"))
        };

        foreach (var reference in Items(GetProperty(source, "References")))
        {
            var referenceFields = new[]
            {
                GetString(GetProperty(reference, "Name")),
                GetString(GetProperty(reference, "Address")),
                GetString(GetProperty(reference, "Path")),
                GetString(GetProperty(reference, "TypeName")),
                GetString(GetProperty(reference, "Device"))
            };

            foreach (var location in Items(GetProperty(reference, "Locations")))
            {
                var locationFields = new[]
                {
                    GetString(GetProperty(location, "Name")),
                    GetString(GetProperty(location, "Address")),
                    GetString(GetProperty(location, "ReferenceLocation")),
                    GetString(GetProperty(location, "TypeName")),
                    GetString(GetProperty(location, "ReferencedAsName"))
                };

                if (!includeUnmatched && !string.IsNullOrWhiteSpace(query) && !XrefMatches(query, sourceFields.Concat(referenceFields).Concat(locationFields)))
                    continue;

                result.Add(new
                {
                    source = new
                    {
                        Name = sourceFields[0],
                        Address = sourceFields[1],
                        Path = sourceFields[2],
                        TypeName = sourceFields[3],
                        Device = sourceFields[4]
                    },
                    reference = new
                    {
                        Name = referenceFields[0],
                        Address = referenceFields[1],
                        Path = referenceFields[2],
                        TypeName = referenceFields[3],
                        Device = referenceFields[4]
                    },
                    location = new
                    {
                        access = GetString(GetProperty(location, "Access")),
                        reference_type = GetString(GetProperty(location, "ReferenceType")),
                        Name = locationFields[0],
                        Address = locationFields[1],
                        reference_location = locationFields[2],
                        TypeName = locationFields[3],
                        ReferencedAsName = locationFields[4]
                    }
                });
            }
        }

        foreach (var child in Items(GetProperty(source, "Children")))
            AddCrossReferenceSource(result, child, query, includeUnmatched);
    }

    /// <summary>
    /// A blank query matches everything. Otherwise a non-blank value matches if it contains the
    /// query ignoring case, or if it still contains it once spaces are removed from both. Example:
    /// the query "Motor 1" matches "MOTOR1" through the compact form.
    /// </summary>
    private static bool XrefMatches(string query, IEnumerable<string?> values)
    {
        if (string.IsNullOrWhiteSpace(query))
            return true;

        var compactQuery = query.Replace(" ", string.Empty, StringComparison.Ordinal);
        return values.Any(value => !string.IsNullOrWhiteSpace(value) && (value.Contains(query, StringComparison.OrdinalIgnoreCase) || value.Replace(" ", string.Empty, StringComparison.Ordinal).Contains(compactQuery, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Compiles each target in turn through its ICompilable service, then sums the error and
    /// warning counts read back from the per-target results. The output is stored for
    /// tia.compile.read_result. Example: two blocks with 0 and 2 errors give error_count 2 and
    /// compile_success false. A target without the service throws and ends the whole command.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> CompileBlocks(WorkerCommand command, bool all)
    {
        object[] targets;
        if (all) targets = EnumerateBlocks().Select(item => item.Raw).ToArray();
        else targets = new[] { FindBlock(command)?.Raw ?? throw new InvalidOperationException("Requested PLC block was not found.") };

        var targetResults = new List<object>();
        foreach (var target in targets)
        {
            targetResults.Add(CompileObject(target));
        }
        // ReadObjectInt serializes each anonymous result, whose error_count and warning_count
        // names appear unchanged in the JSON.
        var errors = targetResults.Sum(item => ReadObjectInt(item, "error_count"));
        var warnings = targetResults.Sum(item => ReadObjectInt(item, "warning_count"));
        var output = Values(("compile_success", Bool(errors == 0)), ("error_count", Number(errors)), ("warning_count", Number(warnings)), ("targets", JsonSerializer.SerializeToElement(targetResults)));
        _lastCompileOutput = output;
        return output;
    }

    private IReadOnlyDictionary<string, JsonElement> CreateSnapshot(WorkerCommand command)
    {
        // The default name is snapshot_<UTC yyyyMMddHHmmss>_<guid>.zip under the first artifact
        // root, so repeated snapshots get distinct names.
        var snapshot = ResolveArtifactPath(ReadString(command, "artifact_path", "snapshot_path") ?? $"snapshot_{DateTimeOffset.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(snapshot)!);
        var temp = Path.Combine(Path.GetTempPath(), "zenrerio-tia-snapshot-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var blocksDir = Path.Combine(temp, "blocks");
            Directory.CreateDirectory(blocksDir);
            var errors = new List<string>();
            foreach (var block in EnumerateBlocks())
            {
                try { ExportBlockObject(block.Raw, Path.Combine(blocksDir, SafeFileName($"{block.Type}_{block.Number}_{block.Name}.xml"))); }
                catch (Exception exception) { errors.Add($"{block.Name}: {Unwrap(exception)}"); }
            }
            var tagPath = Path.Combine(temp, "tags.json");
            // Rows are sorted by table, then name, and shaped like the current rows that
            // CompareSnapshot builds, so an unchanged tag set hashes the same way on both sides.
            var tagRows = EnumerateTags().OrderBy(item => item.Table, StringComparer.Ordinal).ThenBy(item => item.Name, StringComparer.Ordinal)
                .Select(item => new { table = item.Table, name = item.Name, data_type = item.DataType, logical_address = item.Address, comment = item.Comment })
                .ToArray();
            File.WriteAllText(tagPath, JsonSerializer.Serialize(tagRows));
            var manifestPath = Path.Combine(temp, "manifest.json");
            var manifest = new
            {
                Format = "zenrerio-tia-snapshot/v1",
                CreatedAt = DateTimeOffset.UtcNow,
                SourceProject = _openedPath,
                ProjectName = GetString(GetProperty(_project!, "Name")),
                Entries = Directory.EnumerateFiles(blocksDir, "*.xml").Select(path => new
                {
                    Relative = Path.GetFileName(path),
                    Hash = HashTiaExport(path),
                    Size = new FileInfo(path).Length
                }).ToArray(),
                Tags = new
                {
                    Hash = HashFile(tagPath),
                    Count = tagRows.Length
                },
                Errors = errors
            };
            File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
            var blockCount = Directory.EnumerateFiles(blocksDir, "*.xml").Count();
            // An existing zip at that path is deleted first, because ZipFile.CreateFromDirectory
            // does not overwrite an existing file.
            if (File.Exists(snapshot)) File.Delete(snapshot);
            ZipFile.CreateFromDirectory(temp, snapshot, CompressionLevel.Fastest, includeBaseDirectory: false);
            // object_manifest_hash hashes the uncompressed manifest entry, while snapshot_hash
            // hashes the bytes of the zip file.
            return Values(("snapshot_path", Text(snapshot)), ("snapshot_hash", Text(HashFile(snapshot))), ("snapshot_id", Text(Path.GetFileNameWithoutExtension(snapshot))), ("verified", Bool(errors.Count == 0)), ("object_manifest_hash", Text(HashFileEntry(snapshot, "manifest.json"))), ("block_count", Number(blockCount)));
        }
        finally { Directory.Delete(temp, recursive: true); }
    }

    /// <summary>
    /// Compares a snapshot with the live project by file name and normalized XML hash. A name
    /// present on only one side, or with differing hashes, is listed as changed. Example:
    /// FC_1_Init.xml present only in the snapshot, plus FB_2_Pump.xml with a new hash, give two
    /// changed names.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> CompareSnapshot(WorkerCommand command)
    {
        var snapshotPath = ResolveInputPath(RequiredString(command, "snapshot_path", "artifact_path"));
        var extracted = ExtractSnapshot(snapshotPath);
        try
        {
            var snapshotBlocks = Directory.EnumerateFiles(Path.Combine(extracted, "blocks"), "*.xml")
                .Select(path => (Name: Path.GetFileName(path), Hash: HashTiaExport(path)))
                .Where(item => item.Name is not null)
                .ToDictionary(item => item.Name!, item => item.Hash, StringComparer.OrdinalIgnoreCase);
            // Live blocks get the same file names that CreateSnapshot gives them, so both sides
            // use the same keys.
            var currentBlocks = EnumerateBlocks().ToDictionary(item => SafeFileName($"{item.Type}_{item.Number}_{item.Name}.xml"), item => item, StringComparer.OrdinalIgnoreCase);
            var changed = snapshotBlocks.Keys.Union(currentBlocks.Keys, StringComparer.OrdinalIgnoreCase)
                .Where(name => !snapshotBlocks.TryGetValue(name, out var snapshotHash) || !currentBlocks.TryGetValue(name, out var current) || !string.Equals(snapshotHash, HashFileExport(current.Raw), StringComparison.Ordinal))
                .ToList();
            // Tags are compared as a whole. The raw hash of tags.json equals HashJson of the
            // current rows only when rows, order and serializer output are byte-identical, which
            // CreateSnapshot's matching shape and default settings provide. Any difference adds
            // one TAG_TABLES entry, and a snapshot without tags.json skips the check.
            var snapshotTagsPath = Path.Combine(extracted, "tags.json");
            if (File.Exists(snapshotTagsPath))
            {
                var baselineHash = HashFile(snapshotTagsPath);
                var currentTagsHash = HashJson(EnumerateTags().OrderBy(item => item.Table, StringComparer.Ordinal).ThenBy(item => item.Name, StringComparer.Ordinal).Select(item => new { table = item.Table, name = item.Name, data_type = item.DataType, logical_address = item.Address, comment = item.Comment }).ToArray());
                if (!string.Equals(baselineHash, currentTagsHash, StringComparison.Ordinal)) changed.Add("TAG_TABLES");
            }
            return Values(("changed_objects", JsonSerializer.SerializeToElement(changed)), ("changed_count", Number(changed.Count)), ("equal", Bool(changed.Count == 0)));
        }
        finally { Directory.Delete(extracted, recursive: true); }
    }

    /// <summary>
    /// With confirm=true, imports every block XML in the snapshot with Override and then restores
    /// the tags. Blocks in the live project that are not in the snapshot are left in place by this
    /// method.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> RestoreSnapshot(WorkerCommand command)
    {
        if (!ReadBool(command, "confirm")) throw new InvalidOperationException("Snapshot restore requires confirm=true.");
        var snapshotPath = ResolveInputPath(RequiredString(command, "snapshot_path", "artifact_path"));
        var extracted = ExtractSnapshot(snapshotPath);
        var imported = 0;
        try
        {
            // Each file is imported into the top-level block group, and the count reports how many
            // imports returned without throwing.
            foreach (var xml in Directory.EnumerateFiles(Path.Combine(extracted, "blocks"), "*.xml"))
            {
                var blocks = GetProperty(GetProperty(_plc!, "BlockGroup")!, "Blocks");
                var options = _engineeringAssembly!.GetType("Siemens.Engineering.ImportOptions")!;
                InvokeBest(blocks!, "Import", new FileInfo(xml), Enum.Parse(options, "Override"));
                imported++;
            }
            var tagsPath = Path.Combine(extracted, "tags.json");
            if (File.Exists(tagsPath)) RestoreTags(tagsPath);
        }
        finally { Directory.Delete(extracted, recursive: true); }
        // The snapshot hash is computed from the zip itself, after the extracted folder has been
        // deleted.
        return Values(("restored", Bool(true)), ("imported_blocks", Number(imported)), ("snapshot_path", Text(snapshotPath)), ("snapshot_hash", Text(HashFile(snapshotPath))));
    }

    /// <summary>
    /// Makes the tag tables match tags.json. Each row's tag is created if missing and then updated.
    /// Afterwards, every enumerated tag not named in the file is removed. Each row must carry
    /// table, name, logical_address and data_type; comment is optional. A table named in the file
    /// but absent from the project fails the restore.
    /// </summary>
    private void RestoreTags(string path)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var retained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in document.RootElement.EnumerateArray())
        {
            var tableName = row.GetProperty("table").GetString() ?? "";
            var name = row.GetProperty("name").GetString() ?? "";
            var table = FindTagTable(tableName) ?? throw new InvalidOperationException($"PLC tag table {tableName} is unavailable during restore.");
            var tags = GetProperty(table, "Tags") ?? throw new InvalidOperationException("PLC tag table has no Tags collection.");
            var existing = Items(tags).FirstOrDefault(candidate => string.Equals(GetString(GetProperty(candidate, "Name")), name, StringComparison.OrdinalIgnoreCase));
            existing ??= InvokeBest(tags, "Create", name);
            if (existing is null) throw new InvalidOperationException($"Unable to restore PLC tag {tableName}/{name}.");
            SetIfPresent(existing, "LogicalAddress", row.GetProperty("logical_address").GetString());
            SetIfPresent(existing, "DataTypeName", row.GetProperty("data_type").GetString());
            var comment = row.TryGetProperty("comment", out var commentValue) ? commentValue.GetString() : null;
            if (!string.IsNullOrWhiteSpace(comment)) SetComment(existing, comment);
            // The NUL separator keeps keys distinct where plain joining would not: table AB with
            // tag C and table A with tag BC would both join to ABC.
            retained.Add(tableName + "\0" + name);
        }
        foreach (var tag in EnumerateTags().ToArray())
        {
            if (!retained.Contains(tag.Table + "\0" + tag.Name))
            {
                var table = FindTagTable(tag.Table);
                var tags = table is null ? null : GetProperty(table, "Tags");
                if (tags is not null)
                {
                    // If Delete throws, Remove is tried. A tag that neither can remove fails the
                    // restore, rather than staying behind in a restore reported as done.
                    try { InvokeBest(tags, "Delete", tag.Raw); }
                    catch { InvokeBest(tags, "Remove", tag.Raw); }
                }
            }
        }
    }

    /// <summary>
    /// Returns the first block, in enumeration order, whose name equals name or block_name (case
    /// ignored), or whose number equals number or block_number. Either argument may be given. When
    /// both are given, a block matching either one is accepted.
    /// </summary>
    private BlockInfo? FindBlock(WorkerCommand command)
    {
        var name = ReadString(command, "name", "block_name");
        var number = ReadInt(command, "number", "block_number");
        return EnumerateBlocks().FirstOrDefault(item => name is not null && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase) || number is not null && item.Number == number);
    }

    /// <summary>
    /// Walks the PLC's block group and all nested groups lazily. Each enumeration reads TIA again,
    /// so callers that use the result twice first turn it into an array.
    /// </summary>
    private IEnumerable<BlockInfo> EnumerateBlocks()
    {
        if (GetProperty(_plc!, "BlockGroup") is not { } group) yield break;
        foreach (var block in EnumerateBlockGroup(group))
            yield return block;
    }

    private IEnumerable<BlockInfo> EnumerateBlockGroup(object group)
    {
        // Number is -1 when it cannot be read, and Language and Consistency stay null when
        // missing.
        foreach (var block in Items(GetProperty(group, "Blocks")))
            yield return new BlockInfo(block, BlockType(block), ReadIntProperty(block, "Number") ?? -1, GetString(GetProperty(block, "Name")) ?? "", GetString(GetProperty(block, "ProgrammingLanguage")), ReadBoolProperty(block, "IsConsistent"));
        foreach (var child in Items(GetProperty(group, "Groups")))
            foreach (var block in EnumerateBlockGroup(child))
                yield return block;
    }

    /// <summary>
    /// Reads only the tag tables directly under TagTableGroup. The data type falls back from
    /// DataTypeName to DataType, and missing values become empty strings.
    /// </summary>
    private IEnumerable<TagInfo> EnumerateTags()
    {
        var group = GetProperty(_plc!, "TagTableGroup");
        foreach (var table in Items(GetProperty(group, "TagTables")))
        {
            var tableName = GetString(GetProperty(table, "Name")) ?? "";
            foreach (var tag in Items(GetProperty(table, "Tags")))
            {
                yield return new TagInfo(tableName, GetString(GetProperty(tag, "Name")) ?? "", GetString(GetProperty(tag, "DataTypeName")) ?? GetString(GetProperty(tag, "DataType")) ?? "", GetString(GetProperty(tag, "LogicalAddress")) ?? "", GetComment(tag), tag);
            }
        }
    }

    /// <summary>
    /// Searches the same tables as EnumerateTags, matching the name ignoring case. Returns null
    /// when no table matches.
    /// </summary>
    private object? FindTagTable(string name) => Items(GetProperty(GetProperty(_plc!, "TagTableGroup"), "TagTables")).FirstOrDefault(table => string.Equals(GetString(GetProperty(table, "Name")), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Gives the adapter a session on the project. It reuses the current session if possible, then
    /// tries to attach to a running TIA Portal, and otherwise starts an instance without user
    /// interface and opens the project, first normally and then in secondary mode. It throws when
    /// no PLC software is found.
    /// </summary>
    private void EnsureSession(string projectPath, InstalledTiaRuntime runtime)
    {
        var fullPath = ResolveProjectFile(projectPath);
        // The session is reused only for the same resolved file, compared case-insensitively, and
        // only when it found PLC software. Otherwise the current project is closed first.
        if (_project is not null && _plc is not null && string.Equals(_openedPath, fullPath, StringComparison.OrdinalIgnoreCase)) return;

        DisposeSession();
        // The engineering assembly is loaded into the default load context from the runtime's path
        // each time a new session is set up.
        _engineeringAssembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(runtime.EngineeringDllPath);
        var tiaType = _engineeringAssembly.GetType("Siemens.Engineering.TiaPortal") ?? throw new InvalidOperationException("Siemens.Engineering.TiaPortal type was not found.");

        // Every running TIA Portal process is considered. A process reporting a different project
        // path is skipped, while one with no reported path is still attached to and checked.
        foreach (var process in Items(InvokeStatic(tiaType, "GetProcesses")))
        {
            try
            {
                var processPath = GetString(GetProperty(process, "ProjectPath"));
                if (!string.IsNullOrWhiteSpace(processPath) && !string.Equals(Path.GetFullPath(processPath), fullPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                var attached = InvokeBest(process, "Attach");
                var attachedProjects = GetProperty(attached, "Projects");
                if (Items(attachedProjects).Any())
                {
                    _tia = attached;
                    // The first project of the attached instance is the one used.
                    _project = Items(attachedProjects).First();
                    _openedPath = fullPath;
                    _openMode = "attached";
                    _plc = FindPlc(_project);
                    if (_plc is not null)
                        return;
                }
                // If an attached instance has no projects or no PLC, the partial state is dropped
                // and the next process is tried. The user's project is not closed, as it stays open
                // in the user's own instance. Exceptions from any one process are swallowed, so
                // the search continues.
                _project = null;
                DisposeSession();
            }
            catch
            {
            }
        }

        // No attached instance was usable, so a new instance without user interface is started.
        var modeType = _engineeringAssembly.GetType("Siemens.Engineering.TiaPortalMode") ?? throw new InvalidOperationException("TIA Portal mode type was not found.");
        var mode = Enum.Parse(modeType, "WithoutUserInterface");
        _tia = Activator.CreateInstance(tiaType, [mode]) ?? throw new InvalidOperationException("Unable to create TIA Portal instance.");
        var projects = GetProperty(_tia, "Projects") ?? throw new InvalidOperationException("TIA Projects collection is unavailable.");
        var projectInfo = new FileInfo(fullPath);
        // A normal open makes this a primary session. If it throws, the project is opened again
        // with a null second argument and the Secondary mode, and ProjectSummary then reports it
        // as not writable.
        try
        {
            _project = InvokeBest(projects, "Open", projectInfo);
            _openMode = "primary";
        }
        catch
        {
            var openModeType = _engineeringAssembly.GetType("Siemens.Engineering.ProjectOpenMode") ?? throw new InvalidOperationException("TIA ProjectOpenMode type was not found.");
            _project = InvokeBest(projects, "Open", projectInfo, null!, Enum.Parse(openModeType, "Secondary"));
            _openMode = "secondary";
        }

        _openedPath = fullPath;
        _plc = FindPlc(_project) ?? throw new InvalidOperationException("No PLC software was found in the TIA project.");
    }

    /// <summary>
    /// Searches the devices depth-first and returns the first PLC software found.
    /// </summary>
    private object? FindPlc(object project)
    {
        foreach (var device in Items(GetProperty(project, "Devices")))
        {
            if (FindPlcInItem(device) is { } plc) return plc;
        }
        return null;
    }

    /// <summary>
    /// An item classified as CPU is checked for a SoftwareContainer whose Software type name
    /// contains PlcSoftware. Other items, and CPUs without such software, are searched through
    /// their children.
    /// </summary>
    private object? FindPlcInItem(object item)
    {
        if (string.Equals(GetString(GetProperty(item, "Classification")), "CPU", StringComparison.OrdinalIgnoreCase))
        {
            var container = GetService(item, "Siemens.Engineering.HW.Features.SoftwareContainer");
            var software = GetProperty(container, "Software");
            if (software?.GetType().Name.Contains("PlcSoftware", StringComparison.OrdinalIgnoreCase) == true)
                return software;
        }
        foreach (var child in Items(GetProperty(item, "DeviceItems")))
        {
            if (FindPlcInItem(child) is { } plc) return plc;
        }
        return null;
    }

    private string ComputeProjectFingerprint(WorkerCommand command, InstalledTiaRuntime runtime, string projectPath)
    {
        // The project id comes from the argument, then ZENRERIO_PROJECT_ID, then "local-project".
        // Client and worker must resolve the same id, or every check reports a mismatch.
        var projectId = ReadString(command, "project_id") ?? Environment.GetEnvironmentVariable("ZENRERIO_PROJECT_ID") ?? "local-project";
        // The mode passed is the fixed text "attached", whatever the session's _openMode is.
        return ProjectFingerprintBuilder.BuildFromProjectPath(projectId, runtime.RuntimeFingerprint, "attached", projectPath, 5_000).Hash;
    }

    private string? ReadProjectPath(WorkerCommand command) => ReadString(command, "project_path") ?? _projectPath ?? Environment.GetEnvironmentVariable("ZENRERIO_TIA_PROJECT_PATH");

    /// <summary>
    /// A file path is used as given. For a folder, the first *.ap* file by name (case ignored) in
    /// its top level is taken. Example: a folder holding Line.ap19 and Line.ap18 gives Line.ap18.
    /// </summary>
    private static string ResolveProjectFile(string path)
    {
        var full = Path.GetFullPath(path);
        if (File.Exists(full)) return full;
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException($"TIA project path does not exist: {full}");
        return Directory.EnumerateFiles(full, "*.ap*", SearchOption.TopDirectoryOnly).OrderBy(item => item, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
               ?? throw new FileNotFoundException($"No .ap project file found in {full}.");
    }

    /// <summary>
    /// Returns a full path inside an artifact root and creates its folder. Example: with no root
    /// variable and a project at C:\P\Line.ap19, out\FB1.xml becomes C:\P\out\FB1.xml, while
    /// ..\x.xml resolves to C:\x.xml and is refused. An absolute path ignores the base root but
    /// must still fall under one of the roots.
    /// </summary>
    private string ResolveArtifactPath(string path)
    {
        var roots = new[]
        {
            Environment.GetEnvironmentVariable("ZENRERIO_TIA_ARTIFACT_ROOT"),
            _openedPath is null ? null : Path.GetDirectoryName(_openedPath),
            Path.Combine(Path.GetTempPath(), "Zenrerio", "TIA")
        }.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => Path.GetFullPath(item!)).ToArray();
        // A relative path, such as a default artifact name, is taken under the first root and not
        // under the worker's working directory.
        var full = Path.GetFullPath(path, roots[0]);
        // Written artifacts must sit under the artifact-root variable, the folder of the opened
        // project, or %TEMP%/Zenrerio/TIA. Anything else is refused before a directory is created.
        if (!roots.Any(root => IsUnder(full, root))) throw new InvalidOperationException("Artifact path is outside the configured TIA artifact roots.");
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        return full;
    }

    /// <summary>
    /// Returns the full path of an existing file, or throws FileNotFoundException carrying that
    /// path.
    /// </summary>
    private string ResolveInputPath(string path)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full)) throw new FileNotFoundException("TIA input artifact was not found.", full);
        return full;
    }

    /// <summary>
    /// Equal paths count as under the root. Otherwise a separator is forced after the root, so
    /// C:\Art\x is under C:\Art but C:\Artifacts\x is not. Case is ignored.
    /// </summary>
    private static bool IsUnder(string path, string root) => string.Equals(path, root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private void ExportBlockObject(object block, string path)
    {
        var options = _engineeringAssembly!.GetType("Siemens.Engineering.ExportOptions") ?? throw new InvalidOperationException("TIA ExportOptions is unavailable.");
        // The export uses the ExportOptions value 0.
        InvokeBest(block, "Export", new FileInfo(path), Enum.ToObject(options, 0));
    }

    /// <summary>
    /// Hashes a block by exporting it to a unique temp file, which is deleted even when the export
    /// or the hashing fails.
    /// </summary>
    private string HashFileExport(object block)
    {
        var temp = Path.Combine(Path.GetTempPath(), "zenrerio-block-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            ExportBlockObject(block, temp);
            return HashTiaExport(temp);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Hashes a TIA export so that formatting does not change the result. Whitespace is ignored on
    /// load, every DocumentInfo element is removed, attributes are sorted, and the root is
    /// serialized without formatting. Example: &lt;A y="1" x="2"/&gt; and &lt;A x="2" y="1"/&gt;
    /// give the same hash. DTDs are refused and no external resolver is used.
    /// </summary>
    internal static string HashTiaExport(string path)
    {
        using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true });
        var document = XDocument.Load(reader, LoadOptions.None);
        foreach (var removable in document.Descendants().Where(element => element.Name.LocalName == "DocumentInfo").ToArray())
            removable.Remove();
        if (document.Root is null) throw new InvalidDataException("TIA export XML has no document element.");
        NormalizeXmlElement(document.Root);
        return "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document.Root.ToString(SaveOptions.DisableFormatting)))).ToLowerInvariant();
    }

    /// <summary>
    /// Rebuilds each element's attributes in order of namespace, then local name, recursively. The
    /// ordinal sort keeps the order independent of culture.
    /// </summary>
    private static void NormalizeXmlElement(XElement element)
    {
        var attributes = element.Attributes()
            .OrderBy(attribute => attribute.Name.NamespaceName, StringComparer.Ordinal)
            .ThenBy(attribute => attribute.Name.LocalName, StringComparer.Ordinal)
            .Select(attribute => new XAttribute(attribute))
            .ToArray();
        element.ReplaceAttributes(attributes);
        foreach (var child in element.Elements())
            NormalizeXmlElement(child);
    }

    /// <summary>
    /// Tries each public Create or Add method whose parameters fit one of five shapes, in the order
    /// reflection lists them, and returns the result of the first call that does not throw. Shapes
    /// with a block type are used only when ResolveBlockType found a value, and a missing number is
    /// passed as 0. Any exception from one candidate moves on to the next, and if none succeeds it
    /// throws.
    /// </summary>
    private object? TryCreateBlock(object blocks, string name, string type, int? number)
    {
        var blockType = ResolveBlockType(type);
        foreach (var method in blocks.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(item => item.Name is "Create" or "Add"))
        {
            var parameters = method.GetParameters();
            try
            {
                if (blockType is not null && parameters.Length == 3 && parameters[0].ParameterType.IsAssignableFrom(blockType.GetType()) && parameters[1].ParameterType == typeof(string) && parameters[2].ParameterType == typeof(int))
                    return method.Invoke(blocks, [blockType, name, number ?? 0]);
                if (blockType is not null && parameters.Length == 3 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType.IsAssignableFrom(blockType.GetType()) && parameters[2].ParameterType == typeof(int))
                    return method.Invoke(blocks, [name, blockType, number ?? 0]);
                if (blockType is not null && parameters.Length == 2 && parameters[0].ParameterType.IsAssignableFrom(blockType.GetType()) && parameters[1].ParameterType == typeof(string))
                    return method.Invoke(blocks, [blockType, name]);
                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                    return method.Invoke(blocks, [name]);
                if (parameters.Length == 2 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(int))
                    return method.Invoke(blocks, [name, number ?? 0]);
            }
            catch { }
        }
        throw new InvalidOperationException($"TIA block collection cannot create {type} blocks through the available API.");
    }

    /// <summary>
    /// After trimming and upper-casing, maps FC, FB, DB or GLOBALDB, and OB to enum names; any
    /// other text is parsed as given, ignoring case. Example: " db " becomes GlobalDB, and
    /// InstanceDB is tried as written. PlcBlockType is looked up first, then BlockType. Returns
    /// null when neither exists or parsing fails.
    /// </summary>
    private object? ResolveBlockType(string type)
    {
        var enumType = _engineeringAssembly?.GetType("Siemens.Engineering.SW.Blocks.PlcBlockType") ?? _engineeringAssembly?.GetType("Siemens.Engineering.SW.Blocks.BlockType");
        if (enumType is null || !enumType.IsEnum) return null;
        var normalized = type.Trim().ToUpperInvariant();
        var candidate = normalized switch { "FC" => "FC", "FB" => "FB", "DB" or "GLOBALDB" => "GlobalDB", "OB" => "OB", _ => type };
        try { return Enum.Parse(enumType, candidate, ignoreCase: true); }
        catch { return null; }
    }

    /// <summary>
    /// The counts default to 0 when the result does not expose them, and Target falls back to the
    /// CLR type name.
    /// </summary>
    private object CompileObject(object target)
    {
        var compilable = GetService(target, "Siemens.Engineering.Compiler.ICompilable") ?? throw new InvalidOperationException("Compile service is unavailable for " + target.GetType().Name + ".");
        var result = InvokeBest(compilable, "Compile") ?? throw new InvalidOperationException("TIA compiler returned no result.");
        var messages = ReadCompilerMessages(GetProperty(result, "Messages"));
        return new
        {
            Target = GetString(GetProperty(target, "Name")) ?? target.GetType().Name,
            State = GetString(GetProperty(result, "State")),
            error_count = ReadIntProperty(result, "ErrorCount") ?? 0,
            warning_count = ReadIntProperty(result, "WarningCount") ?? 0,
            Messages = messages
        };
    }

    /// <summary>
    /// Copies compiler messages recursively, keeping their nesting through the Messages property.
    /// </summary>
    private static IReadOnlyList<object> ReadCompilerMessages(object? value)
    {
        var result = new List<object>();
        foreach (var message in Items(value))
        {
            result.Add(new { State = GetString(GetProperty(message, "State")), Description = GetString(GetProperty(message, "Description")), Path = GetString(GetProperty(message, "Path")), Messages = ReadCompilerMessages(GetProperty(message, "Messages")) });
        }
        return result;
    }

    /// <summary>
    /// Hashes the uncompressed bytes of one zip entry, so the hash does not depend on the
    /// compression used.
    /// </summary>
    private static string HashFileEntry(string zipPath, string entryName)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var entry = archive.GetEntry(entryName) ?? throw new InvalidDataException("Snapshot entry " + entryName + " is missing.");
        using var stream = entry.Open();
        return "sha256:" + Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Extracts into a fresh temp folder and requires a blocks folder in it. The caller owns the
    /// returned folder and deletes it.
    /// </summary>
    private static string ExtractSnapshot(string path)
    {
        var destination = Path.Combine(Path.GetTempPath(), "zenrerio-tia-restore-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(destination);
        try
        {
            ZipFile.ExtractToDirectory(path, destination);
            if (!Directory.Exists(Path.Combine(destination, "blocks"))) throw new InvalidDataException("Snapshot does not contain a blocks directory.");
        }
        catch
        {
            // The callers delete the folder only once it is returned, so a refused archive's
            // folder is deleted here.
            Directory.Delete(destination, recursive: true);
            throw;
        }
        return destination;
    }

    /// <summary>
    /// Builds the nested device tree. DeviceObject covers the device level, and DeviceItems covers
    /// each level below it, to any depth.
    /// </summary>
    private static object DeviceObject(object device)
    {
        var items = Items(GetProperty(device, "DeviceItems")).Select(item => new { Name = GetString(GetProperty(item, "Name")), Classification = GetString(GetProperty(item, "Classification")), TypeIdentifier = GetString(GetProperty(item, "TypeIdentifier")), Position = GetProperty(item, "PositionNumber"), Children = DeviceItems(Items(GetProperty(item, "DeviceItems"))) }).Cast<object>().ToArray();
        return new { Name = GetString(GetProperty(device, "Name")), TypeIdentifier = GetString(GetProperty(device, "TypeIdentifier")), Children = items };
    }

    private static object[] DeviceItems(IEnumerable<object> items)
        => items.Select(item => new { Name = GetString(GetProperty(item, "Name")), Classification = GetString(GetProperty(item, "Classification")), TypeIdentifier = GetString(GetProperty(item, "TypeIdentifier")), Position = GetProperty(item, "PositionNumber"), Children = DeviceItems(Items(GetProperty(item, "DeviceItems"))) }).Cast<object>().ToArray();

    /// <summary>
    /// Turns any enumerable reflection value into a sequence of objects, dropping null items. Null,
    /// non-enumerable values and strings give an empty sequence, so a string property is never
    /// split into characters.
    /// </summary>
    private static IEnumerable<object> Items(object? value)
    {
        if (value is not System.Collections.IEnumerable enumerable || value is string)
            yield break;
        foreach (var item in enumerable)
            if (item is not null) yield return item;
    }

    /// <summary>
    /// Calls the target's generic GetService&lt;T&gt;(), with T resolved from the engineering
    /// assembly. Returns null when no assembly is loaded, when the type or the method is missing,
    /// or when the service itself is null.
    /// </summary>
    private object? GetService(object target, string typeName)
    {
        if (target is null || _engineeringAssembly is null) return null;
        var serviceType = _engineeringAssembly.GetType(typeName);
        var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(item => item.Name == "GetService" && item.IsGenericMethodDefinition && item.GetGenericArguments().Length == 1);
        return serviceType is not null && method is not null ? method.MakeGenericMethod(serviceType).Invoke(target, null) : null;
    }

    /// <summary>
    /// Reads a named composition through GetComposition. A missing method or any failure yields an
    /// empty sequence.
    /// </summary>
    private static IEnumerable<object> GetComposition(object target, string name)
    {
        try { return Items(target.GetType().GetMethod("GetComposition")?.Invoke(target, [name])); }
        catch { return Array.Empty<object>(); }
    }

    /// <summary>
    /// A missing GetAttribute method, or any failure while calling it, yields null.
    /// </summary>
    private static object? GetAttribute(object target, string name)
    {
        try { return target?.GetType().GetMethod("GetAttribute")?.Invoke(target, [name]); }
        catch { return null; }
    }

    /// <summary>
    /// A writable public property is used first; otherwise SetAttribute(string, object) is called.
    /// If neither exists, it throws.
    /// </summary>
    private static void SetPropertyOrAttribute(object target, string name, object value)
    {
        var property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (property is not null && property.CanWrite)
        {
            property.SetValue(target, value);
            return;
        }
        var setAttribute = target.GetType().GetMethod("SetAttribute", [typeof(string), typeof(object)]);
        if (setAttribute is not null)
        {
            setAttribute.Invoke(target, [name, value]);
            return;
        }
        throw new InvalidOperationException("TIA object does not expose writable " + name + ".");
    }

    /// <summary>
    /// A blank value is ignored, and a missing or read-only property is skipped without error.
    /// </summary>
    private static void SetIfPresent(object target, string name, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (property?.CanWrite == true) property.SetValue(target, value);
    }

    /// <summary>
    /// Sets Comment only by building a MultilingualText from the string. Without a writable Comment
    /// or that constructor, nothing changes and no error is raised.
    /// </summary>
    private void SetComment(object tag, string comment)
    {
        var property = tag.GetType().GetProperty("Comment", BindingFlags.Instance | BindingFlags.Public);
        if (property?.CanWrite != true) return;
        var multilingualType = _engineeringAssembly?.GetType("Siemens.Engineering.MultilingualText");
        var constructor = multilingualType?.GetConstructor([typeof(string)]);
        if (constructor is not null) property.SetValue(tag, constructor.Invoke([comment]));
    }

    /// <summary>
    /// Prefers the comment's Text, then the first non-blank Text among its Items, then the
    /// comment's own ToString.
    /// </summary>
    private static string GetComment(object tag)
    {
        var comment = GetProperty(tag, "Comment");
        if (comment is null) return "";
        if (GetString(GetProperty(comment, "Text")) is { } text && !string.IsNullOrWhiteSpace(text)) return text;
        foreach (var item in Items(GetProperty(comment, "Items")))
            if (!string.IsNullOrWhiteSpace(GetString(GetProperty(item, "Text")))) return GetString(GetProperty(item, "Text"))!;
        return comment.ToString() ?? "";
    }

    private static object? GetProperty(object? target, string name) => target?.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(target);
    private static string? GetString(object? value) => value as string ?? value?.ToString();
    /// <summary>
    /// Both helpers parse the text of the property value, so values whose text is not a plain
    /// integer or boolean give null.
    /// </summary>
    private static int? ReadIntProperty(object target, string name) { var value = GetProperty(target, name); return value is not null && int.TryParse(value.ToString(), out var parsed) ? parsed : null; }
    private static bool? ReadBoolProperty(object target, string name) { var value = GetProperty(target, name); return value is not null && bool.TryParse(value.ToString(), out var parsed) ? parsed : null; }
    /// <summary>
    /// Works on JsonElement and on ordinary objects, which are serialized first. A missing or
    /// non-integer field gives 0.
    /// </summary>
    private static int ReadObjectInt(object value, string name) { var element = value is JsonElement json ? json : JsonSerializer.SerializeToElement(value); return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var number) && number.TryGetInt32(out var parsed) ? parsed : 0; }
    /// <summary>
    /// Classifies a block by its CLR type name. Any type outside the six listed becomes PLC_BLOCK.
    /// </summary>
    private static string BlockType(object block) => block.GetType().Name switch { "OB" => "OB", "FB" => "FB", "FC" => "FC", "GlobalDB" => "GlobalDB", "InstanceDB" => "InstanceDB", "ArrayDB" => "ArrayDB", _ => "PLC_BLOCK" };
    /// <summary>
    /// Replaces each character the platform reports as invalid in file names with an underscore.
    /// </summary>
    private static string SafeFileName(string value) { foreach (var invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '_'); return value; }
    private static string HashFile(string path) { using var stream = File.OpenRead(path); return "sha256:" + Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(); }
    /// <summary>
    /// Every hash string in this class is "sha256:" followed by lowercase hex, so hashes of files,
    /// JSON and zip entries compare as plain strings.
    /// </summary>
    private static string HashJson(object value) => "sha256:" + Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value))).ToLowerInvariant();
    /// <summary>
    /// Static calls go through InvokeBest with the Type itself as the target.
    /// </summary>
    private static object? InvokeStatic(Type target, string name, params object?[] args) => InvokeBest(target, name, args);

    /// <summary>
    /// Picks overloads only by name and argument count, then tries each in turn. An
    /// ArgumentException from mismatched argument types moves on to the next overload. An exception
    /// thrown inside the method is unwrapped and rethrown. If no overload can be called, it throws
    /// MissingMethodException, which several callers catch in order to try another API.
    /// </summary>
    private static object? InvokeBest(object target, string name, params object?[] args)
    {
        var methods = (target is Type type ? type.GetMethods(BindingFlags.Static | BindingFlags.Public) : target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)).Where(item => item.Name == name && item.GetParameters().Length == args.Length);
        foreach (var method in methods)
        {
            try { return method.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException invocation) { throw invocation.InnerException ?? invocation; }
            catch (ArgumentException) { }
        }
        throw new MissingMethodException(target is Type hostType ? hostType.FullName : target.GetType().FullName, name);
    }

    /// <summary>
    /// Both Required helpers list every accepted argument name in their error.
    /// </summary>
    private static string RequiredString(WorkerCommand command, params string[] names) => ReadString(command, names) ?? throw new InvalidDataException($"Worker command requires one of: {string.Join(", ", names)}.");
    /// <summary>
    /// Returns the first argument among the names whose value is a JSON string. A value of any
    /// other kind, JSON null included, is skipped.
    /// </summary>
    private static string? ReadString(WorkerCommand command, params string[] names)
    {
        foreach (var name in names)
            if (command.Arguments.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String) return value.GetString();
        return null;
    }
    /// <summary>
    /// Returns the first argument among the names that reads as an Int32.
    /// </summary>
    private static int? ReadInt(WorkerCommand command, params string[] names)
    {
        foreach (var name in names)
            if (command.Arguments.TryGetValue(name, out var value) && value.TryGetInt32(out var result)) return result;
        return null;
    }
    private static int RequiredInt(WorkerCommand command, params string[] names) => ReadInt(command, names) ?? throw new InvalidDataException($"Worker command requires one of: {string.Join(", ", names)}.");
    /// <summary>
    /// Accepts JSON true or false, or a string that bool.TryParse can read, such as "True". Absent
    /// or unreadable values give false, so confirm flags default to off.
    /// </summary>
    private static bool ReadBool(WorkerCommand command, params string[] names)
    {
        foreach (var name in names)
        {
            if (!command.Arguments.TryGetValue(name, out var value)) continue;
            if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) return value.GetBoolean();
            if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed)) return parsed;
        }
        return false;
    }

    /// <summary>
    /// Keys must be unique, because ToDictionary throws on a duplicate key.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonElement> Values(params (string Key, JsonElement Value)[] values) => values.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
    /// <summary>
    /// Null becomes an empty JSON string; any other value is written as its ToString text.
    /// </summary>
    private static JsonElement Text(object? value) => JsonSerializer.SerializeToElement(GetString(value) ?? "");
    private static JsonElement Bool(bool value) => JsonSerializer.SerializeToElement(value);
    private static JsonElement Number(long value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// In-process results are Committed under the worker id siemens-openness, with the output hash
    /// computed the same way as HashJson.
    /// </summary>
    private static WorkerResult Success(WorkerCommand command, string before, string after, IReadOnlyDictionary<string, JsonElement> output) =>
        new(command.RequestId, "siemens-openness", true, SideEffectState.Committed, before, after, "sha256:" + Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(output))).ToLowerInvariant(), null, null, output);

    /// <summary>
    /// Failure results carry no output, hash or after fingerprint. Before is the observed
    /// fingerprint when known, else the expected one, and the state defaults to NoneProven.
    /// </summary>
    private static WorkerResult Failure(WorkerCommand command, string code, string message, SideEffectState state = SideEffectState.NoneProven, string? observedBefore = null) =>
        new(command.RequestId, "siemens-openness", false, state, observedBefore ?? command.ExpectedProjectFingerprint, null, null, code, message, null);

    /// <summary>
    /// Tears down the bridge, the project and the TIA instance, ignoring Close and Dispose errors,
    /// so a broken session can still be dropped and set up again. The fields return to the detached
    /// state that EnsureSession checks.
    /// </summary>
    private void DisposeSession()
    {
        ResetBridgeProcess();
        if (_project is not null)
        {
            try { InvokeBest(_project, "Close"); } catch { }
        }
        if (_tia is not null)
        {
            try { (_tia as IDisposable)?.Dispose(); } catch { }
        }
        _project = null;
        _plc = null;
        _tia = null;
        _openedPath = null;
        _openMode = "detached";
    }

    public void Dispose()
    {
        // Once the semaphore is disposed, later bridge calls on this instance throw.
        DisposeSession();
        _bridgeGate.Dispose();
    }

    /// <summary>
    /// Peels off every TargetInvocationException layer, so the reported message is that of the
    /// exception thrown inside the invoked TIA call.
    /// </summary>
    private static string Unwrap(Exception exception)
    {
        while (exception is TargetInvocationException && exception.InnerException is not null) exception = exception.InnerException;
        return exception.Message;
    }

    /// <summary>
    /// Raw keeps the live TIA block for export, compile and cross-reference calls.
    /// </summary>
    private sealed record BlockInfo(object Raw, string Type, int Number, string Name, string? Language, bool? Consistency);
    /// <summary>
    /// Raw keeps the live tag for cross-reference lookups and for deletion during a restore.
    /// </summary>
    private sealed record TagInfo(string Table, string Name, string DataType, string Address, string Comment, object Raw);
}
