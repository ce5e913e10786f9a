/*
 * Serializes a value to a JsonNode and can strip named top-level keys. It then writes the node
 * recursively with object keys sorted, and returns the UTF-8 bytes or a prefixed SHA-256 of them.
 * Two values that differ only in key order therefore produce the same bytes and the same hash.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// The shared wire options (snake_case_lower names) and the canonical JSON of
/// ContractVersions.CanonicalJsonV1: object keys sorted ordinally at every depth, no white space,
/// array order kept, excluded keys dropped at the top level only.
/// </summary>
public static class ZenrerioJson
{
    public static JsonSerializerOptions SerializerOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    public static byte[] CanonicalBytes<T>(T value, params string[] excludedTopLevelKeys)
    {
        // A JsonNode argument is cloned before any keys are removed, so the caller's node is not
        // changed.
        var node = value is JsonNode given
            ? given.DeepClone()
            : JsonSerializer.SerializeToNode(value, SerializerOptions);
        if (node is JsonObject top)
        {
            // Only the top-level object loses keys, and removing a key that is absent does
            // nothing. A non-object root, or a root that serializes to null, ignores the
            // exclusions.
            foreach (var key in excludedTopLevelKeys) top.Remove(key);
        }
        using var stream = new MemoryStream();
        // The writer is disposed before ToArray so its buffered output is flushed into the stream;
        // without that the bytes would be incomplete.
        using (var writer = new Utf8JsonWriter(stream))
        {
            Write(writer, node);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Returns "sha256:" followed by 64 lowercase hex characters, because ToHexString emits
    /// uppercase.
    /// </summary>
    public static string CanonicalSha256<T>(T value, params string[] excludedTopLevelKeys) =>
        "sha256:" + Convert.ToHexString(SHA256.HashData(CanonicalBytes(value, excludedTopLevelKeys))).ToLowerInvariant();

    private static void Write(Utf8JsonWriter writer, JsonNode? node)
    {
        switch (node)
        {
            case null:
                writer.WriteNullValue();
                break;
            case JsonObject obj:
                writer.WriteStartObject();
                // Ordinal ordering compares UTF-16 code units, so "B" sorts before "a" whatever
                // the culture.
                foreach (var pair in obj.OrderBy(static item => item.Key, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(pair.Key);
                    Write(writer, pair.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonArray array:
                writer.WriteStartArray();
                foreach (var item in array) Write(writer, item);
                writer.WriteEndArray();
                break;
            default:
                node.WriteTo(writer);
                break;
        }
    }
}
