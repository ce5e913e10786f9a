/*
 * Immutable records hold local task and plan state, and each plan refers to its task by TaskId.
 */
using System;

namespace Zenrerio.Client.Application;

public sealed record LocalTaskRecord(
    string TaskId,
    string ProjectId,
    string Status,
    int ContextVersion,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// TransactionAttemptId defaults to null when the caller omits it.
/// </summary>
public sealed record LocalPlanRecord(
    string PlanId,
    string TaskId,
    int PlanVersion,
    string PlanHash,
    string PayloadJson,
    string Status,
    DateTimeOffset ReceivedAt,
    string? TransactionAttemptId = null);
