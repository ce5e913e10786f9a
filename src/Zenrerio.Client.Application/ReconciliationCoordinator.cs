/*
 * Decides how the client should respond to a Cloud reconciliation action by first checking local
 * facts and then mapping the Cloud action to a client action. Decide returns user review when the
 * local transaction is missing, when the project fingerprints differ, or when the transaction is
 * already marked for reconciliation. Only after all three checks pass does the Cloud action choose
 * the result.
 */
using System;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

public enum ClientReconciliationAction
{
    StartEngineering,
    ResumeStream,
    ReplayEvents,
    ResendToolResult,
    SendClientSnapshot,
    AcceptTerminalCloudState,
    RequireUserReview
}

/// <summary>
/// Continue is false only in decisions built by Review. Every other decision Decide returns has
/// Continue set to true.
/// </summary>
public sealed record ReconciliationDecision(ClientReconciliationAction Action, bool Continue, string Reason);

public sealed record ReconciliationInput(ReconciliationAction CloudAction, LocalTransactionRecord? Transaction, string ExpectedProjectFingerprint, string ObservedProjectFingerprint);

/// <summary>
/// Composes local transaction facts with Cloud reconciliation without exposing Worker side effects.
/// </summary>
public static class ReconciliationCoordinator
{
    public static ReconciliationDecision Decide(ReconciliationInput input)
    {
        // This null check comes first so that the status check below can read Transaction safely.
        if (input.Transaction == null) return Review("Local transaction state is missing.");
        // The comparison is ordinal, so fingerprints that differ only in letter case, such as
        // "abc" and "ABC", still count as a mismatch and go to review.
        if (!string.Equals(input.ExpectedProjectFingerprint, input.ObservedProjectFingerprint, StringComparison.Ordinal)) return Review("Observed project fingerprint differs from the transaction expectation.");
        // The status must match this exact, case-sensitive string to block the Cloud action.
        if (input.Transaction.Status == "RECONCILE_REQUIRED") return Review("A prior Worker execution has unknown or partial side effects.");
        // Every cloud action not listed below, including any added to ReconciliationAction
        // later, falls to user review with Continue false; the switch has no path that continues
        // by default.
        return input.CloudAction switch {
            ReconciliationAction.RESUME_STREAM => new ReconciliationDecision(ClientReconciliationAction.ResumeStream, true, "Local and Cloud state can resume."),
            ReconciliationAction.REPLAY_EVENTS => new ReconciliationDecision(ClientReconciliationAction.ReplayEvents, true, "Cloud requests replay of durable events."),
            ReconciliationAction.RESEND_TOOL_RESULT => new ReconciliationDecision(ClientReconciliationAction.ResendToolResult, true, "Cloud has not acknowledged the durable Tool Result."),
            ReconciliationAction.REQUEST_CLIENT_SNAPSHOT => new ReconciliationDecision(ClientReconciliationAction.SendClientSnapshot, true, "Cloud requests metadata-only Client state."),
            ReconciliationAction.TASK_COMPLETED or ReconciliationAction.TASK_FAILED or ReconciliationAction.TASK_CANCELLED => new ReconciliationDecision(ClientReconciliationAction.AcceptTerminalCloudState, true, "Cloud task is terminal and local engineering state is consistent."),
            _ => Review("Cloud requires explicit user review.")
        };
    }

    /// <summary>
    /// Every review decision shares the same action and Continue value, and differs only in its
    /// reason text.
    /// </summary>
    private static ReconciliationDecision Review(string reason) => new(ClientReconciliationAction.RequireUserReview, false, reason);
}
