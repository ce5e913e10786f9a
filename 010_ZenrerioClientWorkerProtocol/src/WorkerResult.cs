using System.Text.Json;

namespace Zenrerio.Client.WorkerProtocol;

/// <summary>
/// Output defaults to null, so callers may omit it; error fields are nullable too.
/// </summary>
public sealed record WorkerResult(
    string RequestId,
    string WorkerInstanceId,
    bool Success,
    SideEffectState SideEffectState,
    string? ProjectFingerprintBefore,
    string? ProjectFingerprintAfter,
    string? ResultHash,
    string? ErrorCode,
    string? ErrorMessage,
    IReadOnlyDictionary<string, JsonElement>? Output = null);
