/*
 * Checks that an approval signed over a stored plan record verifies only while its signed fields,
 * the fingerprint and the key are unchanged and the time is before expiry.
 */
using System.Security.Cryptography;
using Zenrerio.Client.Application;
using Zenrerio.Client.Security;

namespace Zenrerio.Application.Tests;

public sealed class ApprovalSigningTests
{
    [Fact]
    public void SignedApprovalVerifiesOnlyUnchanged()
    {
        var plan = TestPlans.Plan();
        var record = new LocalPlanRecord(plan.PlanId, plan.TaskId, plan.PlanVersion, plan.PlanHash, TestPlans.ToJson(plan), "CANDIDATE", TestPlans.Now);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var signer = new EcdsaP256PayloadSigner("device_key_1", key);
        var service = new ApprovalAuthorizationService(signer);
        var now = TestPlans.Now;

        var approval = service.CreateApproval("approval_1", record, TestPlans.Fingerprint, "user_1", now, now.AddMinutes(10));

        Assert.Equal(plan.PlanHash, approval.PlanHash);
        Assert.True(service.Verify(approval, TestPlans.Fingerprint, now.AddMinutes(1)));
        Assert.False(service.Verify(approval with { PlanHash = "sha256:" + new string('0', 64) }, TestPlans.Fingerprint, now));
        Assert.False(service.Verify(approval with { PlanVersion = 2 }, TestPlans.Fingerprint, now));
        // Even a later expiry fails, so ExpiresAt is covered by the signature and not only
        // compared with the clock.
        Assert.False(service.Verify(approval with { ExpiresAt = now.AddHours(1) }, TestPlans.Fingerprint, now));
        Assert.False(service.Verify(approval, "sha256:" + new string('1', 64), now));
        // Verifying at exactly the ten-minute expiry fails while one minute in passes, so the
        // expiry instant itself is already too late.
        Assert.False(service.Verify(approval, TestPlans.Fingerprint, now.AddMinutes(10)));
        Assert.False(service.Verify(approval with { Signature = "not json" }, TestPlans.Fingerprint, now));
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A different key under the same key id rejects the signature, so the id alone does not
        // make it valid.
        Assert.False(new ApprovalAuthorizationService(new EcdsaP256PayloadSigner("device_key_1", otherKey)).Verify(approval, TestPlans.Fingerprint, now));
        // An expiry equal to the creation time is refused when the approval is created.
        Assert.Throws<InvalidOperationException>(() => service.CreateApproval("approval_2", record, TestPlans.Fingerprint, "user_1", now, now));
    }
}
