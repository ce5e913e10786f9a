/*
 * Defines a persisted checkpoint for a cloud task, holding event sequence, state versions, last
 * response and tool ids, counters, pending tool results and optional legacy and access state. It
 * also defines an options record with limits on reconnects, polling, page size, result size and
 * tool calls. PollInterval uses 500 ms when no interval is given.
 */
using System.Text.Json;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

/// <summary>Durable local checkpoint for a cloud-orchestrated engineering task.</summary>
public sealed record CloudAgentSessionCheckpoint(
    string TaskId,
    long LastAckedEventSeq,
    long CloudStateVersion,
    int ContextVersion,
    string? ResumeToken,
    string? LastResponseId,
    string? LastToolCallId,
    string? LastToolResultId,
    DateTimeOffset UpdatedAt,
    int ToolCalls = 0,
    int AcceptedResults = 0,
    IReadOnlyList<ToolResultRequest>? PendingResults = null,
    string? ProjectFingerprint = null,
    JsonElement? ModelRequest = null,
    string? ConversationId = null,
    string? FileInventoryHash = null,
    DateTimeOffset? StartedAt = null,
    string SessionProtocol = "native",
    LegacyEngineeringAgentSessionState? LegacyState = null,
    bool ContainsEngineeringData = false,
    EngineeringAgentAccessState? AccessState = null);

/// <summary>
/// Bounded execution controls for one durable private-agent task. HttpTimeout bounds each wait on
/// the task event stream; null waits without limit.
/// </summary>
public sealed record CloudAgentSessionOptions(
    int MaxReconnectAttempts = 3,
    int ContinuationPollAttempts = 20,
    int EventPageLimit = 100,
    TimeSpan? ContinuationPollInterval = null,
    int MaxToolResultBytes = 256 * 1024,
    int MaxToolCalls = 32,
    TimeSpan? HttpTimeout = null)
{
    /// <summary>Normalized empty-page interval.</summary>
    public TimeSpan PollInterval => ContinuationPollInterval ?? TimeSpan.FromMilliseconds(500);

    /// <summary>Validates all resource and time bounds.</summary>
    public void Validate()
    {
        // Zero is accepted here and for poll attempts, so both counts may be zero.
        if (MaxReconnectAttempts < 0) throw new ArgumentOutOfRangeException(nameof(MaxReconnectAttempts));
        if (ContinuationPollAttempts < 0) throw new ArgumentOutOfRangeException(nameof(ContinuationPollAttempts));
        // Page size must fall in 1 to 1000 inclusive; the default 100 passes.
        if (EventPageLimit is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(EventPageLimit));
        // The check runs on the normalized PollInterval but reports the caller's
        // ContinuationPollInterval. A null interval becomes 500 ms and passes; only an explicit
        // zero or negative value fails.
        if (PollInterval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(ContinuationPollInterval));
        // Results need at least 1024 bytes; the default is 262144.
        if (MaxToolResultBytes < 1024) throw new ArgumentOutOfRangeException(nameof(MaxToolResultBytes));
        // Tool calls must lie in 1 to 1024; the default of 32 passes.
        if (MaxToolCalls is < 1 or > 1024) throw new ArgumentOutOfRangeException(nameof(MaxToolCalls));
    }
}
