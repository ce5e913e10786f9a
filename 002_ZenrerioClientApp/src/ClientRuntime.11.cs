using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Diagnostics;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.Security;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime : IAsyncDisposable
{
    private sealed partial record DurableClientIdentity
    {
    }

    public async Task ProcessDurableCloudTaskSideEffectsAsync(
        CloudTaskStatusReport status,
        CancellationToken cancellationToken)
    {
        // A candidate whose manifest hash fails, or that cannot be parsed, is kept in the list but
        // marked INVALID_MANIFEST so the report shows it while blocking submission.
        IReadOnlyList<LocalAssetCandidateRecord> candidates = IntegratedWorkspaceState.LoadCandidates(_settings.WorkspaceRoot)
            .Select(candidate =>
            {
                try
                {
                    LocalAssetCandidateRecord verified = candidate;
                    if (!AssetCandidateBuilder.VerifyManifest(candidate.Manifest))
                    {
                        verified = candidate with
                        {
                            Status = "INVALID_MANIFEST",
                            LastError = "候选 Manifest Hash 校验失败，已禁止提交。"
                        };
                    }
                    return verified;
                }
                catch (Exception exception) when (
                    exception is JsonException or NotSupportedException)
                {
                    return candidate with
                    {
                        Status = "INVALID_MANIFEST",
                        LastError = "候选 Manifest 无法解析，已禁止提交。"
                    };
                }
            })
            .ToArray();

        // Each draft costs one extra finding when its record binding, export files or manifest
        // parse fails; the first failing check decides IntegrityError.
        IReadOnlyList<LocalEngineeringCodeDraftRecord> codeDrafts =
            IntegratedWorkspaceState.LoadCodeDrafts(_settings.WorkspaceRoot)
                .Select(draft =>
                {
                    try
                    {
                        // A JSON literal null deserializes to null, which is turned into a
                        // JsonException so it lands in the same parse-failure branch.
                        EngineeringCodeDraftManifest manifest = JsonSerializer.Deserialize<EngineeringCodeDraftManifest>(
                            draft.ManifestJson,
                            ZenrerioJson.SerializerOptions)
                            ?? throw new JsonException("Draft Manifest is empty.");
                        if (!EngineeringCodeDraftValidator.VerifyRecordBinding(draft, manifest, out string? recordError))
                        {
                            return draft with { ValidationStatus = "INVALID_INTEGRITY", FindingCount = draft.FindingCount + 1, IntegrityError = recordError };
                        }
                        // A passing export clears any IntegrityError left from an earlier run, but
                        // ValidationStatus is left unchanged.
                        return EngineeringCodeDraftValidator.VerifyExport(draft.DirectoryPath, manifest, out string? error)
                            ? draft with { IntegrityError = null }
                            : draft with
                            {
                                ValidationStatus = "INVALID_INTEGRITY",
                                FindingCount = draft.FindingCount + 1,
                                IntegrityError = error ?? "Draft file integrity verification failed."
                            };
                    }
                    catch (Exception exception) when (exception is JsonException or NotSupportedException)
                    {
                        return draft with
                        {
                            ValidationStatus = "INVALID_INTEGRITY",
                            FindingCount = draft.FindingCount + 1,
                            IntegrityError = $"Draft Manifest cannot be parsed: {exception.Message}"
                        };
                    }
                })
                .ToArray();

        LocalAuthoritativeViewReport view = LocalAuthoritativeViewBuilder.Build(
            status,
            candidates,
            _settings.ProjectId,
            _settings.SessionId,
            _settings.DeviceId,
            DateTimeOffset.UtcNow);

        // Task status is queued before the derived reports so the journal holds the status first.
        await _journalStore.EnqueueTaskStatusAsync(status, cancellationToken);

        // An unrecognized intent is still queued, flagged INVALID_ENGINEERING with an error issue,
        // instead of being dropped.
        if (!string.IsNullOrWhiteSpace(status.LearningIntent))
        {
            LearningIntentReport report = new();
            // Parsing ignores case, so "explore" and "Explore" map to the same LearningDirection
            // value.
            if (Enum.TryParse(status.LearningIntent, ignoreCase: true, out LearningDirection intent))
            {
                report.Intent = intent;
            }
            else
            {
                report.ValidationStatus = "INVALID_ENGINEERING";
                report.Issues.Add(new ValidationIssue
                {
                    Severity = "Error",
                    Message = $"未知 learning intent：{status.LearningIntent}"
                });
            }
            await _journalStore.EnqueueLearningIntentAsync(report, cancellationToken);
        }

        foreach (CloudArtifactReport artifact in status.ArtifactReports)
        {
            await _journalStore.EnqueueArtifactReportAsync(artifact, cancellationToken);
        }

        await _journalStore.EnqueueAssetCandidateReportAsync(
            new AssetCandidateReport { TaskId = status.TaskId, Candidates = candidates.ToArray() },
            cancellationToken);
        await _journalStore.EnqueueEngineeringCodeDraftReportAsync(
            new EngineeringCodeDraftReport { TaskId = status.TaskId, Drafts = codeDrafts.ToArray() },
            cancellationToken);

        await _journalStore.EnqueueAuthoritativeViewAsync(view, cancellationToken);
    }

    private async Task<TResponse> ExecuteCloudSessionRequestAsync<TRequest, TResponse>(
        string taskId,
        string operationKind,
        TRequest request,
        Func<TRequest, CancellationToken, Task<TResponse>> operation,
        string projectFingerprint,
        ComputedLocalContext context,
        CancellationToken cancellationToken)
    {
        // The checkpoint file is keyed only by operationKind, so two tasks running the same kind
        // share one file and the later write wins; a resumed session picks up whatever task last
        // wrote it.
        string checkpointPath = Path.Combine(
            _settings.WorkspaceRoot, "cloud", $"cloud-checkpoint.{operationKind}.json");
        CloudAgentSessionCheckpoint? previous = File.Exists(checkpointPath)
            ? JsonSerializer.Deserialize<CloudAgentSessionCheckpoint>(
                await File.ReadAllTextAsync(checkpointPath, cancellationToken), ZenrerioJson.SerializerOptions)
            : null;
        JsonElement modelRequest = JsonSerializer.SerializeToElement(
            request, ZenrerioJson.SerializerOptions);
        DateTimeOffset startedAt = DateTimeOffset.UtcNow;
        // A loaded checkpoint is reused as is, including its TaskId and CompletedStage; only a
        // missing file starts a fresh session at LOCAL_DISPATCHED.
        CloudAgentSessionCheckpoint latestCheckpoint = previous ?? new CloudAgentSessionCheckpoint
        {
            TaskId = taskId,
            Kind = "TOTAL_CONTROL_SESSION",
            CompletedStage = "LOCAL_DISPATCHED",
            StartedAt = startedAt,
            UpdatedAt = startedAt,
            ProjectFingerprint = projectFingerprint,
            ModelRequest = modelRequest,
            ContainsEngineeringData = true
        };
        EngineeringAgentAccessController accessController = new();
        void PersistAccessState(EngineeringAgentAccessState state)
        {
            // Every persist re-stamps fingerprint, request and start time from this call, so a
            // resumed checkpoint takes on the current request even if the stored one differed.
            latestCheckpoint = latestCheckpoint with
            {
                UpdatedAt = DateTimeOffset.UtcNow,
                ProjectFingerprint = projectFingerprint,
                ModelRequest = modelRequest,
                StartedAt = startedAt,
                ContainsEngineeringData = true,
                AccessState = state
            };
            PersistCloudCheckpoint(checkpointPath, latestCheckpoint);
        }

        async Task<ToolResultRequest> ExecuteToolCallAsync(
            CloudToolCall call, CancellationToken token)
        {
            // The tool call is re-wrapped so the access controller can count it against its
            // per-turn budget before any worker call runs.
            EngineeringAgentToolCall budgetedCall = new(
                call.ToolCallId, call.Tool, call.Arguments);
            EngineeringAgentToolResult guardedResult = await accessController.ExecuteAsync(
                budgetedCall,
                async (_, guardedToken) =>
                {
                    ToolResultRequest executed = await ExecuteCloudToolCallAsync(
                        taskId, call, projectFingerprint, context, guardedToken);
                    return new EngineeringAgentToolResult(
                        call.ToolCallId,
                        call.Tool,
                        true,
                        JsonSerializer.SerializeToElement(executed, ZenrerioJson.SerializerOptions),
                        null,
                        null);
                },
                PersistAccessState,
                token);
            if (!guardedResult.Success)
            {
                // The access controller may refuse without a code or message; the fallbacks
                // describe that refusal as a per-turn budget block.
                return FailedToolResult(
                    taskId,
                    call.ResponseId,
                    call.ToolCallId,
                    guardedResult.ErrorCode ?? "TOOL_READ_BUDGET_EXCEEDED",
                    guardedResult.ErrorMessage ??
                        "Client blocked this Tool Call through its per-turn access policy.",
                    false);
            }
            // The guarded result holds the serialized ToolResultRequest from the inner delegate,
            // so it is read back here rather than used directly.
            ToolResultRequest executedResult = JsonSerializer.Deserialize<ToolResultRequest>(
                guardedResult.Result.GetRawText(), ZenrerioJson.SerializerOptions)
                ?? throw new InvalidDataException(
                    "Access-controlled Tool Result checkpoint is empty.");
            // Both ResponseId and ToolCallId must match ordinally; a result that came back from
            // the access-control checkpoint for a different call throws instead of being sent
            // under this call.
            if (!string.Equals(
                    executedResult.ResponseId,
                    call.ResponseId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    executedResult.ToolCallId,
                    call.ToolCallId,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Access-controlled Tool Result is not bound to the Cloud Tool Call.");
            }
            return executedResult;
        }

        // Called by the cloud client after each stage; the current access-controller snapshot is
        // folded in so a resume restores the budget as well as the stage.
        void TrackCheckpoint(CloudAgentSessionCheckpoint checkpoint)
        {
            latestCheckpoint = checkpoint with
            {
                ProjectFingerprint = projectFingerprint,
                ModelRequest = modelRequest,
                StartedAt = startedAt,
                ContainsEngineeringData = true,
                AccessState = accessController.Snapshot()
            };
            PersistCloudCheckpoint(checkpointPath, latestCheckpoint);
        }

        async Task QueuePendingToolResultAsync(
            ToolResultRequest pending,
            Exception exception,
            CancellationToken token)
        {
            // Only a cloud error explicitly marked non-retryable is dropped; any other exception,
            // including HTTP transport failures, queues the result for a later send.
            if (exception is ZenrerioCloudException { Retryable: false }
                && exception is not HttpRequestException)
            {
                return;
            }
            // The envelope carries the full tenant, user, project, session, task and device
            // identity so a queued result can be matched to the identity it was produced under
            // before it is sent later.
            DurableClientIdentity expectedIdentity = new(
                _settings.TenantId,
                _settings.UserId,
                _settings.ProjectId,
                _settings.SessionId,
                taskId,
                _settings.DeviceId);
            await _journal.EnqueueOutboxAsync(
                "TOOL_RESULT",
                taskId,
                JsonSerializer.Serialize(
                    new DurableToolResultEnvelope(expectedIdentity, pending, true),
                    ZenrerioJson.SerializerOptions),
                token);
        }

        // previous is passed so the cloud client can continue from the stored checkpoint instead
        // of restarting the session.
        return await _cloudClient.ExecuteCloudAgentSessionAsync(
            operationKind, taskId, request, operation, ExecuteToolCallAsync,
            previous, TrackCheckpoint, QueuePendingToolResultAsync, cancellationToken);
    }

    private async Task<ToolResultRequest> ExecuteCloudToolCallAsync(
        string taskId,
        CloudToolCall call,
        string projectFingerprint,
        ComputedLocalContext context,
        CancellationToken cancellationToken)
    {
        EngineeringCapabilityCatalog capabilityCatalog = EngineeringCapabilityCatalog.FromSerializedList(call.AgentRuntimeContext.Capabilities);
        ProjectProbe project = await _integration.ProbeProjectAsync(cancellationToken);
        Dictionary<string, JsonElement> definitions = await ReadWorkerToolDefinitionsAsync(cancellationToken);
        InstalledRuntimeSummary runtime = await GetInstalledRuntimeSummaryAsync(cancellationToken);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        IReadOnlyList<CapabilitySupport> capabilities = definitions.Keys.Select(name =>
        {
            JsonElement definition = definitions[name];
            string version = ReadRequiredString(definition, "version", name);
            string access = ReadRequiredString(definition, "access", name);
            string inputSchema = ReadRequiredString(definition, "input_schema_version", name);
            string outputSchema = ReadRequiredString(definition, "output_schema_version", name);
            // Write and restricted tools are reported unsupported when the probed project is not
            // writable; read tools stay supported either way.
            string support = access is "write" or "restricted" && !project.ProjectWritable ? "unsupported" : "supported";
            // Only the project summary tool counts as verified against the live project; every
            // other tool is verified only against the runtime.
            string verification = name == "tia.project.read_summary" ? "project_verified" : "runtime_verified";
            return new CapabilitySupport(name, version, access, support, verification, inputSchema, outputSchema, Array.Empty<string>());
        }).OrderBy(item => item.Name, StringComparer.Ordinal).ToArray();
        // Confirmed names come from the capabilities the cloud sent, filtered by the fingerprint
        // of the project probed now, not the fingerprint passed in.
        IReadOnlySet<string> confirmed = capabilityCatalog.ConfirmedProjectCapabilityNames(
            project.ProjectFingerprint);
        IReadOnlyList<ExternalCapabilityVerification> verifications = capabilities.Where(capability => capability.Verification == "project_verified").Select(capability => new ExternalCapabilityVerification
        {
            CapabilityName = capability.Name,
            Source = ExternalVerificationSource.LiveProbe,
            SourceReference = $"worker:{_settings.WorkerPipeName}",
            ProjectFingerprint = project.ProjectFingerprint,
            RuntimeFingerprint = runtime.RuntimeFingerprint,
            VerifiedAt = now
        }).ToArray();
        // Entries are sorted by name ordinally so the schema fingerprint does not depend on
        // dictionary order.
        string capabilitySchemaFingerprint = EngineeringCapabilityCatalog.FingerprintCapabilities(
            capabilities
                .Select(capability => KeyValuePair.Create(capability.Name, definitions[capability.Name]))
                .OrderBy(item => item.Key, StringComparer.Ordinal));

        return call.Action switch
        {
            CloudToolCallAction.EnsureTiaRuntimeApi => await ExecuteWorkerToolCallAsync(task => _integration.EnsureTiaRuntimeAsync(task.ProjectId, task.SessionId, _settings.RuntimeManifestUrl, cancellationToken)),
            CloudToolCallAction.WorkerToolCatalog => new ToolResultRequest
            {
                TaskId = taskId,
                ResponseId = call.ResponseId,
                ToolCallId = call.ToolCallId,
                Success = true,
                Capabilities = capabilities,
                ToolSchemaFingerprint = capabilitySchemaFingerprint,
                ConfirmedProjectCapabilityNames = [.. confirmed],
                RuntimeFingerprint = runtime.RuntimeFingerprint,
                ExternalVerifications = verifications
            },
            CloudToolCallAction.RunReadOnlyTiaTool =>
                await ExecuteWorkerToolCallAsync(async _ =>
                {
                    string tool = ReadRequiredString(call.Arguments, "tool");
                    // Read-only execution accepts only tools whose definition declares access
                    // "read"; a write tool under this action throws before reaching the worker.
                    if (!capabilities.Any(capability => capability.Name == tool && capability.Access == "read"))
                    {
                        throw new InvalidDataException(
                            $"Tool Call {call.ToolCallId} requested non-read Capability {tool} for read-only execution.");
                    }
                    // The payload is cloned, and the fallback empty object too, so the element
                    // does not depend on the lifetime of its source document.
                    JsonElement payload = call.Arguments.TryGetProperty("payload", out JsonElement value)
                        ? value.Clone()
                        : JsonDocument.Parse("{}").RootElement.Clone();
                    return await _integration.ExecuteTiaToolAsync(project.ProjectPath, tool, payload, cancellationToken);
                }),
            CloudToolCallAction.RunTiaTool =>
                await ExecuteWorkerToolCallAsync(async _ =>
                {
                    string tool = ReadRequiredString(call.Arguments, "tool");
                    // Unlike the read-only path, any listed tool is accepted here, including ones
                    // reported unsupported for a non-writable project.
                    if (!capabilities.Any(capability => capability.Name == tool))
                    {
                        throw new InvalidDataException(
                            $"Cloud requested unsupported TIA Tool: {tool}");
                    }
                    JsonElement payload = call.Arguments.TryGetProperty("payload", out JsonElement value)
                        ? value : JsonDocument.Parse("{}").RootElement;
                    return await _integration.ExecuteTiaToolAsync(
                        project.ProjectPath, tool, payload, cancellationToken);
                }),
            CloudToolCallAction.DiagnoseTia => await ExecuteWorkerToolCallAsync(task => _integration.DiagnoseTiaAsync(task.ProjectPath, cancellationToken)),
            CloudToolCallAction.RefreshAcceptedMemory =>
                await PostToolResultAsync(
                    call.ResponseId,
                    call.ToolCallId,
                    await BuildAcceptedMemoryResultAsync(
                        taskId,
                        call.ResponseId,
                        call.ToolCallId,
                        projectFingerprint,
                        context,
                        cancellationToken),
                    cancellationToken),
            CloudToolCallAction.StageAssetCandidates =>
                await StoreCloudAssetCandidateResultAsync(
                    taskId,
                    call,
                    context,
                    cancellationToken),
            CloudToolCallAction.StageAssetCandidate =>
                await StoreCloudAssetCandidateResultAsync(
                    taskId,
                    call,
                    context,
                    cancellationToken),
            CloudToolCallAction.RequestUserInput =>
                await RecordCloudUserInputRequestAsync(
                    taskId,
                    call,
                    context,
                    cancellationToken),
            CloudToolCallAction.CreateEngineeringCodeDraft =>
                await CreateCloudEngineeringCodeDraftResultAsync(
                    taskId,
                    call,
                    context,
                    cancellationToken),
            CloudToolCallAction.VerifyDraftExport =>
                await ProcessCloudVerifyDraftExportAsync(
                    taskId,
                    project.ProjectFingerprint,
                    call,
                    project.ProjectPath,
                    context,
                    cancellationToken),
            _ => throw new InvalidDataException($"Cloud requested unsupported local action: {call.Action}")
        };
    }
}
