/*
 * Tracks an engineering transaction through a fixed status lifecycle and keeps a state for each
 * step, keyed by step id. Lifecycle methods go through Transition, which throws unless the current
 * status is the expected one. The normal path is therefore Validating, then WaitingApproval only
 * when approval is required, then Ready, Executing, Compiling and Committed. Steps move from
 * Pending to Running to Completed through StartStep and CompleteStep. MarkExecutionUnknown and the
 * rollback methods move the transaction into ReconcileRequired or RollingBack instead.
 */
namespace Zenrerio.Client.Domain;

public enum TransactionStatus
{
    Validating,
    WaitingApproval,
    Ready,
    Executing,
    Compiling,
    Committed,
    RollingBack,
    RolledBack,
    ReconcileRequired,
    Failed,
    RollbackFailed,
}

public enum TransactionStepStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Skipped,
    RolledBack,
}

public sealed class EngineeringTransaction
{
    private readonly Dictionary<string, TransactionStepState> _steps;

    public EngineeringTransaction(string transactionId, string planId, int planVersion, IEnumerable<string> stepIds)
    {
        TransactionId = transactionId;
        PlanId = planId;
        PlanVersion = planVersion;
        Status = TransactionStatus.Validating;
        // Duplicate step ids make ToDictionary throw, so construction fails; every step starts
        // Pending.
        _steps = stepIds.ToDictionary(id => id, id => new TransactionStepState(id, TransactionStepStatus.Pending, 1, null, null));
    }

    public string TransactionId { get; }
    public string PlanId { get; }
    public int PlanVersion { get; }
    public TransactionStatus Status { get; private set; }
    public IReadOnlyCollection<TransactionStepState> Steps => _steps.Values;

    public void ValidationAccepted(bool approvalRequired) =>
        Transition(approvalRequired ? TransactionStatus.WaitingApproval : TransactionStatus.Ready, TransactionStatus.Validating);

    public void Approve() => Transition(TransactionStatus.Ready, TransactionStatus.WaitingApproval);

    public void Start() => Transition(TransactionStatus.Executing, TransactionStatus.Ready);

    public void BeginCompile() => Transition(TransactionStatus.Compiling, TransactionStatus.Executing);

    public void Commit() => Transition(TransactionStatus.Committed, TransactionStatus.Compiling);

    public void StartStep(string stepId)
    {
        EnsureStatus(TransactionStatus.Executing);
        var step = GetStep(stepId);
        if (step.Status != TransactionStepStatus.Pending)
            throw new InvalidOperationException($"Step {stepId} is not pending.");
        // The with expression builds a new state, which is written back under the same key so that
        // Steps returns the updated value.
        _steps[stepId] = step with { Status = TransactionStepStatus.Running };
    }

    public void CompleteStep(string stepId, string resultHash)
    {
        // Unlike StartStep, this does not check the transaction status, so a running step can
        // still complete after the transaction has left Executing.
        var step = GetStep(stepId);
        if (step.Status != TransactionStepStatus.Running)
            throw new InvalidOperationException($"Step {stepId} is not running.");
        _steps[stepId] = step with { Status = TransactionStepStatus.Completed, ResultHash = resultHash };
    }

    public void MarkExecutionUnknown(string? stepId = null)
    {
        // A null or unknown step id changes no step, but the transaction still moves to
        // ReconcileRequired from any status, including Committed.
        if (stepId is not null && _steps.TryGetValue(stepId, out var step))
            _steps[stepId] = step with { Status = TransactionStepStatus.Failed, ErrorCode = "EXECUTION_UNKNOWN" };
        Status = TransactionStatus.ReconcileRequired;
    }

    public void BeginRollback()
    {
        if (Status is not TransactionStatus.Executing
            and not TransactionStatus.Compiling
            and not TransactionStatus.Failed)
            throw new InvalidOperationException($"Cannot roll back from {Status}.");
        Status = TransactionStatus.RollingBack;
    }

    public void FinishRollback(bool verified)
    {
        EnsureStatus(TransactionStatus.RollingBack);
        // Unless the rollback is verified, the transaction ends in ReconcileRequired rather than
        // RolledBack.
        Status = verified ? TransactionStatus.RolledBack : TransactionStatus.ReconcileRequired;
    }

    private TransactionStepState GetStep(string stepId)
    {
        return _steps.TryGetValue(stepId, out var step)
            ? step
            : throw new KeyNotFoundException($"Unknown step {stepId}.");
    }

    /// <summary>
    /// The arguments are the next status first, then the expected one; for example, Approve passes
    /// Ready and WaitingApproval, so calling it while Validating throws and leaves Status
    /// unchanged.
    /// </summary>
    private void Transition(TransactionStatus next, TransactionStatus expected)
    {
        EnsureStatus(expected);
        Status = next;
    }

    private void EnsureStatus(TransactionStatus expected)
    {
        if (Status != expected)
            throw new InvalidOperationException($"Expected {expected}, but transaction is {Status}.");
    }
}
