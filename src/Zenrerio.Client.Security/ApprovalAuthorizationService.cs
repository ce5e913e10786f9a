/*
 * Builds signed approval records for a plan and checks them later. CreateApproval puts the plan
 * identity, project fingerprint, user and UTC times into an ApprovalPayload, signs it, and stores
 * the signature as JSON in the record. Verify rebuilds the payload from the record and asks the
 * signer to check it, so both methods must build the payload field for field alike.
 */
using System;
using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Security;

public sealed class ApprovalAuthorizationService(IPayloadSigner signer)
{
    public LocalApprovalRecord CreateApproval(string approvalId, LocalPlanRecord plan, string projectFingerprint, string userId, DateTimeOffset approvedAt, DateTimeOffset expiresAt)
    {
        // Equal times are rejected too, which rules out a zero-length approval window.
        if (expiresAt <= approvedAt) throw new InvalidOperationException("Approval expiry must follow approval time.");
        var payload = new ApprovalPayload(ContractVersions.EngineeringV1, approvalId, plan.PlanId, plan.PlanVersion, plan.PlanHash, projectFingerprint, "APPROVE", userId, approvedAt.ToUniversalTime(), expiresAt.ToUniversalTime());
        var signature = signer.Sign(payload);
        return new LocalApprovalRecord(approvalId, plan.PlanId, plan.PlanVersion, plan.PlanHash, projectFingerprint, payload.Decision, userId, JsonSerializer.Serialize(signature, ZenrerioJson.SerializerOptions), payload.ApprovedAt, payload.ExpiresAt);
    }

    public bool Verify(LocalApprovalRecord approval, string expectedProjectFingerprint, DateTimeOffset now)
    {
        // Cheap field checks run before signature work; an expiry exactly equal to now counts as
        // expired.
        if (approval.Decision != "APPROVE" || approval.ExpiresAt <= now || approval.ProjectFingerprint != expectedProjectFingerprint) return false;
        PayloadSignature? signature;
        // Malformed JSON yields false instead of an exception, and JSON null comes back as null
        // and is rejected below.
        try { signature = JsonSerializer.Deserialize<PayloadSignature>(approval.Signature, ZenrerioJson.SerializerOptions); }
        catch (JsonException) { return false; }
        if (signature is null) return false;
        // SignedBy stands in for the userId that CreateApproval signed; converting to UTC keeps
        // the payload the same whatever offset the stored times carry.
        var payload = new ApprovalPayload(ContractVersions.EngineeringV1, approval.ApprovalId, approval.PlanId, approval.PlanVersion, approval.PlanHash, approval.ProjectFingerprint, approval.Decision, approval.SignedBy, approval.ApprovedAt.ToUniversalTime(), approval.ExpiresAt.ToUniversalTime());
        return signer.Verify(payload, signature);
    }
}
