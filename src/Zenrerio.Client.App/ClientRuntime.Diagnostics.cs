/*
 * Exports a diagnostics zip for the runtime. It builds a timestamped path under the workspace,
 * then hands the audit log path and a snapshot of runtime settings to the bundle exporter, which
 * can be cancelled by the shutdown token.
 */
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
        // The operation scope stays held across the await and is disposed when the method returns
        // or throws.
        using var operation = EnterOperation();
        // The name has only UTC second resolution, so two exports in the same second produce the
        // same file name.
        var bundlePath = Path.Combine(
            WorkspacePath,
            "diagnostics",
            $"zenrerio-diagnostics-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip");
        // Worker mode is always reported as "Real". A blank or whitespace project path is recorded
        // as "(not configured)". The returned string is whatever the exporter returns.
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
}
