namespace Zenrerio.Client.Domain;

/// <summary>
/// One append-only entry of the local journal (ILocalJournal); the payload is the event's JSON.
/// </summary>
public sealed record JournalEvent(
    string EventId,
    string AggregateId,
    string EventType,
    string PayloadJson,
    DateTimeOffset OccurredAt);

/// <summary>
/// The cloud identity stored for one profile user and project path (ILocalIdentityStore).
/// </summary>
public sealed record LocalClientIdentity(
    string ProfileUser,
    string ProjectPath,
    string TenantId,
    string UserId,
    string ProjectId,
    string DeviceId);
