/*
 * Finds a certificate by thumbprint in the Windows CurrentUser personal store and turns it into a
 * payload signer, failing on other platforms or when no match has a private key.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Zenrerio.Client.Security;

public static class WindowsCertificateSignerLoader
{
    public static EcdsaP256PayloadSigner LoadCurrentUserCertificate(string thumbprint)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows certificate signing requires Windows.");
        // Spaces are stripped and letters upper-cased, so "ab cd" becomes "ABCD".
        var normalized = thumbprint.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        // Passing true returns only certificates that pass validation, and of those the first
        // holding a private key is used.
        var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, normalized, true).OfType<X509Certificate2>().FirstOrDefault(item => item.HasPrivateKey)
            ?? throw new InvalidOperationException("No valid CurrentUser signing certificate with a private key was found.");
        return CertificatePayloadSigner.FromCertificate(certificate);
    }
}
