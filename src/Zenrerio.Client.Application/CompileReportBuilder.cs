using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

public static class CompileReportBuilder
{
    /// <summary>
    /// Counts errors and warnings from the diagnostics; the compile succeeded when there is no
    /// ERROR. The report is returned unsigned: SignedBy names the key, Signature stays empty until the
    /// caller signs the report with "signature" excluded. ReportHash covers every field except
    /// report_hash and signature.
    /// </summary>
    public static ClientCompileReport Build(
        string compileReportId,
        string planId,
        int planVersion,
        string transactionId,
        CompileTarget compileTarget,
        TiaRuntimeDescriptor tiaRuntime,
        IReadOnlyList<CompileDiagnostic> diagnostics,
        string projectFingerprintAfter,
        string signedBy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(compileReportId);
        ArgumentException.ThrowIfNullOrWhiteSpace(planId);
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(signedBy);
        ArgumentNullException.ThrowIfNull(diagnostics);
        var errorCount = diagnostics.Count(item => item.Severity == "ERROR");
        var report = new ClientCompileReport
        {
            CompileReportId = compileReportId,
            PlanId = planId,
            PlanVersion = planVersion,
            TransactionId = transactionId,
            CompileTarget = compileTarget,
            TiaRuntime = tiaRuntime,
            CompileSuccess = errorCount == 0,
            ErrorCount = errorCount,
            WarningCount = diagnostics.Count(item => item.Severity == "WARNING"),
            Diagnostics = diagnostics.ToArray(),
            ProjectFingerprintAfter = projectFingerprintAfter,
            ReportHash = string.Empty,
            SignedBy = signedBy,
            Signature = string.Empty
        };
        return report with { ReportHash = ZenrerioJson.CanonicalSha256(report, "report_hash", "signature") };
    }

    /// <summary>
    /// Identifies a set of compile errors by code and object only, so the same errors in another
    /// order or with other message text (line numbers, paths) give the same fingerprint.
    /// </summary>
    public static string ErrorFingerprint(IReadOnlyList<CompileDiagnostic> diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        return ZenrerioJson.CanonicalSha256(diagnostics
            .Where(item => item.Severity == "ERROR")
            .Select(item => $"{item.Code}|{item.ObjectRef}")
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray());
    }
}
