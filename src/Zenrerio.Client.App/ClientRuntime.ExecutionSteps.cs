/*
 * Holds the execution helpers of the client runtime that sit between an engineering plan and the
 * TIA worker process. Plan steps are put in dependency order, downloaded artifacts are checked
 * against the plan and bound to step arguments, and blocks are compiled through worker commands
 * into a signed compile report. Worker commands are chained by project fingerprint: each
 * successful result's fingerprint becomes the expected fingerprint for the next command. A failed
 * execution can be rolled back from a snapshot while the transaction journal moves through its
 * rollback states. Helpers for file hashes, object keys and worker startup round it out.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Diagnostics;
using Zenrerio.Client.Domain;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.Security;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime : IAsyncDisposable
{
    /// <summary>
    /// Accepts only a one-to-one pairing of selected paths and hashes, with null inputs treated as
    /// empty. For example, paths [a.scl, b.scl] with hashes {a.scl, c.scl} pass the count check but
    /// fail on b.scl, which has no matching key.
    /// </summary>
    private static void ValidateSelectedFileContentHashes(
        IReadOnlyList<string> selectedFilePaths,
        IReadOnlyDictionary<string, string> selectedFileContentHashes)
    {
        var paths = selectedFilePaths ?? [];
        var hashes = selectedFileContentHashes ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (paths.Count == 0)
        {
            if (hashes.Count > 0)
            {
                throw new InvalidOperationException("Agent 文件内容 Hash 没有对应的选定文件。");
            }

            return;
        }

        if (hashes.Count != paths.Count)
        {
            throw new InvalidOperationException("选定的 Agent 文件没有完整的内容 Hash，请重新选择文件。");
        }

        // Windows paths compare case-insensitively, so A.scl and a.scl count as duplicates there
        // but not on other platforms.
        var pathComparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        if (paths.Any(string.IsNullOrWhiteSpace) || paths.Distinct(pathComparer).Count() != paths.Count)
        {
            throw new InvalidOperationException("选定的 Agent 文件范围包含空路径或重复路径。");
        }

        foreach (var path in paths)
        {
            // With no match, FirstOrDefault yields a default pair whose null key trips the check
            // below.
            var match = hashes.FirstOrDefault(item => pathComparer.Equals(item.Key, path));
            if (string.IsNullOrWhiteSpace(match.Key) || !IsSha256Hash(match.Value))
            {
                throw new InvalidOperationException("选定的 Agent 文件缺少有效的内容 SHA-256 Hash，请重新选择文件。");
            }
        }
    }

    /// <summary>
    /// Returns null when no key matches under the platform's path comparison. It also returns null
    /// when the matching entry's key is the empty string.
    /// </summary>
    private static string? FindBoundContentHash(
        IReadOnlyDictionary<string, string> contentHashes,
        string path)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var match = contentHashes.FirstOrDefault(item => string.Equals(item.Key, path, comparison));
        return string.IsNullOrEmpty(match.Key) ? null : match.Value;
    }

    /// <summary>
    /// Probes the project under the step id "runtime_" plus the task id and converts the reported
    /// runtime into a descriptor. It throws if the probe returns no runtime.
    /// </summary>
    private async Task<TiaRuntimeDescriptor> ResolveRuntimeDescriptorAsync(
        string taskId,
        CancellationToken cancellationToken)
    {
        var probe = await ProbeProjectAsync("runtime_" + taskId, cancellationToken);
        var runtime = probe.Runtime ?? throw new InvalidOperationException("TIA Runtime probe did not return a runtime descriptor.");
        return BuildTiaRuntimeDescriptor(runtime);
    }

    /// <summary>
    /// The supported-format map keys two source languages to a fixed tag. The third entry's list
    /// holds the runtime's own major version rather than a fixed tag.
    /// </summary>
    private static TiaRuntimeDescriptor BuildTiaRuntimeDescriptor(InstalledRuntimeSummary runtime) =>
        new(
            "G1",
            runtime.MajorVersion,
            runtime.UpdateVersion,
            runtime.EngineeringDllVersion,
            runtime.RuntimeFingerprint,
            new Dictionary<string, IReadOnlyList<string>>
            {
                ["SCL"] = ["source-v1"],
                ["AWL"] = ["source-v1"],
                ["SIMATICML"] = [runtime.MajorVersion]
            });

    /// <summary>
    /// Compiles either the named blocks the plan touches or, when none are named, the whole
    /// project. It then pads the diagnostics so they agree with the reported counts and signs the
    /// resulting report.
    /// </summary>
    private async Task<ClientCompileReport> CompilePlanAsync(
        LocalPlanRecord record,
        EngineeringPlanDocument document,
        string transactionId,
        string currentFingerprint,
        TiaRuntimeDescriptor runtime,
        EcdsaP256PayloadSigner signer,
        string snapshotPath,
        CancellationToken cancellationToken)
    {
        // Only block, compile and source-import steps contribute targets. Each one gives its
        // "block_name" argument, or "name" if that is absent, and names are deduplicated
        // case-insensitively.
        var targets = document.Plan.Steps
            .Where(step => step.CapabilityName.StartsWith("tia.block.", StringComparison.Ordinal)
                || step.CapabilityName.StartsWith("tia.compile.", StringComparison.Ordinal)
                || step.CapabilityName is "tia.source.import" or "tia.source.import_awl" or "tia.source.compile")
            .SelectMany(step => new[]
            {
                ReadArgumentString(step.Arguments, "block_name", "name")
            })
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var diagnostics = new List<CompileDiagnostic>();
        var errorCount = 0;
        var warningCount = 0;
        // With no named targets, one 900-second compile of all blocks runs instead. Its failure
        // goes to EnsureWorkerSuccess, not into the diagnostics.
        if (targets.Length == 0)
        {
            var result = await ExecuteWorkerCommandAsync(
                transactionId,
                "compile",
                "tia.compile.blocks",
                new Dictionary<string, JsonElement>
                {
                    ["all"] = JsonSerializer.SerializeToElement(true)
                },
                currentFingerprint,
                timeoutSeconds: 900,
                cancellationToken);
            EnsureWorkerSuccess(result, "TIA blocks compile failed.");
            ReadCompileOutput(result, diagnostics, ref errorCount, ref warningCount);
            currentFingerprint = result.ProjectFingerprintAfter ?? currentFingerprint;
        }
        else
        {
            // Each target is compiled separately so that one failing block does not stop the rest.
            foreach (var target in targets)
            {
                var stepId = "compile_" + target;
                var result = await ExecuteWorkerCommandAsync(
                    transactionId,
                    stepId,
                    "tia.compile.block",
                    new Dictionary<string, JsonElement>
                    {
                        ["block_name"] = JsonSerializer.SerializeToElement(target)
                    },
                    currentFingerprint,
                    timeoutSeconds: 900,
                    cancellationToken);
                // A failed command counts as one error, and it gets a detailed diagnostic only
                // when the worker sent a message. The fingerprint is left unchanged, so the next
                // target runs against the last successful state.
                if (!result.Success)
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        diagnostics.Add(new CompileDiagnostic(
                            "diag_" + target,
                            "ERROR",
                            result.ErrorCode ?? "TIA_COMPILE_FAILED",
                            result.ErrorMessage,
                            target,
                            null));
                    }

                    errorCount++;
                    continue;
                }

                ReadCompileOutput(result, diagnostics, ref errorCount, ref warningCount);
                currentFingerprint = result.ProjectFingerprintAfter ?? currentFingerprint;
            }
        }

        // Pads with generic diagnostics until the ERROR entries reach the reported count. For
        // example, an error_count of 3 with one detailed message adds two placeholders. Extra
        // detailed messages beyond the count are never trimmed.
        while (diagnostics.Count(item => item.Severity == "ERROR") < errorCount)
        {
            diagnostics.Add(new CompileDiagnostic($"diag_error_{diagnostics.Count}", "ERROR", "TIA_COMPILE_ERROR_COUNT", "TIA compiler reported an error without a detailed message.", null, null));
        }

        while (diagnostics.Count(item => item.Severity == "WARNING") < warningCount)
        {
            diagnostics.Add(new CompileDiagnostic($"diag_warning_{diagnostics.Count}", "WARNING", "TIA_COMPILE_WARNING_COUNT", "TIA compiler reported a warning without a detailed message.", null, null));
        }

        var report = CompileReportBuilder.Build(
            "compile_" + transactionId,
            record.PlanId,
            record.PlanVersion,
            transactionId,
            new CompileTarget("BLOCK_SET", targets.Length == 0 ? document.Plan.Steps.Select(step => step.StepId).ToArray() : targets),
            runtime,
            diagnostics,
            currentFingerprint,
            signer.KeyId);
        // The report is built carrying the signer's key id, signed, and then returned as a copy
        // with the signature value attached.
        return report with { Signature = signer.Sign(report, "signature").Value };
    }

    /// <summary>
    /// Returns true only when the worker restores the snapshot. Without a snapshot path, or when
    /// the transaction is missing or not executing, compiling or failed, it returns false and
    /// leaves the journal unchanged.
    /// </summary>
    private async Task<bool> TryRollbackAsync(string transactionId, string snapshotPath, string expectedFingerprint, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(snapshotPath))
        {
            return false;
        }

        var record = await _journal.GetTransactionAsync(transactionId, cancellationToken);
        if (record is null || record.Status is not ("EXECUTING" or "COMPILING" or "FAILED"))
        {
            return false;
        }

        try
        {
            // The journal transition needs the enum state that matches the stored status string.
            var rollbackFrom = record.Status switch
            {
                "EXECUTING" => TransactionStatus.Executing,
                "COMPILING" => TransactionStatus.Compiling,
                _ => TransactionStatus.Failed
            };
            // The transaction is marked RollingBack before the worker runs, so any failure after
            // this point can be recorded as RollbackFailed.
            await _journal.TransitionTransactionAsync(transactionId, rollbackFrom, TransactionStatus.RollingBack, cancellationToken);
            var result = await ExecuteWorkerCommandAsync(transactionId, "rollback", "tia.rollback", new Dictionary<string, JsonElement>
            {
                ["project_path"] = JsonSerializer.SerializeToElement(_settings.ProjectPath),
                ["project_id"] = JsonSerializer.SerializeToElement(_settings.ProjectId),
                ["snapshot_path"] = JsonSerializer.SerializeToElement(snapshotPath),
                ["confirm"] = JsonSerializer.SerializeToElement(true)
            }, expectedFingerprint, timeoutSeconds: 300, cancellationToken);
            // A worker result that reports failure ends in RollbackFailed, not in an exception.
            if (!result.Success)
            {
                await _journal.TransitionTransactionAsync(transactionId, TransactionStatus.RollingBack, TransactionStatus.RollbackFailed, cancellationToken);
                return false;
            }

            await _journal.TransitionTransactionAsync(transactionId, TransactionStatus.RollingBack, TransactionStatus.RolledBack, cancellationToken);
            return true;
        }
        catch
        {
            try
            {
                var current = await _journal.GetTransactionAsync(transactionId, CancellationToken.None);
                // The transition runs only if the record actually reached ROLLING_BACK. An
                // exception before the first transition therefore leaves the status as it was.
                if (current?.Status == "ROLLING_BACK")
                {
                    await _journal.TransitionTransactionAsync(transactionId, TransactionStatus.RollingBack, TransactionStatus.RollbackFailed, CancellationToken.None);
                }
            }
            catch
            {
            }

            return false;
        }
    }

    /// <summary>
    /// Stores every property of the JSON object under "objectId:propertyName". It also copies three
    /// snake_case fields under PascalCase aliases, so one value can be found under both names. The
    /// item must be a JSON object, or EnumerateObject throws. Existing keys are overwritten.
    /// </summary>
    private static void AddObservedProperties(IDictionary<string, JsonElement> values, string objectId, JsonElement item)
    {
        foreach (var property in item.EnumerateObject())
        {
            values[objectId + ":" + property.Name] = property.Value;
        }

        if (item.TryGetProperty("logical_address", out var address))
        {
            values[objectId + ":LogicalAddress"] = address;
        }

        if (item.TryGetProperty("data_type", out var dataType))
        {
            values[objectId + ":DataTypeName"] = dataType;
        }

        if (item.TryGetProperty("consistent", out var consistent))
        {
            values[objectId + ":IsConsistent"] = consistent;
        }
    }

    /// <summary>
    /// The type part is trimmed and upper-cased, but the id keeps its case. So (" block ", "Main")
    /// and ("BLOCK", "Main") give the same key, while "main" gives a different one.
    /// </summary>
    private static string ObjectKey(string objectType, string objectId) =>
        objectType.Trim().ToUpperInvariant() + ":" + objectId;

    /// <summary>
    /// Uses the enum's JSON string form, so a typed call produces the same key as the string
    /// overload given that name.
    /// </summary>
    private static string ObjectKey(EngineeringObjectType objectType, string objectId) =>
        ObjectKey(JsonSerializer.SerializeToElement(objectType).GetString()!, objectId);

    /// <summary>
    /// Matches a type string against the enum's JSON name, ignoring case.
    /// </summary>
    private static bool IsObjectType(string actual, EngineeringObjectType expected) =>
        string.Equals(actual, JsonSerializer.SerializeToElement(expected).GetString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a map from artifact id to a local file path. The map is empty when the plan has no
    /// artifacts or no cloud client is configured.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> DownloadPlanArtifactsAsync(
        EngineeringPlan plan,
        string projectFingerprint,
        TiaRuntimeDescriptor currentRuntime,
        bool approvalVerified,
        CancellationToken cancellationToken)
    {
        if (plan.Artifacts.Count == 0 || _cloudHttpClient is null)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var cloud = new ZenrerioCloudClient(_cloudHttpClient, _settings.CreateIdentity(plan.TaskId));
        var delivery = new ZenrerioArtifactDeliveryClient(cloud);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var artifact in plan.Artifacts)
        {
            // The artifact's metadata is validated against the plan, fingerprint, runtime and
            // approval before any download ticket is requested.
            var expected = await delivery.GetArtifactAsync(artifact.ArtifactId, cancellationToken);
            ZenrerioArtifactExecutionValidator.Validate(expected, new ArtifactExecutionExpectation
            {
                Identity = cloud.Identity,
                Reference = artifact,
                PlanId = plan.PlanId,
                PlanVersion = plan.PlanVersion,
                PlanHash = plan.PlanHash,
                ContextRef = plan.ContextRef,
                ProjectFingerprint = projectFingerprint,
                CurrentRuntime = currentRuntime,
                PlanGenerationTrace = plan.GenerationTrace,
                ApprovalVerified = approvalVerified
            });

            // The ticket request repeats every expectation. Enum.Parse throws if the local object
            // type name has no counterpart in the cloud enum.
            var ticket = await delivery.CreateDownloadTicketAsync(artifact.ArtifactId, new ArtifactDownloadTicketRequest
                {
                    ExpectedContentHash = artifact.ContentHash,
                    ExpectedSchemaVersion = artifact.SchemaVersion,
                    ExpectedPlanHash = plan.PlanHash,
                    ExpectedContextVersion = plan.ContextRef.ContextVersion,
                    ExpectedProjectFingerprint = projectFingerprint,
                    ExpectedTarget = new CloudArtifactTarget(
                        Enum.Parse<CloudEngineeringObjectType>(artifact.Target.ObjectType.ToString()),
                        artifact.Target.ObjectId),
                    ExpectedTiaRuntime = currentRuntime
                },
                cancellationToken);
            // The fetched metadata is passed along with the ticket, so the download is checked
            // against what was just validated.
            var bytes = await delivery.DownloadArtifactAsync(ticket.TicketId, expected, cancellationToken);
            var root = Path.GetFullPath(Path.Combine(WorkspacePath, "artifacts", plan.TaskId));
            var path = Path.GetFullPath(Path.Combine(root, artifact.ArtifactId + ".bin"));
            // An artifact id containing ".." or a rooted path resolves outside the task folder and
            // is rejected. The trailing separator stops a sibling folder that shares the name as a
            // prefix from passing.
            if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Artifact " + artifact.ArtifactId + " resolved outside the local artifact workspace.");
            }

            // The folder is created only after the path check passes.
            Directory.CreateDirectory(root);
            await File.WriteAllBytesAsync(path, bytes, cancellationToken);
            result[artifact.ArtifactId] = path;
        }

        return result;
    }

    /// <summary>
    /// Adds local artifact paths for the step's input ids that were downloaded, in the step's
    /// order. Ids without a download are skipped.
    /// </summary>
    private static void BindArtifactArguments(
        IDictionary<string, JsonElement> arguments,
        EngineeringPlanStep step,
        IReadOnlyDictionary<string, string> artifactPaths)
    {
        var paths = step.InputArtifactIds
            .Where(artifactPaths.ContainsKey)
            .Select(id => artifactPaths[id])
            .ToArray();
        if (paths.Length == 0)
        {
            return;
        }

        // An explicit "artifact_path" argument is kept. Otherwise the first bound path fills it,
        // while "artifact_paths" is always replaced with the full list.
        if (!arguments.ContainsKey("artifact_path"))
        {
            arguments["artifact_path"] = JsonSerializer.SerializeToElement(paths[0]);
        }

        arguments["artifact_paths"] = JsonSerializer.SerializeToElement(paths);
    }

    /// <summary>
    /// Adds the command's error and warning counts to the running totals. It then collects messages
    /// from each entry in "targets", and missing or non-integer counts add nothing.
    /// </summary>
    private static void ReadCompileOutput(
        WorkerResult result,
        ICollection<CompileDiagnostic> diagnostics,
        ref int errorCount,
        ref int warningCount)
    {
        if (result.Output is null)
        {
            return;
        }

        if (result.Output.TryGetValue("error_count", out var errors) && errors.TryGetInt32(out var commandErrors))
        {
            errorCount += commandErrors;
        }

        if (result.Output.TryGetValue("warning_count", out var warnings) && warnings.TryGetInt32(out var commandWarnings))
        {
            warningCount += commandWarnings;
        }

        if (!result.Output.TryGetValue("targets", out var targets) || targets.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var item in targets.EnumerateArray())
        {
            // The entry's "Target" string becomes the object reference for all of its messages,
            // including nested ones.
            var objectRef = item.TryGetProperty("Target", out var target) ? target.GetString() : null;
            if (item.TryGetProperty("Messages", out var messages) && messages.ValueKind == JsonValueKind.Array)
            {
                AppendCompileMessages(messages, objectRef, diagnostics);
            }
        }
    }

    /// <summary>
    /// Walks nested "Messages" arrays recursively. Each message becomes a diagnostic with a fresh
    /// unique id, and a parent and its children are all added.
    /// </summary>
    private static void AppendCompileMessages(
        JsonElement messages,
        string? objectRef,
        ICollection<CompileDiagnostic> diagnostics)
    {
        foreach (var message in messages.EnumerateArray())
        {
            var state = message.TryGetProperty("State", out var stateValue)
                ? stateValue.GetString() ?? "ERROR"
                : "ERROR";
            // A missing or null State counts as an error. Only a state containing "warning" in any
            // case is downgraded.
            var severity = state.Contains("warning", StringComparison.OrdinalIgnoreCase)
                ? "WARNING"
                : "ERROR";
            var text = message.TryGetProperty("Description", out var description)
                ? description.GetString() ?? "TIA compiler diagnostic"
                : "TIA compiler diagnostic";
            var path = message.TryGetProperty("Path", out var pathValue) ? pathValue.GetString() : null;
            diagnostics.Add(new CompileDiagnostic(
                $"diag_{Guid.NewGuid():N}",
                severity,
                "TIA_COMPILER",
                text,
                objectRef,
                path));

            if (message.TryGetProperty("Messages", out var nested) && nested.ValueKind == JsonValueKind.Array)
            {
                AppendCompileMessages(nested, objectRef, diagnostics);
            }
        }
    }

    /// <summary>
    /// Returns the first listed argument that holds a JSON string. A present but non-string value
    /// is skipped in favour of the next name.
    /// </summary>
    private static string? ReadArgumentString(
        IReadOnlyDictionary<string, JsonElement> arguments,
        params string[] names)
    {
        foreach (var name in names)
        {
            if (arguments.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Orders steps in rounds. Each round takes every remaining step whose dependencies are all
    /// placed, sorted by ordinal step id. For example, A, C and B (depends on A) give A, C, then B.
    /// Duplicate step ids make ToDictionary throw.
    /// </summary>
    private static IReadOnlyList<EngineeringPlanStep> OrderSteps(IReadOnlyList<EngineeringPlanStep> steps)
    {
        var remaining = steps.ToDictionary(step => step.StepId, StringComparer.Ordinal);
        var ordered = new List<EngineeringPlanStep>(steps.Count);
        while (remaining.Count > 0)
        {
            var ready = remaining.Values
                .Where(step => step.DependsOn.All(dependency => ordered.Any(done => done.StepId == dependency)))
                .OrderBy(step => step.StepId, StringComparer.Ordinal)
                .ToArray();
            // A dependency on an id outside the plan never becomes ready, so it is reported the
            // same way as a cycle.
            if (ready.Length == 0)
            {
                throw new InvalidDataException("Plan dependencies contain a cycle or an unknown step.");
            }

            foreach (var step in ready)
            {
                ordered.Add(step);
                remaining.Remove(step.StepId);
            }
        }

        return ordered;
    }

    /// <summary>
    /// Returns a process, a status and, on failure, an exception type name. Off Windows the status
    /// is NOT_APPLICABLE, and with no executable found it is NOT_FOUND.
    /// </summary>
    private ClientRuntime.WorkerStartupResult TryStartRealWorker()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new(null, "NOT_APPLICABLE", null);
        }

        var baseDirectory = AppContext.BaseDirectory;
        // The candidates are checked in order, so the base directory wins over the "worker"
        // subfolder, and the .exe wins over the bare name.
        var workerPath = new[]
        {
            Path.Combine(baseDirectory, "Zenrerio.TiaWorker.exe"),
            Path.Combine(baseDirectory, "Zenrerio.TiaWorker"),
            Path.Combine(baseDirectory, "worker", "Zenrerio.TiaWorker.exe"),
            Path.Combine(baseDirectory, "worker", "Zenrerio.TiaWorker")
        }.FirstOrDefault(File.Exists);
        if (workerPath is null)
        {
            return new(null, "NOT_FOUND", null);
        }

        var workerDirectory = Path.GetDirectoryName(workerPath) ?? baseDirectory;
        // The adapters folder is resolved next to the chosen executable, not the app's base
        // directory.
        var arguments = new List<string>
        {
            "--pipe", _settings.WorkerPipeName,
            "--adapters", Path.Combine(workerDirectory, "adapters")
        };
        if (!string.IsNullOrWhiteSpace(_settings.ProjectPath))
        {
            arguments.Add("--project");
            arguments.Add(_settings.ProjectPath);
        }

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = workerPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workerDirectory
            };
            // ArgumentList passes each value as one argument, so paths with spaces need no manual
            // quoting.
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            var process = System.Diagnostics.Process.Start(startInfo);
            return process is null
                ? new(null, "START_FAILED", "ProcessStartReturnedNull")
                : new(process, "STARTED", null);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return new(null, "START_FAILED", exception.GetType().Name);
        }
    }
}
