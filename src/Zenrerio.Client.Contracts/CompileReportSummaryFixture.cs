/*
 * Maps a compile report summary to snake_case JSON names through System.Text.Json attributes.
 * Every property is required, so object initializers must set each one, and deserialization fails
 * when any field is missing from the JSON.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record CompileReportSummaryFixture
{
    [JsonPropertyName("contract_version")]
    public required string ContractVersion { get; init; }

    [JsonPropertyName("compile_report_id")]
    public required string CompileReportId { get; init; }

    [JsonPropertyName("plan_id")]
    public required string PlanId { get; init; }

    [JsonPropertyName("plan_version")]
    public required int PlanVersion { get; init; }

    [JsonPropertyName("transaction_id")]
    public required string TransactionId { get; init; }

    /// <summary>
    /// A nested object serialized under tia_runtime, not a flat string.
    /// </summary>
    [JsonPropertyName("tia_runtime")]
    public required TiaRuntimeDescriptor TiaRuntime { get; init; }

    /// <summary>
    /// The record does not tie compile_success to error_count; each value is stored as given.
    /// </summary>
    [JsonPropertyName("compile_success")]
    public required bool CompileSuccess { get; init; }

    [JsonPropertyName("error_count")]
    public required int ErrorCount { get; init; }

    [JsonPropertyName("warning_count")]
    public required int WarningCount { get; init; }

    [JsonPropertyName("project_fingerprint_after")]
    public required string ProjectFingerprintAfter { get; init; }

    /// <summary>
    /// The record only carries report_hash and signature as strings; nothing here computes or
    /// checks them.
    /// </summary>
    [JsonPropertyName("report_hash")]
    public required string ReportHash { get; init; }

    [JsonPropertyName("signed_by")]
    public required string SignedBy { get; init; }

    [JsonPropertyName("signature")]
    public required string Signature { get; init; }
}
