/*
 * Finds installed TIA Portal runtimes by walking Siemens/Automation/Portal V* folders under both
 * Program Files roots and an optional extra root, keeping only majors 17 to 20. For each portal
 * folder it looks for Siemens.Engineering.dll under PublicAPI, derives an update label from the
 * DLL's file version, and records the DLL path with a lowercase SHA-256 digest of its bytes.
 * Results are keyed by major version, and later roots overwrite earlier ones, so the install root
 * wins over Program Files. Listing errors are swallowed, so an unreadable folder skips only its
 * own branch.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Zenrerio.TiaWorker;

public sealed partial class InstalledTiaRuntimeScanner
{
    /// <summary>
    /// Returns one runtime per major version, newest first; an empty list off Windows or when
    /// nothing qualifies. An install root, when given, is scanned in the same layout after the
    /// Program Files roots, and on any system.
    /// </summary>
    public IReadOnlyList<InstalledTiaRuntime> Scan(string? installRoot = null)
    {
        // Off Windows, only an explicit install root gives the scan anything to look at.
        if (!OperatingSystem.IsWindows() && installRoot is null)
        {
            return Array.Empty<InstalledTiaRuntime>();
        }

        // Directory.Exists drops null or missing roots, and OfType narrows the type to non-null
        // strings. The order matters because later roots overwrite earlier entries.
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            installRoot,
        }.Where(Directory.Exists).OfType<string>();
        // Keyed by the "V{major}" label, so each major keeps one runtime, the last one found.
        var runtimes = new Dictionary<string, InstalledTiaRuntime>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            var automation = Path.Combine(root, "Siemens", "Automation");
            if (!Directory.Exists(automation))
            {
                continue;
            }

            foreach (var portal in SafeDirectories(automation, "Portal V*"))
            {
                // The pattern is unanchored, so a folder such as "Portal V18 SP1" still yields
                // major 18.
                var match = PortalVersionRegex().Match(Path.GetFileName(portal));
                if (!match.Success || !int.TryParse(match.Groups[1].Value, out var major) ||
                    major is < 17 or > 20)
                {
                    continue;
                }

                var dll = FindEngineeringDll(portal);
                if (dll is null)
                {
                    continue;
                }

                // A missing FileVersion becomes "unknown", which InferUpdateVersion rejects, so
                // that install is skipped.
                var fileVersion = FileVersionInfo.GetVersionInfo(dll).FileVersion ?? "unknown";
                var updateVersion = InferUpdateVersion(fileVersion);
                if (updateVersion is null)
                {
                    continue;
                }

                var runtime = new InstalledTiaRuntime(
                    $"V{major}",
                    updateVersion,
                    fileVersion,
                    dll,
                    "sha256:" + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dll))).ToLowerInvariant());
                runtimes[runtime.MajorVersion] = runtime;
            }
        }

        // Ordinal descending order matches numeric order here because every accepted label has two
        // digits, V20 to V17.
        return runtimes.Values.OrderByDescending(item => item.MajorVersion, StringComparer.Ordinal).ToArray();
    }

    public static string? InferUpdateVersion(string engineeringDllVersion)
    {
        var raw = engineeringDllVersion.Trim();
        if (!Version.TryParse(raw, out var version))
        {
            // This fallback handles version strings with trailing text by parsing only the leading
            // three or four numeric parts.
            var match = Regex.Match(raw, @"^\d+\.\d+\.\d+(?:\.\d+)?", RegexOptions.CultureInvariant);
            if (!match.Success || !Version.TryParse(match.Value, out version))
            {
                return null;
            }
        }

        var build = version.Build > 0 ? version.Build : version.Revision;
        // A build of zero or an undefined build (-1) gives null, and the scanner then skips the
        // install.
        return build <= 0 ? null : $"Update {build}";
    }

    private static string? FindEngineeringDll(string portal)
    {
        var publicApi = Path.Combine(portal, "PublicAPI");
        if (!Directory.Exists(publicApi))
        {
            return null;
        }

        try
        {
            // The search is recursive, and the first DLL enumerated is used if several exist.
            return Directory.EnumerateFiles(
                publicApi,
                "Siemens.Engineering.dll",
                SearchOption.AllDirectories).FirstOrDefault();
        }
        catch (UnauthorizedAccessException)
        {
            // Access or IO failures during the search count as "not found", so only this portal is
            // skipped.
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static IEnumerable<string> SafeDirectories(string path, string pattern)
    {
        try
        {
            // ToArray forces the lazy enumeration inside the try, so errors surface here and not
            // in the caller's loop.
            return Directory.EnumerateDirectories(path, pattern, SearchOption.TopDirectoryOnly).ToArray();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
    }

    [GeneratedRegex(@"Portal V(\d+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex PortalVersionRegex();
}
