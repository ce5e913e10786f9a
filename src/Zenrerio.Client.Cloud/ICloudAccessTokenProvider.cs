/*
 * Declares a source of cloud access tokens that callers can invalidate once a token is rejected.
 */
using System.Net.Http.Json;

namespace Zenrerio.Client.Cloud;

public interface ICloudAccessTokenProvider
{
    ValueTask<CloudAccessToken> GetAccessTokenAsync(CancellationToken cancellationToken);

    void Invalidate(string rejectedToken);
}
