/*
 * Holds one page of file records with paging offsets, counts, a truncation flag and an inventory
 * hash.
 */
namespace Zenrerio.Client.Application;

public sealed record LocalEngineeringFilePage(
    IReadOnlyList<LocalEngineeringFile> Files,
    int Offset,
    int NextOffset,
    int IndexedFileCount,
    bool HasMore,
    bool InventoryTruncated,
    string InventoryHash);
