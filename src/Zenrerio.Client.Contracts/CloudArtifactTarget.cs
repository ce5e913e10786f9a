/*
 * Serializable pointer to one cloud engineering object: its enum type and string identifier.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record CloudArtifactTarget(
    [property: JsonPropertyName("object_type")] CloudEngineeringObjectType ObjectType,
    [property: JsonPropertyName("object_id")] string ObjectId);
