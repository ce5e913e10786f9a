/*
 * Positional record a worker returns for one request. The success flag, side-effect state and
 * before-fingerprint must be passed, though the fingerprint may be null. The other fields default
 * to null.
 */
using System.Text.Json;

namespace Zenrerio.Client.WorkerProtocol;

public sealed record WorkerResult(
    string RequestId,
    string WorkerInstanceId,
    bool Success,
    SideEffectState SideEffectState,
    string? ProjectFingerprintBefore,
    string? ProjectFingerprintAfter = null,
    string? ResultHash = null,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    IReadOnlyDictionary<string, JsonElement>? Output = null);
