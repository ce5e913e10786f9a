/*
 * Immutable records holding a local file's metadata and readability flags, or its loaded text with
 * hash and size.
 */
namespace Zenrerio.Client.Application;

/// <summary>
/// ContentHash defaults to null, so callers can leave it out.
/// </summary>
public sealed record LocalEngineeringFile(
    string RelativePath,
    long SizeBytes,
    DateTimeOffset ModifiedAt,
    bool Readable,
    bool ChunkReadable,
    string Format,
    string ReadStrategy,
    string UnavailableReason,
    string? ContentHash = null);

public sealed record LocalEngineeringFileContent(
    string RelativePath,
    string Content,
    string ContentHash,
    long SizeBytes);
