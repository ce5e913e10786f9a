/*
 * Immutable record gathering a capability manifest's inputs: identity, validity window, device,
 * tenant, project state, TIA runtime and supported capabilities.
 */
namespace Zenrerio.Client.Security;

using Zenrerio.Client.Contracts;

/// <summary>
/// Record equality compares Capabilities by list reference, not by contents.
/// </summary>
public sealed record CapabilityManifestInput(
    string ManifestId,
    int ManifestVersion,
    DateTimeOffset GeneratedAt,
    DateTimeOffset ExpiresAt,
    string ClientRuntimeVersion,
    string DeviceId,
    string TenantId,
    string ProjectId,
    string ProjectFingerprint,
    string ProjectOpenMode,
    bool ProjectWritable,
    string CatalogVersion,
    TiaRuntimeDescriptor TiaRuntime,
    IReadOnlyList<CapabilitySupport> Capabilities);
