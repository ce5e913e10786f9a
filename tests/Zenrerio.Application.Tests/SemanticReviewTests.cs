/*
 * Feeds facts from SemanticCandidateSafetyIndex into SemanticReviewGate at a 0.8 confidence
 * threshold. The index is built from candidate observations and resolved by candidate id and
 * signal name. The gate turns a prediction into reasons, a priority and whether automatic
 * execution is allowed. ReviewBatch orders several reviews by urgency and rejects a threshold
 * outside its range.
 */
using Zenrerio.Client.Application;

namespace Zenrerio.Application.Tests;

public sealed class SemanticReviewTests
{
    /// <summary>The safety facts feed the gate as ClientRuntime does for cloud predictions.</summary>
    private static SemanticReviewDecision Review(SemanticCandidateSafetyFacts facts, double confidence = 0.95, string risk = "low", bool conflict = false) =>
        SemanticReviewGate.Evaluate(new SemanticPrediction(facts.SignalId, "motor_start", confidence, risk, conflict,
            facts.AddressConflict, facts.ActiveLevelKnown, facts.DeviceBindingPresent, facts.UserConfirmed, ["name"], facts.CandidateBindingVerified), 0.8);

    [Fact]
    public void SafetyIndexFeedsTheGate()
    {
        // c1 and c2 carry "%I0.0" and " %i0.0", which the index treats as one address, since c1 is
        // then reported with ADDRESS_CONFLICT. c3 and c4 both claim Pump_Run, and c5 alone claims
        // Fan_Run.
        var index = SemanticCandidateSafetyIndex.Create(
        [
            new SemanticCandidateObservation("c1", "Motor1_Start", "%I0.0", true, true, true),
            new SemanticCandidateObservation("c2", "Motor2_Start", " %i0.0", true, true, true),
            new SemanticCandidateObservation("c3", "Pump_Run", "%Q0.1", true, true, false),
            new SemanticCandidateObservation("c4", "Pump_Run", "%Q0.2", true, true, false),
            new SemanticCandidateObservation("c5", "Fan_Run", "%Q1.0", true, true, false),
        ]);

        // Resolving by signal name alone works when exactly one candidate claims the signal; a
        // clean result has priority 0 and may run automatically.
        var trusted = Review(index.Resolve(null, "Fan_Run"));
        Assert.True(trusted.AutomaticExecutionAllowed);
        Assert.Equal(0, trusted.Priority);

        var sharedAddress = Review(index.Resolve("c1", "Motor1_Start"));
        Assert.Equal(["ADDRESS_CONFLICT"], sharedAddress.Reasons);
        Assert.False(sharedAddress.AutomaticExecutionAllowed);

        // Two candidates claim Pump_Run; an unknown id, or another signal's candidate, never falls back to the signal.
        foreach (var facts in new[] { index.Resolve(null, "Pump_Run"), index.Resolve("c9", "Fan_Run"), index.Resolve("c5", "Pump_Run") })
        {
            // An ambiguous signal, an unknown candidate id and a candidate paired with the wrong
            // signal all yield facts that fail the same three checks.
            Assert.Equal(["ACTIVE_LEVEL_UNKNOWN", "DEVICE_BINDING_MISSING", "CANDIDATE_BINDING_UNVERIFIED"], Review(facts).Reasons);
        }

        var risky = Review(index.Resolve("c5", "Fan_Run"), confidence: 0.5, risk: "high", conflict: true);
        // Confidence 0.5 below the 0.8 threshold, a classification conflict and high risk each add
        // a reason, in this order, and raise the priority to 80.
        Assert.Equal(["LOW_CONFIDENCE", "CLASSIFICATION_CONFLICT", "HIGH_RISK_CONFIRMATION_REQUIRED"], risky.Reasons);
        Assert.Equal(80, risky.Priority);
        // With the address conflict cleared, a confidence of exactly 0.8 still passes, so the
        // threshold is inclusive.
        Assert.True(Review(index.Resolve("c1", "Motor1_Start") with { AddressConflict = false }, confidence: 0.8, risk: "critical").AutomaticExecutionAllowed);

        // A repeated candidate id, here c1, makes Create throw even when the signals differ.
        Assert.Throws<InvalidDataException>(() => SemanticCandidateSafetyIndex.Create(
            [new SemanticCandidateObservation("c1", "A", null, true, true, true), new SemanticCandidateObservation("c1", "B", null, true, true, true)]));
    }

    [Fact]
    public void BatchPutsTheMostUrgentFirst()
    {
        SemanticPrediction Prediction(string signal, double confidence, bool addressConflict) =>
            new(signal, "motor_start", confidence, "low", false, addressConflict, true, true, true, [], true);

        var batch = SemanticReviewGate.ReviewBatch(
            [Prediction("b", 0.9, false), Prediction("c", 0.5, false), Prediction("a", 0.9, true), Prediction("a2", 0.9, false)], 0.8);

        // The address conflict "a" comes first, then the low-confidence "c". The two clean items
        // come out as a2 before b, although b came first in the input.
        Assert.Equal(["a", "c", "a2", "b"], batch.Select(item => item.SignalId));
        // A threshold of 1.5 is rejected before any prediction is reviewed.
        Assert.Throws<ArgumentOutOfRangeException>(() => SemanticReviewGate.Evaluate(Prediction("x", 0.9, false), 1.5));
    }
}
