/*
 * Answers one engineering-agent tool call by dispatching on the exact tool name. Calls go to the
 * local workspace, to the local project file tools, to the cloud overview client, or, for other
 * permitted read tools, to the TIA worker over a named pipe. Each outcome is wrapped as a success
 * or failure result keyed by the call's id. The compile-failure tool relies on
 * BuildCompileFailureAgentContextAsync, which joins recent failed executions with their stored
 * plans and snapshots to describe what a repair request could target. The file tools receive the
 * inventory hash and any explicit file selection given to the call, so listing, reading and
 * searching work against that bound set of files.
 */
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Domain;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.Security;
using Zenrerio.Client.Diagnostics;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime : IAsyncDisposable
{
    /// <summary>
    /// Produces a result for every outcome except cancellation. Guard failures return coded failed
    /// results, and thrown exceptions are mapped in the catch blocks below. The inventory hash and
    /// the explicit paths and hashes are only passed through to the file tools.
    /// </summary>
    private async Task<EngineeringAgentToolResult> ExecuteEngineeringAgentToolAsync(
        string taskId,
        EngineeringAgentToolCall call,
        ProjectProbe? project,
        LocalEngineeringFileTools? fileTools,
        string fileInventoryHash,
        IReadOnlyList<string> explicitFilePaths,
        IReadOnlyDictionary<string, string> explicitFileContentHashes,
        ZenrerioCloudClient cloud,
        CancellationToken cancellationToken)
    {
        // The try covers both the transport gate and the dispatch, so an exception from any branch
        // becomes a failed result rather than escaping to the caller.
        try
        {
            // This gate runs before any tool executes. A tool that needs encryption is refused
            // when the cloud HttpClient cannot carry engineering data, and the message asks the
            // user to switch to HTTPS.
            if (ZenrerioCloudTransportSecurity.RequiresEncryptedEngineeringAgentTool(call.Tool)
                && !ZenrerioCloudTransportSecurity.CanTransmitEngineeringData(cloud.HttpClient))
            {
                return FailedAgentToolResult(
                    call,
                    "INSECURE_ENGINEERING_TRANSPORT",
                    "当前 Cloud Endpoint 使用未加密 HTTP，Client 已阻止本地工程数据外发。请切换 HTTPS。");
            }
            // Names are matched exactly. Any name without its own case falls to the default
            // branch, which accepts only cloud read capabilities the project exposes.
            switch (call.Tool)
            {
                case "local.workspace.progress":
                    // Progress facts are read for the configured project and analyzed against the
                    // current UTC time.
                    var progressFacts = await _workspace.GetEngineeringProgressFactsAsync(_settings.ProjectId, cancellationToken);
                    return SuccessfulAgentToolResult(
                        call,
                        EngineeringProgressAnalyzer.Analyze(progressFacts, DateTimeOffset.UtcNow));
                case "local.execution.list_compile_failures":
                    return SuccessfulAgentToolResult(call, await BuildCompileFailureAgentContextAsync(cancellationToken));
                case "cloud.project.overview":
                    var overview = await new ZenrerioCloudOverviewClient(cloud)
                        .GetAsync(_settings.ProjectId, cancellationToken);
                    // Project memory is filtered by its own transport check, separate from the
                    // gate above. When that check fails, the overview fields are still returned
                    // with an empty memory list.
                    IReadOnlyList<CloudProjectMemoryItem> overviewMemory =
                        ZenrerioCloudTransportSecurity.CanTransmitEngineeringData(cloud.HttpClient)
                            ? overview.ProjectMemory
                            : Array.Empty<CloudProjectMemoryItem>();
                    // Only the number of capabilities is returned, not the capability list itself.
                    return SuccessfulAgentToolResult(call, new
                    {
                        projectId = overview.ProjectId,
                        projectName = overview.ProjectName,
                        tenantId = overview.TenantId,
                        updatedAt = overview.UpdatedAt,
                        contractVersion = overview.ContractVersion,
                        catalogVersion = overview.CatalogVersion,
                        capabilityCount = overview.Capabilities.Count,
                        projectMemory = overviewMemory
                    });
                case "local.project.list_files":
                    // Without file tools, each file tool returns PROJECT_FILES_UNAVAILABLE instead
                    // of failing later on a null reference.
                    if (fileTools is null)
                    {
                        return FailedAgentToolResult(call, "PROJECT_FILES_UNAVAILABLE", "工程文件目录不可用。");
                    }
                    // The offset is read with a default of 0 and bounds 0 and 10,000. The limit
                    // below uses a default of 100 and bounds 1 and 200.
                    var offset = ReadAgentIntArgument(call.Arguments, "offset", 0, 0, 10_000);
                    var limit = ReadAgentIntArgument(call.Arguments, "limit", 100, 1, 200);
                    // A non-empty explicit selection restricts the page to the selected paths and
                    // their bound content hashes. An empty one pages the whole inventory. Both
                    // branches pass the inventory hash.
                    var filePage = explicitFilePaths.Count > 0
                        ? await fileTools.ListSelectedFilesPageAsync(
                            explicitFilePaths,
                            offset,
                            limit,
                            cancellationToken,
                            fileInventoryHash,
                            explicitFileContentHashes)
                        : await fileTools.ListFilesPageAsync(
                            offset,
                            limit,
                            cancellationToken,
                            fileInventoryHash);
                    var files = filePage.Files;
                    // returnedCount and outputCount both carry the page's file count. indexedCount
                    // reports the inventory size, not the page size.
                    return SuccessfulAgentToolResult(call, new
                    {
                        returnedCount = files.Count,
                        outputCount = files.Count,
                        indexedCount = filePage.IndexedFileCount,
                        offset,
                        nextOffset = filePage.NextOffset,
                        hasMore = filePage.HasMore,
                        truncated = filePage.InventoryTruncated,
                        inventoryHash = filePage.InventoryHash,
                        files = files.Select(file => new
                        {
                            path = file.RelativePath,
                            size = file.SizeBytes,
                            modified = file.ModifiedAt,
                            readable = file.Readable,
                            chunkReadable = file.ChunkReadable,
                            format = file.Format,
                            readStrategy = file.ReadStrategy,
                            unavailableReason = file.UnavailableReason,
                            contentHash = file.ContentHash
                        })
                    });
                case "local.project.read_file":
                    if (fileTools is null)
                    {
                        return FailedAgentToolResult(call, "PROJECT_FILES_UNAVAILABLE", "工程文件目录不可用。");
                    }
                    // The path is read as a required argument, unlike content_hash in the chunk
                    // case.
                    var filePath = ReadAgentStringArgument(call.Arguments, "path");
                    // FindBoundContentHash looks up the hash bound to this path in the explicit
                    // selection, if there is one, and passes it along with the inventory hash.
                    var fileContent = await fileTools.ReadFileAsync(
                        filePath,
                        cancellationToken,
                        fileInventoryHash,
                        FindBoundContentHash(explicitFileContentHashes, filePath));
                    return SuccessfulAgentToolResult(call, new
                    {
                        path = fileContent.RelativePath,
                        content = fileContent.Content,
                        contentHash = fileContent.ContentHash,
                        size = fileContent.SizeBytes
                    });
                case "local.project.read_file_chunk":
                    if (fileTools is null)
                    {
                        return FailedAgentToolResult(call, "PROJECT_FILES_UNAVAILABLE", "工程文件目录不可用。");
                    }
                    var chunkPath = ReadAgentStringArgument(call.Arguments, "path");
                    // The offset may go up to 16,777,216. max_characters defaults to 64 * 1024,
                    // which equals its upper bound of 65,536, so a call without it asks for the
                    // largest allowed chunk.
                    var chunkOffset = ReadAgentIntArgument(call.Arguments, "offset", 0, 0, 16_777_216);
                    var maxCharacters = ReadAgentIntArgument(call.Arguments, "max_characters", 64 * 1024, 1, 65_536);
                    // The content hash is optional, and its value is passed to the chunk reader as
                    // given.
                    var contentHash = ReadOptionalAgentStringArgument(call.Arguments, "content_hash");
                    var fileChunk = await fileTools.ReadFileChunkAsync(
                        chunkPath,
                        chunkOffset,
                        maxCharacters,
                        contentHash,
                        cancellationToken,
                        fileInventoryHash,
                        FindBoundContentHash(explicitFileContentHashes, chunkPath));
                    return SuccessfulAgentToolResult(call, new
                    {
                        path = fileChunk.RelativePath,
                        content = fileChunk.Content,
                        contentHash = fileChunk.ContentHash,
                        size = fileChunk.SizeBytes,
                        offset = fileChunk.Offset,
                        nextOffset = fileChunk.NextOffset,
                        totalCharacters = fileChunk.TotalCharacters,
                        startLine = fileChunk.StartLine,
                        endLine = fileChunk.EndLine,
                        hasMore = fileChunk.HasMore
                    });
                case "local.project.search_text":
                    if (fileTools is null)
                    {
                        return FailedAgentToolResult(call, "PROJECT_FILES_UNAVAILABLE", "工程文件目录不可用。");
                    }
                    // The query is required. Unlike the list case, search always receives the
                    // explicit paths and hashes instead of branching on whether the selection is
                    // empty.
                    var query = ReadAgentStringArgument(call.Arguments, "query");
                    var searchOffset = ReadAgentIntArgument(call.Arguments, "offset", 0, 0, 100_000);
                    var searchLimit = ReadAgentIntArgument(call.Arguments, "limit", 50, 1, 100);
                    var page = await fileTools.SearchTextPageAsync(
                        query,
                        searchOffset,
                        searchLimit,
                        cancellationToken,
                        fileInventoryHash,
                        explicitFilePaths,
                        explicitFileContentHashes);
                    // indexedCount is taken from the scanned file count, and
                    // outputObjectLimitReached mirrors the inventory truncation flag.
                    return SuccessfulAgentToolResult(call, new
                    {
                        query,
                        returnedCount = page.Matches.Count,
                        offset = page.Offset,
                        nextOffset = page.NextOffset,
                        hasMore = page.HasMore,
                        indexedCount = page.ScannedFileCount,
                        outputObjectLimitReached = page.InventoryTruncated,
                        inventoryHash = page.InventoryHash,
                        matches = page.Matches.Select(match => new
                        {
                            path = match.RelativePath,
                            line = match.LineNumber,
                            text = match.Line,
                            contentHash = match.ContentHash
                        })
                    });
                // Plan generation receives the raw arguments and the project, which may be null
                // here.
                case "cloud.plan.generate_compile_repair":
                    return SuccessfulAgentToolResult(
                        call,
                        await GenerateCompileRepairPlanAsync(call.Arguments, project, cancellationToken));

                default:
                    // The checks run in a fixed order so each refusal gets a distinct code. First
                    // the tool must be a cloud read capability, then a project must be present,
                    // then that project must advertise the tool.
                    if (!CloudAgentReadCapabilities.Contains(call.Tool))
                    {
                        return FailedAgentToolResult(call, "TOOL_UNSUPPORTED", $"不支持 Agent 工具 {call.Tool}。");
                    }
                    if (project is null)
                    {
                        return FailedAgentToolResult(call, "TIA_PROJECT_UNAVAILABLE", "TIA Runtime 或工程当前不可用。");
                    }
                    if (!project.Capabilities.Contains(call.Tool))
                    {
                        return FailedAgentToolResult(call, "TIA_CAPABILITY_UNAVAILABLE", $"当前 TIA Runtime 未提供 {call.Tool}。");
                    }
                    // The arguments are copied into a new ordinal dictionary. Any caller-supplied
                    // probe entry is dropped before AddProjectArguments adds the project
                    // arguments.
                    var arguments = call.Arguments
                        .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
                    arguments.Remove("probe");
                    AddProjectArguments(arguments);
                    // The command id is the tool call id prefixed with agent_. The command also
                    // carries the task id and the project fingerprint.
                    var command = new WorkerCommand(
                        WorkerProtocolVersions.V1,
                        $"agent_{call.ToolCallId}",
                        taskId,
                        call.ToolCallId,
                        call.Tool,
                        arguments,
                        project.ProjectFingerprint,
                        120);
                    // A new pipe client is created for each call, using the configured pipe name
                    // and a five-second TimeSpan.
                    var client = new NamedPipeTiaWorkerClient(
                        _settings.WorkerPipeName,
                        TimeSpan.FromSeconds(5),
                        4 * 1024 * 1024);
                    var result = await client.ExecuteAsync(command, cancellationToken);
                    if (!result.Success)
                    {
                        // The worker's error code is normalized with TIA_READ_FAILED as the
                        // fallback. The message comes from the failure policy, not from the
                        // worker.
                        var errorCode = ZenrerioAgentFailurePolicy.NormalizeToolErrorCode(
                            result.ErrorCode,
                            "TIA_READ_FAILED");
                        return FailedAgentToolResult(
                            call,
                            errorCode,
                            ZenrerioAgentFailurePolicy.DescribeToolFailure(errorCode));
                    }
                    // A null output becomes an empty dictionary, so the result serializes as an
                    // empty JSON object.
                    var output = result.Output
                        ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                    var element = JsonSerializer.SerializeToElement(output, ZenrerioJson.SerializerOptions);
                    // The size check counts characters of the raw JSON against 96 * 1024 = 98,304.
                    // For example, a 120,000-character output is replaced by a stub with truncated
                    // set and the output's field names in sorted order. The result is still marked
                    // successful.
                    if (element.GetRawText().Length > 96 * 1024)
                    {
                        element = JsonSerializer.SerializeToElement(
                            new
                            {
                                truncated = true,
                                reason = "TIA tool output exceeded the 96 KiB Agent context limit.",
                                fields = output.Keys.OrderBy(item => item).ToArray()
                            },
                            ZenrerioJson.SerializerOptions);
                    }
                    return new EngineeringAgentToolResult(
                        call.ToolCallId,
                        call.Tool,
                        true,
                        element);
            }
        }
        catch (EngineeringFileInventoryChangedException)
        {
            // A file-inventory change raised by the file tools maps to PROJECT_FILE_CHANGED with
            // the policy's description.
            return FailedAgentToolResult(
                call,
                "PROJECT_FILE_CHANGED",
                ZenrerioAgentFailurePolicy.DescribeToolFailure("PROJECT_FILE_CHANGED"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every other exception except cancellation maps to a generic code, and the
            // exception's message is not returned. Cancellation propagates to the caller.
            return FailedAgentToolResult(
                call,
                "TOOL_EXECUTION_FAILED",
                ZenrerioAgentFailurePolicy.DescribeToolFailure("TOOL_EXECUTION_FAILED"));
        }
    }

    /// <summary>
    /// Reads up to 100 recent execution records and keeps the first 10 that are compile failures
    /// with valid evidence integrity and a compile report. For each one, it loads the base plan and
    /// transaction snapshot and tries to build a repair request, recording why when it cannot.
    /// </summary>
    private async Task<object> BuildCompileFailureAgentContextAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<LocalExecutionHistoryRecord> recentExecutions = await _workspace.GetExecutionHistoryAsync(
            _settings.ProjectId,
            100,
            cancellationToken);
        var failures = new List<object>();
        foreach (LocalExecutionHistoryRecord execution in recentExecutions
            .Where(item => string.Equals(item.Outcome, "COMPILE_FAILED", StringComparison.Ordinal)
                && item.EvidenceIntegrityValid
                && item.CompileReport is not null)
            .Take(10))
        {
            // The Where filter guarantees the report is non-null at this point.
            ClientCompileReport report = execution.CompileReport!;
            LocalPlanRecord? planRecord = await _workspace.GetPlanAsync(report.PlanId, cancellationToken);
            LocalSnapshotRecord? snapshot = await _workspace.GetSnapshotAsync(execution.TransactionId, cancellationToken);
            EngineeringPlan? plan = null;
            RepairRequestSubmission? repair = null;
            string? repairRequestError = null;
            // Each precondition throws InvalidDataException and is checked in order: the plan
            // exists, then its hash is valid, then the snapshot is verified. plan is assigned
            // before the snapshot check, so a missing snapshot still leaves the goal and steps
            // available.
            try
            {
                if (planRecord is null)
                {
                    throw new InvalidDataException("Base Plan is no longer available locally.");
                }
                EngineeringPlanDocument document = EngineeringPlanDocument.Parse(planRecord.PayloadJson);
                if (!document.HashIsValid)
                {
                    throw new InvalidDataException("Base Plan hash is invalid.");
                }
                plan = document.Plan;
                if (snapshot is null || !snapshot.Verified)
                {
                    throw new InvalidDataException("Verified transaction Snapshot is unavailable.");
                }
                repair = CompileRepairRequestBuilder.Build(plan, report, snapshot.SnapshotId);
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                // Only InvalidDataException and InvalidOperationException are recorded here as the
                // unavailable reason. Other exceptions leave this method, and in
                // ExecuteEngineeringAgentToolAsync they become TOOL_EXECUTION_FAILED.
                repairRequestError = ex.Message;
            }
            // The failed step sorts first and the rest keep their order, because LINQ OrderBy is
            // stable. For steps A, B and C with B failed, the result is B, A, C. At most 32 steps
            // are kept.
            EngineeringPlanStep[] planSteps = plan is null
                ? Array.Empty<EngineeringPlanStep>()
                : plan.Steps
                    .OrderBy(step => string.Equals(
                        step.StepId,
                        repair?.RepairRequest.FailedStepId,
                        StringComparison.Ordinal) ? 0 : 1)
                    .Take(32)
                    .ToArray();
            // The limit is on the UTF-8 byte size of the selected steps, at 65,536 bytes.
            // Exceeding it drops both the repair request and the steps and overwrites any earlier
            // reason, while the plan goal is still reported.
            if (JsonSerializer.SerializeToUtf8Bytes(planSteps, ZenrerioJson.SerializerOptions).Length > 64 * 1024)
            {
                repair = null;
                planSteps = Array.Empty<EngineeringPlanStep>();
                repairRequestError = "Base Plan steps exceed the 64 KiB Agent Repair context limit.";
            }
            // One entry is added per failure whether or not a repair request was built. The repair
            // fields are null when it was not, and the error fingerprint is computed from the
            // report's diagnostics.
            failures.Add(new
            {
                transactionId = execution.TransactionId,
                planId = report.PlanId,
                planVersion = report.PlanVersion,
                compileReportId = report.CompileReportId,
                compileReportHash = report.ReportHash,
                compileTarget = report.CompileTarget,
                projectFingerprint = report.ProjectFingerprintAfter,
                errorFingerprint = CompileReportBuilder.ErrorFingerprint(report.Diagnostics),
                errors = report.Diagnostics,
                repairRequestAvailable = repair is not null,
                repairRequestUnavailableReason = repairRequestError,
                repairRequestId = repair?.RepairRequest.RepairRequestId,
                repairRound = repair?.RepairRequest.RepairRound,
                failedStepId = repair?.RepairRequest.FailedStepId,
                immutableGoalHash = repair?.RepairRequest.ImmutableGoalHash,
                allowedScope = repair?.RepairRequest.AllowedScope,
                goal = plan?.Goal,
                basePlanSteps = planSteps
            });
        }

        // The sourceBoundary flags are fixed literals and are not computed from the failures
        // gathered above.
        return new
        {
            returnedCount = failures.Count,
            failures,
            sourceBoundary = new
            {
                verifiedEvidenceOnly = true,
                campaignRepairDispatchUsed = false,
                modelSelectedRepairTarget = false,
                standardRepairApprovalRequired = true,
                planHashVerified = true
            }
        };
    }
}
