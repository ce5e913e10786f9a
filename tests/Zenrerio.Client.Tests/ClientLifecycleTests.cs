/*
 * Opens a runtime on a fresh workspace and exports a diagnostics archive. The test expects its
 * audit log to record the start, its manifest to report database status CREATED, and the manifest
 * to leave out the project path's folder name. Reopening the same workspace reports HEALTHY and
 * still holds the conversation created earlier. Deleting it succeeds once and returns false the
 * second time.
 */
using System.IO.Compression;
using Zenrerio.Client.App;

namespace Zenrerio.Client.Tests;

public sealed class ClientLifecycleTests : IDisposable
{
    private readonly string _workspace = Directory.CreateTempSubdirectory("zenrerio-client-").FullName;

    public void Dispose() => Directory.Delete(_workspace, true);

    [Fact]
    public async Task NewWorkspaceExportsRedactedDiagnosticsAndKeepsItsStateWhenReopened()
    {
        var settings = new ClientSettings
        {
            TenantId = "tenant_t",
            UserId = "user_u",
            ProjectId = "project_p",
            SessionId = "session_s",
            DeviceId = "device_d",
            ProjectPath = "/plant/secret-line/Line1.ap18",
            CloudEndpoint = "https://127.0.0.1:9",
        };
        string conversationId;
        await using (var runtime = await ClientRuntime.CreateAsync(settings, _workspace))
        {
            conversationId = (await runtime.CreateAgentConversationAsync()).ConversationId;
            var bundle = await runtime.ExportDiagnosticsAsync();
            using var archive = ZipFile.OpenRead(bundle);
            var log = new StreamReader(archive.GetEntry("logs/client-audit.jsonl")!.Open()).ReadToEnd();
            Assert.Contains("\"event_type\":\"client.started\"", log);
            var manifest = new StreamReader(archive.GetEntry("manifest.json")!.Open()).ReadToEnd();
            Assert.Contains("\"database_recovery_status\":\"CREATED\"", manifest);
            // "secret-line" is a folder in ProjectPath, so its absence shows the path is redacted
            // from the manifest.
            Assert.DoesNotContain("secret-line", manifest);
        }

        await using (var reopened = await ClientRuntime.CreateAsync(settings, _workspace))
        {
            var bundle = await reopened.ExportDiagnosticsAsync();
            using var archive = ZipFile.OpenRead(bundle);
            Assert.Contains("\"database_recovery_status\":\"HEALTHY\"", new StreamReader(archive.GetEntry("manifest.json")!.Open()).ReadToEnd());
            Assert.True(await reopened.DeleteAgentConversationAsync(conversationId));
            // A second delete of the same id returns false instead of throwing.
            Assert.False(await reopened.DeleteAgentConversationAsync(conversationId));
        }
    }
}
