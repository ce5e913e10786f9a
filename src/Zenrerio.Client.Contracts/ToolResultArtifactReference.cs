using System;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Contract-version-1 file artifact returned for a tool result.
/// </summary>
public sealed record ToolResultArtifactReference
{
    /// <summary>The artifact identifier that identifies this file artifact.</summary>
    [JsonPropertyName("artifact_id")]
    public required string ArtifactId { get; init; }

    /// <summary>
    /// The file artifact type, such as a compile report, diagnostics file, or state transition trace.
    /// </summary>
    [JsonPropertyName("artifact_type")]
    public required ToolResultArtifactType ArtifactType { get; init; }

    /// <summary>The version of the file artifact payload schema.</summary>
    [JsonPropertyName("schema_version")]
    public required string SchemaVersion { get; init; }

    /// <summary>The content hash that preserves a verified file artifact fingerprint.</summary>
    [JsonPropertyName("content_hash")]
    public required string ContentHash { get; init; }

    /// <summary>The storage scope where Zenrerio can resolve the file artifact.</summary>
    [JsonPropertyName("storage_scope")]
    public required CloudArtifactStorageScope StorageScope { get; init; }

    /// <summary>The Zenrerio-resolvable file artifact URI that identifies the file.</summary>
    [JsonPropertyName("uri")]
    public required string Uri { get; init; }

    /// <summary>The integration target selector for this file artifact.</summary>
    [JsonPropertyName("target")]
    public required CloudArtifactTarget Target { get; init; }

    /// <summary>
    /// The cloud artifact generation trace for file artifacts that cloud execution creates during integration.
    /// </summary>
    [JsonPropertyName("generated_by")]
    public required CloudArtifactGenerationTrace GeneratedBy { get; init; }
}

/// <summary>
/// Contract-version-1 trace for file artifacts that cloud execution creates during integration.
/// </summary>
public sealed record CloudArtifactGenerationTrace
{
    /// <summary>The model provider that generated the file artifact.</summary>
    [JsonPropertyName("model_provider")]
    public required string ModelProvider { get; init; }

    /// <summary>The model version that generated the file artifact.</summary>
    [JsonPropertyName("model_version")]
    public required string ModelVersion { get; init; }

    /// <summary>The prompt version that generated the file artifact.</summary>
    [JsonPropertyName("prompt_version")]
    public required string PromptVersion { get; init; }

    /// <summary>
    /// The policy version that governs the code, model, tool, and file artifact generation behavior.
    /// </summary>
    [JsonPropertyName("policy_version")]
    public required string PolicyVersion { get; init; }
}
