/*
 * Defines immutable JSON contracts exchanged with clients: a compile report with an artifact hash
 * and an optional signature, per-capability verifications grouped under a manifest attestation, a
 * submission that pairs a manifest with its attestation, and an attestation over a compile
 * report's hash. Each property maps to a snake_case JSON name, and members marked required must be
 * set when the record is created.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record AssetCompileReportContract
{
    [JsonPropertyName("report_id")]
    public required string ReportId { get; init; }

    [JsonPropertyName("asset_version_id")]
    public string? AssetVersionId { get; init; }

    [JsonPropertyName("compile_success")]
    public required bool CompileSuccess { get; init; }

    [JsonPropertyName("tia_portal_version")]
    public string? TiaPortalVersion { get; init; }

    [JsonPropertyName("compiler_version")]
    public string? CompilerVersion { get; init; }

    /// <summary>
    /// Declared as object, so System.Text.Json yields JsonElement items when it deserializes this
    /// list. The empty default lets callers enumerate without a null check when the field is absent
    /// from the JSON.
    /// </summary>
    [JsonPropertyName("diagnostics")]
    public IReadOnlyList<object> Diagnostics { get; init; } = [];

    [JsonPropertyName("artifact_hash")]
    public required string ArtifactHash { get; init; }

    [JsonPropertyName("signed_by")]
    public string? SignedBy { get; init; }

    [JsonPropertyName("signature")]
    public string? Signature { get; init; }

    /// <summary>
    /// Uses this label when the JSON omits the field, so every report carries an algorithm value
    /// even when Signature is null.
    /// </summary>
    [JsonPropertyName("signature_algorithm")]
    public string SignatureAlgorithm { get; init; } = "sha256-digest-v1";

    /// <summary>
    /// Record equality compares this dictionary by reference. Two reports whose metadata have
    /// identical contents are therefore unequal unless they share the same dictionary instance.
    /// </summary>
    [JsonPropertyName("metadata")]
    public IReadOnlyDictionary<string, object> Metadata { get; init; } = new Dictionary<string, object>();
}

public sealed record ExternalCapabilityVerification
{
    [JsonPropertyName("capability_name")]
    public required string CapabilityName { get; init; }

    [JsonPropertyName("source")]
    public required ExternalVerificationSource Source { get; init; }

    [JsonPropertyName("source_reference")]
    public required string SourceReference { get; init; }

    [JsonPropertyName("project_fingerprint")]
    public required string ProjectFingerprint { get; init; }

    [JsonPropertyName("runtime_fingerprint")]
    public required string RuntimeFingerprint { get; init; }

    [JsonPropertyName("verified_at")]
    public required System.DateTimeOffset VerifiedAt { get; init; }
}

public sealed record ManifestAttestation
{
    [JsonPropertyName("attestation_id")]
    public required string AttestationId { get; init; }

    [JsonPropertyName("source")]
    public required ExternalVerificationSource Source { get; init; }

    [JsonPropertyName("source_reference")]
    public required string SourceReference { get; init; }

    [JsonPropertyName("manifest_hash")]
    public required string ManifestHash { get; init; }

    [JsonPropertyName("signature_valid")]
    public required bool SignatureValid { get; init; }

    [JsonPropertyName("verified_at")]
    public required System.DateTimeOffset VerifiedAt { get; init; }

    [JsonPropertyName("project_verifications")]
    public IReadOnlyList<ExternalCapabilityVerification> ProjectVerifications { get; init; } = [];
}

public sealed record ClientCapabilityManifestSubmission(
    [property: JsonPropertyName("manifest")] ClientCapabilityManifest Manifest,
    [property: JsonPropertyName("attestation")] ManifestAttestation Attestation);

public sealed record CompileReportAttestation
{
    [JsonPropertyName("attestation_id")]
    public required string AttestationId { get; init; }

    [JsonPropertyName("source_reference")]
    public required string SourceReference { get; init; }

    [JsonPropertyName("report_hash")]
    public required string ReportHash { get; init; }

    [JsonPropertyName("signature_valid")]
    public required bool SignatureValid { get; init; }

    [JsonPropertyName("verified_at")]
    public required System.DateTimeOffset VerifiedAt { get; init; }
}
