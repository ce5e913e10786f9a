namespace Zenrerio.Client.Contracts;

using System.Text.Json.Serialization;

/// <summary>Request body for <c>POST /v1/plans/repair</c>.</summary>
/// <param name="RepairRequest">Structured repair envelope (thread identifiers preserved).</param>
/// <param name="NewTransactionAttemptId">
/// Client-generated attempt id for <c>Idempotency-Key</c> (not the thread id).
/// </param>
public sealed record RepairRequestSubmission(
    [property: JsonPropertyName("repair_request")]
    RepairRequest RepairRequest,
    [property: JsonPropertyName("new_transaction_attempt_id")]
    string NewTransactionAttemptId);
