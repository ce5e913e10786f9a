/*
 * Loads or creates a P-256 signing key, kept as DPAPI-protected PKCS#8 at the key path, and
 * returns a signer that owns the key. A DPAPI-protected key ID is kept in a sibling file, with
 * entropy separate from the key's. Each file is created through a temp file and a non-overwriting
 * move. When another writer wins, the caller discards its own value and rereads the stored one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Zenrerio.Client.Security;

public sealed class WindowsDpapiSigningKeyStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Zenrerio.Client.SigningKey/v1");
    private static readonly byte[] KeyIdEntropy = Encoding.UTF8.GetBytes("Zenrerio.Client.SigningKeyId/v1");
    private string _keyPath;

    public WindowsDpapiSigningKeyStore(string keyPath)
    {
        _keyPath = keyPath;
    }

    private string KeyIdPath => _keyPath + ".id.dpapi";

    public EcdsaP256PayloadSigner GetOrCreateSigner(string? keyId = null)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI signing keys require Windows.");
        // When a key file exists, importing the PKCS#8 data replaces this freshly generated key;
        // otherwise this key is the one saved.
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(_keyPath))
        {
            var protectedData = File.ReadAllBytes(_keyPath);
            var privateKey = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                ecdsa.ImportPkcs8PrivateKey(privateKey, out _);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(privateKey);
            }
            return CreateSigner(ecdsa, GetOrCreateBoundKeyId(ecdsa, keyId));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_keyPath)
            ?? throw new InvalidOperationException("Signing key path must include a directory."));
        var plain = ecdsa.ExportPkcs8PrivateKey();
        try
        {
            var protectedKey = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            var temp = $"{_keyPath}.{Guid.NewGuid():N}.tmp";
            File.WriteAllBytes(temp, protectedKey);
            try
            {
                File.Move(temp, _keyPath, overwrite: false);
            }
            catch (IOException) when (File.Exists(_keyPath))
            {
                File.Delete(temp);
                // The unsaved key is discarded, and the recursive call loads the winner's key
                // through the existing-file branch.
                ecdsa.Dispose();
                return GetOrCreateSigner(keyId);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
        return CreateSigner(ecdsa, GetOrCreateBoundKeyId(ecdsa, keyId));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private string GetOrCreateBoundKeyId(ECDsa key, string? requestedKeyId)
    {
        var publicKey = key.ExportSubjectPublicKeyInfo();
        var fingerprint = SHA256.HashData(publicKey);
        // Without a requested ID, the default is client-signing- plus the first 16 hex digits of
        // the SHA-256 of the public key, lowercased. A requested ID is trimmed.
        var expected = string.IsNullOrWhiteSpace(requestedKeyId)
            ? "client-signing-" + Convert.ToHexString(fingerprint)[..16].ToLowerInvariant()
            : requestedKeyId.Trim();
        // An existing binding is returned as stored; the requested ID and the fingerprint only
        // matter when the file is first written.
        if (File.Exists(KeyIdPath))
        {
            var protectedData = File.ReadAllBytes(KeyIdPath);
            var plain = ProtectedData.Unprotect(protectedData, KeyIdEntropy, DataProtectionScope.CurrentUser);
            try
            {
                var existing = Encoding.UTF8.GetString(plain);
                // A blank stored ID throws CryptographicException instead of being replaced.
                return string.IsNullOrWhiteSpace(existing)
                    ? throw new CryptographicException("Signing key identity binding is empty.")
                    : existing;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
                CryptographicOperations.ZeroMemory(protectedData);
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(KeyIdPath)
            ?? throw new InvalidOperationException("Signing key identity path must include a directory."));
        var plainKeyId = Encoding.UTF8.GetBytes(expected);
        byte[]? protectedKeyId = null;
        var temp = $"{KeyIdPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            protectedKeyId = ProtectedData.Protect(plainKeyId, KeyIdEntropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(temp, protectedKeyId);
            try
            {
                File.Move(temp, KeyIdPath, overwrite: false);
            }
            catch (IOException) when (File.Exists(KeyIdPath))
            {
                File.Delete(temp);
                // Another writer bound an ID first, so the retry returns that stored value.
                return GetOrCreateBoundKeyId(key, requestedKeyId);
            }
            return expected;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainKeyId);
            if (protectedKeyId is not null) CryptographicOperations.ZeroMemory(protectedKeyId);
            // Removes the temp file when the move did not happen; after a successful move nothing
            // is left to delete.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// The signer owns the key, so disposing the signer disposes the key.
    /// </summary>
    private static EcdsaP256PayloadSigner CreateSigner(ECDsa key, string keyId)
        => new(keyId, key, ownsKey: true);
}
