/*
 * Immutable record pairing chosen files with an inventory hash and a string-keyed map of content
 * hashes.
 */
namespace Zenrerio.Client.Application;

public sealed record LocalEngineeringFileSelection(
    IReadOnlyList<LocalEngineeringFile> Files,
    string InventoryHash,
    IReadOnlyDictionary<string, string> ContentHashes);
