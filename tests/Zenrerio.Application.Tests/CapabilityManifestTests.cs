/*
 * Checks that the manifest factory orders, hashes and signs capabilities, verifies a manifest only
 * while unchanged, and refuses inconsistent input.
 */
using System.Security.Cryptography;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Security;

namespace Zenrerio.Application.Tests;

public sealed class CapabilityManifestTests
{
    private static CapabilitySupport Capability(string name, string access, string support = "supported", params string[] limitations) =>
        new(name, "1.0", access, support, "probed", "v1", "v1", limitations);

    private static CapabilityManifestInput Input(bool writable, params CapabilitySupport[] capabilities) => new(
        "manifest_1", 1, TestPlans.Now, TestPlans.Now.AddMinutes(30), "1.0.0", "device_1", "tenant_1", "project_1",
        TestPlans.Fingerprint, "attach", writable, "catalog/v1",
        new TiaRuntimeDescriptor("V5", "V18", "2", "18.0.2", "runtime_1", new Dictionary<string, IReadOnlyList<string>> { ["SCL"] = ["v1"] }),
        capabilities);

    [Fact]
    public void ManifestIsHashedSignedAndChecked()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var signer = new EcdsaP256PayloadSigner("device_key_1", key);
        var factory = new CapabilityManifestFactory(signer);
        var read = Capability("tia.tag.list", "read");
        var write = Capability("tia.block.import", "write", "partial", "SCL only");

        var manifest = factory.Create(Input(true, read, write));

        // Input gave read then write; the manifest lists them by name, so tia.block.import comes
        // first.
        Assert.Equal(["tia.block.import", "tia.tag.list"], manifest.Capabilities.Select(item => item.Name));
        // The hash is taken of the canonical manifest without its manifest_hash and signature
        // fields.
        Assert.Equal(ZenrerioJson.CanonicalSha256(manifest, "manifest_hash", "signature"), manifest.ManifestHash);
        Assert.Equal("device_key_1", manifest.SignedBy);
        Assert.True(factory.Verify(manifest));
        // Swapping the input order gives the same hash, which follows from the ordering by name.
        Assert.Equal(manifest.ManifestHash, factory.Create(Input(true, write, read)).ManifestHash);
        Assert.False(factory.Verify(manifest with { ProjectWritable = false }));
        // A genuine signature taken from another manifest does not verify this one.
        Assert.False(factory.Verify(manifest with { Signature = factory.Create(Input(true, read)).Signature }));

        // A write capability on a project not marked writable is refused.
        Assert.Throws<InvalidDataException>(() => factory.Create(Input(false, Capability("tia.block.import", "write"))));
        // A partial capability given no limitations is refused.
        Assert.Throws<InvalidDataException>(() => factory.Create(Input(true, Capability("tia.block.import", "write", "partial"))));
        // The same capability listed twice is refused.
        Assert.Throws<InvalidDataException>(() => factory.Create(Input(true, read, read)));
        // Issued at Now, an expiry 61 minutes later is refused, while the 30 minutes used by Input
        // are accepted.
        Assert.Throws<InvalidDataException>(() => factory.Create(Input(true, read) with { ExpiresAt = TestPlans.Now.AddMinutes(61) }));
    }
}
