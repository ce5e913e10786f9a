/*
 * Protects and stores evidence content through SqliteWorkspaceStore and the payload protector,
 * then reads it back. SaveAsync builds associated data from the evidence fields, protects the
 * content with it and writes one row. GetAsync reads the row, rebuilds the evidence from the
 * stored columns and unprotects with associated data recomputed from those columns. Both paths
 * rely on AssociatedData giving identical bytes for identical fields.
 */
using System.Text.Json;
using Zenrerio.Client.Application;

namespace Zenrerio.Client.Persistence;

/// <summary>
/// Evidence in the workspace database. The content is stored only as the protector's output; the
/// associated data binds it to the project, id, version and the stored metadata, so content moved
/// to another row or metadata changed in place fails to unprotect.
/// </summary>
public sealed class SqliteEvidenceStore : IEvidenceStore
{
    private readonly SqliteWorkspaceStore _workspace;
    private readonly ILocalPayloadProtector _protector;

    public SqliteEvidenceStore(SqliteWorkspaceStore workspace, ILocalPayloadProtector protector)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
    }

    /// <summary>
    /// Saving the same project, id and version again replaces the stored fragment.
    /// </summary>
    public async Task SaveAsync(LocalEvidence evidence, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // Content is protected before the write, so the plaintext never reaches the database.
        var protectedContent = _protector.Protect(evidence.Content, AssociatedData(evidence));
        await _workspace.ExecuteAsync(
            "INSERT OR REPLACE INTO evidence (project_id, evidence_id, version, evidence_type, content_hash, locator_json, classification, protected_content, created_at) " +
            "VALUES ($project, $id, $version, $type, $hash, $locator, $classification, $content, $created)",
            cancellationToken,
            ("$project", evidence.ProjectId), ("$id", evidence.EvidenceId), ("$version", evidence.Version), ("$type", evidence.EvidenceType),
            ("$hash", evidence.ContentHash), ("$locator", evidence.LocatorJson), ("$classification", evidence.Classification),
            ("$content", protectedContent), ("$created", SqliteWorkspaceStore.Time(evidence.CreatedAt)));
    }

    public async Task<LocalEvidence?> GetAsync(string projectId, string evidenceId, int version, CancellationToken cancellationToken)
    {
        // SingleOrDefault yields null when no row matches and throws if more than one does.
        var stored = (await _workspace.QueryAsync(
            "SELECT evidence_type, content_hash, locator_json, classification, protected_content, created_at FROM evidence " +
            "WHERE project_id = $project AND evidence_id = $id AND version = $version",
            reader => new LocalEvidence(
                evidenceId, projectId, version, reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                (byte[])reader.GetValue(4), SqliteWorkspaceStore.ReadTime(reader, 5)),
            cancellationToken,
            ("$project", projectId), ("$id", evidenceId), ("$version", version))).SingleOrDefault();
        // Until the with-expression replaces it, Content holds the stored protected bytes;
        // associated data comes from the columns as read.
        return stored is null ? null : stored with { Content = _protector.Unprotect(stored.Content, AssociatedData(stored)) };
    }

    /// <summary>
    /// Serializing the fields as a JSON array keeps their boundaries apart: ids "ab","c" and
    /// "a","bc" give different bytes. The version uses invariant culture so the bytes do not depend
    /// on the machine's culture.
    /// </summary>
    private static byte[] AssociatedData(LocalEvidence evidence) =>
        JsonSerializer.SerializeToUtf8Bytes(new[]
        {
            "zenrerio-local-evidence/v1", evidence.ProjectId, evidence.EvidenceId, evidence.Version.ToString(System.Globalization.CultureInfo.InvariantCulture),
            evidence.EvidenceType, evidence.ContentHash, evidence.LocatorJson, evidence.Classification
        });
}
