namespace Zenrerio.Client.Application;

/// <summary>
/// Nezávislý audit důkazního snapshotu proti dnešnímu stavu projektu.
/// </summary>
public sealed record LocalRecoveryAssessment(
    string TransactionId,
    DateTimeOffset AssessedAt,
    bool SnapshotAvailable,
    bool SnapshotIntegrityValid,
    string ExpectedProjectFingerprint,
    string ObservedProjectFingerprint,
    bool? SnapshotEqualsProject,
    int ChangedObjectCount,
    IReadOnlyList<string> ChangedObjects,
    string Decision,
    string Reason);
