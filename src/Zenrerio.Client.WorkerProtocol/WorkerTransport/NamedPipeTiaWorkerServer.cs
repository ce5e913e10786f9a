using System.IO.Pipes;
using System.Text.Json;
using Zenrerio.Client.WorkerProtocol;

namespace Zenrerio.Client.WorkerTransport;

/// <summary>
/// The worker's side of the pipe: accepts connections until stopped, reads one WorkerCommand from
/// each, answers it with one WorkerResult and closes. Connections are served concurrently. An
/// exception from the handler comes back as a failed result with an unknown side effect.
/// </summary>
public sealed class NamedPipeTiaWorkerServer(
    string pipeName,
    Func<WorkerCommand, CancellationToken, Task<WorkerResult>> handler,
    int maximumRequestBytes)
{
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var pipe = NewInstance();
        while (true)
        {
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                await pipe.DisposeAsync();
                return;
            }

            // The next instance listens before this connection is served and closed: off Windows the
            // instances share one socket, which closes with the last instance and would reset a
            // client already waiting on it.
            var connected = pipe;
            pipe = NewInstance();
            _ = ServeAsync(connected, cancellationToken);
        }
    }

    private NamedPipeServerStream NewInstance() => new(
        pipeName,
        PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using var connection = pipe;
        WorkerCommand command;
        try
        {
            command = await WorkerPipeFrame.ReadAsync<WorkerCommand>(pipe, maximumRequestBytes, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or OperationCanceledException)
        {
            // A request that cannot be read has no RequestId to answer, so the connection is closed.
            return;
        }

        WorkerResult result;
        try
        {
            result = await handler(command, cancellationToken);
        }
        catch (Exception exception)
        {
            result = new WorkerResult(
                command.RequestId,
                "tia_worker_host",
                false,
                SideEffectState.Unknown,
                command.ExpectedProjectFingerprint,
                ErrorCode: "WORKER_INTERNAL_ERROR",
                ErrorMessage: exception.Message);
        }

        try
        {
            await WorkerPipeFrame.WriteAsync(pipe, result, CancellationToken.None);
        }
        catch (IOException)
        {
            // The client went away before the answer; nothing is left to tell it.
        }
    }
}
