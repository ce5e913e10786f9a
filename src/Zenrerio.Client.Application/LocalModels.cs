/*
 * Immutable positional records carrying local approval, snapshot, outbox and recovery-step data;
 * they compare by value across every field.
 */
using System;

namespace Zenrerio.Client.Application;

public sealed record LocalApprovalRecord(string ApprovalId, string PlanId, int PlanVersion, string PlanHash, string ProjectFingerprint, string Decision, string SignedBy, string Signature, DateTimeOffset ApprovedAt, DateTimeOffset ExpiresAt);
/// <summary>
/// SnapshotHash is the only optional parameter, defaulting to null, so it must stay last.
/// </summary>
public sealed record LocalSnapshotRecord(string SnapshotId, string TransactionId, string ProjectFingerprint, string ObjectManifestHash, string LocalUri, bool Verified, DateTimeOffset CreatedAt, string? SnapshotHash = null);
public sealed record LocalOutboxSubmission(string MessageType, string AggregateId, string PayloadJson);
/// <summary>
/// ErrorCode and ResultHash are nullable, so a step may lack either.
/// </summary>
public sealed record LocalRecoveryStepRecord(string StepId, string Status, string? ErrorCode, string? ResultHash, DateTimeOffset UpdatedAt);
