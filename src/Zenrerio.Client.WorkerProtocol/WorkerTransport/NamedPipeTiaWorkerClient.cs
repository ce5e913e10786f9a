using System.IO.Pipes;
using Zenrerio.Client.WorkerProtocol;

namespace Zenrerio.Client.WorkerTransport;

/// <summary>
/// Sends each command over a new connection to the worker's pipe. The timeout bounds the connect
/// only; the command's own TimeoutSeconds governs the worker's work, and the caller's token the
/// wait for the answer. A connect that times out ends in OperationCanceledException.
/// </summary>
public sealed class NamedPipeTiaWorkerClient(
    string pipeName,
    TimeSpan connectTimeout,
    int maximumResponseBytes) : ITiaWorker
{
    public async Task<WorkerResult> ExecuteAsync(
        WorkerCommand command,
        CancellationToken cancellationToken)
    {
        await using var pipe = new NamedPipeClientStream(
            ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            connect.CancelAfter(connectTimeout);
            await pipe.ConnectAsync(connect.Token);
        }

        await WorkerPipeFrame.WriteAsync(pipe, command, cancellationToken);
        return await WorkerPipeFrame.ReadAsync<WorkerResult>(pipe, maximumResponseBytes, cancellationToken);
    }
}
