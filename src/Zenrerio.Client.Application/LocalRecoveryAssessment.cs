namespace Zenrerio.Client.Application;

/// <summary>
/// An independent check of an evidence snapshot against the project as it is now.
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
