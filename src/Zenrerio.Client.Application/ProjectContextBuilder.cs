/*
 * Sorts evidence pointers by ordinal evidence ID and then version, rejects repeated ID and version
 * pairs, and returns a manifest with UTC creation time together with its canonical SHA-256 hash.
 */
using Zenrerio.Client.Contracts;namespace Zenrerio.Client.Application;

/// <summary>
/// Builds local project contexts from ordered evidence.
/// </summary>
public static class ProjectContextBuilder
{
    /// <summary>
    /// Builds the <c>LocalContextManifest</c> with the canonical hash that binds the snapshot.
    /// </summary>
    public static ComputedLocalContext Build(
        string contextId,
        int version,
        string projectId,
        string projectFingerprint,
        IEnumerable<ContextEvidencePointer> evidence,
        DateTimeOffset createdAt)
    {
        if (version < 0) throw new ArgumentOutOfRangeException(nameof(version));
        // Ordinal comparison keeps the order independent of culture, so the same evidence always
        // yields the same sequence and hash.
        ContextEvidencePointer[] orderedEvidence = evidence
            .OrderBy(static item => item.EvidenceId, StringComparer.Ordinal)
            .ThenBy(static item => item.Version)
            .ToArray();
        // Two pointers with the same ID and version count as a duplicate, while the same ID at
        // different versions is allowed.
        if (orderedEvidence.Select(static item => (item.EvidenceId, item.Version)).Distinct().Count() != orderedEvidence.Length)
            throw new InvalidOperationException("Context contains duplicate Evidence versions.");
        LocalContextManifest manifest = new(
            contextId,
            version,
            projectId,
            projectFingerprint,
            orderedEvidence,
            createdAt.ToUniversalTime());
        // The hash is computed from the finished manifest, so every field, including the UTC
        // timestamp, affects it.
        return new(manifest, ZenrerioJson.CanonicalSha256(manifest));
    }
}
