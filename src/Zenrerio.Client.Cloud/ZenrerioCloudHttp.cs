/*
 * Sends Zenrerio cloud requests for the client types. Each call builds a request with the client's
 * CreateRequest, serializes any body (merging in the caller identity when asked), sends it and
 * streams the reply through a byte-capped reader. Failed statuses become a ZenrerioCloudException
 * through ParseError. Successful JSON is deserialized into the requested type, and malformed or
 * null payloads are reported as INVALID_CLOUD_JSON with status BadGateway. GetBytesAsync uses the
 * same send and error path for binary downloads, and the engineering client reuses
 * ReadResponseTextAsync and both size limits.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

internal static class ZenrerioCloudHttp
{
    /// <summary>
    /// 2 MiB (2,097,152 bytes) for successful JSON bodies.
    /// </summary>
    internal const int MaxJsonResponseBytes = 2 * 1024 * 1024;
    /// <summary>
    /// 64 KiB (65,536 bytes) for error bodies; it also sizes the copy buffer in GetBytesAsync and
    /// caps the reader's starting capacity.
    /// </summary>
    internal const int MaxErrorResponseBytes = 64 * 1024;

    /// <summary>
    /// The public wrappers differ only in verb and in whether identity fields are merged; GET and
    /// DELETE pass a null body, so no content is sent.
    /// </summary>
    public static Task<TResponse> GetAsync<TResponse>(ZenrerioCloudClient client, string path, CancellationToken cancellationToken) =>
        SendAsync<object, TResponse>(client, HttpMethod.Get, path, null, identity: false, cancellationToken);

    public static Task<TResponse> PostIdentityAsync<TRequest, TResponse>(ZenrerioCloudClient client, string path, TRequest body, CancellationToken cancellationToken) =>
        SendAsync<TRequest, TResponse>(client, HttpMethod.Post, path, body, identity: true, cancellationToken);

    public static Task<TResponse> PutIdentityAsync<TRequest, TResponse>(
        ZenrerioCloudClient client,
        string path,
        TRequest body,
        CancellationToken cancellationToken) =>
        SendAsync<TRequest, TResponse>(
            client,
            HttpMethod.Put,
            path,
            body,
            identity: true,
            cancellationToken);

    public static Task<TResponse> PostAsync<TRequest, TResponse>(ZenrerioCloudClient client, string path, TRequest body, CancellationToken cancellationToken) =>
        SendAsync<TRequest, TResponse>(client, HttpMethod.Post, path, body, identity: false, cancellationToken);

    public static Task<TResponse> DeleteAsync<TResponse>(ZenrerioCloudClient client, string path, CancellationToken cancellationToken) =>
        SendAsync<object, TResponse>(client, HttpMethod.Delete, path, null, identity: false, cancellationToken);

    /// <summary>
    /// Downloads a body as bytes with a default cap of 268,435,456 bytes (256 MiB); error replies
    /// still go through the 64 KiB text reader and ParseError.
    /// </summary>
    public static async Task<byte[]> GetBytesAsync(
        ZenrerioCloudClient client,
        string path,
        CancellationToken cancellationToken,
        long maxBytes = 268_435_456)
    {
        using var request = client.CreateRequest(HttpMethod.Get, path);
        using var response = await client.HttpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadResponseTextAsync(
                response.Content,
                MaxErrorResponseBytes,
                cancellationToken);
            throw ParseError(response.StatusCode, error);
        }
        if (maxBytes < 1L) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        // A declared Content-Length over the cap fails before reading; the streaming check below
        // covers bodies that lack the header or run longer than it.
        if (response.Content.Headers.ContentLength is { } contentLength
            && contentLength > maxBytes)
            throw new InvalidDataException(
                $"Cloud response is larger than the configured {maxBytes}-byte limit.");

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var output = new MemoryStream();
        var buffer = new byte[MaxErrorResponseBytes];
        while (true)
        {
            var read = await input.ReadAsync(buffer.AsMemory(), cancellationToken);
            if (read == 0) break;
            // The check runs before each write: with maxBytes 100,000 and 65,536 bytes stored, a
            // further 65,536-byte chunk makes 131,072 and throws, so the stream never holds more
            // than the cap.
            if (output.Length + read > maxBytes)
                throw new InvalidDataException(
                    $"Cloud response is larger than the configured {maxBytes}-byte limit.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        // ToArray copies the stored bytes, so the returned array is exactly the body length.
        return output.ToArray();
    }

    private static async Task<TResponse> SendAsync<TRequest, TResponse>(
        ZenrerioCloudClient client,
        HttpMethod method,
        string path,
        TRequest body,
        bool identity,
        CancellationToken cancellationToken)
    {
        using var request = client.CreateRequest(method, path);
        if (body != null)
            request.Content = identity ? CreateIdentityContent(client.Identity, body) : JsonContent.Create(body, options: ZenrerioJson.SerializerOptions);
        using var response = await client.HttpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        var text = await ReadResponseTextAsync(
            response.Content,
            response.IsSuccessStatusCode ? MaxJsonResponseBytes : MaxErrorResponseBytes,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw ParseError(response.StatusCode, text);
        try
        {
            // A body of "null" deserializes to null for reference types and becomes a
            // JsonException, so it is reported as INVALID_CLOUD_JSON; an empty body fails in the
            // deserializer the same way.
            return JsonSerializer.Deserialize<TResponse>(text, ZenrerioJson.SerializerOptions)
                ?? throw new JsonException("Cloud response payload is empty.");
        }
        catch (JsonException exception)
        {
            throw new ZenrerioCloudException(
                HttpStatusCode.BadGateway,
                "INVALID_CLOUD_JSON",
                $"Cloud returned invalid JSON for {method} {path}: {exception.Message}",
                text);
        }
    }

    /// <summary>
    /// Reads a body into a string without ever holding more than maxBytes, whatever the headers
    /// claim; a maxBytes below 1 is rejected.
    /// </summary>
    internal static async Task<string> ReadResponseTextAsync(
        HttpContent content,
        int maxBytes,
        CancellationToken cancellationToken)
    {
        if (maxBytes < 1) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        if (content.Headers.ContentLength is { } contentLength
            && contentLength > maxBytes)
            throw new InvalidDataException(
                $"Cloud response exceeds the {maxBytes}-byte safety limit.");

        await using var input = await content.ReadAsStreamAsync(cancellationToken);
        // Starts at no more than 64 KiB, so a short reply under a 2 MiB cap does not allocate 2
        // MiB up front.
        await using var output = new MemoryStream(
            Math.Min(maxBytes, MaxErrorResponseBytes));
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var read = await input.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            // With the 2 MiB cap, 2,090,000 bytes stored plus a 16,384-byte chunk make 2,106,384,
            // so the reader throws instead of writing past the limit.
            if (output.Length + read > maxBytes)
                throw new InvalidDataException(
                    $"Cloud response exceeds the {maxBytes}-byte safety limit.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        // GetBuffer returns the internal array without a copy, and only the first Length bytes are
        // decoded because the array may be larger; Length never exceeds maxBytes, an int, so the
        // checked cast holds.
        return Encoding.UTF8.GetString(output.GetBuffer(), 0, checked((int)output.Length));
    }

    private static JsonContent CreateIdentityContent<T>(ZenrerioRequestIdentity identity, T body)
    {
        // Only a JSON object can take the extra fields, so an array, string or number body throws
        // ArgumentException before anything is sent.
        if (JsonSerializer.SerializeToNode(body, ZenrerioJson.SerializerOptions) is not JsonObject node)
            throw new ArgumentException("Zenrerio Cloud request body must serialize to a JSON object.", nameof(body));
        // These assignments replace any same-named properties already in the body, so the identity
        // values win over caller-supplied ones.
        node["tenant_id"] = identity.TenantId;
        node["user_id"] = identity.UserId;
        node["project_id"] = identity.ProjectId;
        node["session_id"] = identity.SessionId;
        node["task_id"] = identity.TaskId;
        node["device_id"] = identity.DeviceId;
        return JsonContent.Create(node, options: ZenrerioJson.SerializerOptions);
    }

    /// <summary>
    /// Same mapping as the engineering client's ParseError except for the JSON string case below; a
    /// 503 whose body is the JSON string "Service down" gives code HTTP_503 and message Service
    /// down.
    /// </summary>
    private static ZenrerioCloudException ParseError(HttpStatusCode status, string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("detail", out var detail) ? detail : document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                var code = root.TryGetProperty("code", out var codeElement) && codeElement.ValueKind == JsonValueKind.String ? codeElement.GetString() : null;
                var message = root.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String ? messageElement.GetString() : null;
                return new ZenrerioCloudException(status, code ?? $"HTTP_{(int)status}", message ?? "Zenrerio Cloud request failed.", body);
            }
            // A plain JSON string, as the whole body or as its "detail", is used as the message.
            if (root.ValueKind == JsonValueKind.String)
                return new ZenrerioCloudException(status, $"HTTP_{(int)status}", root.GetString() ?? "Zenrerio Cloud request failed.", body);
        }
        catch (JsonException)
        {
        }
        // An empty or whitespace body makes JsonDocument.Parse throw and lands here with the
        // generic message. Other unparseable text, and JSON numbers, arrays or booleans, get the
        // non-JSON message, with the raw body kept on the exception.
        return new ZenrerioCloudException(
            status,
            $"HTTP_{(int)status}",
            string.IsNullOrWhiteSpace(body) ? "Zenrerio Cloud request failed." : "Zenrerio Cloud returned a non-JSON error response.",
            body);
    }
}
