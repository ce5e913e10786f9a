/*
 * Declares the result shapes for local engineering file tools: a character window of one file,
 * single search hits, a page of hits with inventory details, and an IOException for a changed
 * inventory.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Domain;
using Zenrerio.Client.WorkerProtocol;

namespace Zenrerio.Client.Application;

#pragma warning disable CS1591
/// <summary>
/// A positional record, so two chunks with equal field values compare equal.
/// </summary>
public sealed record LocalEngineeringFileChunk(
    string RelativePath,
    string Content,
    string ContentHash,
    long SizeBytes,
    int Offset,
    int NextOffset,
    int TotalCharacters,
    int StartLine,
    int EndLine,
    bool HasMore);

public sealed record LocalEngineeringSearchMatch(
    string RelativePath,
    int LineNumber,
    string Line,
    string ContentHash);

/// <summary>
/// Derives from IOException, so any handler catching IOException also catches it.
/// </summary>
public sealed class EngineeringFileInventoryChangedException : IOException
{
    public EngineeringFileInventoryChangedException(string message)
        : base(message)
    {
    }
}

public sealed record LocalEngineeringSearchPage(
    IReadOnlyList<LocalEngineeringSearchMatch> Matches,
    int Offset,
    int NextOffset,
    bool HasMore,
    int ScannedFileCount,
    bool InventoryTruncated,
    string InventoryHash);
#pragma warning restore CS1591
