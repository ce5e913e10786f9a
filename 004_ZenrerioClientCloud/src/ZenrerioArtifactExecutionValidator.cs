using Zenrerio.Client.Contracts;
namespace Zenrerio.Client.Cloud;

/// <summary>
/// Checks a delivered engineering artifact against the local target and runtime; every failure
/// surfaces as InvalidDataException with the message "code: detail".
/// </summary>
public static class ZenrerioArtifactExecutionValidator
{
    private static bool SameTarget(ArtifactTarget reference, CloudArtifactTarget delivered)
        => string.Equals(reference.ObjectType.ToString(), delivered.ObjectType.ToString(), StringComparison.Ordinal)
        && string.Equals(reference.ObjectId, delivered.ObjectId, StringComparison.Ordinal);
    /// <summary>
    /// Every field must match exactly and ordinally, so a differing fingerprint or update version
    /// alone rejects the artifact.
    /// </summary>
    private static bool SameRuntime(TiaRuntimeDescriptor current, TiaRuntimeDescriptor delivered)
        => string.Equals(current.OpennessGeneration, delivered.OpennessGeneration, StringComparison.Ordinal)
        && string.Equals(current.MajorVersion, delivered.MajorVersion, StringComparison.Ordinal)
        && string.Equals(current.UpdateVersion, delivered.UpdateVersion, StringComparison.Ordinal)
        && string.Equals(current.EngineeringDllVersion, delivered.EngineeringDllVersion, StringComparison.Ordinal)
        && string.Equals(current.RuntimeFingerprint, delivered.RuntimeFingerprint, StringComparison.Ordinal)
        && SameSchemaSupport(current.ArtifactSchemaSupport, delivered.ArtifactSchemaSupport);
    /// <summary>
    /// Schema lists compare as sets per format: ["V2","V1"] equals ["V1","V2"], but an extra format
    /// or a missing schema on either side fails.
    /// </summary>
    private static bool SameSchemaSupport(IReadOnlyDictionary<string, IReadOnlyList<string>> current, IReadOnlyDictionary<string, IReadOnlyList<string>> delivered)
    {
        if (current.Count != delivered.Count) return false;
        foreach (var (format, schemas) in current)
            if (!delivered.TryGetValue(format, out var other) || !schemas.OrderBy(static value => value, StringComparer.Ordinal).SequenceEqual(other.OrderBy(static value => value, StringComparer.Ordinal), StringComparer.Ordinal)) return false;
        return true;
    }
    private static bool RuntimeSupports(ArtifactReference reference, TiaRuntimeDescriptor runtime)
        => runtime.ArtifactSchemaSupport.TryGetValue(RuntimeFormat(reference.ArtifactType), out var schemas)
        && schemas.Contains(reference.SchemaVersion, StringComparer.Ordinal);
    /// <summary>
    /// Ladder, FBD and Graph all share the SIMATICML format; any artifact type not listed falls
    /// back to SCL.
    /// </summary>
    private static string RuntimeFormat(ArtifactType artifactType) => artifactType switch
    {
        ArtifactType.TiaStlSource => "AWL",
        ArtifactType.LadderLogic => "SIMATICML",
        ArtifactType.FunctionBlockDiagram => "SIMATICML",
        ArtifactType.GraphML => "SIMATICML",
        _ => "SCL"
    };
    /// <summary>
    /// Only absolute URIs count; file, data and inline schemes are rejected so local paths and
    /// embedded payloads never pass.
    /// </summary>
    private static bool IsCloudReference(string uri) => !string.IsNullOrWhiteSpace(uri) && Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.Scheme is not "file" and not "data" and not "inline";
    private static void RequireEqual(string expected, string actual, string code) => Require(string.Equals(expected, actual, StringComparison.Ordinal), code, $"Expected {expected}, received {actual}.");
    private static void Require(bool valid, string code, string message) { if (!valid) throw new System.IO.InvalidDataException(code + ": " + message); }
}
