/*
 * Turns user-chosen engineering source files into local Asset Candidates, submits them for Cloud
 * review, exports code drafts from assistant messages, and manages agent conversations for the
 * current project. A candidate moves through two calls in order: PrepareAssetCandidateAsync
 * validates the file, builds a hashed manifest and stores it with status READY_FOR_SUBMISSION or
 * BLOCKED_DEIDENTIFICATION; SubmitAssetCandidateAsync reloads that record, re-verifies the
 * manifest, submits a package, requests review and stores the resulting status. Each public method
 * holds an EnterOperation scope and passes the shared _shutdown token to every awaited call.
 * Exported drafts live under the workspace "drafts" directory, which conversation deletion also
 * cleans up.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Diagnostics;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.Security;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Client.App;

/// <summary>Session-scoped runtime orchestration with explicit authority boundaries.</summary>
public sealed partial class ClientRuntime : IAsyncDisposable
{
    /// <summary>
    /// Explicitly imports one sanitized engineering source file as a local Asset Candidate.
    /// No source, generated candidate, or review payload is uploaded by this method.
    /// </summary>
    public async Task<LocalAssetCandidateRecord> PrepareAssetCandidateAsync(
        string sourcePath,
        string assetType,
        string name,
        string plcFamily,
        bool userConsent,
        string? objectUri = null,
        string? compileReportId = null)
    {
        using var operation = EnterOperation();
        // Consent is checked before any filesystem access or validation, so nothing is read for a
        // caller who has not agreed.
        if (!userConsent)
        {
            throw new UnauthorizedAccessException("必须明确勾选用户授权后才能准备资产候选。");
        }
        // The 128-character limit applies to the trimmed value, and the trimmed name is what gets
        // stored, so "  Pump  " passes and is saved as "Pump".
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 128)
        {
            throw new ArgumentException("资产名称不能为空且不能超过 128 个字符。", nameof(name));
        }
        if (string.IsNullOrWhiteSpace(plcFamily) || plcFamily.Trim().Length > 128)
        {
            throw new ArgumentException("PLC 系列不能为空且不能超过 128 个字符。", nameof(plcFamily));
        }

        // The file tools are obtained first so an unavailable engineering directory fails with its
        // reason before any path checks; they later read the file by its relative path.
        var fileTools = TryCreateLocalEngineeringFileTools(out var fileToolsUnavailableReason)
            ?? throw new InvalidOperationException("工程资料目录不可用：" + fileToolsUnavailableReason);
        var root = EngineeringFileRootResolver.Resolve(_settings.EngineeringFilesPath, _settings.ProjectPath);
        // The trimmed input is normalized to a full path, so segments such as ".." are resolved
        // before the root checks below.
        var fullPath = Path.GetFullPath(sourcePath.Trim());
        EnsurePathWithinRoot(root, fullPath);
        var relativePath = Path.GetRelativePath(root, fullPath);
        // Rejects the root itself and anything outside it: with root C:\eng, the input
        // C:\eng\..\other\a.scl becomes C:\other\a.scl, whose relative path "..\other\a.scl"
        // starts with ".." plus the separator.
        if (relativePath is "." or ".." || relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException("资产候选源码必须位于已配置的工程资料目录内。");
        }

        var extension = Path.GetExtension(fullPath);
        // The match is exact and case-sensitive, so a file named "Main.SCL" yields ".SCL" and is
        // rejected.
        if (extension is not (".scl" or ".awl" or ".src" or ".udt" or ".xml"))
        {
            throw new InvalidDataException("资产候选只允许 SCL、AWL、SRC、UDT 或 XML 源文件；完整 TIA 工程和文档不能直接提交。");
        }

        var info = new FileInfo(fullPath);
        // The limit is 131072 bytes: a file of exactly 131072 bytes passes, one of 131073 is
        // refused, and a missing file is refused the same way.
        if (!info.Exists || info.Length > 128L * 1024L)
        {
            throw new InvalidDataException("资产候选源码不存在或超过 128 KiB 脱敏扫描限制。");
        }

        var fileContent = await fileTools.ReadFileAsync(relativePath, _shutdown.Token);
        var sourceBytes = await File.ReadAllBytesAsync(fullPath, _shutdown.Token);
        // The file is read twice, through the file tools and directly as bytes; comparing the
        // tools' content hash with a hash of the bytes detects a change between the reads, so the
        // bytes given to the builder are the ones the tools saw. This relies on HashBytes
        // producing the same text form as ContentHash, compared ordinally.
        if (!string.Equals(fileContent.ContentHash, HashBytes(sourceBytes), StringComparison.Ordinal))
        {
            throw new EngineeringFileInventoryChangedException("资产候选源码在读取期间发生变化，请重新准备。");
        }

        var history = await GetExecutionHistoryAsync();
        // A blank id is refused rather than choosing a report on the caller's behalf.
        if (string.IsNullOrWhiteSpace(compileReportId))
        {
            throw new InvalidOperationException(
                "必须明确填写与该源文件对应的成功 Compile Report ID；不能猜测或复用未知编译证据。");
        }

        // Only successful reports can match, compared ordinally against the trimmed id; if the
        // history holds the same id more than once, the first one returned wins.
        var compileEvidence = history
            .Where(static item => item.CompileReport?.CompileSuccess == true)
            .Select(static item => item.CompileReport!)
            .FirstOrDefault(item => string.Equals(
                item.CompileReportId,
                compileReportId.Trim(),
                StringComparison.Ordinal));
        if (compileEvidence is null)
        {
            throw new InvalidOperationException("找不到成功的 Compile Report：" + compileReportId);
        }

        // The runtime descriptor is resolved under a fresh asset-prefixed identifier and goes into
        // the manifest as its TIA runtime.
        var runtime = await ResolveRuntimeDescriptorAsync($"asset_{Guid.NewGuid():N}", _shutdown.Token);
        // Tokens the de-identification scan may leave in place: project id, tenant id and the
        // project file's name, e.g. a ProjectPath ending in "Line1.ap17" contributes "Line1".
        // Blank values are dropped, including the empty name produced when ProjectPath is null.
        var allowedTokens = new[] { _settings.ProjectId, _settings.TenantId, Path.GetFileNameWithoutExtension(_settings.ProjectPath ?? string.Empty) }
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .ToArray();
        // Both ids are new on every call, so preparing the same file twice creates two separate
        // candidates; the consent id is recorded in the manifest and the audit entry, and
        // submission later requires it to be non-blank.
        var candidateId = $"candidate_{Guid.NewGuid():N}";
        var consentId = $"consent_{Guid.NewGuid():N}";
        var manifest = AssetCandidateBuilder.Build(new AssetCandidateRequest(
            candidateId,
            assetType.Trim(),
            sourceBytes,
            runtime,
            plcFamily.Trim(),
            compileEvidence,
            consentId,
            allowedTokens,
            DateTimeOffset.UtcNow,
            relativePath,
            objectUri,
            name.Trim()));

        // A blocked candidate is still saved so the findings can be shown, but
        // SubmitAssetCandidateAsync refuses it.
        var status = manifest.DeidentificationPassed
            ? "READY_FOR_SUBMISSION"
            : "BLOCKED_DEIDENTIFICATION";
        var now = DateTimeOffset.UtcNow;
        // Created and updated times share one instant. For a blocked candidate the error text
        // lists the finding codes joined by ", ", so codes A and B give "...A, B".
        var record = new LocalAssetCandidateRecord(
            candidateId,
            _settings.ProjectId,
            name.Trim(),
            manifest.AssetType,
            manifest.PlcFamily,
            relativePath,
            JsonSerializer.Serialize(manifest, ZenrerioJson.SerializerOptions),
            status,
            null,
            null,
            manifest.DeidentificationPassed
                ? null
                : "脱敏扫描发现阻断项：" + string.Join(", ", manifest.Findings.Select(static item => item.Code)),
            now,
            now);
        // The record is saved before the audit entry, so a failed audit write leaves the candidate
        // stored.
        await _workspace.SaveAssetCandidateAsync(record, _shutdown.Token);
        // Blocked candidates are audited at WARNING level and passing ones at INFO, both with the
        // manifest's source hash and compile report id.
        await _auditLog.AppendAsync(new AuditEvent(
            now,
            manifest.DeidentificationPassed ? "INFO" : "WARNING",
            "asset.candidate.prepared",
            Metadata: new Dictionary<string, object?>
            {
                ["candidate_id"] = candidateId,
                ["asset_type"] = manifest.AssetType,
                ["source_hash"] = manifest.SourceHash,
                ["compile_report_id"] = manifest.CompileReportId,
                ["deidentification_passed"] = manifest.DeidentificationPassed,
                ["user_consent_id"] = consentId
            }), _shutdown.Token);
        return record;
    }

    /// <summary>
    /// Prepares Cloud Asset Library candidate submission and requests Cloud review.
    /// Only the local verified manifest fields are uploaded; raw engineering source and generated package files remain local.
    /// </summary>
    public async Task<LocalAssetCandidateRecord> SubmitAssetCandidateAsync(string candidateId)
    {
        using var operation = EnterOperation();
        // Only the candidates returned under the limit of 100 are searched, so one outside them is
        // reported as missing; SingleOrDefault also throws if the same id appears twice.
        var candidates = await _workspace.GetAssetCandidatesAsync(_settings.ProjectId, 100, _shutdown.Token);
        var candidate = candidates.SingleOrDefault(item => string.Equals(item.CandidateId, candidateId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("资产候选不存在或不属于当前工程。");
        // The transport requirement is checked on the cloud client's base address before any
        // manifest work or network call.
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(_cloudHttpClient?.BaseAddress, "Asset Candidates");
        var manifest = candidate.Manifest;
        // The stored manifest is re-verified against its own hash, then its de-identification
        // result, object URI and consent id, since the saved JSON could have changed after
        // preparation.
        if (!AssetCandidateBuilder.VerifyManifest(manifest))
        {
            throw new InvalidDataException("资产候选 Manifest Hash 校验失败，不能提交 Cloud。");
        }
        if (!manifest.DeidentificationPassed)
        {
            throw new InvalidOperationException("资产候选存在脱敏阻断项，不能提交 Cloud。");
        }
        AssetCandidateBuilder.ValidateObjectUri(manifest.ObjectUri);
        if (string.IsNullOrWhiteSpace(manifest.UserConsentId))
        {
            throw new UnauthorizedAccessException("资产候选缺少显式用户授权记录。");
        }

        var http = _cloudHttpClient ?? throw new InvalidOperationException("Cloud 客户端尚未初始化。");
        // One task id per submission names the cloud identity and is repeated in the review body
        // and the audit entry, linking both calls.
        var taskId = NewTaskId();
        var cloud = new ZenrerioCloudClient(http, _settings.CreateIdentity(taskId));
        var package = BuildAssetPackage(candidate, manifest);
        var domain = new ZenrerioCloudDomainClient(cloud);
        try
        {
            using var submitted = await domain.SubmitAssetCandidateAsync<CandidateAssetPackageContract>(package, _shutdown.Token);
            // Both ids must be present and non-blank; a property that is not a JSON string makes
            // GetString throw, which the catch below records as a failed submission.
            string? packageId = submitted.RootElement.TryGetProperty("candidate_package_id", out var idElement) ? idElement.GetString() : null;
            string? assetVersionId = submitted.RootElement.TryGetProperty("version", out var versionElement)
                && versionElement.TryGetProperty("asset_version_id", out var versionIdElement)
                ? versionIdElement.GetString() : null;
            if (string.IsNullOrWhiteSpace(packageId) || string.IsNullOrWhiteSpace(assetVersionId))
            {
                throw new InvalidDataException("Cloud 资产候选响应缺少 candidate_package_id 或 asset_version_id。");
            }
            // The compile report is tied to the asset version id the Cloud just returned, so the
            // review can only be requested after a successful submission.
            var compileReport = BuildAssetCompileReport(candidate, manifest, assetVersionId);
            // The review body is the submitted package re-serialized as a JSON object with the
            // session identity fields added on top.
            var assetReviewBody = JsonSerializer.SerializeToNode(package, ZenrerioJson.SerializerOptions)
                as JsonObject
                ?? throw new InvalidDataException("资产候选 Cloud 契约序列化失败。");
            assetReviewBody["tenant_id"] = _settings.TenantId;
            assetReviewBody["user_id"] = _settings.UserId;
            assetReviewBody["project_id"] = _settings.ProjectId;
            assetReviewBody["session_id"] = _settings.SessionId;
            assetReviewBody["task_id"] = taskId;
            assetReviewBody["device_id"] = _settings.DeviceId;
            var assetReviewRequest = new
            {
                asset = assetReviewBody,
                compile_report = compileReport,
                instruction_report_reference_ids = Array.Empty<string>(),
                instruction_messages = Array.Empty<string>(),
                review_context_policy_version = "asset-review-prompts-v1"
            };
            using var review = await domain.ReviewAssetCandidateAsync(assetReviewRequest, _shutdown.Token);
            var reviewJson = review.RootElement.GetRawText();
            string? reviewDecision = review.RootElement.TryGetProperty("decision", out var decisionElement) ? decisionElement.GetString() : null;
            // A missing or unrecognized decision leaves the candidate at SUBMITTED rather than
            // guessing an outcome.
            string status = reviewDecision switch
            {
                "PASSED" => "REVIEW_PASSED",
                "NEEDS_REVISION" => "REVIEW_NEEDS_REVISION",
                "AUTO_REJECTED" => "REVIEW_REJECTED",
                _ => "SUBMITTED"
            };
            // The copy keeps all other record fields, clears any error from an earlier failed
            // attempt and stores both raw Cloud responses.
            var updated = candidate with
            {
                Status = status,
                CloudResponseJson = submitted.RootElement.GetRawText(),
                ReviewResponseJson = reviewJson,
                LastError = null,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            await _workspace.SaveAssetCandidateAsync(updated, _shutdown.Token);
            await _auditLog.AppendAsync(new AuditEvent(
                DateTimeOffset.UtcNow,
                "INFO",
                "asset.candidate.reviewed",
                taskId,
                Metadata: new Dictionary<string, object?>
                {
                    ["candidate_id"] = candidate.CandidateId,
                    ["candidate_package_id"] = packageId,
                    ["asset_version_id"] = assetVersionId,
                    ["review_decision"] = reviewDecision,
                    ["status"] = status
                }), _shutdown.Token);
            return updated;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            var failed = candidate with
            {
                Status = "SUBMISSION_FAILED",
                LastError = ZenrerioAgentFailurePolicy.Describe(exception),
                UpdatedAt = DateTimeOffset.UtcNow
            };
            await _workspace.SaveAssetCandidateAsync(failed, _shutdown.Token);
            throw;
        }
    }

    /// <summary>
    /// Maps the verified manifest into the Cloud package contract: the family key joins asset type
    /// and PLC family (type "FB" with family "S7-1500" gives "FB:S7-1500"), the version is fixed at
    /// 0.1.0, the code and interface fingerprints both use the source hash, and the structure
    /// fingerprint uses the compile report hash. The authorization, de-identification and raw-code
    /// flags are set as constants, relying on the checks SubmitAssetCandidateAsync makes before
    /// calling this.
    /// </summary>
    private CandidateAssetPackageContract BuildAssetPackage(LocalAssetCandidateRecord candidate, LocalAssetCandidateManifest manifest)
    {
        return new CandidateAssetPackageContract
        {
            PackageId = candidate.CandidateId,
            AssetType = manifest.AssetType,
            Name = candidate.Name,
            Description = "Client 生成的脱敏工程资产候选；仅供 Cloud 审核，不代表正式发布。",
            FamilyKey = manifest.AssetType + ":" + manifest.PlcFamily,
            Version = "0.1.0",
            Tags = ["client-candidate", manifest.PlcFamily],
            Interface = new AssetInterfaceContract(
                [],
                null,
                new Dictionary<string, object?> { ["source_hash"] = manifest.SourceHash },
                new Dictionary<string, object?>()),
            Compatibility = new AssetCompatibilityContract(
                [manifest.TiaRuntime.MajorVersion],
                [manifest.PlcFamily],
                [],
                [manifest.TiaRuntime.RuntimeFingerprint],
                [],
                []),
            ObjectRefs = new[]
            {
                new AssetObjectReferenceContract(
                    "obj_" + candidate.CandidateId,
                    "SANITIZED_SOURCE",
                    manifest.ObjectUri,
                    manifest.SourceHash,
                    true,
                    SizeBytes: null,
                    Metadata: new Dictionary<string, object?>
                    {
                        ["source_relative_path"] = candidate.SourceRelativePath,
                        ["manifest_hash"] = manifest.ManifestHash,
                        ["compile_report_id"] = manifest.CompileReportId
                    })
            },
            Fingerprints = new Dictionary<string, string>
            {
                ["code_hash"] = manifest.SourceHash,
                ["interface_hash"] = manifest.SourceHash,
                ["structure_hash"] = manifest.CompileReportHash
            },
            UserAuthorized = true,
            Deidentified = true,
            RawCodeIncluded = false,
            Metadata = new Dictionary<string, object?>
            {
                ["client_manifest_hash"] = manifest.ManifestHash,
                ["compile_report_id"] = manifest.CompileReportId,
                ["compile_report_hash"] = manifest.CompileReportHash,
                ["tia_runtime"] = manifest.TiaRuntime.RuntimeFingerprint
            }
        };
    }

    /// <summary>
    /// CompileSuccess is set to true because PrepareAssetCandidateAsync only accepts reports marked
    /// successful; the report carries no signature and links back to the candidate through its id
    /// and manifest hash.
    /// </summary>
    private static AssetCompileReportContract BuildAssetCompileReport(
        LocalAssetCandidateRecord candidate,
        LocalAssetCandidateManifest manifest,
        string assetVersionId)
    {
        return new AssetCompileReportContract
        {
            ReportId = manifest.CompileReportId,
            AssetVersionId = assetVersionId,
            CompileSuccess = true,
            TiaPortalVersion = manifest.TiaRuntime.MajorVersion,
            CompilerVersion = manifest.TiaRuntime.EngineeringDllVersion,
            ArtifactHash = manifest.CompileReportHash,
            SignedBy = null,
            Signature = null,
            Metadata = new Dictionary<string, object?>
            {
                ["client_candidate_id"] = candidate.CandidateId,
                ["client_manifest_hash"] = manifest.ManifestHash
            }
        };
    }

    /// <summary>
    /// Exports a validated code draft from an authenticated assistant message.
    /// The export is local-only and never applies a mutation to TIA Portal.
    /// </summary>
    public async Task<EngineeringCodeDraftExport> ExportAgentCodeDraftAsync(
        string conversationId,
        string messageId)
    {
        using var operation = EnterOperation();
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        // Only messages returned under the limit of 300 are searched, so a message outside them is
        // reported as missing.
        var history = await _workspace.GetAgentMessagesAsync(_settings.ProjectId, conversationId, 300, _shutdown.Token);
        var message = history.SingleOrDefault(item => string.Equals(item.MessageId, messageId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Agent 消息不存在或不属于当前工程对话。");
        // The role must be exactly "assistant" under an ordinal comparison; user and other
        // messages cannot be exported.
        if (!string.Equals(message.Role, "assistant", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("只有 Agent 助手消息中的代码可以导出为草稿。");
        }

        // Drafts go under the workspace "drafts" directory, the same one
        // DeleteAgentConversationAsync cleans when the conversation is removed.
        var exporter = new EngineeringCodeDraftExporter(Path.Combine(WorkspacePath, "drafts"));
        var exported = await exporter.ExportAsync(
            _settings.ProjectId,
            conversationId,
            messageId,
            message.Content,
            _shutdown.Token);
        var manifestJson = JsonSerializer.Serialize(exported.Manifest, ZenrerioJson.SerializerOptions);
        // The stored record keeps the manifest JSON, its hash, the validation status and the
        // finding count, so a draft can be listed without reading its files.
        await _workspace.SaveEngineeringCodeDraftAsync(new LocalEngineeringCodeDraftRecord(
            exported.DraftId,
            _settings.ProjectId,
            conversationId,
            messageId,
            exported.DirectoryPath,
            manifestJson,
            exported.ManifestHash,
            exported.ValidationStatus,
            exported.Findings.Count,
            exported.Manifest.CreatedAt), _shutdown.Token);
        // The audit entry uses the message's task id, linking the export to the agent turn that
        // produced the code.
        await _auditLog.AppendAsync(new AuditEvent(
            DateTimeOffset.UtcNow,
            "INFO",
            "agent.code_draft.exported",
            message.TaskId,
            Metadata: new Dictionary<string, object?>
            {
                ["conversation_id"] = conversationId,
                ["message_id"] = messageId,
                ["draft_id"] = exported.DraftId,
                ["file_count"] = exported.Files.Count,
                ["manifest_hash"] = exported.ManifestHash,
                ["validation_status"] = exported.ValidationStatus,
                ["finding_count"] = exported.Findings.Count
            }), _shutdown.Token);
        return exported;
    }

    public async Task<LocalAgentConversationRecord> CreateAgentConversationAsync()
    {
        using var operation = EnterOperation();
        var now = DateTimeOffset.UtcNow;
        // Every conversation gets a fresh id and a default title, with creation and update times
        // set to the same instant.
        var conversation = new LocalAgentConversationRecord(
            $"conversation_{Guid.NewGuid():N}",
            _settings.ProjectId,
            "新对话",
            now,
            now);
        await _workspace.SaveAgentConversationAsync(conversation, _shutdown.Token);
        return conversation;
    }

    public async Task<bool> DeleteAgentConversationAsync(string conversationId)
    {
        using var operation = EnterOperation();
        var deletion = await _workspace.DeleteAgentConversationAsync(_settings.ProjectId, conversationId, _shutdown.Token);
        // Draft folders and checkpoints are removed only when the store reports a deletion; the
        // drafts to remove come from that deletion result.
        if (deletion.Deleted)
        {
            var cleanup = EngineeringCodeDraftStorage.DeleteExports(
                Path.Combine(WorkspacePath, "drafts"),
                deletion.EngineeringCodeDrafts);
            DeleteAgentCheckpointsForConversation(conversationId);
            await _auditLog.AppendAsync(new AuditEvent(
                DateTimeOffset.UtcNow,
                "INFO",
                "agent.conversation.deleted",
                Metadata: new Dictionary<string, object?>
                {
                    ["conversation_id"] = conversationId,
                    ["draft_directories_deleted"] = cleanup.DeletedCount,
                    ["draft_cleanup_failures"] = cleanup.FailedDraftIds.Count
                }), _shutdown.Token);
            // Draft folders that could not be deleted do not fail the call; they are counted in
            // the first entry and flagged again with a separate warning.
            if (cleanup.FailedDraftIds.Count > 0)
            {
                await _auditLog.AppendAsync(new AuditEvent(
                    DateTimeOffset.UtcNow,
                    "WARNING",
                    "agent.conversation.draft_cleanup_failed",
                    Metadata: new Dictionary<string, object?>
                    {
                        ["conversation_id"] = conversationId,
                        ["draft_count"] = cleanup.FailedDraftIds.Count
                    }), _shutdown.Token);
            }
        }
        // False means nothing was deleted, and in that case no cleanup or audit entry happens.
        return deletion.Deleted;
    }

    /// <summary>
    /// The conversation's messages, oldest first, so an assistant message can be chosen for export.
    /// </summary>
    public async Task<IReadOnlyList<LocalAgentMessageRecord>> GetAgentMessagesAsync(string conversationId)
    {
        using var operation = EnterOperation();
        // Uses the same limit of 300 as the export lookup, so any message listed here can also be
        // found by ExportAgentCodeDraftAsync.
        return await _workspace.GetAgentMessagesAsync(_settings.ProjectId, conversationId, 300, _shutdown.Token);
    }

    /// <summary>
    /// Returns whether a recoverable agent checkpoint exists for the conversation.
    /// </summary>
    public async Task<bool> HasRecoverableAgentTurnAsync(string conversationId)
    {
        using var operation = EnterOperation();
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        // The checkpoint search runs on the thread pool; the shutdown token only stops it from
        // starting and does not interrupt a search already running.
        return await Task.Run(
            () => FindRecoverableAgentCheckpoint(conversationId) is not null,
            _shutdown.Token);
    }
}
