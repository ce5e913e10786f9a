/*
 * Chooses which of the two stored cloud credentials an operation targets.
 */
namespace Zenrerio.Client.Security;

public enum CloudCredentialKind
{
    AccessToken = 0,
    RefreshToken = 1
}
