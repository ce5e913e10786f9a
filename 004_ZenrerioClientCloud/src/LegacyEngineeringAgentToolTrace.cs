namespace Zenrerio.Client.Cloud;

/// <summary>
/// ErrorCode and ErrorMessage are non-nullable, so successful calls still supply strings for them.
/// </summary>
public sealed record LegacyEngineeringAgentToolTrace(
    string Tool,
    bool Success,
    string ErrorCode,
    string ErrorMessage);
