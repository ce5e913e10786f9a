/*
 * Immutable record of one file's metadata and its findings, serialized to JSON.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Application;

/// <summary>
/// JsonPropertyName attributes fix the JSON keys, so RelativePath serializes as path and SizeBytes
/// as size_bytes.
/// </summary>
public sealed record EngineeringCodeDraftFile(
    [property: JsonPropertyName("path")]
    string RelativePath,
    [property: JsonPropertyName("language")]
    string Language,
    [property: JsonPropertyName("size_bytes")]
    long SizeBytes,
    [property: JsonPropertyName("content_hash")]
    string ContentHash,
    [property: JsonPropertyName("validation_status")]
    string ValidationStatus,
    [property: JsonPropertyName("findings")]
    IReadOnlyList<EngineeringCodeDraftFinding> Findings);
