/*
 * Positional record for one worker request: protocol version, request, transaction and step
 * identifiers, a capability name with JSON arguments, an optional expected project fingerprint and
 * a timeout.
 */
using System.Text.Json;

namespace Zenrerio.Client.WorkerProtocol;

public sealed record WorkerCommand(
    string ProtocolVersion,
    string RequestId,
    string TransactionId,
    string StepId,
    string CapabilityName,
    IReadOnlyDictionary<string, JsonElement> Arguments,
    string? ExpectedProjectFingerprint,
    int TimeoutSeconds);
