/*
 * Generates an engineering plan through the cloud, then checks it locally before handing it back.
 * The flow starts with input and transport checks. It then probes the TIA project, publishes a
 * capability manifest and project context, and asks the cloud to resolve compatibility for the
 * required capabilities and artifact schemas. It records the resulting binding and requests the
 * plan, staging code-draft artifacts when a draft drives the request. The plan and task are saved
 * as a candidate, validated locally, and the validation receipt is sent back. Any failure after
 * the plan arrives marks the saved records rejected and deletes staged artifacts before
 * rethrowing.
 */
using System.IO;
using System.Linq;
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
    /// <summary>
    /// Returns the saved CANDIDATE plan only when local validation passes; every other outcome ends
    /// in an exception.
    /// </summary>
    private async Task<LocalPlanRecord> GenerateEngineeringPlanCoreAsync(
        string? requestedGoal,
        LocalEngineeringCodeDraftRecord? codeDraft,
        EngineeringCodeDraftManifest? codeDraftManifest,
        bool resumeExisting = false,
        bool abandonExisting = false,
        string resumptionIntentVersion = "")
    {
        // A code draft and its manifest must come together; supplying exactly one of them is
        // rejected.
        if ((codeDraft is null) != (codeDraftManifest is null))
        {
            throw new InvalidOperationException("Code draft Plan input is incomplete.");
        }
        // A free-text goal is required only without a draft, because a draft supplies its own goal
        // further down.
        if (codeDraft is null && string.IsNullOrWhiteSpace(requestedGoal))
            throw new InvalidOperationException("请输入工程需求。");
        if (_cloudHttpClient is null)
            throw new InvalidOperationException("Cloud 客户端尚未初始化。");
        // Runs before any project data is probed or sent, so an unsuitable cloud address stops the
        // call with nothing published.
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            _cloudHttpClient.BaseAddress,
            "TIA project context and engineering plans");
        // Only the free-text goal goes through the user-message check; the draft path never sends
        // requestedGoal.
        if (codeDraft is null)
        {
            ZenrerioCloudTransportSecurity.RequireSafeUserMessage(
                _cloudHttpClient.BaseAddress,
                requestedGoal);
        }
        // This single timestamp is reused for the manifest, context, plan record, task timestamps
        // and audit event.
        var now = DateTimeOffset.UtcNow;
        // Each call gets a fresh task id, and the identity and cloud client below are scoped to
        // it.
        var taskId = NewTaskId();
        var identity = _settings.CreateIdentity(taskId);
        var cloud = new ZenrerioCloudClient(_cloudHttpClient, identity);

        // The probe supplies the runtime, project fingerprint and capabilities used by every later
        // step.
        var probe = await ProbeProjectAsync(taskId, _shutdown.Token);
        var manifest = await BuildAndSubmitCapabilityManifestAsync(
            taskId,
            probe,
            cloud,
            now,
            _shutdown.Token);
        // The context is published with version 1.
        var context = await PublishCloudContextAsync(taskId, probe, cloud, now, 1, _shutdown.Token);
        var runtime = probe.Runtime
            ?? throw new InvalidOperationException("TIA Runtime is required to generate an Engineering Plan.");
        var plannerRuntime = BuildTiaRuntimeDescriptor(runtime);
        var codeDraftPlan = codeDraft is null
            ? null
            : EngineeringCodeDraftPlanBuilder.Build(
                taskId,
                runtime.MajorVersion,
                codeDraft,
                codeDraftManifest);
        // A draft's goal takes priority; otherwise requestedGoal is non-null here because of the
        // earlier check.
        var goal = codeDraftPlan?.Goal ?? requestedGoal.Trim();
        var planningIntents = codeDraftPlan?.Planning
            ?? ZenrerioCloudPlanningIntentBuilder.Build(goal);
        // Artifact references exist only for drafts, so the free-text path sends an empty list.
        var artifacts = codeDraftPlan?.Artifacts
            .Select(static item => item.Reference)
            .ToArray()
            ?? [];
        var capabilities = planningIntents.RequiredCapabilities;
        // Each required capability is requested with the range ">=1.0.0". Distinct removes
        // repeated artifact-type/schema-version pairs because anonymous types compare by value.
        // The JSON response is disposed when the method ends.
        using var compatibility = await new ZenrerioCloudEngineeringClient(cloud).ResolveCompatibilityAsync(
            new
            {
                SchemaVersion = ContractVersions.EngineeringV1,
                ManifestId = manifest.ManifestId,
                ManifestHash = manifest.ManifestHash,
                RequiredCapabilities = capabilities
                    .Select(name => new { Name = name, VersionRange = ">=1.0.0" })
                    .ToArray(),
                ArtifactSchemas = artifacts
                    .Select(item => new
                    {
                        ArtifactType = item.ArtifactType,
                        SchemaVersion = item.SchemaVersion,
                    })
                    .Distinct()
                    .ToArray(),
            }, _shutdown.Token);
        var resolution = compatibility.RootElement;
        // Only a literal JSON true counts as compatible; a missing, false or non-boolean value is
        // treated as a rejection.
        if (!resolution.TryGetProperty("compatible", out var compatible) ||
            compatible.ValueKind != System.Text.Json.JsonValueKind.True)
        {
            // Up to three blocker fields are copied as raw JSON into the message, with a fixed
            // fallback when none are present.
            var blockers = new List<string>();
            foreach (var name in new[] { "missing_capabilities", "artifact_schema_mismatches", "warnings" })
            {
                if (resolution.TryGetProperty(name, out var value))
                    blockers.Add($"{name}={value.GetRawText()}");
            }
            var detail = blockers.Count == 0 ? "Cloud did not provide blocker details." : string.Join("; ", blockers);
            throw new InvalidOperationException(
                $"Cloud Compatibility Resolution rejected the requested Plan capabilities: {detail}");
        }
        // Both the resolution id and hash must be present, since the plan request and validation
        // below reference them.
        if (!resolution.TryGetProperty("resolution_id", out var resolutionId) ||
            !resolution.TryGetProperty("resolution_hash", out var resolutionHash))
        {
            throw new InvalidDataException("Cloud compatibility response did not include a Resolution reference.");
        }
        // GetString yields null only for a JSON null; a non-string value throws from the JSON
        // library instead.
        var resolutionIdText = resolutionId.GetString()
            ?? throw new InvalidDataException("Compatibility resolution_id is empty.");
        var resolutionHashText = resolutionHash.GetString()
            ?? throw new InvalidDataException("Compatibility resolution_hash is empty.");
        // The binding is saved before the plan is requested. It ties task, context hash, canonical
        // manifest hash, capability manifest, resolution and fingerprint together.
        await PersistPlanBindingAsync(
            new PlanBinding(
                taskId,
                context.Manifest.ContextId,
                context.Manifest.ContextVersion,
                context.ContextHash,
                ZenrerioJson.CanonicalSha256(context.Manifest),
                manifest.ManifestId,
                manifest.ManifestHash,
                resolutionIdText,
                resolutionHashText,
                probe.ProjectFingerprint),
            _shutdown.Token);
        // The request asks for a 1800-second (30 minute) expiry, at most 3 repair rounds, and 1
        // round on the same error.
        var request = new PlanGenerateRequest
        {
            TenantId = identity.TenantId,
            UserId = identity.UserId,
            ProjectId = identity.ProjectId,
            SessionId = identity.SessionId,
            TaskId = identity.TaskId,
            DeviceId = identity.DeviceId,
            Goal = goal,
            ContextRef = new ContextReference(
                context.Manifest.ContextId,
                context.Manifest.ContextVersion,
                context.ContextHash),
            CapabilityManifestRef = new CapabilityManifestReference(manifest.ManifestId, manifest.ManifestHash),
            CompatibilityResolutionRef = new CompatibilityResolutionReference(
                resolutionIdText,
                resolutionHashText),
            StepIntents = planningIntents.StepIntents,
            Artifacts = artifacts,
            Preconditions = codeDraftPlan?.Preconditions ?? [],
            Postconditions = codeDraftPlan?.Postconditions ?? [],
            ExpiresInSeconds = 1800,
            MaxRepairRounds = 3,
            MaxSameErrorRounds = 1,
            ModelProvider = "client-cloud-planner",
            ModelVersion = "planner-v1",
            PromptVersion = "engineering-plan-v1",
            PolicyVersion = "client-policy-v1",
        };
        // No artifacts are staged and no record is stored yet, so the catch below knows how much
        // to undo.
        var planDocument = await new ZenrerioCloudEngineeringClient(cloud).GeneratePlanAsync(request, _shutdown.Token);
        IReadOnlyList<string> stagedArtifactIds = [];
        LocalPlanRecord? stored = null;
        try
        {
            if (codeDraftPlan is not null)
            {
                // The echo check runs before staging so that a plan which does not match the draft
                // never uploads artifacts.
                EngineeringCodeDraftPlanBuilder.ValidatePlanEcho(
                    codeDraftPlan,
                    planDocument.Plan);
                stagedArtifactIds = await StageCodeDraftArtifactsAsync(
                    codeDraftPlan,
                    planDocument.Plan,
                    cloud,
                    probe.ProjectFingerprint,
                    plannerRuntime,
                    _shutdown.Token);
            }
            var planJson = JsonSerializer.Serialize(
                planDocument.Plan,
                ZenrerioJson.SerializerOptions);
            // The plan starts as CANDIDATE and is only downgraded by the catch block.
            stored = new LocalPlanRecord(
                planDocument.Plan.PlanId,
                taskId,
                planDocument.Plan.PlanVersion,
                planDocument.Plan.PlanHash,
                planJson,
                "CANDIDATE",
                now);
            // The task is saved in PLAN_REVIEW before the plan, with both created and updated
            // times set to now.
            await _workspace.SaveTaskAsync(
                new LocalTaskRecord(
                    taskId,
                    _settings.ProjectId,
                    "PLAN_REVIEW",
                    context.Manifest.ContextVersion,
                    now,
                    now),
                _shutdown.Token);
            await _workspace.SavePlanAsync(stored, _shutdown.Token);
            // Preconditions and postconditions are observed against the same fingerprint, context
            // version and capabilities the plan was generated for.
            var conditionObservations = await ObservePlanConditionsAsync(
                planDocument.Plan,
                probe.ProjectFingerprint,
                context.Manifest.ContextVersion,
                probe.Capabilities,
                _shutdown.Token);
            // The binding is rebuilt with the same values that were persisted, so validation
            // compares the plan against exactly what was recorded.
            var validation = ValidateLocalPlan(
                stored,
                probe.ProjectFingerprint,
                probe.Capabilities,
                conditionObservations,
                new PlanBinding(
                    taskId,
                    context.Manifest.ContextId,
                    context.Manifest.ContextVersion,
                    context.ContextHash,
                    ZenrerioJson.CanonicalSha256(context.Manifest),
                    manifest.ManifestId,
                    manifest.ManifestHash,
                    resolutionIdText,
                    resolutionHashText,
                    probe.ProjectFingerprint));
            // The receipt id is derived from the task id. The known artifact ids form an ordinal
            // set taken from the returned plan.
            var validationReceipt = validation.ToContract(
                $"validation_{taskId}",
                planDocument.Plan,
                new PlanValidationContext(
                    _settings.TenantId,
                    _settings.ProjectId,
                    taskId,
                    probe.ProjectFingerprint,
                    context.Manifest.ContextVersion,
                    context.ContextHash,
                    manifest.ManifestId,
                    manifest.ManifestHash,
                    probe.Capabilities,
                    DateTimeOffset.UtcNow,
                    _settings.UserId,
                    _settings.SessionId,
                    resolutionIdText,
                    resolutionHashText,
                    planDocument.Plan.Artifacts.Select(static item => item.ArtifactId).ToHashSet(StringComparer.Ordinal)));
            // The receipt is submitted whether or not validation passed, so the cloud also learns
            // of rejections.
            await new ZenrerioCloudEngineeringClient(cloud).SubmitPlanValidationAsync(
                planDocument.Plan.PlanId,
                validationReceipt,
                _shutdown.Token);
            // An invalid plan is logged at WARNING. artifact_count is 0 unless draft artifacts
            // were staged.
            await _auditLog.AppendAsync(
                new AuditEvent(
                    now,
                    validation.IsValid ? "INFO" : "WARNING",
                    "plan.received",
                    taskId,
                    stored.PlanId,
                    StepId: null,
                    Metadata: new Dictionary<string, object?>
                    {
                        ["validation_decision"] = validation.Decision.ToString(),
                        ["project_fingerprint"] = probe.ProjectFingerprint,
                        ["manifest_id"] = manifest.ManifestId,
                        ["resolution_id"] = resolutionIdText,
                        ["code_draft_id"] = codeDraft?.DraftId,
                        ["artifact_count"] = stagedArtifactIds.Count,
                    }),
                _shutdown.Token);
            // The throw comes after the receipt and audit entry, and it lands in the catch below,
            // which marks the records rejected.
            if (!validation.IsValid)
            {
                throw new InvalidOperationException(
                    $"Cloud Plan 未通过本地校验：{string.Join("；", validation.Issues.Select(issue => issue.Message))}");
            }
            return stored;
        }
        catch (Exception)
        {
            // The records are marked REJECTED with CancellationToken.None so this still runs after
            // shutdown cancellation. Errors are swallowed so the original exception is the one
            // rethrown.
            if (stored is not null)
            {
                try
                {
                    await _workspace.SavePlanAsync(
                        stored with { Status = "REJECTED" },
                        CancellationToken.None);
                    await _workspace.SaveTaskAsync(
                        new LocalTaskRecord(
                            taskId,
                            _settings.ProjectId,
                            "PLAN_REJECTED",
                            context.Manifest.ContextVersion,
                            now,
                            DateTimeOffset.UtcNow),
                        CancellationToken.None);
                }
                catch
                {
                }
            }
            // Staged artifacts are removed on any failure that happens after staging, again
            // ignoring the shutdown token.
            if (stagedArtifactIds.Count > 0)
            {
                await DeleteStagedArtifactsAsync(
                    cloud,
                    stagedArtifactIds,
                    CancellationToken.None);
            }
            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }
    }
}
