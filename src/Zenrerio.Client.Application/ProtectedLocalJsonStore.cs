/*
 * Serializes values to UTF-8 JSON, protects them through the injected protector with associated
 * data built from the store's purpose and a caller-supplied binding ID, and writes them behind a
 * fixed magic header using a temporary file and replace. Reading recognizes the header, unprotects
 * with the same associated data, and deserializes. Files without the header are accepted only when
 * the caller allows legacy plaintext, and the result flags that case. Plaintext, protected and
 * file buffers are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenrerio.Client.Contracts;namespace Zenrerio.Client.Application;

/// <summary>
/// Stores generic local JSON documents with protection, binding, size, and atomic-write checks.
/// </summary>
public sealed class ProtectedLocalJsonStore
{
    /// <summary>
    /// The header marks protected files and is checked by Read to separate them from legacy
    /// plaintext.
    /// </summary>
    private static readonly byte[] Magic = "ZENRERIO-PROTECTED-JSON\0\u0001"u8.ToArray();
    private readonly ILocalPayloadProtector _protector;
    private readonly string _purpose;
    private readonly int _maxPlaintextBytes;

    /// <summary>Initializes a generic protected JSON store.</summary>
    public ProtectedLocalJsonStore(ILocalPayloadProtector protector, string purpose, int maxPlaintextBytes = 2 * 1024 * 1024)
    {
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _purpose = ValidatePurpose(purpose);
        // The plaintext limit must be between 1 KiB and 16 MiB; the default is 2 MiB.
        if (maxPlaintextBytes is < 1024 or > 16 * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(maxPlaintextBytes));
        _maxPlaintextBytes = maxPlaintextBytes;
    }

    /// <summary>Atomically writes a protected JSON file.</summary>
    public void Write<T>(string path, string bindingId, T value)
    {
        ValidatePathAndBinding(path, bindingId);
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(value, ZenrerioJson.SerializerOptions);
        try
        {
            // The size check sits inside the try so the serialized plaintext is still zeroed when
            // it is rejected.
            if (plaintext.Length > _maxPlaintextBytes) throw new InvalidDataException("Protected local JSON exceeds the configured plaintext limit.");
            byte[] protectedBytes = _protector.Protect(plaintext, AssociatedData(bindingId));
            try
            {
                // The file layout is the magic header followed directly by the protector's output.
                byte[] file = new byte[Magic.Length + protectedBytes.Length];
                Magic.CopyTo(file, 0);
                protectedBytes.CopyTo(file, Magic.Length);
                WriteAllBytesAtomically(path, file);
                CryptographicOperations.ZeroMemory(file);
            }
            finally { CryptographicOperations.ZeroMemory(protectedBytes); }
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    /// <summary>Reads a protected JSON file, optionally accepting an unprotected legacy file for migration.</summary>
    public ProtectedLocalJsonReadResult<T> Read<T>(string path, string bindingId, bool allowLegacyPlaintext = false)
    {
        ValidatePathAndBinding(path, bindingId);
        byte[] bytes = File.ReadAllBytes(path);
        try
        {
            // This allows the header, the plaintext limit and 1024 bytes of protection overhead;
            // with the 2 MiB default, a file longer than the header plus 2,098,176 bytes is
            // rejected before unprotecting.
            if (bytes.Length > Magic.Length + _maxPlaintextBytes + 1024) throw new InvalidDataException("Protected local JSON exceeds the configured file limit.");
            if (bytes.AsSpan().StartsWith(Magic))
            {
                // The associated data must match the values used by Write, so the same purpose and
                // binding ID are needed to read a file back.
                byte[] plaintext = _protector.Unprotect(bytes.AsSpan(Magic.Length), AssociatedData(bindingId));
                try
                {
                    if (plaintext.Length > _maxPlaintextBytes) throw new InvalidDataException("Protected local JSON exceeds the configured plaintext limit.");
                    // False means the file was in protected format, not legacy.
                    return new(Deserialize<T>(plaintext), false);
                }
                finally { CryptographicOperations.ZeroMemory(plaintext); }
            }
            if (!allowLegacyPlaintext) throw new InvalidDataException("Local protected JSON has an unknown or unprotected format.");
            // A legacy file has no header or overhead, so its whole length is checked against the
            // plaintext limit.
            if (bytes.Length > _maxPlaintextBytes) throw new InvalidDataException("Legacy local JSON exceeds the configured plaintext limit.");
            return new(Deserialize<T>(bytes), true);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private static T Deserialize<T>(ReadOnlySpan<byte> bytes)
    {
        T? value = JsonSerializer.Deserialize<T>(bytes, ZenrerioJson.SerializerOptions);
        // A JSON null payload deserializes to null and is rejected here.
        return value ?? throw new InvalidDataException("Protected local JSON payload is empty.");
    }

    /// <summary>
    /// NUL separators keep the purpose and binding ID apart, so different pairs of values cannot
    /// join into the same associated data.
    /// </summary>
    private byte[] AssociatedData(string bindingId) => Encoding.UTF8.GetBytes($"Zenrerio.Client.ProtectedLocalJson/v1\0{_purpose}\0{bindingId}");

    private static string ValidatePurpose(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Control characters are rejected, which also excludes the NUL separator used in the
        // associated data.
        if (value.Length > 128 || value.Any(char.IsControl)) throw new ArgumentException("Protected local JSON purpose is invalid.", nameof(value));
        return value;
    }

    private static void ValidatePathAndBinding(string path, string bindingId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(bindingId);
        if (bindingId.Length > 256 || bindingId.Any(char.IsControl)) throw new ArgumentException("Protected local JSON binding ID is invalid.", nameof(bindingId));
        // Path.GetDirectoryName returns null for a root path, which is rejected here.
        if (Path.GetDirectoryName(path) is null) throw new ArgumentException("Protected local JSON path must include a directory.", nameof(path));
    }

    internal static void WriteAllBytesAtomically(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? throw new InvalidOperationException("Protected local JSON path must include a directory."));
        // A random GUID suffix keeps the temporary name next to the target unique for each write.
        string temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // CreateNew fails rather than reusing an existing file, and FileShare.None stops other
            // handles from opening it during the write.
            using (FileStream stream = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, FileOptions.WriteThrough))
            {
                stream.Write(content);
                // Flush(true) pushes the data to disk before the move, so the target is replaced
                // only by a fully written file.
                stream.Flush(true);
            }
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // Cleanup removes the temporary file only if the move did not happen, and it ignores
            // I/O and access errors so they do not hide the original exception.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
