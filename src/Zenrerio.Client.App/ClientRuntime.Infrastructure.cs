/*
 * Supports the client runtime with helpers: it health-checks a freshly started worker process over
 * a named pipe and kills it on any failure, routes durable outbox messages to the matching cloud
 * endpoint by message type, and tracks in-flight operations with a counter and a drain signal.
 * EnterOperation and ExitOperation share _activeOperations and _operationsDrained under
 * _operationSync, and each lease calls ExitOperation once. The remaining static helpers format
 * hashes and task ids and confine file paths to a root.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Diagnostics;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime
{
    /// <summary>
    /// Disposable lease that runs its callback at most once, however often or concurrently Dispose
    /// is called.
    /// </summary>
    private sealed class OperationLease : IDisposable
    {
        private Action? _onDispose;

        public OperationLease(Action onDispose)
        {
            _onDispose = onDispose;
        }

        public void Dispose()
        {
            // Swapping the field to null atomically means only the first caller gets the callback;
            // later calls see null and do nothing.
            Interlocked.Exchange(ref _onDispose, null)?.Invoke();
        }
    }

    private sealed record WorkerStartupResult(
        Process? Process,
        string Status,
        string? ErrorType);

    /// <summary>
    /// Success needs both a successful reply and an echoed request id equal to the one sent, so a
    /// reply meant for another request is rejected. On success the caller owns the returned
    /// process; on every failure path the process is stopped and disposed before the method returns
    /// or rethrows, and the result carries a null Process.
    /// </summary>
    private async Task<WorkerStartupResult> VerifyWorkerStartupAsync(
        Process process,
        CancellationToken cancellationToken)
    {
        try
        {
            // The "N" format gives 32 hex digits with no dashes, making each startup probe's id
            // unique.
            var requestId = $"worker_startup_{Guid.NewGuid():N}";
            var result = await new NamedPipeTiaWorkerClient(
                _settings.WorkerPipeName,
                TimeSpan.FromSeconds(5),
                4 * 1024 * 1024)
                .ExecuteAsync(new WorkerCommand(
                    WorkerProtocolVersions.V1,
                    requestId,
                    "worker_startup",
                    "worker_startup_status",
                    "tia.session.status",
                    new Dictionary<string, JsonElement>(StringComparer.Ordinal),
                    "startup",
                    5), cancellationToken);
            if (result.Success &&
                string.Equals(result.RequestId, requestId, StringComparison.Ordinal))
            {
                return new WorkerStartupResult(process, "STARTED", null);
            }

            await StopWorkerProcessAsync(process);
            return new WorkerStartupResult(
                null,
                "START_FAILED",
                "WorkerHealthCheckFailed");
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            await StopWorkerProcessAsync(process);
            return new WorkerStartupResult(
                null,
                "START_FAILED",
                "WorkerHealthCheckTimeout");
        }
        catch (OperationCanceledException)
        {
            await StopWorkerProcessAsync(process);
            throw;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or IOException or
            UnauthorizedAccessException or System.ComponentModel.Win32Exception or
            JsonException)
        {
            await StopWorkerProcessAsync(process);
            return new WorkerStartupResult(
                null,
                "START_FAILED",
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Kills the whole process tree and waits for it to exit. Exceptions raised when the process is
    /// already gone or cannot be queried are swallowed, and the Process object is disposed in every
    /// case.
    /// </summary>
    private static async Task StopWorkerProcessAsync(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
            }
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or
            System.ComponentModel.Win32Exception or
            NotSupportedException)
        {
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// Dispatches an outbox message by its MessageType string and builds a fresh cloud client per
    /// message, so each send carries that message's own identity. An unknown type throws
    /// InvalidOperationException.
    /// </summary>
    private sealed class CloudAwareOutboxTransport : IOutboxTransport
    {
        private readonly HttpClient _httpClient;
        private readonly ClientSettings _settings;

        public CloudAwareOutboxTransport(
            HttpClient httpClient,
            ClientSettings settings)
        {
            _httpClient = httpClient;
            _settings = settings;
        }

        public async Task SendAsync(OutboxMessage message, CancellationToken cancellationToken)
        {
            if (message.MessageType == "PLAN_EVENT")
            {
                // The payload is deserialized and validated only to get the task id for the
                // identity; the original message is then handed on unchanged.
                var planEvent = System.Text.Json.JsonSerializer.Deserialize<PlanEvent>(
                    message.PayloadJson,
                    ZenrerioJson.SerializerOptions) ??
                    throw new JsonException("Plan Event Outbox payload is empty.");
                planEvent.Validate();
                await new PlanEventOutboxTransport(new ZenrerioCloudClient(
                    _httpClient,
                    _settings.CreateIdentity(planEvent.TaskId))).SendAsync(
                        message,
                        cancellationToken);
                return;
            }

            if (message.MessageType == "TOOL_RESULT")
            {
                // A payload with a top-level "result" property is treated as an envelope with its
                // own identity; any other payload is read as a bare ToolResultRequest whose
                // identity comes from the message's AggregateId.
                using var document = JsonDocument.Parse(message.PayloadJson);
                var envelope = document.RootElement.TryGetProperty(
                    "result",
                    out _)
                    ? System.Text.Json.JsonSerializer.Deserialize<DurableToolResultEnvelope>(
                        message.PayloadJson,
                        ZenrerioJson.SerializerOptions)
                    : null;
                // The "is not false" test demands encryption when there is no envelope, when the
                // flag is missing (null), or when it is true; only an explicit false skips the
                // check.
                if (envelope?.ContainsSensitiveEngineeringData is not false)
                {
                    ZenrerioOutboxTransportSecurity.RequireEncrypted(
                        _httpClient.BaseAddress,
                        "durable TIA tool results");
                }

                var result = envelope?.Result ?? System.Text.Json.JsonSerializer
                    .Deserialize<ToolResultRequest>(
                        message.PayloadJson,
                        ZenrerioJson.SerializerOptions) ??
                    throw new JsonException(
                        "Tool Result Outbox payload is empty.");
                var identity = envelope is null
                    ? _settings.CreateIdentity(message.AggregateId)
                    : envelope.Identity.ToIdentity();
                await new ZenrerioCloudRuntimeClient(new ZenrerioCloudClient(
                    _httpClient,
                    identity)).SubmitToolResultAsync(result, cancellationToken);
                return;
            }
            if (message.MessageType == "COMPILE_REPORT")
            {
                // Compile reports and repair requests always require an encrypted base address,
                // and the check runs before the payload is even deserialized.
                ZenrerioOutboxTransportSecurity.RequireEncrypted(
                    _httpClient.BaseAddress,
                    "durable Compile Reports");
                var envelope = System.Text.Json.JsonSerializer.Deserialize<DurableCompileReportEnvelope>(
                    message.PayloadJson,
                    ZenrerioJson.SerializerOptions) ??
                    throw new JsonException("Compile Report Outbox payload is empty.");
                await new ZenrerioCloudEngineeringClient(new ZenrerioCloudClient(
                    _httpClient,
                    envelope.Identity.ToIdentity())).SubmitCompileReportAsync(
                        envelope.Submission,
                        cancellationToken);
                return;
            }
            if (message.MessageType == "REPAIR_REQUEST")
            {
                ZenrerioOutboxTransportSecurity.RequireEncrypted(
                    _httpClient.BaseAddress,
                    "durable Repair Requests");
                var envelope = System.Text.Json.JsonSerializer.Deserialize<DurableRepairRequestEnvelope>(
                    message.PayloadJson,
                    ZenrerioJson.SerializerOptions) ??
                    throw new JsonException("Repair Request Outbox payload is empty.");
                await new ZenrerioCloudEngineeringClient(new ZenrerioCloudClient(
                    _httpClient,
                    envelope.Identity.ToIdentity())).SubmitRepairRequestAsync(
                        envelope.Submission,
                        cancellationToken);
                return;
            }

            throw new InvalidOperationException(
                $"Unsupported Outbox message type {message.MessageType}.");
        }
    }

    /// <summary>
    /// The sensitivity flag defaults to null when the JSON omits it, and null counts as sensitive
    /// in SendAsync.
    /// </summary>
    private sealed record DurableToolResultEnvelope(
        [property: JsonPropertyName("identity")] DurableClientIdentity Identity,
        [property: JsonPropertyName("result")] ToolResultRequest Result,
        [property: JsonPropertyName("contains_sensitive_engineering_data")]
        bool? ContainsSensitiveEngineeringData = null);

    private sealed record DurableCompileReportEnvelope(
        [property: JsonPropertyName("identity")] DurableClientIdentity Identity,
        [property: JsonPropertyName("submission")] CompileReportSubmission Submission);

    private sealed record DurableRepairRequestEnvelope(
        [property: JsonPropertyName("identity")] DurableClientIdentity Identity,
        [property: JsonPropertyName("submission")] RepairRequestSubmission Submission);

    private sealed partial record DurableClientIdentity(
        [property: JsonPropertyName("tenant_id")] string TenantId,
        [property: JsonPropertyName("user_id")] string UserId,
        [property: JsonPropertyName("project_id")] string ProjectId,
        [property: JsonPropertyName("session_id")] string SessionId,
        [property: JsonPropertyName("task_id")] string TaskId,
        [property: JsonPropertyName("device_id")] string DeviceId)
    {
        /// <summary>
        /// Copies the six stored fields into the request identity in the same order.
        /// </summary>
        public ZenrerioRequestIdentity ToIdentity()
        {
            return new ZenrerioRequestIdentity(
                TenantId,
                UserId,
                ProjectId,
                SessionId,
                TaskId,
                DeviceId);
        }
    }

    /// <summary>
    /// Matching is ordinal, so capability names must match exactly, including case.
    /// </summary>
    private static readonly IReadOnlySet<string> CloudAgentReadCapabilities =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "tia.project.read_summary",
            "tia.project.check_consistency",
            "tia.hardware.read",
            "tia.hardware.read_network",
            "tia.hardware.read_io",
            "tia.tag.list",
            "tia.tag.read",
            "tia.block.list",
            "tia.block.read",
            "tia.xref.search_tag",
            "tia.xref.search_address",
            "tia.xref.search_block",
            "tia.xref.read_call_graph",
            "tia.xref.read_readwrite_graph",
            "tia.compile.read_result"
        };

    /// <summary>
    /// Tries the names in order and returns the first one present with a string value; a match with
    /// a non-string value is skipped. For names ["id","name"] and {"id":5,"name":"x"} the result is
    /// "x", and with no match it is null.
    /// </summary>
    private static string? ReadFirstStringProperty(string[] names, ref readonly JsonElement node)
    {
        foreach (var name in names)
        {
            if (node.TryGetProperty(name, out var property) &&
                property.ValueKind == JsonValueKind.String) return property.GetString();
        }
        return null;
    }

    /// <summary>
    /// Throws once the runtime stops accepting operations. When the count moves from zero to one, a
    /// new drain source is created, so a waiter from an earlier drained period is never reused for
    /// the new batch.
    /// </summary>
    private IDisposable EnterOperation()
    {
        lock (_operationSync)
        {
            if (!_acceptingOperations)
                throw new ObjectDisposedException(
                    nameof(ClientRuntime),
                    "Client is shutting down.");
            if (_activeOperations == 0)
                _operationsDrained = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            _activeOperations++;
            // The lease's Dispose runs ExitOperation once, so using it in a using block keeps the
            // count balanced.
            return new OperationLease(ExitOperation);
        }
    }

    /// <summary>
    /// The count never drops below zero. The drain source is completed outside the lock, and
    /// RunContinuationsAsynchronously keeps waiters from running inline on this thread.
    /// </summary>
    private void ExitOperation()
    {
        TaskCompletionSource<bool>? drained = null;
        lock (_operationSync)
        {
            if (_activeOperations <= 0) return;
            _activeOperations--;
            if (_activeOperations == 0) drained = _operationsDrained;
        }
        drained?.TrySetResult(true);
    }

    /// <summary>
    /// Returns a source already completed with true, so awaiting its task finishes at once.
    /// </summary>
    private static TaskCompletionSource<bool> CompletedDrain()
    {
        var completed = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        completed.SetResult(true);
        return completed;
    }

    /// <summary>
    /// Produces "sha256:" followed by 64 lowercase hex digits of the UTF-8 bytes, 71 characters in
    /// all.
    /// </summary>
    private static string Hash(string value)
    {
        return "sha256:" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// Format is task_&lt;Unix milliseconds&gt;_&lt;32 hex digits&gt;, for example
    /// task_1700000000000_ followed by the Guid digits.
    /// </summary>
    private static string NewTaskId()
    {
        return "task_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "_" +
            Guid.NewGuid().ToString("N");
    }

    private static string HashBytes(ReadOnlySpan<byte> value)
    {
        return "sha256:" + Convert.ToHexString(
            SHA256.HashData(value)).ToLowerInvariant();
    }

    /// <summary>
    /// Throws UnauthorizedAccessException if the fully resolved path lies outside the root, and
    /// InvalidDataException if it is an existing file that is a reparse point.
    /// </summary>
    private static void EnsurePathWithinRoot(string root, string path)
    {
        // Trailing separators are trimmed and exactly one is appended, so the roots "C:\data\" and
        // "C:\data" both become "C:\data\". A sibling such as "C:\database\x" then fails the
        // prefix test, and so does the root itself without a trailing separator.
        var trimmed = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var comparableRoot = trimmed +
            Path.DirectorySeparatorChar;
        var resolved = Path.GetFullPath(path);
        // The comparison ignores case, so "c:\DATA\f.txt" passes under root "C:\data".
        if (!resolved.StartsWith(comparableRoot, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException(
                "Asset candidate source must remain inside the configured " +
                "engineering file root.");
        // The reparse-point check runs only when the resolved path is an existing file.
        if (File.Exists(resolved) &&
            File.GetAttributes(resolved).HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException(
                "Asset candidate source cannot be a symbolic link or " +
                "reparse point.");
    }
}
