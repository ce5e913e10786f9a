namespace Zenrerio.Client.Contracts;

/// <summary>
/// The caller identity sent as the X-Zenrerio-* headers and stamped into "+id" request bodies.
/// </summary>
public sealed record ZenrerioRequestIdentity(
    string TenantId,
    string UserId,
    string ProjectId,
    string SessionId,
    string TaskId,
    string DeviceId);
