/*
 * Holds one plan step's review data as an immutable record; dependencies, input artifacts and
 * arguments are kept as plain strings.
 */
namespace Zenrerio.Client.Application;

/// <summary>
/// Positional record: all thirteen values are set through the constructor, and equality compares
/// every one of them.
/// </summary>
public sealed record EngineeringPlanStepReview(
    int Sequence,
    string StepId,
    string CapabilityName,
    string RiskLevel,
    string ApprovalPolicy,
    string RollbackMode,
    bool SnapshotRequired,
    string DependsOn,
    string InputArtifacts,
    int TimeoutSeconds,
    int PreconditionCount,
    int PostconditionCount,
    string ArgumentsJson);
