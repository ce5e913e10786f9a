using System.Globalization;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// The native task runtime routes. Routes naming the task in the path send their body as is;
/// the others ("+id") stamp tenant_id, user_id, project_id, session_id, task_id and device_id
/// into the body. Every request also carries the six X-Zenrerio-* identity headers.
/// </summary>
public sealed class ZenrerioCloudRuntimeClient(ZenrerioCloudClient client)
{
    /// <summary>POST /v1/tasks (+id): CreateModelTaskRequest → TaskStateSnapshot of the new task.</summary>
    public Task<TaskStateSnapshot> CreateCloudAgentTaskAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default) =>
        ZenrerioCloudHttp.PostIdentityAsync<TRequest, TaskStateSnapshot>(client, "/v1/tasks", request, cancellationToken);

    /// <summary>POST /v1/tool-results (+id): ToolResultRequest → ToolResultReceipt.</summary>
    public Task<ToolResultReceipt> SubmitToolResultAsync(ToolResultRequest request, CancellationToken cancellationToken = default) =>
        ZenrerioCloudHttp.PostIdentityAsync<ToolResultRequest, ToolResultReceipt>(client, "/v1/tool-results", request, cancellationToken);

    /// <summary>GET /v1/tasks/{id}/events?after_seq=N&amp;limit=M → events with event_seq &gt; N, ascending, at most M.</summary>
    public Task<TaskEventLogResponse> GetTaskEventsAsync(string taskId, long afterSeq, int limit, CancellationToken cancellationToken = default) =>
        ZenrerioCloudHttp.GetAsync<TaskEventLogResponse>(
            client,
            string.Create(CultureInfo.InvariantCulture, $"{TaskPath(taskId)}/events?after_seq={afterSeq}&limit={limit}"),
            cancellationToken);

    /// <summary>GET /v1/tasks/{id}/snapshot → TaskStateSnapshot.</summary>
    public Task<TaskStateSnapshot> GetTaskSnapshotAsync(string taskId, CancellationToken cancellationToken = default) =>
        ZenrerioCloudHttp.GetAsync<TaskStateSnapshot>(client, $"{TaskPath(taskId)}/snapshot", cancellationToken);

    /// <summary>POST /v1/tasks/{id}/reconcile: ReconcileTaskRequest → ReconcileTaskResponse.</summary>
    public Task<ReconcileTaskResponse> ReconcileTaskAsync(string taskId, ReconcileTaskRequest request, CancellationToken cancellationToken = default) =>
        ZenrerioCloudHttp.PostAsync<ReconcileTaskRequest, ReconcileTaskResponse>(client, $"{TaskPath(taskId)}/reconcile", request, cancellationToken);

    /// <summary>POST /v1/tasks/{id}/resume-token: CreateResumeTokenRequest → TaskResumeToken.</summary>
    public Task<TaskResumeToken> CreateTaskResumeTokenAsync(string taskId, CreateResumeTokenRequest request, CancellationToken cancellationToken = default) =>
        ZenrerioCloudHttp.PostAsync<CreateResumeTokenRequest, TaskResumeToken>(client, $"{TaskPath(taskId)}/resume-token", request, cancellationToken);

    /// <summary>POST /v1/model/cancel (+id): CancelModelRequest → CancelModelResponse; the task is the body's task_id.</summary>
    public Task<CancelModelResponse> CancelModelAsync(CancelModelRequest request, CancellationToken cancellationToken = default) =>
        ZenrerioCloudHttp.PostIdentityAsync<CancelModelRequest, CancelModelResponse>(client, "/v1/model/cancel", request, cancellationToken);

    internal static string TaskPath(string taskId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        return "/v1/tasks/" + Uri.EscapeDataString(taskId);
    }
}
