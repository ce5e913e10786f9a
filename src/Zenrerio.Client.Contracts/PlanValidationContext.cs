namespace Zenrerio.Client.Contracts;

using System.Text.Json;

/// <summary>
/// Represents the validation context for plan validation.
/// </summary>
/// <param name="TenantId">The tenant identifier.</param>
/// <param name="ProjectId">The project identifier.</param>
/// <param name="TaskId">The task identifier.</param>
/// <param name="ProjectFingerprint">The project fingerprint.</param>
/// <param name="ContextVersion">The context version.</param>
/// <param name="ContextHash">The context hash.</param>
/// <param name="ManifestId">The manifest identifier.</param>
/// <param name="ManifestHash">The manifest hash.</param>
/// <param name="SupportedCapabilities">The set of supported capabilities.</param>
/// <param name="Now">The current timestamp.</param>
/// <param name="UserId">The user identifier (optional).</param>
/// <param name="SessionId">The session identifier (optional).</param>
/// <param name="CompatibilityResolutionId">The compatibility resolution identifier (optional).</param>
/// <param name="CompatibilityResolutionHash">The compatibility resolution hash (optional).</param>
/// <param name="AvailableArtifactIds">The set of available artifact identifiers (optional).</param>
/// <param name="ObservedConditionValues">The observed condition values (optional).</param>
public sealed record PlanValidationContext(
    string TenantId,
    string ProjectId,
    string TaskId,
    string ProjectFingerprint,
    int ContextVersion,
    string ContextHash,
    string ManifestId,
    string ManifestHash,
    IReadOnlySet<string> SupportedCapabilities,
    DateTimeOffset Now,
    string? UserId = null,
    string? SessionId = null,
    string? CompatibilityResolutionId = null,
    string? CompatibilityResolutionHash = null,
    IReadOnlySet<string>? AvailableArtifactIds = null,
    IReadOnlyDictionary<string, JsonElement>? ObservedConditionValues = null);
