/*
 * Computes a deterministic project fingerprint from per-object SHA-256 content hashes.
 * BuildFromProjectPath turns a single file or a whole directory tree into object entries and
 * passes them to Build. Build sorts the entries, rejects duplicates and malformed values, and
 * wraps them with the version, project id, runtime fingerprint and open mode in a manifest. The
 * manifest's canonical SHA-256 is returned alongside it.
 */
using System.Security.Cryptography;

namespace Zenrerio.Client.Contracts;

public static class ProjectFingerprintBuilder
{
    public const string Version = "zenrerio-project-fingerprint/v1";

    public static ComputedProjectFingerprint Build(
        string projectId,
        string runtimeFingerprint,
        string projectOpenMode,
        IEnumerable<ProjectObjectFingerprint> objects)
    {
        // Ordinal sorting makes the order independent of input order and culture, so the same set
        // of objects always gives the same hash.
        var ordered = objects
            .OrderBy(item => item.ObjectType, StringComparer.Ordinal)
            .ThenBy(item => item.StableLocator, StringComparer.Ordinal)
            .ToArray();
        // Duplicates are judged on the (type, locator) pair, so two entries with one locator but
        // different types are allowed.
        if (ordered.Select(item => (item.ObjectType, item.StableLocator)).Distinct().Count() != ordered.Length)
            throw new InvalidOperationException("Project fingerprint contains duplicate stable object locators.");
        foreach (var item in ordered)
        {
            RequireValue(item.ObjectType, "object type");
            RequireValue(item.StableLocator, "stable locator");
            if (!IsSha256(item.ContentHash)) throw new InvalidDataException($"Object {item.StableLocator} has an invalid content hash.");
        }
        if (!IsSha256(runtimeFingerprint)) throw new InvalidDataException("Runtime fingerprint is invalid.");
        var manifest = new ProjectFingerprintManifest(
            Version,
            projectId,
            runtimeFingerprint,
            projectOpenMode,
            ordered);
        // The digest covers every manifest field, so changing the open mode or the runtime
        // fingerprint also changes the result, not just file contents.
        var fingerprint = ZenrerioJson.CanonicalSha256(manifest);
        return new ComputedProjectFingerprint(manifest, fingerprint);
    }

    public static ComputedProjectFingerprint BuildFromProjectPath(
        string projectId,
        string runtimeFingerprint,
        string projectOpenMode,
        string projectPath,
        int maxFiles = 5000)
    {
        if (string.IsNullOrWhiteSpace(projectPath)) throw new ArgumentException("Project path is required.", nameof(projectPath));
        if (maxFiles < 1) throw new ArgumentOutOfRangeException(nameof(maxFiles));
        var fullPath = Path.GetFullPath(projectPath);
        IEnumerable<ProjectObjectFingerprint> objects;
        // A single file becomes one PROJECT_FILE entry keyed by its bare file name, so the folder
        // it sits in does not affect the fingerprint.
        if (File.Exists(fullPath))
        {
            objects =
            [
                new ProjectObjectFingerprint("PROJECT_FILE", Path.GetFileName(fullPath), HashFile(fullPath))
            ];
        }
        else if (Directory.Exists(fullPath))
        {
            // Paths are sorted by full path and cut to maxFiles before hashing; with maxFiles 2
            // over a, b, c, only a and b are hashed. Locators are relative with forward slashes,
            // so they match across platforms.
            objects = Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories)
                .Where(path => !IsClientGeneratedPath(fullPath, path))
                .OrderBy(path => path, StringComparer.Ordinal)
                .Take(maxFiles)
                .Select(path => new ProjectObjectFingerprint(
                    "FILE",
                    Path.GetRelativePath(fullPath, path).Replace(Path.DirectorySeparatorChar, '/'),
                    HashFile(path)))
                .ToArray();
        }
        else
        {
            throw new DirectoryNotFoundException($"TIA project path does not exist: {fullPath}");
        }

        return Build(projectId, runtimeFingerprint, projectOpenMode, objects);
    }

    private static bool IsSha256(string? value)
    {
        // "sha256:" is 7 characters, and 64 hex digits bring the total to 71; Uri.IsHexDigit
        // accepts both upper and lower case.
        return !string.IsNullOrWhiteSpace(value) && value.Length == 71 && value.StartsWith("sha256:", StringComparison.Ordinal) &&
               value[7..].All(Uri.IsHexDigit);
    }

    private static void RequireValue(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException($"Project fingerprint {name} is required.");
    }

    private static string HashFile(string path)
    {
        using var file = File.OpenRead(path);
        // Produces the lowercase "sha256:"-prefixed form that IsSha256 accepts.
        return $"sha256:{Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant()}";
    }

    /// <summary>
    /// A ".git" or ".zenrerio" segment at any depth, in any letter case, excludes the file.
    /// </summary>
    private static bool IsClientGeneratedPath(string root, string path)
    {
        // Splitting on both separators catches either slash style; for example, "src/.Git/config"
        // is excluded because ".Git" matches case-insensitively.
        return Path.GetRelativePath(root, path)
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries)
            .Any(segment => segment.Equals(".git", StringComparison.OrdinalIgnoreCase) ||
                             segment.Equals(".zenrerio", StringComparison.OrdinalIgnoreCase));
    }
}
