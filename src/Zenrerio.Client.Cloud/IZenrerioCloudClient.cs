/*
 * Declares one asynchronous operation that turns a typed payload into JSON HTTP content.
 */
using System.Net.Http.Json;

namespace Zenrerio.Client.Cloud;
public interface IZenrerioCloudClient
{
    Task<JsonContent> CreatePayloadAsync<T>(T payload, CancellationToken cancellationToken = default);
}
