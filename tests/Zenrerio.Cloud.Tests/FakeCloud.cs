using System.Net;
using System.Text;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Cloud.Tests;

/// <summary>An in-process HTTP handler that answers each request from a test's route function.</summary>
internal sealed class FakeCloud(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(string Method, string PathAndQuery, string Body)> Requests { get; } = [];

    public static ZenrerioRequestIdentity Identity { get; } = new("tenant_a", "user_a", "project_a", "session_a", "task_1", "device_a");

    public ZenrerioCloudClient Client(string baseAddress = "https://127.0.0.1:5443") =>
        new(new HttpClient(this) { BaseAddress = new Uri(baseAddress) }, Identity);

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Sse(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "text/event-stream") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests)
        {
            Requests.Add((request.Method.Method, request.RequestUri!.PathAndQuery, body));
        }
        return answer(request, body);
    }
}
