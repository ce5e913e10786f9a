/*
 * Defines the serialized shape of a compile report. Each property maps to a fixed snake_case JSON
 * name through System.Text.Json attributes, and every member except ContractVersion is required,
 * so an object initializer must set them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Immutable result of a compile pass, bound to a specific plan version.
/// </summary>
public sealed record ClientCompileReport
{
    /// <summary>
    /// Falls back to ContractVersions.EngineeringV1 when an initializer leaves it unset.
    /// </summary>
    [JsonPropertyName("contract_version")]
    public string ContractVersion { get; init; } = ContractVersions.EngineeringV1;

    [JsonPropertyName("compile_report_id")]
    public required string CompileReportId { get; init; }

    [JsonPropertyName("plan_id")]
    public required string PlanId { get; init; }

    [JsonPropertyName("plan_version")]
    public required int PlanVersion { get; init; }

    [JsonPropertyName("transaction_id")]
    public required string TransactionId { get; init; }

    [JsonPropertyName("compile_target")]
    public required CompileTarget CompileTarget { get; init; }

    [JsonPropertyName("tia_runtime")]
    public required TiaRuntimeDescriptor TiaRuntime { get; init; }

    [JsonPropertyName("compile_success")]
    public required bool CompileSuccess { get; init; }

    /// <summary>
    /// ErrorCount and WarningCount are stored apart from Diagnostics; nothing in this record
    /// derives them from that list or checks that they match.
    /// </summary>
    [JsonPropertyName("error_count")]
    public required int ErrorCount { get; init; }

    [JsonPropertyName("warning_count")]
    public required int WarningCount { get; init; }

    [JsonPropertyName("diagnostics")]
    public required IReadOnlyList<CompileDiagnostic> Diagnostics { get; init; }

    [JsonPropertyName("project_fingerprint_after")]
    public required string ProjectFingerprintAfter { get; init; }

    [JsonPropertyName("report_hash")]
    public required string ReportHash { get; init; }

    [JsonPropertyName("signed_by")]
    public required string SignedBy { get; init; }

    /// <summary>
    /// Init-only, like every property here, so a report can't be changed after construction except
    /// by copying it with a with-expression.
    /// </summary>
    [JsonPropertyName("signature")]
    public required string Signature { get; init; }
}
