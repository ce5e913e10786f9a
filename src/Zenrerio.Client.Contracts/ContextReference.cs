/*
 * Record pairing a context ID, integer version and hash, mapped to snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record ContextReference(
    [property: JsonPropertyName("context_id")] string ContextId,
    [property: JsonPropertyName("context_version")] int ContextVersion,
    [property: JsonPropertyName("context_hash")] string ContextHash);
