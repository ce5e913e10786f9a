/*
 * Defines a plan event record that is exchanged as JSON and accepts only a fixed set of event
 * types. Validate runs after construction or deserialization and throws InvalidDataException at
 * the first check that fails.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record PlanEvent
{
    /// <summary>
    /// A static set shared by every instance. Its ordinal comparer makes matching case-sensitive,
    /// so "Plan.step.started" is rejected.
    /// </summary>
    public static IReadOnlySet<string> AllowedEventTypes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "plan.validation.completed",
        "plan.approval.required",
        "plan.transaction.started",
        "plan.step.started",
        "plan.step.completed",
        "plan.step.failed",
        "plan.compile.completed",
        "plan.transaction.committed",
        "plan.transaction.rolled_back",
        "plan.transaction.failed",
        "plan.reconcile.required"
    };

    /// <summary>
    /// Not required and defaults to EngineeringV1, so JSON without contract_version still passes
    /// the version check.
    /// </summary>
    [JsonPropertyName("contract_version")]
    public string ContractVersion { get; init; } = ContractVersions.EngineeringV1;

    [JsonPropertyName("event_id")]
    public required string EventId { get; init; }

    [JsonPropertyName("task_id")]
    public required string TaskId { get; init; }

    [JsonPropertyName("plan_id")]
    public required string PlanId { get; init; }

    [JsonPropertyName("transaction_id")]
    public required string TransactionId { get; init; }

    [JsonPropertyName("event_seq")]
    public required long EventSeq { get; init; }

    [JsonPropertyName("event_type")]
    public required string EventType { get; init; }

    [JsonPropertyName("payload")]
    public required IReadOnlyDictionary<string, object?> Payload { get; init; }

    [JsonPropertyName("created_at")]
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Validate does not check event_id, task_id or plan_id.
    /// </summary>
    public void Validate()
    {
        if (!string.Equals(ContractVersion, ContractVersions.EngineeringV1, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Unsupported Plan Event contract {ContractVersion}.");
        }

        // Strings that are empty or only whitespace fail here, as well as null.
        if (string.IsNullOrWhiteSpace(TransactionId))
        {
            throw new InvalidDataException("Plan Event transaction_id is required.");
        }

        // Zero and negative values fail; 1 is the lowest accepted sequence.
        if (EventSeq < 1)
        {
            throw new InvalidDataException("Plan Event event_seq must be positive.");
        }

        if (!AllowedEventTypes.Contains(EventType))
        {
            throw new InvalidDataException($"Unsupported Plan Event type {EventType}.");
        }
    }
}
