using System.Buffers.Binary;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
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

/// <summary>
/// Coordinates local workspace recovery, agent orchestration, signed cloud transport,
/// and out-of-process worker execution without touching Siemens TIA APIs in the UI host.
/// </summary>
public sealed partial class ClientRuntime : IAsyncDisposable
{
    public async Task<string> ExportDiagnosticsAsync()
    {
        // Holding the operation scope for the whole export ties it to the runtime's operation
        // tracking until the bundle is written.
        using var operation = EnterOperation();
        // The UTC timestamp in the file name is to the second, so two exports within the same
        // second target the same path.
        var bundlePath = Path.Combine(
            WorkspacePath,
            "diagnostics",
            $"zenrerio-diagnostics-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip");
        // The exporter is given the shutdown token, so closing the client can cancel an export
        // that is still in progress.
        return await new DiagnosticBundleExporter().ExportAsync(
            bundlePath,
            _auditLog.Path,
            new Dictionary<string, object>
            {
                ["worker_mode"] = "Real",
                ["cloud_endpoint"] = _settings.CloudEndpoint,
                ["project_path"] = string.IsNullOrWhiteSpace(_settings.ProjectPath) ? "(not configured)" : _settings.ProjectPath,
                ["database_recovery_status"] = _databaseRecoveryStatus,
                ["agent_conversation_retention_days"] = _settings.AgentConversationRetentionDays
            },
            _shutdown.Token);
    }

    private async Task<LocalPlanRecord> PersistDocumentsAndCreateAsync(
        EngineeringCodeDraftManifest codeDraftManifest,
        LocalEngineeringCodeDraftRecord codeDraft,
        string requestedGoal)
    {
        ArgumentNullException.ThrowIfNull(codeDraftManifest);
        ArgumentNullException.ThrowIfNull(codeDraft);
        var observedAtUtc = DateTimeOffset.UtcNow;
        // Each call generates new operation, request and idempotency identifiers. Retrying by
        // calling this method again therefore sends a distinct create request, not a deduplicated
        // one.
        var clientOperationId = $"op-{Guid.NewGuid():N}";
        var clientRequestId = $"local-{Guid.NewGuid():N}";
        var idempotencyKey = $"local-create-{Guid.NewGuid():N}";
        var identity = new ZenrerioRequestIdentity(clientOperationId, clientRequestId, idempotencyKey);
        var cloud = new ZenrerioCloudClient(_settings.CloudEndpoint);
        // The probe is refreshed before planning, so the capability manifest and installation path
        // reflect the current state and not a cached one.
        var probe = await RefreshProbeForExecutionAsync();
        var capabilityManifest = probe.ToCapabilityManifest() with
        {
            PolicyVersion = _settings.PolicyVersion
        };
        // Graph options are always built in Simulation mode here. That mode is what gets reported
        // as worker_mode in the request metadata.
        var clientOptions = TiaGraphOptionsFactory.FromSettings(_settings, ClientExecutionMode.Simulation);
        var graphBuilder = new TiaGraphBuilder(clientOptions, _stateStore);
        var localContext = await graphBuilder.ComputeContextAsync(capabilityManifest, requestedGoal, _shutdown.Token);
        var runtime = TiaRuntimeDescriptorFactory.Create(
            _settings.TiaMajorVersion,
            _settings.CapabilityProfile,
            _settings.OpennessRequired,
            probe.InstallationPath,
            clientOptions.SerializerToolPath);
        var codeDraftPlanPreparation = new EngineeringCodeDraftPlanningIntentCompiler().Build(
            codeDraftManifest.TargetArtifactIds.Select(_stateStore.LoadArtifact).ToArray(),
            requestedGoal);
        var planningIntents = CloudPlanningIntentSet.Compose(
            localContext.PlanningIntents,
            codeDraftPlanPreparation.PlanningIntents);
        // The intent hash is captured once, so the evidence coverage and the saved record use the
        // same value.
        var intentSnapshotHash = planningIntents.Hash;
        // Artifacts are loaded a second time for the evidence coverage. These are separate array
        // instances from those passed to the intent compiler.
        var datasets = codeDraftManifest.TargetArtifactIds.Select(_stateStore.LoadArtifact).ToArray();
        var blockingConditions = new List<string>();
        if (!codeDraftPlanPreparation.IsPlanningReady)
        {
            // When the draft is not planning-ready, BlockedReason is taken as non-null and becomes
            // a blocking condition. The plan is still sent to the cloud rather than stopping here.
            blockingConditions.Add(codeDraftPlanPreparation.BlockedReason!);
        }

        // Without Openness the request still goes out, but it carries a blocking condition that
        // keeps it from mutation planning.
        if (!capabilityManifest.HasOpenness)
        {
            blockingConditions.Add("A capability-complete signed Client Worker Transport is required before runtime mutation planning.");
        }

        try
        {
            // A fresh workspace is created on every call, so a retried or failed request still
            // leaves a new "code-draft" workspace behind.
            var document = await cloud.CreatePlanAsync(new PlanCreateRequest(
                _stateStore.CreateWorkspace("code-draft").WorkspaceId,
                planningIntents.Intents.Select(static intent => intent.IntentType).ToArray(),
                new[] { "Unresolved-engineering-code-draft-planning" },
                blockingConditions.ToArray(),
                LocalEngineeringCodeDraftPlanFactory.CreateEvidenceCoverage(
                    codeDraftManifest,
                    intentSnapshotHash,
                    capabilityManifest.DatabaseSnapshotHash,
                    datasets),
                runtime,
                capabilityManifest,
                requestedGoal,
                planningIntents.Intents.Select(static intent => intent.IntentType).ToArray(),
                Array.Empty<string>(),
                blockingConditions.ToArray(),
                new[]
                {
                    "code-draft-source-files",
                    "source-tag-list",
                    "code-draft-copy-identities"
                },
                new Dictionary<string, string>
                {
                    ["project_path"] = probe.IsConfigured && File.Exists(probe.ProjectPath) ? probe.ProjectPath : _settings.ProjectPath,
                    ["worker_mode"] = clientOptions.ExecutionMode.ToString()
                },
                planningIntents,
                new EngineeringPlanStep[codeDraftPlanPreparation.Plan.Steps.Length].ToList(),
                identity,
                new SignedEvidenceBundleDescriptor(
                    "source-evidence",
                    localContext.WorkspaceIntegrityHash,
                    codeDraftManifest.ManifestHash,
                    "SHA-256",
                    codeDraftManifest.TargetArtifactIds.Concat(new[] { "source-tag-list", "code-draft-source-files" }).ToArray(),
                    _settings.StorageRegion),
                localContext.WorkspaceIntegrityHash));

            // The saved plan record's project path repeats the fallback used in the request
            // metadata, so the local record and the cloud plan name the same project. The snapshot
            // hash falls back from the capability manifest to the runtime's database snapshot
            // hash, then to its capability hash.
            return _stateStore.SavePlan(new LocalPlanRecord(
                document.PlanId,
                document.Version,
                document.PlanHash,
                identity.CloudOperationId,
                probe.IsConfigured && File.Exists(probe.ProjectPath) ? probe.ProjectPath : _settings.ProjectPath,
                capabilityManifest.DatabaseSnapshotHash ?? runtime.DatabaseSnapshotHash ?? runtime.CapabilityHash,
                localContext.PolicyHash,
                localContext.WorkspaceIntegrityHash,
                document.EvidenceCoverageHash,
                EncodeCapabilityManifest(capabilityManifest),
                intentSnapshotHash,
                document));
        }
        catch (Exception exception)
        {
            // Failures are recorded in the audit log with the requested goal and exception
            // message, then rethrown unchanged so the caller still sees the original error.
            _stateStore.AddAudit(_settings.ClientId, "PlanCreationFailed", probe.ProjectPath, $"{requestedGoal} {exception.Message}");
            throw;
        }
    }
}
