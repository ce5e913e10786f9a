/*
 * Lists the side-effect states a worker result can report. Members take implicit values from zero,
 * so reordering them changes their numbers.
 */
namespace Zenrerio.Client.WorkerProtocol;

public enum SideEffectState
{
    NotExecuted,
    Executed,
    PartiallyExecuted,
    ExecutionUnknown,
    NoneProven,
    Verification,
    Committed,
    Unknown,
    Certain,
    PossibleSideEffect
}
