/*
 * Immutable data records for a Cloud project's overview: its identity, catalog version and hash,
 * capability summaries, and project memory as key/value pairs.
 */
namespace Zenrerio.Client.Cloud;

/// <summary>
/// Record equality compares the two lists by reference, so two overviews with equal contents in
/// separate list instances are not equal.
/// </summary>
public sealed record ZenrerioCloudOverview(
    string ProjectId,
    string ProjectName,
    string TenantId,
    DateTimeOffset UpdatedAt,
    string ContractVersion,
    string CatalogVersion,
    string CatalogHash,
    IReadOnlyList<CloudCapabilitySummary> Capabilities,
    IReadOnlyList<CloudProjectMemoryItem> ProjectMemory);

public sealed record CloudCapabilitySummary(
    string Name,
    string Version,
    string Access,
    string RiskLevel);

public sealed record CloudProjectMemoryItem(
    string Key,
    string Value);
