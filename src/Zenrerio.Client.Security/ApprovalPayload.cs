/*
 * Immutable record holding one approval decision, bound to a plan id, version and hash plus a
 * project fingerprint, and valid between its approval and expiry timestamps.
 */
namespace Zenrerio.Client.Security;

using System.Text.Json.Serialization;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, so System.Text.Json
/// reads and writes snake_case keys.
/// </summary>
public sealed record ApprovalPayload(
    [property: JsonPropertyName("contract_version")] string ContractVersion,
    [property: JsonPropertyName("approval_id")] string ApprovalId,
    [property: JsonPropertyName("plan_id")] string PlanId,
    [property: JsonPropertyName("plan_version")] int PlanVersion,
    [property: JsonPropertyName("plan_hash")] string PlanHash,
    [property: JsonPropertyName("project_fingerprint")] string ProjectFingerprint,
    [property: JsonPropertyName("decision")] string Decision,
    [property: JsonPropertyName("signed_by")] string SignedBy,
    [property: JsonPropertyName("approved_at")] DateTimeOffset ApprovedAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);
