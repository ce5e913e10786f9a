/*
 * Returns a 32-byte random key stored in one file, protected by DPAPI for the current user with
 * fixed entropy, and creates it on first use. A new key is written to a uniquely named temp file
 * and moved without overwrite, so an existing key is never replaced.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Zenrerio.Client.Security;

public sealed class WindowsDpapiEvidenceKeyStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Zenrerio.Client.EvidenceKey/v1");
    private string _keyPath;

    public WindowsDpapiEvidenceKeyStore(string keyPath)
    {
        _keyPath = keyPath;
    }

    public byte[] GetOrCreateKey()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI Evidence keys require Windows.");
        if (File.Exists(_keyPath))
        {
            var protectedData = File.ReadAllBytes(_keyPath);
            var plain = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
            // A decrypted value of any other length throws.
            if (plain.Length != 32) throw new CryptographicException("Stored Evidence key has an invalid length.");
            return plain;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_keyPath) ?? throw new InvalidOperationException("Evidence key path must include a directory."));
        var key = RandomNumberGenerator.GetBytes(32);
        var protectedKey = ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser);
        var temp = $"{_keyPath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temp, protectedKey);
        try
        {
            File.Move(temp, _keyPath, overwrite: false);
        }
        catch (IOException) when (File.Exists(_keyPath))
        {
            // Another writer created the key first, so this one is zeroed and discarded and the
            // stored key is reread through the existing-file branch.
            File.Delete(temp);
            CryptographicOperations.ZeroMemory(key);
            return GetOrCreateKey();
        }
        return key;
    }
}
