/*
 * Pins down the canonical JSON form that ZenrerioJson hashes and the snake_case wire names of
 * contract records. CanonicalSha256 and CanonicalBytes take JsonNode values, JsonElement values
 * and records, and the tests compare results across these input kinds. Hashes are compared with
 * and without an excluded key. The last test checks that optional binding fields read as null when
 * they are absent from the JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Foundation.Tests;

public sealed class CanonicalJsonTests
{
    [Fact]
    public void HashIgnoresKeyOrderAndExcludedKeysButNotValues()
    {
        var first = JsonNode.Parse("""{"b":{"y":2,"x":[1,"a"]},"a":1,"plan_hash":"sha256:old"}""");
        var reordered = JsonDocument.Parse("""{"a":1,"b":{"x":[1,"a"],"y":2}}""").RootElement;
        var changed = JsonNode.Parse("""{"a":2,"b":{"y":2,"x":[1,"a"]}}""");

        // Passing plan_hash drops that key before hashing, so first hashes like reordered, which
        // never had it; hashing first without the exclusion must give a different value.
        var hash = ZenrerioJson.CanonicalSha256(first, "plan_hash");
        Assert.Matches("^sha256:[0-9a-f]{64}$", hash);
        Assert.Equal(hash, ZenrerioJson.CanonicalSha256(reordered));
        Assert.NotEqual(hash, ZenrerioJson.CanonicalSha256(first));
        // Only the value of a changes (1 to 2), and that alone must change the hash.
        Assert.NotEqual(hash, ZenrerioJson.CanonicalSha256(changed));
        // Canonical bytes sort object keys at every depth (a before b, x before y), keep array
        // order [1,"a"] and contain no whitespace.
        Assert.Equal("""{"a":1,"b":{"x":[1,"a"],"y":2}}""", System.Text.Encoding.UTF8.GetString(ZenrerioJson.CanonicalBytes(reordered)));
    }

    [Fact]
    public void RecordsHashUnderTheirWireNames()
    {
        var reference = new CapabilityManifestReference("manifest_1", "sha256:abc");
        // Record properties are written under their wire names and sorted, so manifest_hash comes
        // before manifest_id even though the id is the first constructor argument.
        Assert.Equal("""{"manifest_hash":"sha256:abc","manifest_id":"manifest_1"}""",
            System.Text.Encoding.UTF8.GetString(ZenrerioJson.CanonicalBytes(reference)));
        // Plain serialization with SerializerOptions uses snake_case names but keeps the
        // constructor's order rather than sorting.
        Assert.Equal("""{"tenant_id":"t","user_id":"u","project_id":"p","session_id":"s","task_id":"k","device_id":"d"}""",
            JsonSerializer.Serialize(new ZenrerioRequestIdentity("t", "u", "p", "s", "k", "d"), ZenrerioJson.SerializerOptions));
    }

    [Fact]
    public void ToolResultBindingReadsWithoutItsOptionalHashesAndFingerprint()
    {
        var binding = JsonSerializer.Deserialize<EngineeringToolResultBinding>(
            """{"plan_id":"plan_1","plan_version":1,"step_id":"step_1","transaction_id":"tx_1","context_version":2}""",
            ZenrerioJson.SerializerOptions)!;
        Assert.Equal("plan_1", binding.PlanId);
        Assert.Null(binding.PlanHash);
        Assert.Null(binding.ContextHash);
        Assert.Null(binding.ProjectFingerprint);
    }
}
