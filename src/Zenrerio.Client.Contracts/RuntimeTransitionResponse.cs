/*
 * Pairs an aggregate state record with a transition event, and both must be present when
 * deserialized.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record RuntimeTransitionResponse
{
    [JsonPropertyName("state")]
    public required RuntimeStateRecord State { get; init; }

    [JsonPropertyName("event")]
    public required RuntimeTransitionEvent Event { get; init; }
}
