using System.Text;

namespace Zenrerio.Client.Application;

/// <summary>
/// Writes a UTF-8 text file through the protected store's atomic write: a fresh temporary file
/// beside it and one rename, so readers see either the old content or the complete new one.
/// </summary>
public static class AtomicFile
{
    public static Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(contents);
        cancellationToken.ThrowIfCancellationRequested();
        ProtectedLocalJsonStore.WriteAllBytesAtomically(Path.GetFullPath(path), new UTF8Encoding(false).GetBytes(contents));
        return Task.CompletedTask;
    }
}
