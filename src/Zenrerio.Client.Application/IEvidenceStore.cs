namespace Zenrerio.Client.Application;

/// <summary>
/// Local evidence fragments, one per project, evidence id and version; GetAsync returns null when
/// that version is not stored.
/// </summary>
public interface IEvidenceStore
{
    Task SaveAsync(LocalEvidence evidence, CancellationToken cancellationToken);

    Task<LocalEvidence?> GetAsync(string projectId, string evidenceId, int version, CancellationToken cancellationToken);
}
