/*
 * Checks that the JSON-lines audit log removes secret and path values from event metadata,
 * including nested ones, while keeping ordinary values. It also checks that the diagnostic bundle
 * exporter copies that log into a zip and writes a manifest without the supplied workspace path.
 * The test writes one event and disposes the log, then reads the file. It then hands the log path
 * to DiagnosticBundleExporter and opens the archive path it returns. Each test instance works in
 * its own temporary directory, which Dispose deletes recursively.
 */
using System.IO.Compression;
using Zenrerio.Client.Diagnostics;

namespace Zenrerio.Foundation.Tests;

public sealed class AuditAndDiagnosticsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zenrerio-audit-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task SecretsInMetadataNeverReachTheLogOrTheBundle()
    {
        var logPath = Path.Combine(_dir, "logs", "client-audit.jsonl");
        // The using block disposes the log before its file is read back below.
        using (var log = new JsonLineAuditLog(logPath))
        {
            await log.AppendAsync(new AuditEvent(DateTimeOffset.UtcNow, "INFO", "cloud.login", "task_1",
                Metadata: new Dictionary<string, object?>
                {
                    ["access_token"] = "tok-SECRET-1",
                    ["nested"] = new Dictionary<string, object?> { ["project_path"] = @"C:\plant\line1.ap18", ["count"] = 3 },
                    ["capability"] = "tia.tag.list",
                }));
        }
        var written = await File.ReadAllTextAsync(logPath);
        // Both the token value and the project path inside the nested dictionary must be gone, so
        // redaction reaches nested metadata, while the capability string must survive.
        Assert.DoesNotContain("tok-SECRET-1", written);
        Assert.DoesNotContain("line1.ap18", written);
        Assert.Contains("tia.tag.list", written);
        // The event type is written under the snake_case key event_type.
        Assert.Contains("\"event_type\":\"cloud.login\"", written);

        var bundle = await new DiagnosticBundleExporter().ExportAsync(Path.Combine(_dir, "out", "diag.zip"), logPath,
            new Dictionary<string, object?> { ["workspace_path"] = "/home/eng/plant", ["database_status"] = "ok" });
        using var archive = ZipFile.OpenRead(bundle);
        // The zipped log must equal the written log text exactly, so the bundle carries the
        // already redacted content.
        Assert.Equal(written, new StreamReader(archive.GetEntry("logs/client-audit.jsonl")!.Open()).ReadToEnd());
        var manifest = new StreamReader(archive.GetEntry("manifest.json")!.Open()).ReadToEnd();
        Assert.DoesNotContain("/home/eng/plant", manifest);
        Assert.Contains("zenrerio-diagnostic-bundle/v1", manifest);
    }
}
