/*
 * Immutable record filled from snake_case JSON by System.Text.Json. Every property except
 * duplicate is required, so a response missing any of those keys fails deserialization instead of
 * yielding defaults.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record RepairRequestReceipt
{
    [JsonPropertyName("accepted")]
    public required bool Accepted { get; init; }

    [JsonPropertyName("repair_request_id")]
    public required string RepairRequestId { get; init; }

    [JsonPropertyName("base_plan_id")]
    public required string BasePlanId { get; init; }

    [JsonPropertyName("repair_round")]
    public required int RepairRound { get; init; }

    [JsonPropertyName("error_fingerprint")]
    public required string ErrorFingerprint { get; init; }

    [JsonPropertyName("new_transaction_attempt_id")]
    public required string NewTransactionAttemptId { get; init; }

    /// <summary>
    /// Required, unlike duplicate, so a false value here is always one the payload sent explicitly.
    /// </summary>
    [JsonPropertyName("requires_reapproval")]
    public required bool RequiresReapproval { get; init; }

    /// <summary>
    /// Absent key leaves this false.
    /// </summary>
    [JsonPropertyName("duplicate")]
    public bool Duplicate { get; init; }
}
