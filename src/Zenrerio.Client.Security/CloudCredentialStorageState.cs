/*
 * Reports which single credential kind is stored, if exactly one is.
 */
namespace Zenrerio.Client.Security;

public sealed record CloudCredentialStorageState(bool AccessTokenStored, bool RefreshTokenStored)
{
    public bool IsAmbiguous => AccessTokenStored && RefreshTokenStored;

    /// <summary>
    /// Null when both or neither flag is set.
    /// </summary>
    public CloudCredentialKind? StoredKind => IsAmbiguous
        ? null
        : AccessTokenStored
            ? CloudCredentialKind.AccessToken
            : RefreshTokenStored
                ? CloudCredentialKind.RefreshToken
                : null;
}
