/*
 * Opens Server-Sent Events streams against Zenrerio Cloud and yields each event with its data
 * parsed as JSON. A task's stream is fetched by GET, and a model response by POST of the request
 * with the client's identity fields added. Both public methods hand their request to
 * ReadEventsAsync, which sets the resume headers, sends the request and parses the SSE line
 * format. Every wait goes through WithinTimeoutAsync, which arms the timeout for that wait only.
 * One linked token joins the caller's cancellation with the instance lifetime.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http.Json;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Reads Zenrerio SSE streams. A timeout bounds the wait for the response headers and for each
/// further line, and is reported as TimeoutException; disposing ends any stream still open.
/// </summary>
public sealed class ZenrerioModelStreamClient : IDisposable
{
    private readonly ZenrerioCloudClient _client;
    private readonly TimeSpan? _timeout;
    /// <summary>
    /// Cancelled by Dispose and linked into every read, so disposing stops any open stream;
    /// WithinTimeoutAsync also checks it to tell disposal apart from a timeout.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    public ZenrerioModelStreamClient(ZenrerioCloudClient client, TimeSpan? timeout = null)
    {
        _client = client;
        _timeout = timeout;
    }

    public void Dispose()
    {
        // Cancel comes first so that reads linked to this token end before the source is disposed.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// GET /v1/tasks/{id}/stream: the event stream of one native task, replayed from its first
    /// event, or after Last-Event-ID when given.
    /// </summary>
    public async IAsyncEnumerable<ModelStreamEvent> StreamCloudAgentTaskAsync(
        string taskId,
        long? lastEventId = null,
        string? resumeToken = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The request is disposed when the enumeration completes or the consumer stops early.
        using var request = _client.CreateRequest(HttpMethod.Get, ZenrerioCloudRuntimeClient.TaskPath(taskId) + "/stream");
        await foreach (var item in ReadEventsAsync(request, lastEventId, resumeToken, cancellationToken))
        {
            yield return item;
        }
    }

    public async IAsyncEnumerable<ModelStreamEvent> StreamAsync<T>(
        T modelRequest,
        long? lastEventId,
        string? resumeToken,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var request = _client.CreateRequest(HttpMethod.Post, "/v1/model/responses");
        // The body carries the caller's request plus the client's identity fields.
        request.Content = CreateIdentityContent(modelRequest);
        await foreach (var item in ReadEventsAsync(request, lastEventId, resumeToken, cancellationToken))
        {
            yield return item;
        }
    }

    private async IAsyncEnumerable<ModelStreamEvent> ReadEventsAsync(
        HttpRequestMessage request,
        long? lastEventId,
        string? resumeToken,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        request.Headers.Accept.ParseAdd("text/event-stream");
        if (lastEventId is not null)
        {
            // Last-Event-ID asks the server to resume after that event; TryAddWithoutValidation
            // adds the header without format checks.
            request.Headers.TryAddWithoutValidation("Last-Event-ID", lastEventId.Value.ToString());
        }
        if (!string.IsNullOrWhiteSpace(resumeToken))
        {
            request.Headers.TryAddWithoutValidation("X-Zenrerio-Resume-Token", resumeToken);
        }
        // One linked source serves the send and every line read, so the caller's token, Dispose
        // and the timeout set on it all stop the same operations.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);

        // ResponseHeadersRead returns once the headers arrive, so the body is read as it streams
        // instead of being buffered first.
        using var response = await WithinTimeoutAsync(
            () => _client.HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token),
            limit,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read up to a size limit and attached to the exception with the
            // status, e.g. status 503 gives the code HTTP_503.
            throw new ZenrerioCloudException(
                response.StatusCode,
                $"HTTP_{(int)response.StatusCode}",
                "Zenrerio Cloud stream request failed.",
                await ZenrerioCloudHttp.ReadResponseTextAsync(response.Content, ZenrerioCloudHttp.MaxErrorResponseBytes, cancellationToken));
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Byte order mark detection is off, so the stream is always decoded as UTF-8.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false);
        string? id = null;
        var eventName = "message";
        var data = new StringBuilder();
        // Each line read gets a fresh timeout; a null line means the server closed the stream.
        while (await WithinTimeoutAsync(() => reader.ReadLineAsync(limit.Token).AsTask(), limit, cancellationToken) is { } line)
        {
            // A blank line dispatches the pending event and resets the id and name; an event with
            // no data lines is dropped.
            if (line.Length == 0)
            {
                if (data.Length > 0)
                {
                    yield return CreateEvent(id, eventName, data);
                }
                id = null;
                eventName = "message";
                data.Clear();
                continue;
            }
            if (line[0] == ':')
            {
                continue;
            }
            var separator = line.IndexOf(':');
            var field = separator < 0 ? line : line[..separator];
            // Only the first colon splits, so colons inside JSON stay in the value; 'data:
            // {"a":1}' gives field data and value {"a":1}. A line without a colon is a field name
            // with an empty value.
            var value = separator < 0 ? "" : line[(separator + 1)..].TrimStart(' ');
            // Any other field name, such as retry, is ignored.
            switch (field)
            {
                case "id":
                    id = value;
                    break;
                case "event":
                    eventName = value;
                    break;
                case "data":
                    // The check counts characters already buffered plus the new value, not bytes,
                    // and leaves out the joining newlines; it runs before appending.
                    if (data.Length + value.Length > 2 * 1024 * 1024)
                    {
                        throw new InvalidDataException("SSE event exceeds the 2 MiB safety limit.");
                    }
                    // Data lines join with a newline, e.g. 'data: [1,' then 'data: 2]' gives
                    // '[1,\n2]'.
                    if (data.Length > 0)
                    {
                        data.Append('\n');
                    }
                    data.Append(value);
                    break;
            }
        }
        // Data left when the stream ends without a trailing blank line is still yielded as a final
        // event.
        if (data.Length > 0)
        {
            yield return CreateEvent(id, eventName, data);
        }
    }

    /// <summary>
    /// Starts the timeout before each wait and stops it after, so time spent by the consumer of an
    /// event does not count; a cancellation that neither the caller nor Dispose asked for is the
    /// timeout.
    /// </summary>
    private async Task<TResult> WithinTimeoutAsync<TResult>(Func<Task<TResult>> wait, CancellationTokenSource limit, CancellationToken cancellationToken)
    {
        if (_timeout is { } timeout)
        {
            // CancelAfter restarts the countdown on each call, so every wait gets the full
            // timeout.
            limit.CancelAfter(timeout);
        }
        try
        {
            return await wait();
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !_lifetime.IsCancellationRequested)
        {
            // The filter lets caller and Dispose cancellations propagate unchanged, so only a
            // timeout is turned into TimeoutException.
            throw new TimeoutException("Zenrerio Cloud stream did not answer within the configured timeout.");
        }
        finally
        {
            // A source that has been cancelled stays cancelled, so the timer is only disarmed
            // while the source is still live.
            if (_timeout is not null && !limit.IsCancellationRequested)
            {
                limit.CancelAfter(Timeout.InfiniteTimeSpan);
            }
        }
    }

    private static ModelStreamEvent CreateEvent(string? id, string eventName, StringBuilder data)
    {
        try
        {
            return new ModelStreamEvent(id, eventName, JsonDocument.Parse(data.ToString()));
        }
        catch (JsonException exception)
        {
            // Invalid JSON becomes InvalidDataException, the same type as the size limit, and
            // keeps the parser error as its inner exception.
            throw new InvalidDataException($"SSE event {eventName} contains invalid JSON.", exception);
        }
    }

    private JsonContent CreateIdentityContent<T>(T modelRequest)
    {
        // Serializing to a node lets the identity fields be set; a request that serializes to an
        // array, a plain value or null is rejected.
        var body = JsonSerializer.SerializeToNode(modelRequest, ZenrerioJson.SerializerOptions)
            as JsonObject ?? throw new ArgumentException(
                "Model request must serialize to a JSON object.",
                nameof(modelRequest));
        // Identity fields are set through the indexer, so they overwrite any properties of the
        // request that have the same names.
        body["tenant_id"] = _client.Identity.TenantId;
        body["user_id"] = _client.Identity.UserId;
        body["project_id"] = _client.Identity.ProjectId;
        body["session_id"] = _client.Identity.SessionId;
        body["task_id"] = _client.Identity.TaskId;
        body["device_id"] = _client.Identity.DeviceId;
        return JsonContent.Create(body, options: ZenrerioJson.SerializerOptions);
    }
}
