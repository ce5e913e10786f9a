/*
 * Shuts the runtime down once: it stops new operations, cancels running work, waits a bounded time
 * for operations and the outbox task, then releases network, credential and worker-process
 * resources. Objects that unfinished operations might still use are released only if the drain
 * completed in time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.Security;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime : IAsyncDisposable
{
    private async ValueTask DisposeCoreAsync()
    {
        // Only the first caller proceeds; later or concurrent calls return at once without waiting
        // for that shutdown to finish.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
            return;
        Task drainTask;
        // The same lock used for operation admission keeps the flag change and the captured drain
        // task consistent.
        lock (_operationSync)
        {
            _acceptingOperations = false;
            drainTask = _operationsDrained.Task;
        }
        _shutdown.Cancel();
        try { _cloudTurnCancellation?.Cancel(); } catch (ObjectDisposedException) { }
        bool operationsDrained = false;
        try
        {
            // A timeout leaves operationsDrained false; any other failure of the drain task
            // propagates.
            await drainTask.WaitAsync(TimeSpan.FromSeconds(10));
            operationsDrained = true;
        }
        catch (TimeoutException) { }
        if (_outboxTask is not null)
            try { await _outboxTask.WaitAsync(TimeSpan.FromSeconds(5)); } catch (OperationCanceledException) { } catch (TimeoutException) { }
        _cloudHttpClient?.Dispose();
        if (_cloudTokenProvider is IDisposable disposable)
            disposable.Dispose();

        try
        {
            if (_realWorkerProcess is not null && !_realWorkerProcess.HasExited)
            {
                // True kills the whole process tree; the empty catch also absorbs the process
                // exiting between the check and the kill.
                _realWorkerProcess.Kill(true);
                await _realWorkerProcess.WaitForExitAsync();
            }
        }
        catch { }
        _realWorkerProcess?.Dispose();
        // After a drain timeout these stay undisposed so still-running operations never use
        // released objects.
        if (operationsDrained)
        {
            _cloudTurnCancellation?.Dispose();
            _approvalSigner?.Dispose();
            _evidenceProtector?.Dispose();
            _manifestVersionGate.Dispose();
            _lifecycleGate.Dispose();
            _shutdown.Dispose();
            _auditLog.Dispose();
        }
    }
}
