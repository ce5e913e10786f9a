namespace Zenrerio.Client.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// Client request to repair a failed compilation attempt within an existing goal/transaction thread.
/// </summary>
public sealed record RepairRequest
{
    /// <summary>Envelope contract version.</summary>
    [JsonPropertyName("contract_version")]
    public string ContractVersion { get; init; } = ContractVersions.EngineeringV1;

    /// <summary>Unique id for this repair request.</summary>
    [JsonPropertyName("repair_request_id")]
    public required string RepairRequestId { get; init; }

    /// <summary>Plan id being repaired (must remain consistent within the thread).</summary>
    [JsonPropertyName("base_plan_id")]
    public required string BasePlanId { get; init; }

    /// <summary>Plan version being repaired.</summary>
    [JsonPropertyName("base_plan_version")]
    public required int BasePlanVersion { get; init; }

    /// <summary>Transaction id for the repair thread — must match original transaction.</summary>
    [JsonPropertyName("transaction_id")]
    public required string TransactionId { get; init; }

    /// <summary>Refreshed workspace snapshot at failure time.</summary>
    [JsonPropertyName("snapshot_id")]
    public required string SnapshotId { get; init; }

    /// <summary>AEOL plan step id that failed compile.</summary>
    [JsonPropertyName("failed_step_id")]
    public required string FailedStepId { get; init; }

    /// <summary>Compile report id (or inline envelope id) that explains the failure.</summary>
    [JsonPropertyName("compile_report_id")]
    public required string CompileReportId { get; init; }

    /// <summary>
    /// Stable fingerprint of the normalized compiler error.
    /// Format: <c>normalized_error_code + parameters + object_id_hash</c>.
    /// </summary>
    [JsonPropertyName("error_fingerprint")]
    public required string ErrorFingerprint { get; init; }

    /// <summary>Current repair attempt number (1-based, capped at <c>max_repair_rounds</c>).</summary>
    [JsonPropertyName("repair_round")]
    public required int RepairRound { get; init; }

    /// <summary>Hash of the immutable goal thread — mutations to the goal require a new goal_id.</summary>
    [JsonPropertyName("immutable_goal_hash")]
    public required string ImmutableGoalHash { get; init; }

    /// <summary>Scope constraints for the repair attempt.</summary>
    [JsonPropertyName("allowed_scope")]
    public required RepairAllowedScope AllowedScope { get; init; }
}
