/*
 * Validates capability manifest input, builds a manifest from it, then hashes and signs it, and
 * verifies such manifests with the same injected signer. Create rejects versions below 1,
 * lifetimes that are not positive or are longer than one hour, duplicate names, partial
 * capabilities without limitations, and unconditionally supported write or restricted capabilities
 * on a read-only project. Times are converted to UTC and capabilities are sorted by name before
 * hashing. The hash is computed first and the signature last, so the signature also covers the
 * hash.
 */
using System;
using System.IO;
using System.Linq;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Security;

public sealed class CapabilityManifestFactory
{
    public ClientCapabilityManifest Create(CapabilityManifestInput input)
    {
        if (input.ManifestVersion < 1) throw new InvalidDataException("Manifest version must be positive.");
        // Example: generated at 10:00 and expiring at 11:00 passes, since exactly one hour is
        // allowed; expiring at 11:00:01, or at 10:00, throws.
        if (input.ExpiresAt <= input.GeneratedAt || input.ExpiresAt - input.GeneratedAt > TimeSpan.FromHours(1))
            throw new InvalidDataException("Manifest lifetime must be positive and no longer than one hour.");
        var names = input.Capabilities.Select(item => item.Name).ToArray();
        // The comparison is ordinal, so names that differ only in case count as distinct.
        if (names.Distinct(StringComparer.Ordinal).Count() != names.Length) throw new InvalidDataException("Manifest contains duplicate Capability names.");
        foreach (var capability in input.Capabilities)
        {
            if (capability.Support == "partial" && capability.Limitations.Count == 0)
                throw new InvalidDataException($"Partial Capability {capability.Name} must declare limitations.");
            if (!input.ProjectWritable && capability.Access is "write" or "restricted" && capability.Support == "supported")
                throw new InvalidDataException($"Read-only project cannot advertise unconditional write Capability {capability.Name}.");
        }
        // The placeholder hash and empty signature never reach the hashed content, because both
        // fields are excluded below; sorting keeps input order from changing the hash.
        var unsigned = new ClientCapabilityManifest
        {
            ContractVersion = ContractVersions.EngineeringV1,
            ManifestId = input.ManifestId,
            ManifestVersion = input.ManifestVersion,
            GeneratedAt = input.GeneratedAt.ToUniversalTime(),
            ExpiresAt = input.ExpiresAt.ToUniversalTime(),
            ClientRuntimeVersion = input.ClientRuntimeVersion,
            DeviceId = input.DeviceId,
            TenantId = input.TenantId,
            ProjectId = input.ProjectId,
            ProjectFingerprint = input.ProjectFingerprint,
            ProjectOpenMode = input.ProjectOpenMode,
            ProjectWritable = input.ProjectWritable,
            CatalogVersion = input.CatalogVersion,
            TiaRuntime = input.TiaRuntime,
            Capabilities = input.Capabilities.OrderBy(item => item.Name, StringComparer.Ordinal).ToArray(),
            ManifestHash = "sha256:" + new string('0', 64),
            SignedBy = _signer.KeyId,
            Signature = ""
        };
        var hashed = unsigned with
        {
            ManifestHash = ZenrerioJson.CanonicalSha256(unsigned, "manifest_hash", "signature")
        };
        // Only the signature field is excluded here, so the computed manifest_hash is itself
        // signed.
        var signature = _signer.Sign(hashed, "signature");
        return hashed with { Signature = signature.Value };
    }

    public bool Verify(ClientCapabilityManifest manifest)
    {
        var hash = ZenrerioJson.CanonicalSha256(manifest, "manifest_hash", "signature");
        if (!string.Equals(hash, manifest.ManifestHash, StringComparison.Ordinal)) return false;
        // SignedBy is taken from the manifest, and the signer returns false when it differs from
        // the signer's own key ID.
        var signature = new PayloadSignature(EcdsaP256PayloadSigner.AlgorithmName, manifest.SignedBy, manifest.Signature);
        return _signer.Verify(manifest, signature, "signature");
    }

    private IPayloadSigner _signer;

    public CapabilityManifestFactory(IPayloadSigner signer)
    {
        _signer = signer;
    }
}
