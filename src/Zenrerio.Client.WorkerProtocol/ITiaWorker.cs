/*
 * Defines the asynchronous, cancellable contract that turns a WorkerCommand into a WorkerResult.
 */
namespace Zenrerio.Client.WorkerProtocol;

public interface ITiaWorker
{
    Task<WorkerResult> ExecuteAsync(
        WorkerCommand command,
        CancellationToken cancellationToken);
}
