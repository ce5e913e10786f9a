using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Records the Active Plan and Architecture Context facts that an Engineering Tool Result cites.
/// </summary>
public sealed record EngineeringToolResultBinding
{
    /// <summary>The Zenrerio Active Plan identifier cited by the Engineering Tool Result.</summary>
    [JsonPropertyName("plan_id")]
    public required string PlanId { get; init; }

    /// <summary>The Zenrerio Active Plan version cited by the Engineering Tool Result.</summary>
    [JsonPropertyName("plan_version")]
    public required int PlanVersion { get; init; }

    /// <summary>The optional Zenrerio Active Plan hash, present only when Zenrerio resolved one.</summary>
    [JsonPropertyName("plan_hash")]
    public string? PlanHash { get; init; }

    /// <summary>The Zenrerio plan step identifier that the Engineering Tool Result advances.</summary>
    [JsonPropertyName("step_id")]
    public required string StepId { get; init; }

    /// <summary>The transaction identifier for connected Engineering Tool Result actions.</summary>
    [JsonPropertyName("transaction_id")]
    public required string TransactionId { get; init; }

    /// <summary>The Architecture Context artifact version cited by the result.</summary>
    [JsonPropertyName("context_version")]
    public required int ContextVersion { get; init; }

    /// <summary>The optional Architecture Context artifact hash, present only when Zenrerio resolved one.</summary>
    [JsonPropertyName("context_hash")]
    public string? ContextHash { get; init; }

    /// <summary>The optional project fingerprint that describes the resolved project state.</summary>
    [JsonPropertyName("project_fingerprint")]
    public string? ProjectFingerprint { get; init; }
}
