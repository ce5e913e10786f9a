using System.Text.Json;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Carries an API bearer token, using the earlier of a server-advertised expiration and the JWT <c>exp</c> claim.
/// </summary>
public sealed partial record CloudAccessToken(string Value, DateTimeOffset? ExpiresAt)
{
    public static CloudAccessToken Create(string value, DateTimeOffset? advertisedExpiration = null)
    {
        value = ZenrerioCloudTransportSecurity.ValidateBearerToken(value, "Cloud access token");
        var jwtExpiration = TryReadJwtExpiration(value);
        // The earlier expiry wins when both are known, so neither limit is exceeded; if only one
        // is known it is used, and with neither, ExpiresAt stays null.
        var effectiveExpiration = advertisedExpiration is not null && jwtExpiration is not null
            ? advertisedExpiration < jwtExpiration ? advertisedExpiration : jwtExpiration
            : advertisedExpiration ?? jwtExpiration;

        return new CloudAccessToken(value, effectiveExpiration);
    }
}
