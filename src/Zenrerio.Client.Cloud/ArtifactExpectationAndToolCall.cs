/*
 * Two immutable records passed between the client and Cloud. The first gathers what must match
 * before an artifact is executed: request identity, artifact reference, plan id, version and hash,
 * context, project fingerprint, current runtime, generation trace and an approval flag. The second
 * carries one tool call issued by Cloud, with its JSON arguments and sequencing numbers.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

public sealed record ArtifactExecutionExpectation
{
    public required ZenrerioRequestIdentity Identity { get; init; }
    public required ArtifactReference Reference { get; init; }
    public required string PlanId { get; init; }
    public required int PlanVersion { get; init; }
    public required string PlanHash { get; init; }
    public required ContextReference ContextRef { get; init; }
    public required string ProjectFingerprint { get; init; }
    public required TiaRuntimeDescriptor CurrentRuntime { get; init; }
    public required GenerationTrace PlanGenerationTrace { get; init; }
    public required bool ApprovalVerified { get; init; }
    /// <summary>
    /// Set to the UTC time when the record is built, unless an initializer supplies another value.
    /// </summary>
    public DateTimeOffset Now { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record CloudToolCall(
    string ResponseId,
    string ToolCallId,
    string Tool,
    IReadOnlyDictionary<string, JsonElement> Arguments,
    long EventSeq,
    int ContextVersion);
