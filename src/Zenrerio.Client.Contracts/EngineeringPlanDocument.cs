/*
 * Parses an engineering plan and records a hash computed from the raw JSON next to it. Callers
 * check HashIsValid to compare that hash with the plan_hash the plan declares.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public sealed record EngineeringPlanDocument(EngineeringPlan Plan, string ComputedHash)
{
    /// <summary>
    /// Uses an ordinal comparison, so two hashes that differ only in letter case do not match.
    /// </summary>
    public bool HashIsValid => string.Equals(Plan.PlanHash, ComputedHash, StringComparison.Ordinal);

    public static EngineeringPlanDocument Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Hashes the parsed JSON tree rather than the deserialized record, so the hash reflects
        // the payload as received.
        var computedHash = ZenrerioJson.CanonicalSha256(document.RootElement, "plan_hash");
        var plan = JsonSerializer.Deserialize<EngineeringPlan>(json, ZenrerioJson.SerializerOptions)
            ?? throw new JsonException("Engineering Plan payload is empty.");
        return new EngineeringPlanDocument(plan, computedHash);
    }
}
