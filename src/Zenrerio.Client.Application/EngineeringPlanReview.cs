/*
 * Carries one engineering plan's review as an immutable record: its identity and version, status
 * and timing, risk, approval and rollback summaries, counts, bindings, per-step reviews and review
 * text.
 */
namespace Zenrerio.Client.Application;

/// <summary>
/// Expired is a stored value that is not derived from ExpiresAt, and record equality compares Steps
/// by list reference rather than by its contents.
/// </summary>
public sealed record EngineeringPlanReview(
    string PlanId,
    string TaskId,
    int PlanVersion,
    string Status,
    string Goal,
    string PlanHash,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    bool Expired,
    string OverallRisk,
    string ApprovalSummary,
    string RollbackSummary,
    bool SnapshotRequired,
    int PlanPreconditionCount,
    int PlanPostconditionCount,
    int ArtifactCount,
    string ContextBinding,
    string CapabilityBinding,
    string CompatibilityBinding,
    string GenerationTrace,
    IReadOnlyList<EngineeringPlanStepReview> Steps,
    string ReviewText);
