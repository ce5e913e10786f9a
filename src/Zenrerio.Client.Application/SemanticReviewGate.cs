/*
 * Checks one semantic prediction against a fixed set of review conditions, adding a reason code
 * for each condition that holds and summing per-reason weights into a priority. A prediction is
 * cleared only when no reason applies. ReviewBatch evaluates many predictions and puts the most
 * urgent reviews first.
 */
namespace Zenrerio.Client.Application;

/// <summary>Decides whether a semantic classification can proceed without human review and lists the reasons when it cannot.</summary>
public static class SemanticReviewGate
{
    public static SemanticReviewDecision Evaluate(
        SemanticPrediction prediction,
        double minimumConfidence)
    {
        // Both bounds are inclusive, so 0.0 and 1.0 are accepted.
        if (minimumConfidence < 0.0 || minimumConfidence > 1.0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumConfidence));
        }

        List<string> reasons = new();
        // The comparison is strict, so a confidence exactly equal to the threshold passes.
        if (prediction.Confidence < minimumConfidence)
        {
            reasons.Add("LOW_CONFIDENCE");
        }

        if (prediction.ClassificationConflict)
        {
            reasons.Add("CLASSIFICATION_CONFLICT");
        }

        if (prediction.AddressConflict)
        {
            reasons.Add("ADDRESS_CONFLICT");
        }

        if (!prediction.ActiveLevelKnown)
        {
            reasons.Add("ACTIVE_LEVEL_UNKNOWN");
        }

        if (!prediction.DeviceBindingPresent)
        {
            reasons.Add("DEVICE_BINDING_MISSING");
        }

        if (!prediction.CandidateBindingVerified)
        {
            reasons.Add("CANDIDATE_BINDING_UNVERIFIED");
        }

        // The match is exact and case-sensitive, so any other spelling or a null risk level never
        // adds this reason.
        if (prediction.RiskLevel is "high" or "critical" && !prediction.UserConfirmed)
        {
            reasons.Add("HIGH_RISK_CONFIRMATION_REQUIRED");
        }

        // Weights add up across reasons: for example, ADDRESS_CONFLICT plus LOW_CONFIDENCE gives
        // 50 + 10 = 60.
        int priority = reasons.Sum(reason => reason switch
        {
            "ADDRESS_CONFLICT" => 50,
            "CANDIDATE_BINDING_UNVERIFIED" => 50,
            "HIGH_RISK_CONFIRMATION_REQUIRED" => 40,
            "CLASSIFICATION_CONFLICT" => 30,
            "ACTIVE_LEVEL_UNKNOWN" => 20,
            "DEVICE_BINDING_MISSING" => 20,
            "LOW_CONFIDENCE" => 10,
            _ => 0
        });

        // The prediction is cleared only when the reasons list is empty.
        return new SemanticReviewDecision(
            prediction.SignalId,
            reasons.Count == 0,
            reasons,
            priority);
    }

    public static IReadOnlyList<SemanticReviewDecision> ReviewBatch(
        IEnumerable<SemanticPrediction> predictions,
        double minimumConfidence)
    {
        // Equal priorities are ordered by SignalId using ordinal comparison, so the result does
        // not depend on culture.
        return predictions
            .Select(item => Evaluate(item, minimumConfidence))
            .OrderByDescending(item => item.Priority)
            .ThenBy(item => item.SignalId, StringComparer.Ordinal)
            .ToArray();
    }
}
