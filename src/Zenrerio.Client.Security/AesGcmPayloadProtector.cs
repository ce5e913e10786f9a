/*
 * Encrypts and decrypts local payloads with AES-GCM under a 32-byte key, packing a version byte, a
 * random 12-byte nonce, the 16-byte tag and the ciphertext into one array. Unprotect reads that
 * same layout back. A lock serializes every use of the shared AesGcm instance, including Dispose.
 */
using System;
using System.Security.Cryptography;
using Zenrerio.Client.Application;

namespace Zenrerio.Client.Security;

public sealed class AesGcmPayloadProtector : ILocalPayloadProtector, IDisposable
{
    private const byte FormatVersion = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly AesGcm _aes;
    private readonly object _sync = new();

    public AesGcmPayloadProtector(ReadOnlySpan<byte> key)
    {
        if (key.Length != 32) throw new ArgumentException("AES-GCM key must be exactly 32 bytes.", nameof(key));
        _aes = new AesGcm(key, TagSize);
    }

    public byte[] Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData)
    {
        // The ciphertext is as long as the plaintext, so a 5-byte plaintext yields 1 + 12 + 16 + 5
        // = 34 bytes.
        var result = new byte[1 + NonceSize + TagSize + plaintext.Length];
        result[0] = FormatVersion;
        var nonce = result.AsSpan(1, NonceSize);
        var tag = result.AsSpan(1 + NonceSize, TagSize);
        var ciphertext = result.AsSpan(1 + NonceSize + TagSize);
        // Each call draws a fresh random nonce, because reusing a nonce under the same key breaks
        // GCM.
        RandomNumberGenerator.Fill(nonce);
        lock (_sync) _aes.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
        return result;
    }

    public byte[] Unprotect(ReadOnlySpan<byte> protectedPayload, ReadOnlySpan<byte> associatedData)
    {
        // The 29-byte minimum is an empty plaintext; an unknown version byte is rejected before
        // any decryption is tried.
        if (protectedPayload.Length < 1 + NonceSize + TagSize || protectedPayload[0] != FormatVersion)
            throw new CryptographicException("Protected payload format is invalid.");
        var nonce = protectedPayload.Slice(1, NonceSize);
        var tag = protectedPayload.Slice(1 + NonceSize, TagSize);
        var ciphertext = protectedPayload.Slice(1 + NonceSize + TagSize);
        var plaintext = new byte[ciphertext.Length];
        // Decrypt throws if the tag does not match the ciphertext and associated data, so a
        // tampered payload or wrong context never returns plaintext.
        lock (_sync) _aes.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
        return plaintext;
    }

    public void Dispose()
    {
        lock (_sync) _aes.Dispose();
    }
}
