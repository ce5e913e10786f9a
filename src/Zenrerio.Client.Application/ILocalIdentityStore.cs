/*
 * Async contract to look up a client identity by profile user and project path, and to save one.
 */
using Zenrerio.Client.Domain;

namespace Zenrerio.Client.Application;

public interface ILocalIdentityStore
{
    Task<LocalClientIdentity?> GetAsync(string profileUser, string projectPath, CancellationToken cancellationToken);
    Task SaveAsync(LocalClientIdentity identity, CancellationToken cancellationToken);
}
