/*
 * Runs the runtime's cloud-backed tasks: semantic review of TIA tags, agent turns and their
 * resumption and cancellation, plan generation from a goal or a stored code draft, staging of
 * code-draft artifacts, and publishing of an ephemeral project context. Each public entry point
 * first takes an operation guard from EnterOperation. Most also require the cloud HTTP client and
 * an encrypted engineering transport before anything leaves the machine. Agent turns share one
 * cancellation source and an active task id, both set by BeginCloudTurn; starting a new turn
 * cancels the one before it. Resume and cancel locate a task by checkpoint files named from its
 * task id in the workspace folder.
 */
namespace Zenrerio.Client.App;

using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Diagnostics;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.Security;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

public sealed partial class ClientRuntime : IAsyncDisposable
{
    /// <summary>
    /// Reads the tag list through the worker, sends the usable tags to the cloud in one batch, and
    /// passes each prediction through the local SemanticReviewGate. Automatic execution is allowed
    /// only when the gate and the cloud both allow it.
    /// </summary>
    public async Task<IReadOnlyList<SemanticReviewResult>> RunSemanticReviewAsync()
    {
        using var operation = EnterOperation();
        if (_cloudHttpClient is null)
        {
            throw new InvalidOperationException("Cloud 客户端尚未初始化。");
        }

        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            _cloudHttpClient.BaseAddress,
            "TIA tag data and semantic review results");
        var taskId = NewTaskId();
        // The probe and the prediction request both use "semantic_" plus the new task id, so their
        // logs can be linked.
        var project = await ProbeProjectAsync("semantic_" + taskId, _shutdown.Token);
        var tagResult = await ExecuteWorkerCommandAsync(
            taskId,
            "semantic_tags",
            "tia.tag.list",
            new Dictionary<string, JsonElement>(),
            project.ProjectFingerprint,
            60,
            _shutdown.Token);
        // Stops here if the worker call did not succeed, so the cloud is never asked about a tag
        // list that was only partly read.
        EnsureWorkerSuccess(tagResult, "TIA 标签读取失败，无法进行语义审核。");

        // If the worker output has no tags, or every tag name is blank, the method returns an
        // empty list and makes no cloud call.
        var candidates = BuildSemanticCandidates(tagResult);
        if (candidates.Count == 0)
        {
            return [];
        }

        var cloud = new ZenrerioCloudClient(_cloudHttpClient, _settings.CreateIdentity(taskId));
        var engineering = new ZenrerioCloudEngineeringClient(cloud);
        using var response = await engineering.PredictSemanticBatchAsync(new
        {
            candidates,
            required_labels = new[] { "motor_mcc_standard" },
            task_id = "semantic_" + taskId,
        }, _shutdown.Token);

        // A missing or non-array "predictions" property is treated as a malformed response rather
        // than as zero results.
        if (!response.RootElement.TryGetProperty("predictions", out var predictions) || predictions.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Cloud semantic response did not contain predictions.");
        }

        // Builds a lookup over the candidates that were sent, used later to match each prediction
        // to one candidate. Every observation starts with user confirmation, signal binding and
        // active level all false, so none of those facts comes from the cloud.
        var candidateSafety = SemanticCandidateSafetyIndex.Create(candidates.Select(candidate => new SemanticCandidateObservation(
            candidate.GetProperty("candidate_id").GetString() ?? string.Empty,
            candidate.GetProperty("tag").GetString() ?? string.Empty,
            candidate.TryGetProperty("address", out var address) && address.ValueKind == JsonValueKind.String ? address.GetString() : null,
            UserConfirmed: false,
            SignalBindingPresent: false,
            ActiveLevelDeclared: false)));
        var reviews = new List<SemanticReviewResult>();
        foreach (var prediction in predictions.EnumerateArray())
        {
            // Predictions without a string tag are skipped, not rejected, so one bad entry does
            // not discard the whole batch.
            if (!prediction.TryGetProperty("tag", out var tagElement) || tagElement.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var tag = tagElement.GetString() ?? string.Empty;
            // Missing fields fall back to cautious defaults: category "unknown", confidence 0 and
            // risk "high". With these, a prediction that gives only a tag reaches the gate with no
            // confidence and the highest risk.
            var category = prediction.TryGetProperty("category", out var categoryElement) ? categoryElement.GetString() ?? "unknown" : "unknown";
            var confidence = prediction.TryGetProperty("confidence", out var confidenceElement) && confidenceElement.ValueKind == JsonValueKind.Number && confidenceElement.TryGetDouble(out var rawConfidence) ? rawConfidence : 0;
            var risk = prediction.TryGetProperty("risk_level", out var riskElement) ? riskElement.GetString() ?? "high" : "high";
            // Non-blank evidence strings are joined with a full-width semicolon. The same
            // separator splits them back into a list for the gate, with empty and padded entries
            // dropped.
            var evidence = prediction.TryGetProperty("evidence", out var evidenceElement) && evidenceElement.ValueKind == JsonValueKind.Array
                ? string.Join("；", evidenceElement.EnumerateArray().Select(value => value.GetString()).Where(value => !string.IsNullOrWhiteSpace(value)))
                : "Cloud 未提供确定性依据";
            // Counts as conflicting only when calibration.conflicting_categories is present as a
            // non-empty array. An empty array or a missing calibration object gives false.
            var conflicting = prediction.TryGetProperty("calibration", out var calibration)
                && calibration.TryGetProperty("conflicting_categories", out var conflicts)
                && conflicts.ValueKind == JsonValueKind.Array
                && conflicts.GetArrayLength() > 0;
            // The prediction is matched by its string candidate_id if it has one, otherwise by tag
            // alone.
            var candidateSafetyFacts = candidateSafety.Resolve(
                prediction.TryGetProperty("candidate_id", out var candidateId) && candidateId.ValueKind == JsonValueKind.String
                    ? candidateId.GetString()
                    : null,
                tag);
            // Only the gate input uses the clamped confidence and the lower-cased risk. The stored
            // result keeps the raw values, so a cloud confidence of 1.3 reaches the gate as 1 but
            // is reported as 1.3. The value 0.8 is passed as the gate's second argument.
            var decision = SemanticReviewGate.Evaluate(new SemanticPrediction(
                tag,
                category,
                Math.Clamp(confidence, 0, 1),
                risk.ToLowerInvariant(),
                conflicting,
                candidateSafetyFacts.AddressConflict,
                candidateSafetyFacts.ActiveLevelKnown,
                candidateSafetyFacts.DeviceBindingPresent,
                candidateSafetyFacts.UserConfirmed,
                evidence.Split('；', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                candidateSafetyFacts.CandidateBindingVerified),
                0.8);
            // The cloud flag counts only when it is the JSON literal true. A string such as "true"
            // or a missing property gives false.
            var rawAutoExecution = prediction.TryGetProperty("auto_execution_allowed", out var autoElement)
                && autoElement.ValueKind == JsonValueKind.True
                && autoElement.GetBoolean();
            reviews.Add(new SemanticReviewResult(tag, category, confidence, risk, evidence,
                decision.AutomaticExecutionAllowed && rawAutoExecution, decision.Reasons));
        }

        // Results that may run automatically come first, then all results are ordered by Signal
        // with ordinal comparison, so the order does not depend on culture.
        return reviews.OrderBy(item => item.AutomaticExecutionAllowed ? 0 : 1)
            .ThenBy(item => item.Signal, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Turns the worker's "tags" array into candidate JSON objects for the cloud. A null output, a
    /// missing key or a non-array value gives an empty list.
    /// </summary>
    private static IReadOnlyList<JsonElement> BuildSemanticCandidates(WorkerResult result)
    {
        if (result.Output is null || !result.Output.TryGetValue("tags", out var tags) || tags.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<JsonElement>();
        }

        return tags.EnumerateArray()
            .Select(tag =>
            {
                var table = tag.TryGetProperty("table", out var tableElement) ? tableElement.GetString() : null;
                var name = tag.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null;
                var dataType = tag.TryGetProperty("data_type", out var typeElement) ? typeElement.GetString() : null;
                var address = tag.TryGetProperty("logical_address", out var addressElement) ? addressElement.GetString() : null;
                var comment = tag.TryGetProperty("comment", out var commentElement) ? commentElement.GetString() : null;
                // candidate_id is "tag:" plus table plus ":" plus name, and a null part adds
                // nothing. For example, a tag named M1 with no table gets "tag::M1". The table is
                // also sent as the candidate's context.
                return JsonSerializer.SerializeToElement(new
                {
                    candidate_id = "tag:" + table + ":" + name,
                    tag = name ?? string.Empty,
                    comment,
                    address,
                    data_type = dataType,
                    context = table,
                });
            })
            .Where(tag => tag.TryGetProperty("tag", out var value) && !string.IsNullOrWhiteSpace(value.GetString()))
            .ToArray();
    }

    /// <summary>
    /// Starts a new agent turn for a goal. It validates the goal and the transport, probes the
    /// project, submits the capability manifest, builds context version 1 and records the task as
    /// WAITING_MODEL. It then hands the model request to the shared session loop with no
    /// checkpoint.
    /// </summary>
    public async Task<CloudAgentSessionResult> RunCloudAgentTurnAsync(string goal)
    {
        using var operation = EnterOperation();
        if (string.IsNullOrWhiteSpace(goal))
        {
            throw new InvalidOperationException("请输入工程需求。");
        }
        if (_cloudHttpClient is null)
        {
            throw new InvalidOperationException("Cloud 客户端尚未初始化。");
        }
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            _cloudHttpClient.BaseAddress,
            "TIA project context and tool results");
        // Besides requiring encryption, the goal text itself is checked against the cloud address
        // before it is placed in the request.
        ZenrerioCloudTransportSecurity.RequireSafeUserMessage(_cloudHttpClient.BaseAddress, goal);

        // One timestamp is captured and reused for the manifest, the context and both times of the
        // task record, so they all agree.
        var now = DateTimeOffset.UtcNow;
        var taskId = NewTaskId();
        // Any turn still running is cancelled here, before the probe, so this turn's work uses
        // only its own token.
        var cancellationToken = BeginCloudTurn(taskId);
        var identity = _settings.CreateIdentity(taskId);
        var cloud = new ZenrerioCloudClient(_cloudHttpClient, identity);
        var runtime = new ZenrerioCloudRuntimeClient(cloud);
        var project = await ProbeProjectAsync(taskId, cancellationToken);
        var manifest = await BuildAndSubmitCapabilityManifestAsync(taskId, project, cloud, now, cancellationToken);
        var context = await BuildOrLoadCloudContextAsync(taskId, project, now, version: 1, cancellationToken);
        await _workspace.SaveTaskAsync(
            new LocalTaskRecord(taskId, _settings.ProjectId, "WAITING_MODEL", context.Manifest.ContextVersion, now, now),
            cancellationToken);
        // The context and manifest references appear both at the top level and inside the context
        // object, and both copies come from the same values. Only capabilities that are in
        // CloudAgentReadCapabilities are advertised, each mapped to true. The idempotency key is
        // fixed to the first model turn of this task.
        var request = new
        {
            tenant_id = identity.TenantId,
            user_id = identity.UserId,
            project_id = identity.ProjectId,
            session_id = identity.SessionId,
            task_id = identity.TaskId,
            device_id = identity.DeviceId,
            context_version = context.Manifest.ContextVersion,
            context_ref = new { context_id = context.Manifest.ContextId, context_version = context.Manifest.ContextVersion, context_hash = context.ContextHash },
            capability_manifest_ref = new { manifest_id = manifest.ManifestId, manifest_hash = manifest.ManifestHash },
            goal,
            context = new
            {
                derived_from_event_id = project.ProjectFingerprint,
                project_summary = RedactProjectSummaryForCloud(project.Summary),
                context_hash = context.ContextHash,
                evidence_refs = BuildModelEvidenceReferences(context),
                context_ref = new { context_id = context.Manifest.ContextId, context_version = context.Manifest.ContextVersion, context_hash = context.ContextHash },
                capability_manifest_ref = new { manifest_id = manifest.ManifestId, manifest_hash = manifest.ManifestHash },
            },
            tools = BuildCloudToolDefinitions(),
            client_capabilities = project.Capabilities
                .Where(CloudAgentReadCapabilities.Contains)
                .ToDictionary(name => name, _ => (object)true, StringComparer.Ordinal),
            idempotency_key = taskId + ":turn_1:model",
        };
        return await RunCloudSessionCoreAsync(taskId, request, cloud, runtime, project.ProjectFingerprint, context, now, initialCheckpoint: null, cancellationToken);
    }

    /// <summary>
    /// Plan generation from free text. The shared core receives null for the draft and for its
    /// manifest.
    /// </summary>
    public async Task<LocalPlanRecord> GenerateEngineeringPlanAsync(string goal)
    {
        using var operation = EnterOperation();
        return await GenerateEngineeringPlanCoreAsync(goal, null, null);
    }

    public async Task<LocalPlanRecord> GenerateEngineeringPlanFromCodeDraftAsync(string draftId)
    {
        using var operation = EnterOperation();
        // Only drafts in the first 10000 returned for the current project are searched.
        // SingleOrDefault throws if two drafts share the id, and the ?? throw covers an id that is
        // not found.
        ArgumentException.ThrowIfNullOrWhiteSpace(draftId);
        var draft = (await _workspace.GetEngineeringCodeDraftsAsync(_settings.ProjectId, 10000, _shutdown.Token))
            .SingleOrDefault(item => string.Equals(item.DraftId, draftId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException($"代码草稿 {draftId} 不存在或不属于当前 Project。");
        EngineeringCodeDraftManifest manifest;
        // A manifest that deserializes to null is turned into a JsonException so it is handled
        // like unparseable JSON. Both that and an unsupported type surface as
        // InvalidDataException. Other exceptions pass through unchanged.
        try
        {
            manifest = JsonSerializer.Deserialize<EngineeringCodeDraftManifest>(draft.ManifestJson, ZenrerioJson.SerializerOptions)
                ?? throw new JsonException("Code draft Manifest is empty.");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            throw new InvalidDataException("代码草稿 Manifest 无法解析，不能生成 Plan。", exception);
        }
        return await GenerateEngineeringPlanCoreAsync(null, draft, manifest);
    }

    /// <summary>
    /// Uploads each prepared artifact with a binding to the plan, context, target, TIA runtime and
    /// project fingerprint, then checks what the cloud reports as delivered. On success it returns
    /// the ids of all artifacts. On any failure it deletes every artifact it tried and rethrows.
    /// </summary>
    private async Task<IReadOnlyList<string>> StageCodeDraftArtifactsAsync(
        EngineeringCodeDraftPlanPreparation preparation,
        EngineeringPlan plan,
        ZenrerioCloudClient cloud,
        string projectFingerprint,
        TiaRuntimeDescriptor runtime,
        CancellationToken cancellationToken)
    {
        var delivery = new ZenrerioArtifactDeliveryClient(cloud);
        var attempted = new List<string>(preparation.Artifacts.Count);
        try
        {
            foreach (var source in preparation.Artifacts)
            {
                // The id is recorded before the upload starts, so an artifact that failed partway
                // is still included in the cleanup.
                attempted.Add(source.Reference.ArtifactId);
                // The whole file is read into memory and uploaded in one payload, with its
                // expected hash and size taken from the preparation.
                var payload = await File.ReadAllBytesAsync(source.FilePath, cancellationToken);
                // Artifacts are stored as task-ephemeral and requested to expire in 1800 seconds,
                // or 30 minutes.
                var delivered = await delivery.UploadAndFinalizeAsync(new ArtifactUploadSessionRequest
                {
                    ArtifactId = source.Reference.ArtifactId,
                    ArtifactType = source.DeliveryType,
                    SchemaVersion = source.Reference.SchemaVersion,
                    ExpectedContentHash = source.Reference.ContentHash,
                    ExpectedSizeBytes = source.SizeBytes,
                    ContentType = source.ContentType,
                    StorageScope = CloudArtifactStorageScope.TaskEphemeral,
                    Binding = new ArtifactExecutionBinding
                    {
                        PlanId = plan.PlanId, PlanVersion = plan.PlanVersion, PlanHash = plan.PlanHash,
                        ContextRef = plan.ContextRef,
                        Target = new CloudArtifactTarget(Enum.Parse<CloudEngineeringObjectType>(source.Reference.Target.ObjectType.ToString()), source.Reference.Target.ObjectId),
                        TiaRuntime = runtime, ProjectFingerprint = projectFingerprint,
                    },
                    ExpiresInSeconds = 1800,
                }, payload, cancellationToken);
                // Each delivered artifact is validated right after its upload, so a mismatch stops
                // before any later artifact is uploaded.
                EngineeringCodeDraftPlanBuilder.ValidateDeliveredArtifact(source, delivered, cloud.Identity, plan, projectFingerprint, runtime);
            }
            return attempted;
        }
        catch
        {
            // Cleanup uses CancellationToken.None, so the deletes still run when the failure was
            // itself a cancellation. The bare throw keeps the original exception and its stack.
            await DeleteStagedArtifactsAsync(cloud, attempted, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Deletes each distinct id once, using ordinal comparison. Every delete failure is swallowed,
    /// so one failed delete does not stop the rest, and the caller's own exception is never
    /// replaced.
    /// </summary>
    private static async Task DeleteStagedArtifactsAsync(
        ZenrerioCloudClient cloud,
        IEnumerable<string> artifactIds,
        CancellationToken cancellationToken)
    {
        var delivery = new ZenrerioArtifactDeliveryClient(cloud);
        foreach (var artifactId in artifactIds.Distinct(StringComparer.Ordinal))
        {
            try { await delivery.DeleteArtifactAsync(artifactId, cancellationToken); }
            catch { }
        }
    }

    /// <summary>
    /// Builds the local context, uploads the redacted project summary as one confidential artifact
    /// of an ephemeral cloud context that lives 1800 seconds, and takes the context hash from the
    /// manifest the cloud returns.
    /// </summary>
    private async Task<ComputedLocalContext> PublishCloudContextAsync(
        string taskId,
        ProjectProbe project,
        ZenrerioCloudClient cloud,
        DateTimeOffset now,
        int version,
        CancellationToken cancellationToken)
    {
        var local = await BuildContextAsync(taskId, project, now, version, cancellationToken);
        var payload = JsonSerializer.Serialize(RedactProjectSummaryForCloud(project.Summary), ZenrerioJson.SerializerOptions);
        var artifactId = "tia-project-summary-" + taskId;
        // The content hash is taken over the UTF-8 bytes of the same serialized string that is
        // sent as the payload, so both sides hash identical bytes.
        var contentHash = HashBytes(Encoding.UTF8.GetBytes(payload));
        var target = new { object_id = _settings.ProjectId, source = "tia_worker_probe" };
        var response = await new ZenrerioCloudEngineeringClient(cloud).CreateEphemeralContextAsync(new
        {
            tenant_id = _settings.TenantId,
            user_id = _settings.UserId,
            project_id = _settings.ProjectId,
            session_id = _settings.SessionId,
            task_id = taskId,
            context_id = local.Manifest.ContextId,
            context_version = local.Manifest.ContextVersion,
            ttl_seconds = 1800,
            artifacts = new[]
            {
                new
                {
                    artifact_id = artifactId,
                    content_hash = contentHash,
                    source_version = version,
                    target,
                    payload,
                    sensitivity = "CONFIDENTIAL",
                },
            },
            unavailable_sources = new[]
            {
                new
                {
                    // The same artifact id, hash and version are also listed as an unavailable
                    // source with reason EPHEMERAL_CLOUD, together with the tenant, project and
                    // object type.
                    artifact_id = artifactId,
                    tenant_id = _settings.TenantId,
                    project_id = _settings.ProjectId,
                    object_type = "TIA_PROJECT",
                    reason_code = "EPHEMERAL_CLOUD",
                    content_hash = contentHash,
                    source_version = version,
                    target,
                    sensitivity = "CONFIDENTIAL",
                },
            },
            provenance = new
            {
                derived_from_event_id = "client_tia_worker_probe",
                tia_project_fingerprint = project.ProjectFingerprint,
            },
        }, cancellationToken);
        try
        {
            // A response without "manifest" is rejected. The finally block still disposes the
            // response document.
            if (!response.RootElement.TryGetProperty("manifest", out var manifest))
            {
                throw new InvalidDataException("Cloud Context response did not contain a manifest.");
            }
            // The returned record is a copy of the local context whose ContextHash is the
            // canonical SHA-256 of the cloud manifest, with nothing excluded. PersistContextAsync
            // is given the local record, not this copy.
            var published = local with { ContextHash = ZenrerioJson.CanonicalSha256(manifest, Array.Empty<string>()) };
            await PersistContextAsync(taskId, local, cancellationToken);
            return published;
        }
        finally { response?.Dispose(); }
    }

    /// <summary>
    /// Continues a cloud task from its local checkpoint. The checkpoint must exist and must not
    /// have been recorded against a different TIA project.
    /// </summary>
    public async Task<CloudAgentSessionResult> ResumeCloudTaskAsync(string taskId, string goal)
    {
        using var operation = EnterOperation();
        if (string.IsNullOrWhiteSpace(taskId))
        {
            throw new ArgumentException("Task ID is required.", nameof(taskId));
        }
        if (string.IsNullOrWhiteSpace(goal))
        {
            throw new InvalidOperationException("请输入工程需求。");
        }
        if (_cloudHttpClient is null)
        {
            throw new InvalidOperationException("Cloud 客户端尚未初始化。");
        }
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            _cloudHttpClient.BaseAddress,
            "TIA project context and tool results");
        // Only the "cloud-" checkpoint is read here. The "agent-" file name is used only by
        // cancellation.
        var checkpointPath = Path.Combine(WorkspacePath, "cloud-" + taskId + "-checkpoint.json");
        if (!File.Exists(checkpointPath))
        {
            throw new FileNotFoundException("未找到该 Cloud Task 的本地恢复检查点。", checkpointPath);
        }
        var checkpoint = ReadCloudCheckpoint(checkpointPath, taskId);

        var now = DateTimeOffset.UtcNow;
        var identity = _settings.CreateIdentity(taskId);
        var cancellationToken = BeginCloudTurn(taskId);
        var cloud = new ZenrerioCloudClient(_cloudHttpClient, identity);
        var runtime = new ZenrerioCloudRuntimeClient(cloud);
        var project = await ProbeProjectAsync(taskId, cancellationToken);
        // The check applies only when the checkpoint holds a fingerprint. A blank fingerprint
        // allows resuming on any project.
        if (!string.IsNullOrWhiteSpace(checkpoint.ProjectFingerprint)
            && !string.Equals(checkpoint.ProjectFingerprint, project.ProjectFingerprint, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("TIA 工程指纹已变化，不能在当前工程上自动恢复 Cloud Task。");
        }
        var manifest = await BuildAndSubmitCapabilityManifestAsync(taskId, project, cloud, now, cancellationToken);
        var context = await BuildOrLoadCloudContextAsync(
            taskId,
            project,
            now,
            Math.Max(1, checkpoint.ContextVersion),
            cancellationToken);
        // Built the same way as the request for a new turn, including the first-turn idempotency
        // key. The checkpoint goes to the session loop separately.
        var request = new
        {
            tenant_id = identity.TenantId,
            user_id = identity.UserId,
            project_id = identity.ProjectId,
            session_id = identity.SessionId,
            task_id = identity.TaskId,
            device_id = identity.DeviceId,
            context_version = context.Manifest.ContextVersion,
            context_ref = new { context_id = context.Manifest.ContextId, context_version = context.Manifest.ContextVersion, context_hash = context.ContextHash },
            capability_manifest_ref = new { manifest_id = manifest.ManifestId, manifest_hash = manifest.ManifestHash },
            goal,
            context = new
            {
                derived_from_event_id = project.ProjectFingerprint,
                project_summary = RedactProjectSummaryForCloud(project.Summary),
                context_hash = context.ContextHash,
                evidence_refs = BuildModelEvidenceReferences(context),
                context_ref = new { context_id = context.Manifest.ContextId, context_version = context.Manifest.ContextVersion, context_hash = context.ContextHash },
                capability_manifest_ref = new { manifest_id = manifest.ManifestId, manifest_hash = manifest.ManifestHash },
            },
            tools = BuildCloudToolDefinitions(),
            client_capabilities = project.Capabilities
                .Where(CloudAgentReadCapabilities.Contains)
                .ToDictionary(name => name, _ => (object)true, StringComparer.Ordinal),
            idempotency_key = taskId + ":turn_1:model",
        };
        return await RunCloudSessionCoreAsync(taskId, request, cloud, runtime, project.ProjectFingerprint, context, now, checkpoint, cancellationToken);
    }

    /// <summary>
    /// Asks the cloud to cancel the model response named in the task's checkpoint, stops the local
    /// turn if it belongs to this task, and then deletes both checkpoint files.
    /// </summary>
    public async Task<CancelModelResponse> CancelCloudTaskAsync(string taskId)
    {
        using var operation = EnterOperation();
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        if (_cloudHttpClient is null)
        {
            throw new InvalidOperationException("Cloud 客户端尚未初始化。");
        }
        var cloudCheckpointPath = Path.Combine(WorkspacePath, "cloud-" + taskId + "-checkpoint.json");
        var agentCheckpointPath = Path.Combine(WorkspacePath, "agent-" + taskId + "-checkpoint.json");
        // The agent checkpoint is preferred when both exist. With neither, the cancel request is
        // sent with a null response id.
        var checkpointPath = File.Exists(agentCheckpointPath) ? agentCheckpointPath : cloudCheckpointPath;
        string? responseId = null;
        if (File.Exists(checkpointPath))
        {
            responseId = ReadCloudCheckpoint(checkpointPath, taskId).LastResponseId;
        }
        var cloud = new ZenrerioCloudClient(_cloudHttpClient, _settings.CreateIdentity(taskId));
        // The cloud call runs first and uses the shutdown token, not the turn token. If it throws,
        // the local turn is not cancelled and the checkpoints remain.
        var cancelled = await new ZenrerioCloudRuntimeClient(cloud).CancelModelAsync(
            new CancelModelRequest { ResponseId = responseId, Reason = "user_cancelled" },
            _shutdown.Token);
        // Only the matching active task is cancelled. Cancelling some other task leaves the
        // running turn alone.
        if (string.Equals(_activeCloudTaskId, taskId, StringComparison.Ordinal))
        {
            _cloudTurnCancellation?.Cancel();
            _activeCloudTaskId = null;
        }
        TryDeleteCheckpoint(agentCheckpointPath);
        TryDeleteCheckpoint(cloudCheckpointPath);
        return cancelled;
    }

    /// <summary>
    /// Allows one agent turn at a time. The previous source is cancelled and disposed, and a new
    /// one linked to shutdown is made, so application shutdown also cancels the turn.
    /// </summary>
    private CancellationToken BeginCloudTurn(string taskId)
    {
        _cloudTurnCancellation?.Cancel();
        _cloudTurnCancellation?.Dispose();
        _cloudTurnCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        _activeCloudTaskId = taskId;
        return _cloudTurnCancellation.Token;
    }
}
