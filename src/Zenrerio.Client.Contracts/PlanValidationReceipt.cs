/*
 * Immutable record mapped from snake_case JSON by System.Text.Json; all five properties are
 * required, so a missing key fails deserialization.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record PlanValidationReceipt
{
    [JsonPropertyName("accepted")]
    public required bool Accepted { get; init; }

    [JsonPropertyName("plan_id")]
    public required string PlanId { get; init; }

    /// <summary>
    /// Declared as int, so a JSON value outside Int32 range or with a fraction fails
    /// deserialization.
    /// </summary>
    [JsonPropertyName("plan_version")]
    public required int PlanVersion { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("validation_id")]
    public required string ValidationId { get; init; }
}
