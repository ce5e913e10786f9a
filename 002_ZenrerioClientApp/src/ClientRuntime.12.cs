using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.Security;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime : IAsyncDisposable
{
    private async Task<ClientCapabilityManifest> BuildManifestAsync(
        ProjectProbe? project,
        DateTimeOffset now,
        ZenrerioCloudClient? cloud,
        CancellationToken cancellationToken,
        string? taskId = null)
    {
        IReadOnlyList<KnowledgeScopeStatus> knowledge =
            SafeKnowledgeScopes(project, now, cloud is not null, StartsWithTiaPortalExternalApi(_settings.TiaPortalExternalApiPath));
        CapabilitySupport[] knowledgeSupport = knowledge.Select(item => CapabilitySupport.Supported(
            item.Capability,
            freshnessExpiresAt: item.ExpiresAt,
            parameters: new Dictionary<string, object?> { ["scope"] = item.ScopeId, ["knowledgeHash"] = item.KnowledgeHash })).ToArray();
        TaskManifest tasks = new()
        {
            MaxConcurrentMl9Writes = 0,
            SupportedNamespaces = [
                new() { DomainId = "software-unit", Namespaces = [
                    new() { Namespace = "SoftwareUnit.ST", Levels = ["S0"] },
                    new() { Namespace = "SoftwareUnit.LAD", Levels = ["A1"] },
                    new() { Namespace = "SoftwareUnit.GRAPH", Levels = ["IMPORTED_RUNTIME_SUPPORTED"] }] },
                new() { DomainId = "device-parameter", Namespaces = [
                    new() { Namespace = "DeviceParameter.READ_WRITE", Levels = ["O1"] }] },
                new() { DomainId = "io", Namespaces = [
                    new() { Namespace = "IO.HARDWARE", Levels = ["D1"] },
                    new() { Namespace = "IO.ADDRESS", Levels = ["D1", "A1"] }] }]
        };
        // Both preconditions are forbidden outright, so no write path is offered whatever evidence
        // is supplied.
        IReadOnlyList<WritePreconditionDescriptor> writePreconditions =
        [
            WritePreconditionDescriptor.Forbidden("capability_unavailable"),
            WritePreconditionDescriptor.Forbidden("evidence_missing")
        ];
        ClientCapabilityManifest manifest = new()
        {
            WorkspaceId = _settings.ProjectId,
            ComponentId = _settings.ComponentId,
            MinimumZenrerioVersion = "1.4.0",
            TiaProductVersion = project is null ? "unknown" : string.IsNullOrEmpty(project.TiaProductVersion) ? "unknown" : project.TiaProductVersion,
            OperationProtocolVersion = 2,
            NegotiatedProtocolVersion = 2,
            Project = new ProjectDescriptor { ProjectFingerprint = project?.ProjectFingerprint ?? "none", OpenMode = project is null ? "none" : "read_only" },
            Knowledge = knowledge,
            Tasks = tasks,
            Capabilities = [
                CapabilitySupport.Supported(McpCapabilityIds.WorkspaceRead),
                CapabilitySupport.Supported(McpCapabilityIds.KnowledgeRead, freshnessExpiresAt: knowledge.MinBy(item => item.ExpiresAt)?.ExpiresAt ?? now, parameters: new Dictionary<string, object?> { ["scopes"] = string.Join(',', knowledge.Select(item => item.ScopeId)) }),
                ..knowledgeSupport,
                CapabilitySupport.Supported(McpCapabilityIds.WorkspaceReconstruct),
                CapabilitySupport.Supported(McpCapabilityIds.KnowledgeSearch, parameters: new Dictionary<string, object?> { ["localOnly"] = true }),
                CapabilitySupport.Supported(McpCapabilityIds.KnowledgeInspect, parameters: new Dictionary<string, object?> { ["localOnly"] = true }),
                CapabilitySupport.Supported(McpCapabilityIds.KnowledgeInventory, freshnessExpiresAt: knowledge.MinBy(item => item.ExpiresAt)?.ExpiresAt ?? now, parameters: new Dictionary<string, object?> { ["scopes"] = string.Join(',', knowledge.Select(item => item.ScopeId)) }),
                CapabilitySupport.Supported(McpCapabilityIds.BuildVerify, parameters: SnapshotFingerprintParameters()),
                CapabilitySupport.Supported(McpCapabilityIds.BuildCoverage, parameters: SnapshotFingerprintParameters()),
                CapabilitySupport.Supported(McpCapabilityIds.BuildbackCheck, parameters: SnapshotFingerprintParameters()),
                CapabilitySupport.Supported(McpCapabilityIds.DiagnosticsValidate),
                CapabilitySupport.Supported(McpCapabilityIds.DiagnosticsExplain),
                CapabilitySupport.Supported(McpCapabilityIds.ChangesPlan, parameters: SnapshotFingerprintParameters()),
                CapabilitySupport.Supported(McpCapabilityIds.PatchPlan, parameters: SnapshotFingerprintParameters()),
                CapabilitySupport.Supported(McpCapabilityIds.PatchReview, parameters: SnapshotFingerprintParameters()),
                CapabilitySupport.Supported(McpCapabilityIds.PatchGenerateMl9, parameters: SnapshotFingerprintParameters()),
                CapabilitySupport.Supported(McpCapabilityIds.PatchGenerateConnectionDiff, parameters: SnapshotFingerprintParameters()),
                CapabilitySupport.Unsupported(McpCapabilityIds.PatchApplyDryRun, "unsupported_capability", "Real schema/read-back validation is not yet generated for current-device claims."),
                CapabilitySupport.Unsupported(McpCapabilityIds.PatchApplyStaged, "tia_api_mutation_disabled"),
                CapabilitySupport.Unsupported(McpCapabilityIds.PatchApplyExecute, "unsupported_capability", "Execute requires project-specific validated enablement and cannot be inferred."),
                CapabilitySupport.Unsupported(McpCapabilityIds.PatchRollback, "tia_api_mutation_disabled"),
                ..DeviceIoCapabilitySupport.CreateReadOnlyFallbackFamilies(project, _dashboard.TiaConnection),
                CapabilitySupport.Unsupported(McpCapabilityIds.TiaCommitLive, "tia_api_mutation_disabled")],
            WritePreconditions = writePreconditions,
            MutationControl = "tiaPortalManifest", ClientVersion = typeof(ClientRuntime).Assembly.GetName().Version?.ToString() ?? "unknown",
            ProtocolVersion = 2, RuntimeFingerprint = Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture), SessionId = _settings.SessionId, PseudonymousUserId = _settings.UserId,
            ActiveTaskIds = taskId is null ? [] : [taskId], GeneratedAt = now, ExpiresAt = now.AddMinutes(30)
        };
        // The signer key is bound to the device and stored under the audit log state directory, so
        // repeated manifests are signed by one stable identity.
        EcdsaP256PayloadSigner signer = EcdsaP256PayloadSigner.CreateDeviceBound(_auditLog.StateDirectory, "local-component-manifest-v1", "Zenrerio Agent", now);
        using JsonDocument signerIdentityDocument = JsonDocument.Parse(signer.IdentityDocument);
        JsonElement signerIdentity = signerIdentityDocument.RootElement;
        TiaRuntimeDescriptor runtime = ActiveTiaRuntimeSession?.Descriptor ?? new TiaRuntimeDescriptor {
            ComponentId = _settings.ComponentId, SessionId = _settings.SessionId, BoundZenrerioWorkspaceId = _settings.ProjectId, ClientProtocolVersion = 2, ExpectedMinimumZenrerioVersion = "1.4.0" };
        // The signed request lists the fallback device and IO families a second time after the
        // manifest capabilities; this support array, not the manifest itself, is what gets signed.
        CapabilitySupport[] support = manifest.Capabilities.Concat(DeviceIoCapabilitySupport.CreateReadOnlyFallbackFamilies(project, _dashboard.TiaConnection)).ToArray();
        return await SignedClientCapabilityManifestDocument.CreateAsync(
            ProtocolNegotiation.CreateCurrent(),
            new SignedClientCapabilityManifestRequest(_settings.ComponentId, _settings.Label, _settings.ProjectId, "local-component", _settings.SessionId, now, now.AddMinutes(30), typeof(ClientRuntime).Assembly.GetName().Version?.ToString() ?? "unknown", runtime, support),
            new ZenrerioCloudOperationSigner(cloud ?? throw new ZenrerioCloudException("CLOUD_REQUIRED", "Manifest registration requires an authenticated Cloud client.")), cancellationToken);
    }

    private async ValueTask DisposeCoreAsync()
    {
        // The first caller flips the flag from 0 to 1, and every later or concurrent call returns
        // at once, so the shutdown sequence runs exactly once.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
            return;
        Task drainTask;
        // Closing admission and capturing the drain task under the same lock means no new
        // operation can register after the snapshot and be missed by the wait below.
        lock (_operationSync)
        {
            _acceptingOperations = false;
            drainTask = _operationsDrained.Task;
        }
        // Cancellation is signalled only after admission has closed, so running operations unwind
        // while nothing new can start.
        _shutdown.Cancel();
        // The turn cancellation source may already be disposed by its own owner, so that exception
        // is ignored here.
        try { _cloudTurnCancellation?.Cancel(); } catch (ObjectDisposedException) { }
        bool operationsDrained = false;
        try
        {
            // Waits at most ten seconds for in-flight operations; on timeout, shutdown still
            // continues, but with operationsDrained left false.
            await drainTask.WaitAsync(TimeSpan.FromSeconds(10));
            operationsDrained = true;
        }
        catch (TimeoutException) { }
        if (_outboxTask is not null)
            try { await _outboxTask.WaitAsync(TimeSpan.FromSeconds(5)); } catch (OperationCanceledException) { } catch (TimeoutException) { }
        _cloudHttpClient?.Dispose();
        if (_cloudTokenProvider is IDisposable disposable)
            disposable.Dispose();

        try
        {
            if (_realWorkerProcess is not null && !_realWorkerProcess.HasExited)
            {
                // Kill(true) ends the whole process tree of the worker, and the wait lets it exit
                // before its handle is disposed below.
                _realWorkerProcess.Kill(true);
                await _realWorkerProcess.WaitForExitAsync();
            }
        }
        catch { }
        _realWorkerProcess?.Dispose();
        // Disposing these is skipped if the drain timed out, because operations still running may
        // yet use them; in that case they stay alive for those operations to finish with.
        if (operationsDrained)
        {
            _cloudTurnCancellation?.Dispose();
            _approvalSigner?.Dispose();
            _evidenceProtector?.Dispose();
            _manifestVersionGate.Dispose();
            _lifecycleGate.Dispose();
            _shutdown.Dispose();
            _auditLog.Dispose();
        }
    }
}
