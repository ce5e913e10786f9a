/*
 * Stores one string secret in a file, encrypted with DPAPI for the current user with entropy that
 * includes the purpose, so the file does not decrypt under another purpose. Save validates,
 * encrypts, writes a write-through temp file and moves it over the target. TryLoad decrypts and
 * applies the same validation, and Delete removes the file. Plaintext and ciphertext buffers are
 * zeroed after use.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zenrerio.Client.Security;

public sealed class WindowsDpapiSecretStore
{
    private string _secretPath;
    private readonly byte[] _entropy;

    public WindowsDpapiSecretStore(string secretPath, string purpose)
    {
        _secretPath = secretPath;
        _entropy = Encoding.UTF8.GetBytes("Zenrerio.Client.Secret/v1\0" + purpose);
    }

    /// <summary>
    /// Only checks that the file is present, not that it decrypts.
    /// </summary>
    public bool Exists => File.Exists(_secretPath);

    public void Save(string secret)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI secrets require Windows.");
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);
        // Accepted secrets are non-blank, at most 8192 UTF-16 chars, and free of control and
        // whitespace characters anywhere; for example, a token with a trailing newline is
        // rejected.
        if (secret.Length > 8192 || secret.Any(char.IsControl) || secret.Any(char.IsWhiteSpace))
            throw new ArgumentException("Secret contains invalid whitespace or control characters.", nameof(secret));
        var plain = Encoding.UTF8.GetBytes(secret);
        byte[]? protectedData = null;
        try
        {
            protectedData = ProtectedData.Protect(plain, _entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(_secretPath)
                ?? throw new InvalidOperationException("Secret path must include a directory."));
            var temp = $"{_secretPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                // CreateNew fails if the temp name already exists. Write-through and the disk
                // flush put the bytes on disk before the move replaces the previous secret.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(protectedData);
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temp, _secretPath, overwrite: true);
            }
            finally
            {
                try
                {
                    // After a successful move the temp file is gone and nothing is deleted; after
                    // a failure this removes the leftover encrypted copy.
                    if (File.Exists(temp)) File.Delete(temp);
                }
                catch (IOException)
                {
                    // The protected temporary file is deliberately left only when deletion is unavailable.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (protectedData is not null) CryptographicOperations.ZeroMemory(protectedData);
        }
    }

    public string? TryLoad()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI secrets require Windows.");
        // A missing file yields null, while a file that exists but fails to decrypt or validate
        // throws.
        if (!File.Exists(_secretPath)) return null;
        var protectedData = File.ReadAllBytes(_secretPath);
        byte[]? plain = null;
        try
        {
            plain = ProtectedData.Unprotect(protectedData, _entropy, DataProtectionScope.CurrentUser);
            var secret = Encoding.UTF8.GetString(plain);
            // These are the same rules as Save, so content Save would refuse is reported as a
            // CryptographicException.
            if (string.IsNullOrWhiteSpace(secret)
                || secret.Length > 8192
                || secret.Any(char.IsControl)
                || secret.Any(char.IsWhiteSpace))
            {
                throw new CryptographicException("DPAPI secret payload is invalid.");
            }
            return secret;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedData);
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    public bool Delete()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI secrets require Windows.");
        // Returns false when there was nothing to delete.
        if (!File.Exists(_secretPath)) return false;
        File.Delete(_secretPath);
        return true;
    }
}
