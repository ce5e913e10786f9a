/*
 * Guards execution of a delivered Cloud artifact by running one fixed sequence of checks against
 * what the local side expects. Each check goes through Require, which throws InvalidDataException
 * on the first failure with a message starting with a stable code. Because checks run in order,
 * the earliest failing check decides the code that is reported. The private helpers compare
 * targets, TIA runtime descriptors and per-format schema lists ordinally, and map artifact types
 * to runtime formats.
 */
using Zenrerio.Client.Contracts;
namespace Zenrerio.Client.Cloud;

public static class ZenrerioArtifactExecutionValidator
{
    /// <summary>
    /// Runs before a download ticket is asked for: the approved Plan's reference, the Cloud record
    /// and the local project and runtime must all describe the same finalized, unexpired artifact.
    /// </summary>
    public static void Validate(DeliveredArtifactRecord delivered, ArtifactExecutionExpectation expected)
    {
        ArgumentNullException.ThrowIfNull(delivered);
        ArgumentNullException.ThrowIfNull(expected);
        var reference = expected.Reference;
        // Approval is checked first, so an unverified Plan reports ARTIFACT_APPROVAL_REQUIRED even
        // when every other field also differs.
        Require(expected.ApprovalVerified, "ARTIFACT_APPROVAL_REQUIRED", "The Plan approval was not verified.");
        // A LocalOnly scope fails even if the URI itself would pass IsCloudReference.
        Require(reference.StorageScope != ArtifactStorageScope.LocalOnly && IsCloudReference(reference.Uri), "ARTIFACT_REFERENCE_INVALID", $"Artifact {reference.ArtifactId} does not reference Cloud storage.");
        // A Finalized status alone is not enough: the record also needs a FinalizedAt value and no
        // DeletedAt value.
        Require(delivered.Status == ArtifactDeliveryStatus.Finalized && delivered.FinalizedAt is not null && delivered.DeletedAt is null, "ARTIFACT_NOT_FINALIZED", $"Artifact {delivered.ArtifactId} is {delivered.Status}.");
        // The comparison is strict, so an artifact whose ExpiresAt equals Now is already treated
        // as expired.
        Require(delivered.ExpiresAt > expected.Now, "ARTIFACT_EXPIRED", $"Artifact {delivered.ArtifactId} expired at {delivered.ExpiresAt:O}.");
        RequireEqual(reference.ArtifactId, delivered.ArtifactId, "ARTIFACT_ID_MISMATCH");
        RequireEqual(WireName(reference.ArtifactType), WireName(delivered.ArtifactType), "ARTIFACT_TYPE_MISMATCH");
        RequireEqual(reference.SchemaVersion, delivered.SchemaVersion, "ARTIFACT_SCHEMA_MISMATCH");
        RequireEqual(reference.ContentHash, delivered.ContentHash, "ARTIFACT_HASH_MISMATCH");
        // The policy version is checked against the reference's GeneratedBy, not against the
        // delivered record.
        RequireEqual(expected.PlanGenerationTrace.PolicyVersion, reference.GeneratedBy.PolicyVersion, "ARTIFACT_POLICY_MISMATCH");
        // All four identity pairs share one error code; the message from RequireEqual shows which
        // values differed.
        foreach (var (own, recorded) in new[]
                 {
                     (expected.Identity.TenantId, delivered.TenantId), (expected.Identity.ProjectId, delivered.ProjectId),
                     (expected.Identity.TaskId, delivered.TaskId), (expected.Identity.DeviceId, delivered.DeviceId)
                 })
            RequireEqual(own, recorded, "ARTIFACT_IDENTITY_MISMATCH");
        // Plan id, version and hash must all match; a difference in any one gives the same
        // ARTIFACT_PLAN_MISMATCH code.
        Require(delivered.Binding.PlanId == expected.PlanId && delivered.Binding.PlanVersion == expected.PlanVersion && delivered.Binding.PlanHash == expected.PlanHash,
            "ARTIFACT_PLAN_MISMATCH", $"Artifact {delivered.ArtifactId} is bound to another Plan.");
        Require(delivered.Binding.ContextRef == expected.ContextRef, "ARTIFACT_CONTEXT_MISMATCH", $"Artifact {delivered.ArtifactId} is bound to another context.");
        RequireEqual(expected.ProjectFingerprint, delivered.Binding.ProjectFingerprint, "ARTIFACT_PROJECT_MISMATCH");
        // The target comes from the approved reference and the binding comes from the Cloud
        // record, so both sides must name the same object.
        Require(SameTarget(reference.Target, delivered.Binding.Target), "ARTIFACT_TARGET_MISMATCH", $"Artifact {delivered.ArtifactId} is bound to another TIA target.");
        // The runtime binding must match the current runtime exactly, including its whole schema
        // support map, not only the schema this artifact uses.
        Require(SameRuntime(expected.CurrentRuntime, delivered.Binding.TiaRuntime), "ARTIFACT_RUNTIME_MISMATCH", $"Artifact {delivered.ArtifactId} was bound to another TIA runtime.");
        // This runs last and asks only whether the current runtime lists the reference's schema
        // under the format that RuntimeFormat picks.
        Require(RuntimeSupports(reference, expected.CurrentRuntime), "ARTIFACT_SCHEMA_UNSUPPORTED", $"The TIA runtime does not support {reference.SchemaVersion}.");
    }

    /// <summary>ArtifactType and DeliveredArtifactType share wire names, not C# names.</summary>
    private static string WireName<TEnum>(TEnum value) where TEnum : struct, Enum =>
        System.Text.Json.JsonSerializer.Serialize(value, ZenrerioJson.SerializerOptions);
    /// <summary>
    /// ObjectType values are compared by their ToString names, so two different enum types match
    /// when the member names are the same.
    /// </summary>
    private static bool SameTarget(ArtifactTarget reference, CloudArtifactTarget delivered)
        => string.Equals(reference.ObjectType.ToString(), delivered.ObjectType.ToString(), StringComparison.Ordinal)
        && string.Equals(reference.ObjectId, delivered.ObjectId, StringComparison.Ordinal);
    private static bool SameRuntime(TiaRuntimeDescriptor current, TiaRuntimeDescriptor delivered)
        => string.Equals(current.OpennessGeneration, delivered.OpennessGeneration, StringComparison.Ordinal)
        && string.Equals(current.MajorVersion, delivered.MajorVersion, StringComparison.Ordinal)
        && string.Equals(current.UpdateVersion, delivered.UpdateVersion, StringComparison.Ordinal)
        && string.Equals(current.EngineeringDllVersion, delivered.EngineeringDllVersion, StringComparison.Ordinal)
        && string.Equals(current.RuntimeFingerprint, delivered.RuntimeFingerprint, StringComparison.Ordinal)
        && SameSchemaSupport(current.ArtifactSchemaSupport, delivered.ArtifactSchemaSupport);
    /// <summary>
    /// Equal counts plus every current key being found in delivered means both maps hold the same
    /// formats.
    /// </summary>
    private static bool SameSchemaSupport(IReadOnlyDictionary<string, IReadOnlyList<string>> current, IReadOnlyDictionary<string, IReadOnlyList<string>> delivered)
    {
        if (current.Count != delivered.Count) return false;
        // Lists are sorted before comparing, so ["V2","V1"] equals ["V1","V2"], but duplicates
        // still count: ["a","a"] differs from ["a"].
        foreach (var (format, schemas) in current)
            if (!delivered.TryGetValue(format, out var other) || !schemas.OrderBy(static value => value, StringComparer.Ordinal).SequenceEqual(other.OrderBy(static value => value, StringComparer.Ordinal), StringComparer.Ordinal)) return false;
        return true;
    }
    /// <summary>
    /// A format that is missing from the runtime's map gives false rather than throwing.
    /// </summary>
    private static bool RuntimeSupports(ArtifactReference reference, TiaRuntimeDescriptor runtime)
        => runtime.ArtifactSchemaSupport.TryGetValue(RuntimeFormat(reference.ArtifactType), out var schemas)
        && schemas.Contains(reference.SchemaVersion, StringComparer.Ordinal);
    /// <summary>
    /// Block export XML, Ladder, FBD and Graph all share the SIMATICML format; any artifact type not
    /// listed falls back to SCL.
    /// </summary>
    private static string RuntimeFormat(ArtifactType artifactType) => artifactType switch
    {
        ArtifactType.TiaStlSource => "AWL",
        ArtifactType.TiaBlockExportXml => "SIMATICML",
        ArtifactType.LadderLogic => "SIMATICML",
        ArtifactType.FunctionBlockDiagram => "SIMATICML",
        ArtifactType.GraphXml => "SIMATICML",
        _ => "SCL"
    };
    /// <summary>
    /// Relative URIs fail TryCreate with UriKind.Absolute, and absolute URIs with the file, data or
    /// inline schemes are rejected as not Cloud storage.
    /// </summary>
    private static bool IsCloudReference(string uri) => !string.IsNullOrWhiteSpace(uri) && Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.Scheme is not "file" and not "data" and not "inline";
    private static void RequireEqual(string expected, string actual, string code) => Require(string.Equals(expected, actual, StringComparison.Ordinal), code, $"Expected {expected}, received {actual}.");
    /// <summary>
    /// Every failure has the form "CODE: message", so callers can split off the code before the
    /// first colon.
    /// </summary>
    private static void Require(bool valid, string code, string message) { if (!valid) throw new System.IO.InvalidDataException(code + ": " + message); }
}
