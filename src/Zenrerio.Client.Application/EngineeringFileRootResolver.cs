/*
 * Chooses the engineering files directory. A non-blank configured path wins, but it must name an
 * existing directory, and a file or missing path throws. Otherwise, the TIA project path is used
 * as is when it is a directory, or its containing folder when it is an existing file. Throws when
 * neither path is configured.
 */
using System.IO;
using Zenrerio.Client.Application;

namespace Zenrerio.Client.Application;

/// <summary>Resolves the user-selected engineering file directory.</summary>
public static class EngineeringFileRootResolver
{
    public static string Resolve(string engineeringFilesPath, string tiaProjectPath)
    {
        if (!string.IsNullOrWhiteSpace(engineeringFilesPath))
        {
            var configuredDirectory = Path.GetFullPath(engineeringFilesPath.Trim());
            if (File.Exists(configuredDirectory))
            {
                throw new InvalidDataException(
                    "Engineering files path must be a directory, not a file.");
            }
            if (!Directory.Exists(configuredDirectory))
            {
                throw new DirectoryNotFoundException(
                    "Configured engineering files directory does not exist.");
            }
            return configuredDirectory;
        }
        if (string.IsNullOrWhiteSpace(tiaProjectPath))
        {
            throw new DirectoryNotFoundException(
                "Engineering files directory and TIA project path are not configured.");
        }
        // For example, " C:\p\proj.ap17 " is trimmed and made absolute. If that path is a file,
        // the method returns "C:\p".
        var projectPath = Path.GetFullPath(tiaProjectPath.Trim());
        if (Directory.Exists(projectPath))
        {
            return projectPath;
        }
        if (!File.Exists(projectPath))
        {
            throw new FileNotFoundException("Configured TIA project path does not exist.");
        }
        // GetDirectoryName returns null for a root path, which leaves no containing directory to
        // return.
        return Path.GetDirectoryName(projectPath)
            ?? throw new DirectoryNotFoundException(
                "TIA project file has no containing engineering directory.");
    }
}
