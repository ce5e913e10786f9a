/*
 * Holds the HttpClient and the request identity that the Cloud helper classes share. CreateRequest
 * stamps the six identity values as X-Zenrerio-* headers on a request, and CreatePayloadAsync
 * builds JSON bodies with the shared serializer options. Tool-result submission and Cloud agent
 * task creation are handed to a runtime client built over this instance.
 */
using System.Net.Http.Json;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

public sealed class ZenrerioCloudClient : IZenrerioCloudClient
{
    public ZenrerioCloudClient(HttpClient httpClient, ZenrerioRequestIdentity identity)
    {
        HttpClient = httpClient;
        Identity = identity;
    }

    public HttpClient HttpClient { get; }

    public ZenrerioRequestIdentity Identity { get; }

    /// <summary>The native task runtime routes over this client.</summary>
    public ZenrerioCloudRuntimeClient Runtime => new(this);

    /// <summary>
    /// Runtime creates a new runtime client on each access, so each of these calls builds its own.
    /// </summary>
    public Task<ToolResultReceipt> SubmitToolResultAsync(ToolResultRequest request, CancellationToken cancellationToken = default) =>
        Runtime.SubmitToolResultAsync(request, cancellationToken);

    public Task<TaskStateSnapshot> CreateCloudAgentTaskAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default) =>
        Runtime.CreateCloudAgentTaskAsync(request, cancellationToken);

    /// <summary>
    /// Serializes with the shared Zenrerio JSON options; a token already cancelled throws before
    /// any content is built.
    /// </summary>
    public Task<JsonContent> CreatePayloadAsync<T>(
        T payload,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(JsonContent.Create(payload, options: ZenrerioJson.SerializerOptions));
    }

    /// <summary>
    /// A relative uri is resolved against HttpClient.BaseAddress when the message is sent. Identity
    /// values are added as they stand, with no filtering.
    /// </summary>
    public HttpRequestMessage CreateRequest(HttpMethod method, string uri)
    {
        return new HttpRequestMessage(method, uri)
        {
            Headers =
            {
                { "X-Zenrerio-Tenant-Id", Identity.TenantId },
                { "X-Zenrerio-User-Id", Identity.UserId },
                { "X-Zenrerio-Project-Id", Identity.ProjectId },
                { "X-Zenrerio-Session-Id", Identity.SessionId },
                { "X-Zenrerio-Task-Id", Identity.TaskId },
                { "X-Zenrerio-Device-Id", Identity.DeviceId }
            }
        };
    }
}
