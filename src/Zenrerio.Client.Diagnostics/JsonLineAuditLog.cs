/*
 * Appends each audit event as one redacted snake_case JSON line to a file, creating its directory
 * on demand. A semaphore lets only one append from this instance write at a time.
 */
namespace Zenrerio.Client.Diagnostics;
using System.Text.Encodings.Web;using System.Text.Json;using System.Text.Json.Serialization;
public sealed class JsonLineAuditLog:IAuditLog,IDisposable {private static readonly JsonSerializerOptions Options=new(){PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower,Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping};private readonly SemaphoreSlim _gate=new(1,1);public JsonLineAuditLog(string path)=>Path=path;public string Path {get;}
/// <summary>
/// Redaction, serialization and directory creation run before the gate is taken, so only the file
/// write is serialized. A path whose directory name is null throws InvalidOperationException before
/// anything is written.
/// </summary>
public async Task AppendAsync(AuditEvent auditEvent,CancellationToken cancellationToken=default){var safe=SensitiveDataRedactor.Redact(auditEvent);var line=JsonSerializer.Serialize(safe,Options)+Environment.NewLine;Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)??throw new InvalidOperationException("Audit log path must include a directory."));await _gate.WaitAsync(cancellationToken);try{await File.AppendAllTextAsync(Path,line,cancellationToken);}finally{_gate.Release();}}
public void Dispose()=>_gate.Dispose();}
