/*
 * Builds a zip diagnostic bundle at the given path. It holds a manifest.json entry with runtime
 * and OS details plus metadata that has passed through SensitiveDataRedactor, and it adds a copy
 * of the audit log file when one exists.
 */
namespace Zenrerio.Client.Diagnostics;
using System.IO.Compression; using System.Text.Json; using System.Text.Json.Serialization;
public sealed class DiagnosticBundleExporter {
/// <summary>
/// An existing file at outputPath is deleted so the archive is always built fresh. The metadata is
/// wrapped in a throwaway AuditEvent only so the shared redactor can run over it, and only the
/// redacted Metadata goes into the manifest.
/// </summary>
public async Task<string> ExportAsync(string outputPath,string auditLogPath,IReadOnlyDictionary<string,object?> metadata,CancellationToken cancellationToken=default){var dir=Path.GetDirectoryName(outputPath);if(!string.IsNullOrWhiteSpace(dir))Directory.CreateDirectory(dir);if(File.Exists(outputPath))File.Delete(outputPath);await using var stream=File.Create(outputPath);using var archive=new ZipArchive(stream,ZipArchiveMode.Create,false);var manifest=archive.CreateEntry("manifest.json",CompressionLevel.Optimal);await using(var entryStream=manifest.Open()){var redacted=SensitiveDataRedactor.Redact(new AuditEvent(DateTimeOffset.UtcNow,"INFO","diagnostic.bundle",null,null,null,null,metadata));await JsonSerializer.SerializeAsync(entryStream,new{format="zenrerio-diagnostic-bundle/v1",created_at=DateTimeOffset.UtcNow,runtime=Environment.Version.ToString(),os=Environment.OSVersion.ToString(),metadata=redacted.Metadata},cancellationToken:cancellationToken);}
// A blank or missing audit log path is skipped without error. The log is copied byte for byte,
// with no second redaction pass.
if(!string.IsNullOrWhiteSpace(auditLogPath)&&File.Exists(auditLogPath)){var log=archive.CreateEntry("logs/client-audit.jsonl",CompressionLevel.Optimal);await using var logStream=log.Open();await using var source=File.OpenRead(auditLogPath);await source.CopyToAsync(logStream,cancellationToken);}return outputPath;}
}
