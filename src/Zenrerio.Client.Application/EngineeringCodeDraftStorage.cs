/*
 * Deletes exported draft directories under a drafts root and reports how many were removed and
 * which draft ids could not be. DeleteExports checks the root first: it must exist, must not be a
 * volume root and must not be a reparse point. It then takes each distinct draft id, validates it,
 * and requires its recorded directory to be exactly root/id before handing it to DeleteTree.
 * PathsEqual sets the path comparison rule, case-insensitive on Windows and ordinal elsewhere, and
 * IsDirectChild builds on it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using Zenrerio.Client.Application;

namespace Zenrerio.Client.Application;

public static class EngineeringCodeDraftStorage
{
    public static EngineeringCodeDraftCleanupResult DeleteExports(
        string draftsRoot,
        IEnumerable<LocalEngineeringCodeDraftRecord> drafts)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(draftsRoot);
        ArgumentNullException.ThrowIfNull(drafts);
        // Materialised once, so the enumerable is read only once even though both the refusal
        // branch and the loop use it.
        var requestedDrafts = drafts.ToArray();
        var canonicalRootPath = Path.GetFullPath(draftsRoot).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // A missing root means nothing to delete: zero deleted and no failures.
        if (!Directory.Exists(canonicalRootPath))
        {
            return new EngineeringCodeDraftCleanupResult(
                0,
                Array.Empty<string>());
        }
        var volumeRootPath = Path.GetPathRoot(canonicalRootPath)?.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // The whole batch is refused, with every distinct id reported failed. For example, "/"
        // trims to "" and "C:\" trims to "C:", which equals its own trimmed volume root.
        if (string.IsNullOrEmpty(canonicalRootPath)
            || PathsEqual(canonicalRootPath, volumeRootPath ?? string.Empty)
            || (File.GetAttributes(canonicalRootPath) & FileAttributes.ReparsePoint) != 0)
        {
            return new EngineeringCodeDraftCleanupResult(
                0,
                requestedDrafts
                    .Select(draft => draft.DraftId)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray());
        }

        var deletedDraftCount = 0;
        var failedDraftIds = new List<string>();
        var processedDraftIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var draft in requestedDrafts)
        {
            // Repeated ids are handled once; later copies are neither counted nor reported.
            if (!processedDraftIds.Add(draft.DraftId))
            {
                continue;
            }
            if (!EngineeringCodeDraftValidator.IsExportedDraftId(draft.DraftId))
            {
                failedDraftIds.Add(draft.DraftId);
                continue;
            }

            // An id that contains a separator, such as "a/b", resolves to a parent other than the
            // root, so IsDirectChild rejects it.
            var expectedDirectory = Path.GetFullPath(
                Path.Combine(canonicalRootPath, draft.DraftId));
            string actualDirectory;
            try
            {
                // Trailing separators are trimmed so that a recorded "root/id/" still matches the
                // expected "root/id".
                actualDirectory = Path.GetFullPath(draft.DirectoryPath).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
            }
            catch (Exception exception) when (
                exception is ArgumentException or NotSupportedException)
            {
                failedDraftIds.Add(draft.DraftId);
                continue;
            }
            if (!IsDirectChild(canonicalRootPath, expectedDirectory)
                || !PathsEqual(actualDirectory, expectedDirectory))
            {
                failedDraftIds.Add(draft.DraftId);
                continue;
            }
            // A directory that is already gone counts as neither deleted nor failed.
            if (!Directory.Exists(expectedDirectory))
            {
                continue;
            }
            try
            {
                // A linked draft directory is not deleted; the throw routes into the catch below,
                // which records the id as failed.
                if ((File.GetAttributes(expectedDirectory)
                    & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("Draft directory is a reparse point.");
                }
                // If a delete fails partway, some content may already be removed, but the draft is
                // still reported as failed.
                DeleteTree(expectedDirectory);
                deletedDraftCount++;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                failedDraftIds.Add(draft.DraftId);
            }
        }

        return new EngineeringCodeDraftCleanupResult(deletedDraftCount, failedDraftIds);
    }

    /// <summary>
    /// Deletes depth-first: all entries first, then the directory itself. A reparse-point entry is
    /// removed as a single entry and never recursed into, so its target is not traversed.
    /// </summary>
    private static void DeleteTree(string directory)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                if ((attributes & FileAttributes.Directory) != 0)
                    Directory.Delete(entry);
                else
                    File.Delete(entry);
            }
            else if ((attributes & FileAttributes.Directory) != 0)
            {
                DeleteTree(entry);
            }
            else
            {
                File.Delete(entry);
            }
        }
        Directory.Delete(directory);
    }

    private static bool PathsEqual(
        string left,
        string right) => string.Equals(
            left,
            right,
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);

    /// <summary>
    /// True only when the path's parent equals root. For root "/d", the path "/d/x" passes and
    /// "/d/x/y" fails.
    /// </summary>
    private static bool IsDirectChild(string root, string path)
        => PathsEqual(
            Path.GetDirectoryName(path) ?? string.Empty,
            root);
}
