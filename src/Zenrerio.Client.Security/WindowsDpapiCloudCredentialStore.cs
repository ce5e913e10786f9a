/*
 * Keeps the cloud access and refresh tokens in two separate DPAPI secret files under one
 * directory. SaveExclusive stores one kind while removing the other. All public methods hold the
 * same lock, so within one instance the existence checks and the delete and save steps do not
 * interleave. Each mutating method returns the file-existence state read after its change.
 */
using System;
using System.IO;
using Zenrerio.Client.Application;

namespace Zenrerio.Client.Security;

public sealed class WindowsDpapiCloudCredentialStore
{
    private readonly WindowsDpapiSecretStore _accessTokenStore;
    private readonly WindowsDpapiSecretStore _refreshTokenStore;
    private readonly object _sync = new();

    public WindowsDpapiCloudCredentialStore(string keyDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyDirectory);
        // Distinct purposes give distinct DPAPI entropy, so one token's file cannot be decrypted
        // as the other kind.
        _accessTokenStore = new WindowsDpapiSecretStore(
            Path.Combine(keyDirectory, "cloud-access-token.dpapi"),
            "cloud-access-token");
        _refreshTokenStore = new WindowsDpapiSecretStore(
            Path.Combine(keyDirectory, "cloud-refresh-token.dpapi"),
            "cloud-refresh-token");
    }

    public CloudCredentialStorageState GetState()
    {
        lock (_sync)
        {
            return new CloudCredentialStorageState(_accessTokenStore.Exists, _refreshTokenStore.Exists);
        }
    }

    public string? TryLoad(CloudCredentialKind kind)
    {
        lock (_sync)
        {
            return Select(kind).TryLoad();
        }
    }

    public CloudCredentialStorageState SaveExclusive(CloudCredentialKind kind, string credential)
    {
        lock (_sync)
        {
            var selected = Select(kind);
            var opposite = Select(Opposite(kind));
            // Existence is captured before any change, so the branches below act on the starting
            // state.
            var selectedExists = selected.Exists;
            var oppositeExists = opposite.Exists;
            // When both files exist, the other kind is removed first; if the save then fails, the
            // previous credential of the selected kind is still on disk.
            if (selectedExists && oppositeExists) opposite.Delete();
            selected.Save(credential);
            // When only the other kind existed, the new credential is written before the old one
            // is removed. A failed delete can then be undone by deleting the new file and
            // rethrowing the original error.
            if (!selectedExists && oppositeExists)
            {
                try
                {
                    opposite.Delete();
                }
                catch
                {
                    try
                    {
                        selected.Delete();
                    }
                    catch (Exception rollbackFailure)
                    {
                        // If the rollback also fails, both files may remain, and the rollback
                        // failure becomes the inner exception.
                        throw new IOException(
                            "Cloud credential selection failed and the replacement could not be rolled back.",
                            rollbackFailure);
                    }
                    throw;
                }
            }
            return new CloudCredentialStorageState(_accessTokenStore.Exists, _refreshTokenStore.Exists);
        }
    }

    public CloudCredentialStorageState Clear(CloudCredentialKind kind)
    {
        lock (_sync)
        {
            Select(kind).Delete();
            return new CloudCredentialStorageState(_accessTokenStore.Exists, _refreshTokenStore.Exists);
        }
    }

    public CloudCredentialStorageState ClearAll()
    {
        lock (_sync)
        {
            _accessTokenStore.Delete();
            _refreshTokenStore.Delete();
            return new CloudCredentialStorageState(_accessTokenStore.Exists, _refreshTokenStore.Exists);
        }
    }

    /// <summary>
    /// Undefined enum values throw ArgumentOutOfRangeException.
    /// </summary>
    private WindowsDpapiSecretStore Select(CloudCredentialKind kind) => kind switch
    {
        CloudCredentialKind.AccessToken => _accessTokenStore,
        CloudCredentialKind.RefreshToken => _refreshTokenStore,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    private static CloudCredentialKind Opposite(CloudCredentialKind kind) => kind switch
    {
        CloudCredentialKind.AccessToken => CloudCredentialKind.RefreshToken,
        CloudCredentialKind.RefreshToken => CloudCredentialKind.AccessToken,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
}
