/*
 * Builds what the engineering agent sees and can call during a Cloud turn, and publishes a signed
 * Capability Manifest for the probed TIA project. The project probe, local file tools and Cloud
 * overview are each fetched through a Try method that turns failure into null or an error message,
 * so one missing source does not stop the turn. Their results feed the tool list and the context
 * object sent to the agent. Manifest submission takes its version from a file-backed counter,
 * serialized by a gate so that concurrent builds never share a number. Local progress and Cloud
 * project memory are left out when the transport cannot carry engineering data.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Diagnostics;
using Zenrerio.Client.Security;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime : System.IAsyncDisposable
{
    /// <summary>
    /// Clears the active turn only when the ID matches ordinally. A late call from an older or
    /// other task is a no-op, so it cannot dispose the cancellation source of the turn now running.
    /// </summary>
    private void FinishCloudTurn(string taskId)
    {
        if (!string.Equals(_activeCloudTaskId, taskId, StringComparison.Ordinal))
        {
            return;
        }

        _activeCloudTaskId = null;
        _cloudTurnCancellation?.Dispose();
        _cloudTurnCancellation = null;
    }

    /// <summary>
    /// Returns a manifest version that always increases: next = max(previous + 1, current Unix
    /// seconds). For example, previous 1700000000 with a clock reading 1699999990 gives 1700000001,
    /// and previous 5 gives the current seconds. The gate serializes the read-modify-write so two
    /// builds never get the same number.
    /// </summary>
    private async Task<int> ReserveManifestVersionAsync(CancellationToken cancellationToken)
    {
        // The try begins only after the wait succeeds, so cancelling the wait does not release a
        // gate that was never taken.
        await _manifestVersionGate.WaitAsync(cancellationToken);
        try
        {
            var versionPath = Path.Combine(WorkspacePath, "capability-manifest-version.txt");
            var previous = 0;
            if (File.Exists(versionPath))
            {
                // A missing or unparsable file leaves previous at 0, and the version then falls
                // back to the current Unix time.
                _ = int.TryParse(await File.ReadAllTextAsync(versionPath, cancellationToken), out previous);
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var next = Math.Max(previous + 1L, now);
            // The value must fit the int return type; once it would overflow, the method throws
            // and leaves the file unchanged.
            if (next > int.MaxValue)
            {
                throw new InvalidOperationException("Capability Manifest version space is exhausted.");
            }

            // The new value is persisted before it is returned, so a failure after this point
            // skips a number rather than reusing it.
            await AtomicFile.WriteAllTextAsync(versionPath, next.ToString(CultureInfo.InvariantCulture), cancellationToken);
            return (int)next;
        }
        finally
        {
            _manifestVersionGate.Release();
        }
    }

    /// <summary>
    /// Throws InvalidDataException when the property is absent, is not a JSON string, or is blank.
    /// capabilityName only labels the error message.
    /// </summary>
    private static string ReadRequiredString(JsonElement node, string propertyName, string capabilityName)
    {
        if (!node.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidDataException($"Cloud Capability Catalog definition {capabilityName} is missing {propertyName}.");
        }

        return value.GetString()!;
    }

    /// <summary>
    /// Signs a Capability Manifest of the Cloud catalog definitions the probed Worker offers and
    /// submits it with a live-probe attestation; write and restricted capabilities are unsupported
    /// on a project that is not writable.
    /// </summary>
    private async Task<ClientCapabilityManifest> BuildAndSubmitCapabilityManifestAsync(
        string taskId,
        ProjectProbe project,
        ZenrerioCloudClient cloud,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // The catalog document is disposed at the end of the method; every JsonElement read from
        // it is converted to strings before then.
        var engineering = new ZenrerioCloudEngineeringClient(cloud);
        using var catalog = await engineering.GetCapabilityCatalogAsync(cancellationToken);
        var root = catalog.RootElement;
        // The name is read before filtering, so one catalog definition without a name fails the
        // whole build, even if the project does not offer it. Only the summary-read capability is
        // marked project-verified; all others are runtime-verified.
        var capabilities = root.GetProperty("definitions").EnumerateArray()
            .Select(definition => (Name: ReadRequiredString(definition, "name", "definition"), Definition: definition))
            .Where(item => project.Capabilities.Contains(item.Name))
            .Select(item =>
            {
                // Access is read first because it decides support: write or restricted access on a
                // non-writable project becomes "unsupported".
                var access = ReadRequiredString(item.Definition, "access", item.Name);
                return new CapabilitySupport(
                    item.Name,
                    ReadRequiredString(item.Definition, "version", item.Name),
                    access,
                    access is "write" or "restricted" && !project.ProjectWritable ? "unsupported" : "supported",
                    item.Name == "tia.project.read_summary" ? "project_verified" : "runtime_verified",
                    ReadRequiredString(item.Definition, "input_schema_version", item.Name),
                    ReadRequiredString(item.Definition, "output_schema_version", item.Name),
                    Array.Empty<string>());
            })
            .ToArray();
        // The signer check comes before the version is reserved, so a missing key does not use up
        // a manifest version.
        var signer = _approvalSigner ?? throw new InvalidOperationException("Client 签名密钥尚未初始化。");
        var factory = new CapabilityManifestFactory(signer);
        // The version is reserved only after the catalog has been fully parsed. The manifest is
        // valid for 30 minutes from the caller's timestamp.
        var manifest = factory.Create(new CapabilityManifestInput(
            $"manifest_{Guid.NewGuid():N}",
            await ReserveManifestVersionAsync(cancellationToken),
            now,
            now.AddMinutes(30),
            ClientRuntimeVersion(),
            _settings.DeviceId,
            _settings.TenantId,
            _settings.ProjectId,
            project.ProjectFingerprint,
            project.ProjectOpenMode,
            project.ProjectWritable,
            ReadRequiredString(root, "catalog_version", "catalog"),
            BuildTiaRuntimeDescriptor(project.Runtime),
            capabilities));
        // SignatureValid comes from verifying the manifest just created with the same factory.
        // Project verifications are attached only for capabilities marked project_verified.
        var attestation = new ManifestAttestation
        {
            AttestationId = $"attestation_{taskId}",
            Source = ExternalVerificationSource.LiveProbe,
            SourceReference = $"worker:{_settings.WorkerPipeName}",
            ManifestHash = manifest.ManifestHash,
            SignatureValid = factory.Verify(manifest),
            VerifiedAt = now,
            ProjectVerifications = capabilities.Where(item => item.Verification == "project_verified").Select(item => new ExternalCapabilityVerification
            {
                CapabilityName = item.Name,
                Source = ExternalVerificationSource.LiveProbe,
                SourceReference = $"worker:{_settings.WorkerPipeName}",
                ProjectFingerprint = project.ProjectFingerprint,
                RuntimeFingerprint = project.Runtime.RuntimeFingerprint,
                VerifiedAt = now
            }).ToArray()
        };
        // The receipt is disposed straight away and only the manifest is returned. A failed
        // submission propagates to the caller.
        using var receipt = await engineering.SubmitCapabilityManifestAsync(new ClientCapabilityManifestSubmission(manifest, attestation), cancellationToken);
        return manifest;
    }

    /// <summary>
    /// Reads up to 200 records for the configured project. It uses the runtime's shutdown token,
    /// not a per-turn token.
    /// </summary>
    private Task<IReadOnlyList<LocalExecutionHistoryRecord>> GetExecutionHistoryAsync() =>
        _workspace.GetExecutionHistoryAsync(_settings.ProjectId, 200, _shutdown.Token);

    /// <summary>
    /// Builds a Major.Minor.Build string and drops Revision. Negative parts, such as an unset Build
    /// of -1, become 0, so version 2.3 gives "2.3.0".
    /// </summary>
    private static string ClientRuntimeVersion()
    {
        var version = typeof(ClientRuntime).Assembly.GetName().Version;
        return version is null ? "1.0.0" : $"{Math.Max(0, version.Major)}.{Math.Max(0, version.Minor)}.{Math.Max(0, version.Build)}";
    }

    /// <summary>
    /// Any failure other than cancellation is logged as a warning that records only the exception
    /// type name, and null is returned so the turn can go on without Cloud context.
    /// </summary>
    private async Task<ZenrerioCloudOverview?> TryGetAgentCloudOverviewAsync(
        ZenrerioCloudClient cloud,
        CancellationToken cancellationToken)
    {
        try
        {
            return await new ZenrerioCloudOverviewClient(cloud).GetAsync(_settings.ProjectId, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await _auditLog.AppendAsync(
                new AuditEvent(
                    DateTimeOffset.UtcNow,
                    "WARNING",
                    "agent.cloud_context.unavailable",
                    cloud.Identity.TaskId,
                    null,
                    null,
                    null,
                    new Dictionary<string, object?> { ["error_type"] = exception.GetType().Name }),
                cancellationToken);
            return null;
        }
    }

    /// <summary>
    /// Returns either a probe or an error message, never throws except on cancellation. An unset
    /// project path gives an error without trying to probe.
    /// </summary>
    private async Task<(ProjectProbe? Project, string? Error)> TryProbeAgentProjectAsync(string taskId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_settings.ProjectPath))
        {
            return (null, "TIA 工程路径未配置。");
        }

        try
        {
            return (await ProbeProjectAsync("agent_" + taskId, cancellationToken), null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return (null, exception.Message);
        }
    }

    /// <summary>
    /// At least one of the two paths must be set, and the resolver picks the root from them. Errors
    /// go to the out parameter instead of being thrown, so the agent can still run without local
    /// files.
    /// </summary>
    private LocalEngineeringFileTools? TryCreateLocalEngineeringFileTools(out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(_settings.EngineeringFilesPath) && string.IsNullOrWhiteSpace(_settings.ProjectPath))
        {
            error = "工程资料目录和 TIA 工程路径均未配置。";
            return null;
        }

        try
        {
            var root = EngineeringFileRootResolver.Resolve(_settings.EngineeringFilesPath, _settings.ProjectPath);
            return new LocalEngineeringFileTools(
                root,
                legacyDocumentTextExtractor: new WindowsWordLegacyDocumentTextExtractor(),
                legacySpreadsheetTextExtractor: new WindowsExcelLegacySpreadsheetTextExtractor(),
                pdfDocumentTextExtractor: new IsolatedPdfDocumentTextExtractor());
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            error = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Builds the tool list in order. Worked case: with transmission allowed, no repair, no files
    /// and no project, the result is progress, compile failures, then overview, because the first
    /// two are inserted ahead of the overview.
    /// </summary>
    private static IReadOnlyList<object> BuildEngineeringAgentToolDefinitions(
        ProjectProbe? project,
        bool hasLocalFiles,
        bool canTransmitEngineeringData,
        bool allowRepairPlanGeneration)
    {
        var tools = new List<object>
        {
            ToolDefinition("cloud.project.overview", "Refresh real Cloud project metadata and capability catalog information.", null),
        };
        // Tools that read local engineering data are offered only when the Cloud transport is
        // allowed to carry it. Repair planning needs both flags.
        if (canTransmitEngineeringData)
        {
            tools.Insert(0, ToolDefinition("local.workspace.progress", "Read the deterministic project-scoped Engineering Progress snapshot. Treat its local-evidence boundary and blockers as authoritative; do not infer a physical commissioning percentage.", null));
            tools.Insert(1, ToolDefinition("local.execution.list_compile_failures", "Read verified Compile Reports, diagnostics, bounded Repair scope, and base Plan steps for recent failed executions.", null));
            if (allowRepairPlanGeneration)
            {
                tools.Add(ToolDefinition(
                    "cloud.plan.generate_compile_repair",
                    "Generate a bounded candidate Repair Plan from a verified failed execution. This never executes engineering writes and always requires local Plan review and approval.",
                    RepairPlanAgentToolSchema()));
            }
        }
        if (hasLocalFiles)
        {
            // The list and search schemas page with offset and limit; the agent passes back the
            // inventory_hash from the previous page to continue the same inventory.
            tools.Add(ToolDefinition(
                "local.project.list_files",
                "List one deterministic page of approved engineering files. Continue with the returned next_offset while has_more is true.",
                new
                {
                    type = "object",
                    additionalProperties = false,
                    properties = new
                    {
                        offset = new { type = "integer", minimum = 0, maximum = 10000 },
                        limit = new { type = "integer", minimum = 1, maximum = 200 },
                        inventory_hash = new { type = "string", minLength = 1, maxLength = 128, description = "The inventory_hash returned by the previous page" },
                    },
                }));
            tools.Add(ToolDefinition(
                "local.project.read_file",
                "Read one approved engineering text, DOC, DOCX, PDF, XLS, or XLSX file by relative path.",
                new
                {
                    type = "object",
                    additionalProperties = false,
                    required = new[] { "path" },
                    properties = new { path = new { type = "string", description = "Project-relative file path" } },
                }));
            // After the first chunk, the schema requires the exact content_hash in sha256 form, so
            // the agent continues reading the same file content.
            tools.Add(ToolDefinition(
                "local.project.read_file_chunk",
                "Read a bounded text chunk from an approved engineering text, DOC, DOCX, PDF, XLS, or XLSX file. Continue with the returned next_offset while has_more is true.",
                new
                {
                    type = "object",
                    additionalProperties = false,
                    required = new[] { "path" },
                    properties = new
                    {
                        path = new { type = "string", description = "Project-relative file path" },
                        offset = new { type = "integer", minimum = 0, maximum = 16777216, description = "Character offset; use zero initially and then the previous next_offset" },
                        limit = new { type = "integer", minimum = 1, maximum = 65536 },
                        content_hash = new { type = "string", pattern = "^sha256:[0-9a-f]{64}$", description = "Required after the first chunk; pass the exact content_hash returned by the previous chunk" },
                    },
                }));
            tools.Add(ToolDefinition(
                "local.project.search_text",
                "Search the complete bounded engineering file index for an exact text fragment. Continue with the returned next_offset while has_more is true.",
                new
                {
                    type = "object",
                    additionalProperties = false,
                    required = new[] { "query" },
                    properties = new
                    {
                        query = new { type = "string", minLength = 1, maxLength = 256 },
                        offset = new { type = "integer", minimum = 0, maximum = 100000 },
                        limit = new { type = "integer", minimum = 1, maximum = 100 },
                        inventory_hash = new { type = "string", minLength = 1, maxLength = 128, description = "The inventory_hash returned by the previous search page" },
                    },
                }));
        }

        // Cloud tools are offered only for capabilities the probed project reports. With no probe,
        // none are added.
        if (project is not null)
        {
            tools.AddRange(BuildCloudToolDefinitions().Where(tool => project.Capabilities.Contains(ReadToolDefinitionName(tool))));
        }

        return tools;
    }

    /// <summary>
    /// Trims and lowercases, then looks for any of the phrases anywhere in the text. For example,
    /// "Please draft a Repair Plan now" matches.
    /// </summary>
    private static bool IsExplicitRepairPlanRequest(string message)
    {
        var normalized = message.Trim().ToLowerInvariant();
        return normalized.Contains("repair plan", StringComparison.Ordinal) ||
            normalized.Contains("修复计划", StringComparison.Ordinal) ||
            normalized.Contains("修复 plan", StringComparison.Ordinal) ||
            normalized.Contains("修复plan", StringComparison.Ordinal);
    }

    private object BuildEngineeringAgentContext(
        WorkspaceSummary workspace,
        EngineeringProgressSnapshot progress,
        ZenrerioCloudOverview? overview,
        ProjectProbe? project,
        string? tiaError,
        LocalEngineeringFilePage? filePage,
        string? fileError,
        bool canTransmitEngineeringData,
        IReadOnlyList<LocalEngineeringFile> explicitFiles)
    {
        // Explicit files replace the bounded file page. In that case the counts equal the explicit
        // count, has_more and inventory_truncated are false, and next_offset points past the list.
        var hasExplicitFiles = explicitFiles.Count > 0;
        var files = hasExplicitFiles
            ? explicitFiles
            : filePage?.Files ?? [];
        const string retrievalStrategy = "zenrerio.engineering-agent/v1";
        // Cloud project memory depends on the live HTTP client's transport check, separately from
        // the canTransmitEngineeringData flag that controls local progress. TIA capabilities are
        // limited to the Cloud agent read set and sorted.
        return new
        {
            retrieval_strategy = retrievalStrategy,
            client_instance_id = _settings.ProjectId,
            cloud = BuildCloudProjectAgentContext(overview, _cloudHttpClient is not null && ZenrerioCloudTransportSecurity.CanTransmitEngineeringData(_cloudHttpClient)),
            local_progress = BuildLocalProgressAgentContext(workspace, progress, canTransmitEngineeringData),
            tia = new
            {
                connected = project is not null,
                error = tiaError,
                project = project is null ? null : RedactProjectSummaryForCloud(project.Summary),
                project_fingerprint = project?.ProjectFingerprint,
                capabilities = project is null
                    ? Array.Empty<string>()
                    : project.Capabilities.Where(CloudAgentReadCapabilities.Contains).OrderBy(static item => item).ToArray(),
            },
            files = new
            {
                connected = fileError is null,
                error = fileError,
                indexed_file_count = hasExplicitFiles ? explicitFiles.Count : filePage?.IndexedFileCount ?? 0,
                total_file_count = hasExplicitFiles ? explicitFiles.Count : filePage?.IndexedFileCount ?? 0,
                returned_file_count = files.Count,
                next_offset = hasExplicitFiles ? explicitFiles.Count : filePage?.NextOffset ?? 0,
                has_more = !hasExplicitFiles && (filePage?.HasMore ?? false),
                inventory_truncated = !hasExplicitFiles && (filePage?.InventoryTruncated ?? false),
                inventory_hash = filePage?.InventoryHash,
                selection_strategy = hasExplicitFiles ? "explicit_files" : "bounded_project",
                sample = explicitFiles.Select(static file => file.RelativePath).ToArray(),
                inventory = files.Select(static file => new
                {
                    path = file.RelativePath,
                    size_bytes = file.SizeBytes,
                    modified_at = file.ModifiedAt,
                    readable = file.Readable,
                    chunk_readable = file.ChunkReadable,
                    format = file.Format,
                    read_strategy = file.ReadStrategy,
                    unavailable_reason = file.UnavailableReason,
                    content_hash = file.ContentHash,
                }).ToArray(),
            },
            retrieval = new { action_boundary = true, read_only = true, bounded_file_index = true, full_text_scan = true, capability_catalog = true },
        };
    }

    /// <summary>
    /// When data cannot be transmitted, returns the same field names with zero counts, empty lists
    /// and an error message, so the context keeps one shape. Otherwise the lists are cut to 20
    /// items, but the counts report the full totals.
    /// </summary>
    private static object BuildLocalProgressAgentContext(WorkspaceSummary workspace, EngineeringProgressSnapshot progress, bool canTransmitEngineeringData)
    {
        if (!canTransmitEngineeringData)
        {
            return new
            {
                included = false,
                error = "Cloud Endpoint 使用未加密 HTTP；本地工程进度已从 Agent 上下文移除。",
                recent_task_count = 0,
                recent_tasks = Array.Empty<object>(),
                active_plan_count = 0,
                active_plans = Array.Empty<object>(),
                reconcile_required = 0,
                pending_outbox = 0,
                dead_letter = 0,
            };
        }

        return new
        {
            included = true,
            progress,
            error = (string?)null,
            recent_task_count = workspace.RecentTasks.Count,
            recent_tasks = workspace.RecentTasks.Take(20).Select(static item => new
            {
                task_id = item.TaskId,
                status = item.Status,
                context_version = item.ContextVersion,
                updated_at = item.UpdatedAt,
            }).ToArray(),
            active_plan_count = workspace.ActivePlans.Count,
            active_plans = workspace.ActivePlans.Take(20).Select(static item => new
            {
                plan_id = item.PlanId,
                task_id = item.TaskId,
                plan_version = item.PlanVersion,
                status = item.Status,
            }).ToArray(),
            reconcile_required = workspace.ReconcileRequiredCount,
            pending_outbox = workspace.PendingOutboxCount,
            dead_letter = workspace.DeadLetterOutboxCount,
        };
    }

    /// <summary>
    /// Without an overview, returns a disconnected context with null fields and zero counts.
    /// Project memory key/value pairs are included only when includeProjectMemory is true.
    /// </summary>
    private static object BuildCloudProjectAgentContext(
        ZenrerioCloudOverview? overview,
        bool includeProjectMemory)
    {
        if (overview is null)
        {
            return new
            {
                connected = false,
                project_name = (string?)null,
                tenant_id = (string?)null,
                updated_at = (DateTimeOffset?)null,
                catalog_version = (string?)null,
                capability_count = 0,
                project_memory = Array.Empty<object>(),
            };
        }

        return new
        {
            connected = true,
            project_name = overview.ProjectName,
            tenant_id = overview.TenantId,
            updated_at = overview.UpdatedAt,
            catalog_version = overview.CatalogVersion,
            capability_count = overview.Capabilities.Count,
            project_memory = includeProjectMemory ? overview.ProjectMemory.Select(static item => new
            {
                key = item.Key,
                value = item.Value,
            }).ToArray() : [],
        };
    }
}
