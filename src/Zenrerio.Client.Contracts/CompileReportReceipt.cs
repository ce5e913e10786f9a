namespace Zenrerio.Client.Contracts;

using System.Text.Json.Serialization;

/// <summary>Server response after accepting a compile report.</summary>
public sealed record CompileReportReceipt
{
    /// <summary>Whether the submission was accepted into AEOL.</summary>
    [JsonPropertyName("accepted")]
    public required bool Accepted { get; init; }

    /// <summary>AEOL row id for downstream plan and repair references.</summary>
    [JsonPropertyName("compile_report_id")]
    public required string CompileReportId { get; init; }

    /// <summary>Canonical report hash (<c>sha256:...</c>).</summary>
    [JsonPropertyName("report_hash")]
    public required string ReportHash { get; init; }

    /// <summary>Echo of <see cref="ClientCompileReport.CompileSuccess"/> for UI.</summary>
    [JsonPropertyName("compile_success")]
    public required bool CompileSuccess { get; init; }

    /// <summary>Validation level string (for example <c>compile_success</c>).</summary>
    [JsonPropertyName("validation_level")]
    public required string ValidationLevel { get; init; }

    /// <summary>Whether runtime observation was attested for this submission.</summary>
    [JsonPropertyName("runtime_observed")]
    public required bool RuntimeObserved { get; init; }

    /// <summary>True when idempotency returned an existing report instead of a new row.</summary>
    [JsonPropertyName("duplicate")]
    public bool Duplicate { get; init; }
}
