namespace Zenrerio.Client.Cloud;

/// <summary>
/// ErrorCode and ErrorMessage are non-nullable, so successful calls still supply strings for them.
/// </summary>
public sealed record LegacyEngineeringAgentToolTrace(
    string Tool,
    bool Success,
    string ErrorCode,
    string ErrorMessage);

/// <summary>
/// The outcome of one agent tool call as the turn result and the legacy session record it; a
/// successful call has no error code or message. LegacyEngineeringAgentToolTrace is the same
/// record with both strings required.
/// </summary>
public sealed record EngineeringAgentToolTrace(
    string Tool,
    bool Success,
    string? ErrorCode,
    string? ErrorMessage);
