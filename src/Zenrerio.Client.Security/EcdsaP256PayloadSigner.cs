/*
 * Signs and verifies payloads with an ECDSA key over SHA-256, producing fixed-width IEEE P1363
 * signatures encoded as Base64. The payload is first serialized canonically without the excluded
 * fields. It is then prefixed with a version tag and the generic type name, so a signature made
 * for one type does not verify for another. CertificatePayloadSigner wraps a certificate's private
 * key, names it by thumbprint and takes ownership of it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Zenrerio.Client.Contracts;
using System;

namespace Zenrerio.Client.Security;

public interface IPayloadSigner
{
    string KeyId { get; }
    PayloadSignature Sign<T>(T payload, params string[] excludedFields);
    bool Verify<T>(T payload, PayloadSignature signature, params string[] excludedFields);
}

public sealed class EcdsaP256PayloadSigner : IPayloadSigner, IDisposable
{
    public const string AlgorithmName = "ECDSA_P256_SHA256_IEEE_P1363";
    private readonly ECDsa _key;
    private readonly bool _ownsKey;

    public EcdsaP256PayloadSigner(string keyId, ECDsa key, bool ownsKey = false)
    {
        // Keys of any size other than 256 bits are rejected.
        if (key.KeySize != 256) throw new ArgumentException("Signing key must use the P-256 curve.", nameof(key));
        KeyId = string.IsNullOrWhiteSpace(keyId) ? throw new ArgumentException("Key ID is required.", nameof(keyId)) : keyId;
        _key = key;
        _ownsKey = ownsKey;
    }

    public string KeyId { get; }

    public PayloadSignature Sign<T>(T payload, params string[] excludedFields)
    {
        var data = DomainSeparatedPayload(payload, excludedFields);
        var signature = _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new PayloadSignature(AlgorithmName, KeyId, Convert.ToBase64String(signature));
    }

    public bool Verify<T>(T payload, PayloadSignature signature, params string[] excludedFields)
    {
        // A different algorithm name or key ID fails at once, without running the verification.
        if (signature.Algorithm != AlgorithmName || signature.KeyId != KeyId) return false;
        try
        {
            return _key.VerifyData(DomainSeparatedPayload(payload, excludedFields), Convert.FromBase64String(signature.Value),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (FormatException)
        {
            // Malformed Base64 in the signature value reports failure instead of throwing.
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static byte[] DomainSeparatedPayload<T>(T payload, string[] excludedFields)
    {
        var canonical = ZenrerioJson.CanonicalBytes(payload, excludedFields);
        // typeof(T) is the compile-time type argument without its namespace. For
        // ClientCapabilityManifest the prefix is the tag, a NUL, that name and another NUL. Sign
        // and Verify must pass the same excluded fields.
        var prefix = Encoding.UTF8.GetBytes("zenrerio-signature/v1\0" + typeof(T).Name + "\0");
        var data = new byte[prefix.Length + canonical.Length];
        Buffer.BlockCopy(prefix, 0, data, 0, prefix.Length);
        Buffer.BlockCopy(canonical, 0, data, prefix.Length, canonical.Length);
        return data;
    }

    public void Dispose()
    {
        // A borrowed key is left for its owner to dispose.
        if (_ownsKey) _key.Dispose();
    }
}

public static class CertificatePayloadSigner
{
    public static EcdsaP256PayloadSigner FromCertificate(X509Certificate2 certificate)
    {
        var key = certificate.GetECDsaPrivateKey() ?? throw new InvalidOperationException("Certificate does not expose an ECDSA private key.");
        return new EcdsaP256PayloadSigner(certificate.Thumbprint, key, ownsKey: true);
    }
}
