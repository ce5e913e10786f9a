/*
 * Holds one versioned evidence item for a project, with its raw content bytes, hash,
 * classification and JSON locator.
 */
namespace Zenrerio.Client.Application;

public sealed record LocalEvidence(
    string EvidenceId,
    string ProjectId,
    int Version,
    string EvidenceType,
    string ContentHash,
    string LocatorJson,
    string Classification,
    byte[] Content,
    DateTimeOffset CreatedAt);
