/*
 * Outcome of a signal review: whether automatic execution is permitted, with reasons and priority.
 */
namespace Zenrerio.Client.Application
{
    public sealed record SemanticReviewDecision(
        string SignalId,
        bool AutomaticExecutionAllowed,
        IReadOnlyList<string> Reasons,
        int Priority);
}
