/*
 * Sealed positional record holding the outcome of a cloud agent session, with its counters and
 * task status.
 */
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;
using System.Threading.Tasks;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Equality compares all eight values by value; RequiredAction may be null, and Message is empty
/// unless given.
/// </summary>
public sealed record CloudAgentSessionResult(
    string TaskId,
    int ToolCalls,
    int AcceptedResults,
    long LastAckedEventSeq,
    string FinalEvent,
    CloudTaskStatus TaskStatus,
    ReconciliationAction? RequiredAction,
    string Message = "");
