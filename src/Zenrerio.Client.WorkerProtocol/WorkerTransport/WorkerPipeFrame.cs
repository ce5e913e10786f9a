using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.WorkerTransport;

/// <summary>
/// The pipe's wire format, shared by client and server: each message is a 4-byte little-endian
/// length followed by that many bytes of UTF-8 JSON. One WorkerCommand goes in and one
/// WorkerResult comes back per connection.
/// </summary>
internal static class WorkerPipeFrame
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// The length is checked against the limit before the body is read, so an oversized message
    /// is refused without buffering it.
    /// </summary>
    public static async Task<T> ReadAsync<T>(Stream stream, int maximumBytes, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > maximumBytes)
        {
            throw new InvalidDataException($"Worker pipe message of {length} bytes exceeds the {maximumBytes} byte limit.");
        }

        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken);
        return JsonSerializer.Deserialize<T>(body, JsonOptions)
            ?? throw new InvalidDataException("Worker pipe message is empty.");
    }
}
