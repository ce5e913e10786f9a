/*
 * Runs engineering-agent conversation turns against the cloud service. It can start a new turn
 * from a user message, resume an interrupted turn from a stored checkpoint, and load the project's
 * cloud overview. Both turn methods follow the same order. They validate input, require the cloud
 * HTTP client, and allow local TIA project or file context only when the endpoint can carry
 * engineering data. They then save a WAITING_MODEL task record and run a native session, or a
 * legacy one. After BeginCloudTurn succeeds, cancellation and errors are routed through
 * TryFinalizeAgentTurnFailureAsync, and FinishCloudTurn always runs. Turns share _workspace,
 * _settings, _auditLog, _cloudHttpClient and the _shutdown token.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Diagnostics;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime : IAsyncDisposable
{
    /// <summary>
    /// Resumes only if a recoverable checkpoint exists and the live environment still matches it:
    /// the same TIA project fingerprint, the same file inventory hash and, when recorded, the same
    /// explicitly selected file contents. Tool results captured before the interruption refer to
    /// that exact data.
    /// </summary>
    public async Task<EngineeringAgentTurnResult> ResumeAgentConversationAsync(string conversationId)
    {
        using var operation = EnterOperation();
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        // The checkpoint lookup runs on the thread pool. The shutdown token passed to Task.Run
        // only stops the delegate from starting if shutdown was already requested.
        var checkpoint = await Task.Run(() => FindRecoverableAgentCheckpoint(conversationId), _shutdown.Token)
            ?? throw new InvalidOperationException("当前工程对话没有可恢复的 Agent 任务。");
        if (checkpoint.ModelRequest is not { ValueKind: JsonValueKind.Object } request)
        {
            throw new InvalidDataException("Agent 恢复检查点缺少原始模型请求。");
        }

        var httpClient = _cloudHttpClient
            ?? throw new InvalidOperationException("Cloud 客户端尚未初始化。");
        var taskId = checkpoint.TaskId;
        // An older checkpoint without a start time falls back to its last update time, so the task
        // keeps a start timestamp.
        var startedAt = checkpoint.StartedAt ?? checkpoint.UpdatedAt;
        // Clamps the version to at least 1; a checkpoint holding 0 resumes as version 1.
        var contextVersion = Math.Max(1, checkpoint.ContextVersion);
        var canTransmitEngineeringData = ZenrerioCloudTransportSecurity.CanTransmitEngineeringData(httpClient);
        // This general check is followed by separate HTTPS checks for project and file context
        // below. Those checks apply even when ContainsEngineeringData is false but a fingerprint
        // or inventory hash was stored.
        if (checkpoint.ContainsEngineeringData && !canTransmitEngineeringData)
        {
            throw new InvalidOperationException("恢复任务包含本地工程上下文，但当前 Cloud Endpoint 不是 HTTPS。");
        }

        ProjectProbe? liveProject = null;
        LocalEngineeringFileTools? fileTools = null;
        if (!string.IsNullOrWhiteSpace(checkpoint.ProjectFingerprint))
        {
            if (!canTransmitEngineeringData)
            {
                throw new InvalidOperationException("恢复任务包含 TIA 工程上下文，但当前 Cloud Endpoint 不是 HTTPS。");
            }
            var (probedProject, tiaError) = await TryProbeAgentProjectAsync(taskId, _shutdown.Token);
            liveProject = probedProject
                ?? throw new InvalidOperationException($"无法恢复 Agent：当前 TIA 工程不可用。{tiaError}");
            // Ordinal comparison, so any byte difference in the fingerprint, including case,
            // refuses the resume.
            if (!string.Equals(checkpoint.ProjectFingerprint, liveProject.ProjectFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("TIA 工程指纹已变化，不能续跑中断前的 Agent 工具会话。");
            }
        }
        if (!string.IsNullOrWhiteSpace(checkpoint.FileInventoryHash))
        {
            if (!canTransmitEngineeringData)
            {
                throw new InvalidOperationException("恢复任务包含本地工程文件上下文，但当前 Cloud Endpoint 不是 HTTPS。");
            }
            fileTools = TryCreateLocalEngineeringFileTools(out var fileError)
                ?? throw new InvalidOperationException($"无法恢复 Agent：工程文件目录不可用。{fileError}");
            // Lists files with default arguments only to obtain the current inventory hash for
            // comparison with the checkpoint.
            var filePage = await fileTools.ListFilesPageAsync(cancellationToken: _shutdown.Token);
            if (!string.Equals(checkpoint.FileInventoryHash, filePage.InventoryHash, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("工程文件清单已变化，不能续跑中断前的 Agent 工具会话。");
            }
            var accessState = checkpoint.AccessState;
            // Explicit file selections are restored only when they were written under the current
            // access policy version. Otherwise the resume continues with the file tools but no
            // explicit selection.
            if (accessState is not null
                && string.Equals(accessState.PolicyVersion, EngineeringAgentAccessState.CurrentPolicyVersion, StringComparison.Ordinal)
                && accessState.ExplicitFilePaths.Count > 0)
            {
                // Checks the stored per-file hashes, then reselects the files with the
                // checkpoint's inventory hash and content hashes passed as expectations.
                ValidateSelectedFileContentHashes(accessState.ExplicitFilePaths, accessState.ExplicitFileContentHashes);
                await fileTools.SelectFilesAsync(
                    accessState.ExplicitFilePaths, _shutdown.Token,
                    expectedInventoryHash: checkpoint.FileInventoryHash,
                    expectedContentHashes: accessState.ExplicitFileContentHashes);
            }
        }

        // The original message must be a JSON string property; a missing or non-string
        // user_message yields null and the resume is rejected.
        var userMessage = request.TryGetProperty("user_message", out var userMessageElement)
            && userMessageElement.ValueKind == JsonValueKind.String
                ? userMessageElement.GetString()
                : null;
        if (string.IsNullOrWhiteSpace(userMessage))
        {
            throw new InvalidDataException("Agent 恢复检查点缺少原始用户消息。");
        }

        // The cloud turn starts only after every precondition has passed. An earlier throw
        // therefore writes no failure record, and each BeginCloudTurn is paired with the
        // FinishCloudTurn in the finally block.
        var cancellationToken = BeginCloudTurn(taskId);
        try
        {
            // Puts the task back into WAITING_MODEL. It keeps the original start time and sets the
            // update time to now.
            await _workspace.SaveTaskAsync(new LocalTaskRecord(
                taskId,
                _settings.ProjectId,
                "WAITING_MODEL",
                contextVersion,
                startedAt,
                DateTimeOffset.UtcNow), cancellationToken);
            var cloud = new ZenrerioCloudClient(httpClient, _settings.CreateIdentity(taskId));
            // The legacy protocol replays the original request. Elements are cloned so they stay
            // usable independently of the checkpoint's JSON document. A missing selected_context
            // becomes {resumed: true}, missing or non-array tools become an empty list, and a
            // missing or null conversation becomes empty.
            if (string.Equals(checkpoint.SessionProtocol, "legacy", StringComparison.Ordinal))
            {
                object selectedContext = request.TryGetProperty("selected_context", out var contextElement)
                    ? contextElement.Clone()
                    : JsonSerializer.SerializeToElement(new { resumed = true }, ZenrerioJson.SerializerOptions);
                var tools = request.TryGetProperty("available_tools", out var toolsElement)
                    && toolsElement.ValueKind == JsonValueKind.Array
                        ? toolsElement.EnumerateArray().Select(item => (object)item.Clone()).ToArray()
                        : Array.Empty<object>();
                var conversation = request.TryGetProperty("conversation", out var conversationElement)
                    && conversationElement.ValueKind == JsonValueKind.Array
                        ? JsonSerializer.Deserialize<EngineeringAgentConversationTurn[]>(
                            conversationElement.GetRawText(), ZenrerioJson.SerializerOptions)
                            ?? Array.Empty<EngineeringAgentConversationTurn>()
                        : Array.Empty<EngineeringAgentConversationTurn>();
                return await RunLegacyEngineeringAgentSessionAsync(
                    taskId, conversationId, userMessage, contextVersion,
                    conversation, selectedContext, tools,
                    liveProject, fileTools, checkpoint.FileInventoryHash,
                    checkpoint.AccessState?.ExplicitFilePaths,
                    checkpoint.AccessState?.ExplicitFileContentHashes,
                    cloud, startedAt, cancellationToken, checkpoint);
            }

            // The native resume sends no history, tools or context, only {resumed: true} and the
            // checkpoint. Its final argument is false here and true in SendAgentMessageAsync. A
            // null return, which a new turn treats as the cue to fall back to legacy, is an error
            // here.
            var trace = new List<EngineeringAgentToolTrace>();
            return await TryRunNativeEngineeringAgentSessionAsync(
                taskId, conversationId, userMessage, contextVersion,
                Array.Empty<EngineeringAgentConversationTurn>(), new { resumed = true }, Array.Empty<object>(),
                liveProject, fileTools, checkpoint.FileInventoryHash,
                checkpoint.AccessState?.ExplicitFilePaths,
                checkpoint.AccessState?.ExplicitFileContentHashes,
                cloud, startedAt, trace, cancellationToken, checkpoint, false)
                ?? throw new InvalidOperationException("原生 Agent 恢复意外进入了兼容协议回退。");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this turn's own token was cancelled. An OperationCanceledException
            // from any other source falls to the general handler and is recorded as FAILED.
            await TryFinalizeAgentTurnFailureAsync(
                taskId, conversationId, contextVersion, startedAt,
                "CANCELLED", "Agent 对话恢复已取消。", null);
            throw new OperationCanceledException("Agent 对话恢复已取消。", cancellationToken);
        }
        catch (Exception exception)
        {
            await TryFinalizeAgentTurnFailureAsync(
                taskId, conversationId, contextVersion, startedAt,
                "FAILED", ZenrerioAgentFailurePolicy.Describe(exception), exception);
            // Rethrows with the original stack after the failure has been recorded.
            throw;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the turn started for taskId is
            // always finished.
            FinishCloudTurn(taskId);
        }
    }

    /// <summary>
    /// Starts a new turn with a fresh task id. Caller-selected files must carry both an inventory
    /// hash and content hashes that still match. Without a selection, files named in the message
    /// are picked up automatically. Tries the native session first and falls back to legacy when it
    /// returns null.
    /// </summary>
    public async Task<EngineeringAgentTurnResult> SendAgentMessageAsync(
        string conversationId,
        string userMessage,
        IReadOnlyList<string>? selectedFilePaths = null,
        string? selectedFileInventoryHash = null,
        IReadOnlyDictionary<string, string>? selectedFileContentHashes = null)
    {
        using var operation = EnterOperation();
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        if (string.IsNullOrWhiteSpace(userMessage))
        {
            throw new InvalidOperationException("请输入工程问题或任务。");
        }
        // The cap is 16384 characters of the untrimmed message.
        if (userMessage.Length > 16384)
        {
            throw new InvalidOperationException("单条 Agent 消息不能超过 16384 个字符。");
        }

        var selectedFileCount = selectedFilePaths?.Count ?? 0;
        if (selectedFileCount > EngineeringAgentAccessController.MaxExplicitFilePaths)
        {
            throw new InvalidOperationException("每轮 Agent 上下文最多选择 12 个工程文件。");
        }
        // A null hash is checked as an empty string, so any non-empty selection without a valid
        // SHA-256 hash is rejected.
        if (selectedFileCount > 0 && !IsSha256Hash(selectedFileInventoryHash ?? string.Empty))
        {
            throw new InvalidOperationException("选定的 Agent 上下文缺少有效的工程文件清单 Hash，请重新选择文件。");
        }
        // The opposite case: a hash supplied with no files is also rejected, so the hash and the
        // selection always come together.
        if (selectedFileCount == 0 && !string.IsNullOrWhiteSpace(selectedFileInventoryHash))
        {
            throw new InvalidOperationException("Agent 上下文文件清单 Hash 没有对应的选定文件。");
        }
        ValidateSelectedFileContentHashes(selectedFilePaths, selectedFileContentHashes);
        // A conversation with an interrupted turn must be resumed or removed first, so two model
        // sessions never run on one conversation.
        if (FindRecoverableAgentCheckpoint(conversationId) is not null)
        {
            throw new InvalidOperationException(
                "该对话存在中断的 Agent 任务；请先恢复或删除该对话，不能并行创建另一轮模型会话。");
        }

        var httpClient = _cloudHttpClient
            ?? throw new InvalidOperationException("Cloud 客户端尚未初始化。");
        // The message is screened against the endpoint address before a task id exists, so a
        // rejection leaves no task or message record.
        ZenrerioCloudTransportSecurity.RequireSafeUserMessage(httpClient.BaseAddress, userMessage);
        var taskId = NewTaskId();
        var startedAt = DateTimeOffset.UtcNow;
        var cancellationToken = BeginCloudTurn(taskId);
        // A failure before the real version is computed is finalized with version 1.
        var contextVersion = 1;
        try
        {
            // History is read before the new user message is saved, so it holds at most 120
            // earlier messages, and the current message is passed separately.
            var history = await _workspace.GetAgentMessagesAsync(
                _settings.ProjectId, conversationId, 120, cancellationToken);
            var workspace = await _workspace.GetWorkspaceSummaryAsync(
                _settings.ProjectId, 50, cancellationToken);
            var identity = _settings.CreateIdentity(taskId);
            var cloud = new ZenrerioCloudClient(httpClient, identity);
            var overview = await TryGetAgentCloudOverviewAsync(cloud, cancellationToken);
            var canTransmitEngineeringData = ZenrerioCloudTransportSecurity.CanTransmitEngineeringData(httpClient);
            ProjectProbe? liveProject;
            string? tiaError;
            LocalEngineeringFileTools? fileTools;
            string? fileError;
            // Over a non-HTTPS endpoint, no project probe or file listing happens. The same
            // explanation fills both error slots, so the model context states why the local tools
            // are absent.
            if (canTransmitEngineeringData)
            {
                (liveProject, tiaError) = await TryProbeAgentProjectAsync(taskId, cancellationToken);
                fileTools = TryCreateLocalEngineeringFileTools(out fileError);
            }
            else
            {
                liveProject = null;
                tiaError = "Cloud Endpoint 使用未加密 HTTP；本地工程数据工具已禁用，切换 HTTPS 后可用。";
                fileTools = null;
                fileError = tiaError;
            }
            // This page's inventory hash is the baseline. Every later selection must match it, and
            // it is what the session receives.
            var filePage = fileTools is null
                ? null
                : await fileTools.ListFilesPageAsync(cancellationToken: cancellationToken);
            // Labels how file context was chosen: bounded_project by default, user_selected for
            // caller picks, message_mention for files named in the text. The label is stored in
            // the user message metadata.
            var contextSelection = "bounded_project";
            IReadOnlyList<string> explicitFilePaths;
            IReadOnlyList<LocalEngineeringFile> explicitFiles;
            IReadOnlyDictionary<string, string> explicitFileContentHashes;
            // A null list gives null > 0, which is false, so it takes the automatic path.
            if (selectedFilePaths?.Count > 0)
            {
                if (!canTransmitEngineeringData)
                {
                    throw new InvalidOperationException("当前 Cloud Endpoint 不是 HTTPS，不能发送选定的工程文件上下文。");
                }
                if (fileTools is null)
                {
                    throw new InvalidOperationException($"工程资料目录不可用。{fileError}");
                }
                var selection = await fileTools.SelectFilesAsync(
                    selectedFilePaths, cancellationToken,
                    expectedInventoryHash: selectedFileInventoryHash,
                    expectedContentHashes: selectedFileContentHashes);
                // Never accept mixed file contents under the inventory hash that was
                // presented to the user. A concurrent import or edit must be retried.
                if (!string.Equals(
                    selection.InventoryHash, filePage?.InventoryHash, StringComparison.Ordinal))
                {
                    throw new EngineeringFileInventoryChangedException(
                        "工程文件清单在选择上下文期间发生变化，请重新选择文件。");
                }
                explicitFilePaths = selection.Files.Select(file => file.RelativePath).ToArray();
                explicitFiles = selection.Files;
                explicitFileContentHashes = selection.ContentHashes;
                contextSelection = "user_selected";
            }
            else
            {
                // The list of mentioned paths is capped at the same maximum as explicit
                // selections. It can be non-empty only when fileTools exists, because a null
                // fileTools yields the empty array.
                var mentioned = fileTools?.FindMentionedPaths(userMessage, EngineeringAgentAccessController.MaxExplicitFilePaths)
                    ?? Array.Empty<string>();
                if (mentioned.Count > 0)
                {
                    var selection = await fileTools!.SelectFilesAsync(
                        mentioned, cancellationToken);
                    if (!string.Equals(
                        selection.InventoryHash, filePage?.InventoryHash, StringComparison.Ordinal))
                    {
                        throw new EngineeringFileInventoryChangedException(
                            "工程文件清单在识别消息中的文件范围时发生变化，请重试本轮对话。");
                    }
                    explicitFilePaths = selection.Files.Select(file => file.RelativePath).ToArray();
                    explicitFiles = selection.Files;
                    explicitFileContentHashes = selection.ContentHashes;
                }
                else
                {
                    explicitFilePaths = Array.Empty<string>();
                    explicitFiles = Array.Empty<LocalEngineeringFile>();
                    // An empty map whose keys compare case-insensitively.
                    explicitFileContentHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                // The label is set only if the selection actually returned files, not merely
                // because paths were mentioned.
                if (explicitFilePaths.Count > 0)
                {
                    contextSelection = "message_mention";
                }
            }
            // The user message is saved before any model call, with its file paths bound into the
            // content. Metadata records the selection label and count, e.g. {context:
            // "message_mention", files: 2}.
            await _workspace.SaveAgentMessageAsync(_settings.ProjectId, new LocalAgentMessageRecord(
                $"message_{Guid.NewGuid():N}", conversationId, "user",
                BindAgentUserMessageContext(userMessage.Trim(), explicitFilePaths),
                taskId,
                JsonSerializer.Serialize(new { context = contextSelection, files = explicitFilePaths.Count }, ZenrerioJson.SerializerOptions),
                startedAt), cancellationToken);
            // The repair-plan tool is offered only when the message explicitly asks for a repair
            // plan.
            var tools = BuildEngineeringAgentToolDefinitions(
                liveProject, fileTools is not null, canTransmitEngineeringData,
                allowRepairPlanGeneration: IsExplicitRepairPlanRequest(userMessage));
            EngineeringProgressSnapshot? agentProgress = canTransmitEngineeringData
                ? EngineeringProgressAnalyzer.Analyze(
                    await _workspace.GetEngineeringProgressFactsAsync(_settings.ProjectId, cancellationToken),
                    DateTimeOffset.UtcNow)
                : null;
            object selectedContext = BuildEngineeringAgentContext(
                workspace, agentProgress, overview, liveProject, tiaError, filePage, fileError,
                canTransmitEngineeringData, explicitFiles);
            // Takes the highest ContextVersion among recent tasks, with a floor of 1. Versions 3
            // and 5 give 5. No tasks gives 1 through DefaultIfEmpty. All zeros also give 1.
            contextVersion = Math.Max(1, workspace.RecentTasks.Select(item => item.ContextVersion).DefaultIfEmpty(1).Max());
            await _workspace.SaveTaskAsync(new LocalTaskRecord(
                taskId,
                _settings.ProjectId,
                "WAITING_MODEL",
                contextVersion,
                startedAt,
                startedAt), cancellationToken);

            // Earlier turns go to the cloud only over HTTPS, and only user and assistant roles are
            // kept.
            var conversation = canTransmitEngineeringData
                ? history
                    .Where(message => message.Role is "user" or "assistant")
                    .Select(message => new EngineeringAgentConversationTurn(message.Role, message.Content))
                    .ToList()
                : [];
            var trace = new List<EngineeringAgentToolTrace>();
            // The native session receives a bounded copy of the history. The legacy fallback below
            // receives the full list.
            var nativeResult = await TryRunNativeEngineeringAgentSessionAsync(
                taskId, conversationId, userMessage.Trim(), contextVersion,
                ZenrerioEngineeringAgentClient.BoundConversation(conversation), selectedContext, tools,
                liveProject, fileTools, filePage?.InventoryHash, explicitFilePaths,
                explicitFileContentHashes,
                cloud, startedAt, trace, cancellationToken, null, true);
            if (nativeResult is not null)
            {
                return nativeResult;
            }
            return await RunLegacyEngineeringAgentSessionAsync(
                taskId, conversationId, userMessage.Trim(), contextVersion,
                conversation, selectedContext, tools,
                liveProject, fileTools, filePage?.InventoryHash, explicitFilePaths,
                explicitFileContentHashes, cloud, startedAt, cancellationToken, null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            await TryFinalizeAgentTurnFailureAsync(
                taskId, conversationId, contextVersion, startedAt,
                "CANCELLED", "Agent 对话已取消。", null);
            throw new OperationCanceledException("Agent 对话已取消。", cancellationToken);
        }
        catch (Exception exception)
        {
            await TryFinalizeAgentTurnFailureAsync(
                taskId, conversationId, contextVersion, startedAt,
                "FAILED", ZenrerioAgentFailurePolicy.Describe(exception), exception);
            throw;
        }
        finally
        {
            FinishCloudTurn(taskId);
        }
    }

    /// <summary>
    /// Records the matching terminal task state and the user-visible failed-turn row.
    /// Finalization is attempted independently of caller cancellation, so audit and state
    /// persistence outlive a force-closed or cancelled original turn.
    /// </summary>
    private async Task TryFinalizeAgentTurnFailureAsync(
        string taskId,
        string conversationId,
        int contextVersion,
        DateTimeOffset startedAt,
        string status,
        string message,
        Exception? exception)
    {
        // One timestamp is shared by the failure message, the task completion and the audit event,
        // so the three records line up.
        var completedAt = DateTimeOffset.UtcNow;
        try
        {
            // For cloud errors the message metadata also carries the service's code and HTTP
            // status. Other errors leave these fields null.
            await _workspace.SaveAgentMessageAsync(_settings.ProjectId, new LocalAgentMessageRecord(
                $"message_{Guid.NewGuid():N}", conversationId, "assistant", message, taskId,
                JsonSerializer.Serialize(new
                {
                    visible = true,
                    status,
                    error_type = exception?.GetType().Name,
                    cloud_code = (exception as ZenrerioCloudException)?.Code,
                    cloud_status = (exception as ZenrerioCloudException)?.StatusCode is { } cloudStatus ? (int?)cloudStatus : null
                }, ZenrerioJson.SerializerOptions), completedAt),
                CancellationToken.None).ConfigureAwait(false);
            await _workspace.SaveTaskAsync(new LocalTaskRecord(
                taskId, _settings.ProjectId, status, contextVersion, startedAt, completedAt),
                CancellationToken.None).ConfigureAwait(false);
            // A cancellation is audited at INFO and any other failure at WARNING.
            await _auditLog.AppendAsync(new AuditEvent(completedAt,
                status == "CANCELLED" ? "INFO" : "WARNING",
                "agent.conversation.turn.failed",
                TaskId: taskId,
                Metadata: new Dictionary<string, object?>
                {
                    ["conversation_id"] = conversationId,
                    ["status"] = status,
                    ["error_type"] = exception?.GetType().Name,
                    ["cloud_code"] = (exception as ZenrerioCloudException)?.Code
                }), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception finalizationException) when (finalizationException is not OutOfMemoryException)
        {
            try
            {
                // A last attempt to record that finalization itself failed. Any error here is
                // swallowed, so the caller still sees the original exception.
                await _auditLog.AppendAsync(new AuditEvent(DateTimeOffset.UtcNow, "ERROR",
                    "agent.conversation.turn.finalization_failed", TaskId: taskId,
                    Metadata: new Dictionary<string, object?>
                    {
                        ["error_type"] = finalizationException.GetType().Name,
                        ["original_error_type"] = exception?.GetType().Name
                    }), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Finalization failure must not mask the primary error.
            }
        }
    }

    /// <summary>
    /// Every call for a project uses the same task id, overview_ plus the project id. The audit
    /// event records only counts and the catalog version, not the overview's contents.
    /// </summary>
    public async Task<Cloud.ZenrerioCloudOverview> GetCloudOverviewAsync()
    {
        using var operation = EnterOperation();
        var httpClient = _cloudHttpClient
            ?? throw new InvalidOperationException("Cloud 客户端尚未初始化。");
        var taskId = "overview_" + _settings.ProjectId;
        var client = new ZenrerioCloudClient(httpClient, _settings.CreateIdentity(taskId));
        var overview = await new ZenrerioCloudOverviewClient(client).GetAsync(
            _settings.ProjectId, _shutdown.Token);
        await _auditLog.AppendAsync(new AuditEvent(
            DateTimeOffset.UtcNow, "INFO", "cloud.overview.loaded",
            TaskId: taskId,
            Metadata: new Dictionary<string, object?>
            {
                ["project_id"] = overview.ProjectId,
                ["catalog_version"] = overview.CatalogVersion,
                ["capability_count"] = overview.Capabilities.Count,
                ["project_memory_count"] = overview.ProjectMemory.Count
            }), _shutdown.Token);
        return overview;
    }
}
