/*
 * Immutable record holding a generated plan document, an optional new transaction attempt id, a
 * reapproval flag and a cloud status.
 */
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

public sealed record RepairPlanGenerationResult(
    EngineeringPlanDocument Document,
    string? NewTransactionAttemptId,
    bool RequiresReapproval,
    string CloudStatus);
