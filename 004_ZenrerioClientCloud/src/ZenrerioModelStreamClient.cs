using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http.Json;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

public sealed class ZenrerioModelStreamClient
{
    private readonly ZenrerioCloudClient _client;

    public ZenrerioModelStreamClient(ZenrerioCloudClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Yields one event per block that ends in a blank line and has at least one data line. The id
    /// and event name reset to null and "message" after every block.
    /// </summary>
    public async IAsyncEnumerable<ModelStreamEvent> StreamAsync<T>(
        T modelRequest,
        long? lastEventId,
        string? resumeToken,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var request = _client.CreateRequest(HttpMethod.Post, "/v1/model/responses");
        request.Headers.Accept.ParseAdd("text/event-stream");
        if (lastEventId is not null)
        {
            request.Headers.TryAddWithoutValidation("Last-Event-ID", lastEventId.Value.ToString());
        }
        if (!string.IsNullOrWhiteSpace(resumeToken))
        {
            request.Headers.TryAddWithoutValidation("X-Zenrerio-Resume-Token", resumeToken);
        }
        request.Content = CreateIdentityContent(modelRequest);

        // ResponseHeadersRead lets events be yielded as they arrive instead of after the whole
        // body is buffered.
        using var response = await _client.HttpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new ZenrerioCloudException(
                response.StatusCode,
                $"HTTP_{(int)response.StatusCode}",
                "Zenrerio Cloud stream request failed.",
                await ZenrerioCloudHttp.ReadResponseTextAsync(response.Content, 65536, cancellationToken));
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false);
        string? id = null;
        var eventName = "message";
        var data = new StringBuilder();
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // A blank line ends a block. A block with no data lines yields nothing but still
            // resets the fields.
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
            // Lines starting with a colon are SSE comments, such as keep-alives, and are skipped.
            if (line[0] == ':')
            {
                continue;
            }
            var separator = line.IndexOf(':');
            var field = separator < 0 ? line : line[..separator];
            // A line without a colon is a field with an empty value. All leading spaces after the
            // colon are dropped.
            var value = separator < 0 ? "" : line[(separator + 1)..].TrimStart(' ');
            switch (field)
            {
                case "id":
                    id = value;
                    break;
                case "event":
                    eventName = value;
                    break;
                case "data":
                    // The limit is counted in characters, not bytes, and is checked before
                    // appending. Joining newlines are not counted.
                    if (data.Length + value.Length > 2 * 1024 * 1024)
                    {
                        throw new InvalidDataException("SSE event exceeds the 2 MiB safety limit.");
                    }
                    // Several data lines join with '\n'; "data: {" then "data: }" gives "{\n}".
                    if (data.Length > 0)
                    {
                        data.Append('\n');
                    }
                    data.Append(value);
                    break;
            }
        }
        // A final block not followed by a blank line is still yielded when the stream ends.
        if (data.Length > 0)
        {
            yield return CreateEvent(id, eventName, data);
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
            throw new InvalidDataException($"SSE event {eventName} contains invalid JSON.", exception);
        }
    }

    private JsonContent CreateIdentityContent<T>(T modelRequest)
    {
        var body = JsonSerializer.SerializeToNode(modelRequest, ZenrerioJson.SerializerOptions)
            as JsonObject ?? throw new ArgumentException(
                "Model request must serialize to a JSON object.",
                nameof(modelRequest));
        // These identity fields overwrite any same-named properties the request already
        // serialized.
        body["tenant_id"] = _client.Identity.TenantId;
        body["user_id"] = _client.Identity.UserId;
        body["project_id"] = _client.Identity.ProjectId;
        body["session_id"] = _client.Identity.SessionId;
        body["task_id"] = _client.Identity.TaskId;
        body["device_id"] = _client.Identity.DeviceId;
        return JsonContent.Create(body, options: ZenrerioJson.SerializerOptions);
    }
}
