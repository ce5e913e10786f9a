/*
 * Pairs a one-field body carrying the last acknowledged event sequence with a token record holding
 * task id, that sequence, the token string and optional device and expiry.
 */
using System;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// The property: target puts the JSON name on the generated property rather than the constructor
/// parameter.
/// </summary>
public sealed record CreateResumeTokenRequest(
    [property: JsonPropertyName("last_acked_event_seq")] long LastAckedEventSeq);

public sealed record TaskResumeToken
{
    [JsonPropertyName("task_id")]
    public required string TaskId { get; init; }

    [JsonPropertyName("last_acked_event_seq")]
    public required long LastAckedEventSeq { get; init; }

    [JsonPropertyName("resume_token")]
    public required string ResumeToken { get; init; }

    [JsonPropertyName("client_device_id")]
    public string? ClientDeviceId { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }
}
