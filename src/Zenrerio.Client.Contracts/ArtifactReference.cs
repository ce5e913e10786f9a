/*
 * Describes an artifact as a record whose every property is `required` and mapped to a snake_case
 * JSON name. With System.Text.Json, a payload that lacks any of these names fails to deserialize
 * instead of leaving a default. ArtifactTarget and GenerationTrace are positional records, built
 * through their constructors when read.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// An artifact a plan refers to. Target and GeneratedBy are records, so references compare by value.
/// </summary>
public sealed record ArtifactReference
{
    [JsonPropertyName("artifact_id")]
    public required string ArtifactId { get; init; }

    [JsonPropertyName("artifact_type")]
    public required ArtifactType ArtifactType { get; init; }

    [JsonPropertyName("schema_version")]
    public required string SchemaVersion { get; init; }

    [JsonPropertyName("content_hash")]
    public required string ContentHash { get; init; }

    [JsonPropertyName("storage_scope")]
    public required ArtifactStorageScope StorageScope { get; init; }

    [JsonPropertyName("uri")]
    public required string Uri { get; init; }

    [JsonPropertyName("target")]
    public required ArtifactTarget Target { get; init; }

    [JsonPropertyName("generated_by")]
    public required GenerationTrace GeneratedBy { get; init; }
}

/// <summary>
/// The `property:` target puts the JSON name on the generated property rather than the constructor
/// parameter. That is how "object_type" and "object_id" map onto ObjectType and ObjectId.
/// </summary>
public sealed record ArtifactTarget(
    [property: JsonPropertyName("object_type")] EngineeringObjectType ObjectType,
    [property: JsonPropertyName("object_id")] string ObjectId);

/// <summary>
/// The four strings are carried as given, with no format check. Two traces are equal only when all
/// four match by ordinal string comparison.
/// </summary>
public sealed record GenerationTrace(
    [property: JsonPropertyName("model_provider")] string ModelProvider,
    [property: JsonPropertyName("model_version")] string ModelVersion,
    [property: JsonPropertyName("prompt_version")] string PromptVersion,
    [property: JsonPropertyName("policy_version")] string PolicyVersion);
