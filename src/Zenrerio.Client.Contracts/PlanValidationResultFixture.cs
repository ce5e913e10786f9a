namespace Zenrerio.Client.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// Represents the fixture payload and success summary of a plan validation operation.
/// </summary>
public sealed record PlanValidationResultFixture
{
    /// <summary>
    /// Unique identifier for this validation attempt.
    /// </summary>
    [JsonPropertyName("validation_id")]
    public required string ValidationId { get; init; }

    /// <summary>
    /// Identifier of the plan that was validated.
    /// </summary>
    [JsonPropertyName("plan_id")]
    public required string PlanId { get; init; }

    /// <summary>
    /// Version of the plan that was validated.
    /// </summary>
    [JsonPropertyName("plan_version")]
    public required int PlanVersion { get; init; }

    /// <summary>
    /// Flag indicating whether the plan validation was successful.
    /// </summary>
    [JsonPropertyName("valid")]
    public required bool Valid { get; init; }

    /// <summary>
    /// Decision outcome of the plan validation.
    /// </summary>
    [JsonPropertyName("decision")]
    public required PlanValidationDecision Decision { get; init; }

    /// <summary>
    /// Version of the context against which the plan was validated.
    /// </summary>
    [JsonPropertyName("validated_context_version")]
    public required int ValidatedContextVersion { get; init; }

    /// <summary>
    /// Fingerprint of the project that was used during plan validation.
    /// </summary>
    [JsonPropertyName("validated_project_fingerprint")]
    public required string ValidatedProjectFingerprint { get; init; }
}
