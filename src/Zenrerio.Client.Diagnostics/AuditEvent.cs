namespace Zenrerio.Client.Diagnostics;
/// <summary>
/// One line of the audit log; Metadata passes through SensitiveDataRedactor before it is written.
/// </summary>
public sealed record AuditEvent(DateTimeOffset OccurredAt,string Severity,string EventType,string? TaskId=null,string? PlanId=null,string? TransactionId=null,string? StepId=null,IReadOnlyDictionary<string,object?>? Metadata=null);
public sealed record DiagnosticExceptionDetails(string ExceptionType,int HResult);
