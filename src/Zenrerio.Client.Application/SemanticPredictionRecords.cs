/*
 * Declares three immutable records for semantic prediction results, candidate observations and
 * candidate safety flags, each compared by value.
 */
namespace Zenrerio.Client.Application;

/// <summary>
/// Omitting CandidateBindingVerified leaves it true, so any caller that skips it marks the
/// candidate binding as verified.
/// </summary>
public sealed record SemanticPrediction(
    string SignalId,
    string Category,
    double Confidence,
    string RiskLevel,
    bool ClassificationConflict,
    bool AddressConflict,
    bool ActiveLevelKnown,
    bool DeviceBindingPresent,
    bool UserConfirmed,
    IReadOnlyList<string> Evidence,
    bool CandidateBindingVerified = true);

/// <summary>
/// Address is nullable, so a candidate can be observed with no address.
/// </summary>
public sealed record SemanticCandidateObservation(
    string CandidateId,
    string SignalId,
    string? Address,
    bool ActiveLevelDeclared,
    bool SignalBindingPresent,
    bool UserConfirmed);

public sealed record SemanticCandidateSafetyFacts(
    string SignalId,
    bool AddressConflict,
    bool ActiveLevelKnown,
    bool DeviceBindingPresent,
    bool UserConfirmed,
    bool CandidateBindingVerified);
