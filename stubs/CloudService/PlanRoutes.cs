// Stands in for the Zenrerio cloud planner: capability manifests, ephemeral context, compatibility
// resolution, plan generation with validation results and execution events, compile reports,
// repair requests and repair plans. Plans are built from the posted step intents, then the
// argument-free capabilities the goal names, and bound to the posted identity, context, manifest and
// compatibility references with canonical hashes.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Text;
using Zenrerio.Client.Contracts;

namespace Zenrerio.CloudService;

public static class PlanRoutes
{
    public static void Map(WebApplication app, CloudState state)
    {
        app.MapPost("/v1/capabilities/manifests", async (HttpContext context) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var node = body["manifest"] as JsonObject ?? throw new CloudError(422, "MANIFEST_MISSING", "The submission carries no manifest.");
            var manifest = Wire.As<ClientCapabilityManifest>(node);
            if (manifest.TenantId != caller.TenantId || manifest.ProjectId != caller.ProjectId || manifest.DeviceId != caller.DeviceId)
                throw new CloudError(403, "MANIFEST_IDENTITY_MISMATCH", "The manifest is not bound to the calling tenant, project and device.");
            if (manifest.ExpiresAt <= DateTimeOffset.UtcNow)
                throw new CloudError(422, "MANIFEST_EXPIRED", "The capability manifest has expired.");
            if (ZenrerioJson.CanonicalSha256(node, "manifest_hash", "signature") != manifest.ManifestHash)
                throw new CloudError(422, "MANIFEST_HASH_MISMATCH", "manifest_hash does not match the canonical manifest.");
            state.Put(state.Manifests, caller, manifest.ManifestId, manifest);
            return Wire.Json(new
            {
                accepted = true,
                status = "ACTIVE",
                manifest_id = manifest.ManifestId,
                manifest_hash = manifest.ManifestHash,
                supported_capabilities = manifest.Capabilities.Where(Usable).Select(item => item.Name).ToArray(),
                attestation_signature_valid = (bool?)body["attestation"]?["signature_valid"] ?? false,
                expires_at = manifest.ExpiresAt,
            });
        });

        // The context manifest lists each posted artifact with the hash of its payload, which must
        // match the hash the client declared; the payloads themselves are not kept.
        app.MapPost("/v1/context/ephemeral", async (HttpContext context) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var now = DateTimeOffset.UtcNow;
            var artifacts = new JsonArray();
            foreach (var item in body["artifacts"] as JsonArray ?? [])
            {
                var payload = Encoding.UTF8.GetBytes(Wire.Text(item, "payload") ?? "");
                var hash = "sha256:" + Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
                if (Wire.Text(item, "content_hash") != hash)
                    throw new CloudError(422, "CONTEXT_ARTIFACT_HASH_MISMATCH", $"Context artifact {Wire.Text(item, "artifact_id")} does not match its content_hash.");
                artifacts.Add(new JsonObject
                {
                    ["artifact_id"] = Wire.Text(item, "artifact_id"),
                    ["content_hash"] = hash,
                    ["size_bytes"] = payload.Length,
                    ["source_version"] = item!["source_version"]?.DeepClone(),
                    ["sensitivity"] = Wire.Text(item, "sensitivity"),
                    ["target"] = item["target"]?.DeepClone(),
                });
            }
            var contextId = Wire.Text(body, "context_id") ?? Wire.Id("ctx", caller, now);
            var manifest = Wire.Normalize(new JsonObject
            {
                ["contract_version"] = ContractVersions.EngineeringV1,
                ["context_id"] = contextId,
                ["context_version"] = (int?)body["context_version"] ?? 1,
                ["tenant_id"] = caller.TenantId,
                ["project_id"] = caller.ProjectId,
                ["task_id"] = caller.TaskId,
                ["created_at"] = now,
                ["expires_at"] = now.AddSeconds(Math.Clamp((int?)body["ttl_seconds"] ?? 1800, 60, 86400)),
                ["artifacts"] = artifacts,
                ["unavailable_sources"] = (body["unavailable_sources"] as JsonArray)?.Count ?? 0,
                ["provenance"] = body["provenance"]?.DeepClone(),
            });
            var contextHash = ZenrerioJson.CanonicalSha256(manifest);
            state.Put(state.Contexts, caller, contextId, (manifest, contextHash));
            return Wire.Json(new { manifest, context_hash = contextHash });
        });

        app.MapDelete("/v1/context/ephemeral/{contextId}", (HttpContext context, string contextId, string? reason) =>
        {
            var caller = Wire.Caller(context);
            state.Find(state.Contexts, caller, contextId, "Context");
            lock (state) state.Contexts.Remove(contextId);
            return Wire.Json(new { context_id = contextId, status = "DELETED", reason });
        });

        app.MapPost("/v1/compatibility/resolve", async (HttpContext context) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var manifestId = Wire.Text(body, "manifest_id") ?? "";
            var manifest = state.Find(state.Manifests, caller, manifestId, "Manifest");
            if (Wire.Text(body, "manifest_hash") != manifest.ManifestHash)
                throw new CloudError(409, "MANIFEST_STALE", "manifest_hash is not the active manifest's hash.");
            var missing = new List<object>();
            var ranges = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in body["required_capabilities"] as JsonArray ?? [])
            {
                var name = Wire.Text(item, "name") ?? "";
                var range = Wire.Text(item, "version_range") ?? "*";
                var offered = manifest.Capabilities.FirstOrDefault(capability => capability.Name == name && Usable(capability));
                if (offered is null || !CatalogRoutes.Capabilities.ContainsKey(name) || !Satisfies(offered.Version, range))
                    missing.Add(new { name, version_range = range, offered_version = offered?.Version });
                else
                    ranges[name] = range;
            }
            var mismatches = new List<object>();
            foreach (var item in body["artifact_schemas"] as JsonArray ?? [])
            {
                var type = Wire.Text(item, "artifact_type") ?? "";
                var version = Wire.Text(item, "schema_version") ?? "";
                // The runtime lists its schemas per import format, as the client maps artifact types to them.
                var format = type switch { "AWL_SOURCE" => "AWL", "SCL" or "TAG_IMPORT" or "BLOCK_PATCH" or "COMPILE_REPAIR_PATCH" => "SCL", _ => "SIMATICML" };
                if (!manifest.TiaRuntime.ArtifactSchemaSupport.TryGetValue(format, out var supported) || !supported.Contains(version))
                    mismatches.Add(new { artifact_type = type, schema_version = version, supported_versions = supported ?? [] });
            }
            if (missing.Count > 0 || mismatches.Count > 0)
                return Wire.Json(new { compatible = false, missing_capabilities = missing, artifact_schema_mismatches = mismatches, warnings = Array.Empty<string>() });
            var resolution = new JsonObject
            {
                ["compatible"] = true,
                ["resolution_id"] = Wire.Id("res", manifest.ManifestHash, body["required_capabilities"], body["artifact_schemas"]),
                ["manifest_id"] = manifest.ManifestId,
                ["manifest_hash"] = manifest.ManifestHash,
                ["resolved_capabilities"] = new JsonArray([.. ranges.Select(item => new JsonObject { ["name"] = item.Key, ["version_range"] = item.Value })]),
                ["artifact_schemas"] = body["artifact_schemas"]?.DeepClone() ?? new JsonArray(),
            };
            var hash = ZenrerioJson.CanonicalSha256(resolution);
            resolution["resolution_hash"] = hash;
            state.Put(state.Resolutions, caller, (string)resolution["resolution_id"]!, (manifest.ManifestHash, hash, ranges));
            return Wire.Json(resolution);
        });

        app.MapPost("/v1/plans/generate", async (HttpContext context) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var request = Wire.As<PlanGenerateRequest>(body);
            var (contextManifest, contextHash) = state.Find(state.Contexts, caller, request.ContextRef.ContextId, "Context");
            if ((int?)contextManifest["context_version"] != request.ContextRef.ContextVersion || contextHash != request.ContextRef.ContextHash)
                throw new CloudError(409, "CONTEXT_STALE", "context_ref does not match the published context.");
            var manifest = state.Find(state.Manifests, caller, request.CapabilityManifestRef.ManifestId, "Manifest");
            if (manifest.ManifestHash != request.CapabilityManifestRef.ManifestHash)
                throw new CloudError(409, "MANIFEST_STALE", "capability_manifest_ref does not match the active manifest.");
            var resolution = state.Find(state.Resolutions, caller, request.CompatibilityResolutionRef.ResolutionId, "Resolution");
            if (resolution.Hash != request.CompatibilityResolutionRef.ResolutionHash || resolution.ManifestHash != manifest.ManifestHash)
                throw new CloudError(409, "COMPATIBILITY_STALE", "compatibility_resolution_ref does not resolve the posted manifest.");
            if (request.StepIntents.Count == 0)
                throw new CloudError(422, "PLAN_STEPS_MISSING", "The plan request has no step intents.");
            var artifactIds = request.Artifacts.Select(item => item.ArtifactId).ToHashSet(StringComparer.Ordinal);
            var now = DateTimeOffset.UtcNow;
            var goalHash = ZenrerioJson.CanonicalSha256(JsonSerializer.SerializeToElement(new { goal = request.Goal }, Wire.Options));
            var planId = Wire.Id("plan", request.TaskId, goalHash, request.ContextRef, request.CapabilityManifestRef, request.CompatibilityResolutionRef, body["step_intents"]);
            var steps = request.StepIntents.Concat(GoalIntents(request, manifest)).Select(intent =>
            {
                var capability = CatalogRoutes.Capabilities.GetValueOrDefault(intent.CapabilityName)
                    ?? throw new CloudError(422, "UNKNOWN_CAPABILITY", $"Capability {intent.CapabilityName} is not in the cloud catalog.");
                var offered = manifest.Capabilities.FirstOrDefault(item => item.Name == intent.CapabilityName && Usable(item))
                    ?? throw new CloudError(422, "CAPABILITY_NOT_IN_MANIFEST", $"Capability {intent.CapabilityName} is not supported by the posted manifest.");
                if (intent.InputArtifactIds.FirstOrDefault(id => !artifactIds.Contains(id)) is { } unknown)
                    throw new CloudError(422, "ARTIFACT_UNKNOWN", $"Step {intent.StepId} uses artifact {unknown}, which the request does not declare.");
                return new EngineeringPlanStep
                {
                    StepId = intent.StepId,
                    CapabilityName = intent.CapabilityName,
                    CapabilityVersionConstraint = resolution.Ranges.GetValueOrDefault(intent.CapabilityName, ">=" + offered.Version),
                    Arguments = intent.Arguments.ToDictionary(item => item.Key, item => JsonSerializer.SerializeToElement(item.Value, Wire.Options), StringComparer.Ordinal),
                    DependsOn = intent.DependsOn,
                    InputArtifactIds = intent.InputArtifactIds,
                    OutputBindings = intent.OutputBindings,
                    RiskLevel = capability.Risk,
                    ApprovalPolicy = capability.Approval,
                    IdempotencyKey = $"{request.TaskId}:{planId}:{intent.StepId}",
                    TimeoutSeconds = Math.Clamp(intent.TimeoutSeconds, 1, 3600),
                    RetryPolicy = new RetryPolicy(Math.Clamp(intent.MaxAttempts, 1, 10), intent.RetryableErrorCodes),
                    // Writes are guarded by a project snapshot the client restores on failure.
                    RollbackPolicy = capability.Write ? new RollbackPolicy(RollbackMode.Snapshot, true) : new RollbackPolicy(RollbackMode.None, false),
                    Preconditions = intent.Preconditions,
                    Postconditions = intent.Postconditions,
                };
            }).ToArray();
            var maxRounds = Math.Clamp(request.MaxRepairRounds, 0, 10);
            var plan = new EngineeringPlan
            {
                PlanId = planId,
                PlanVersion = 1,
                CreatedAt = now,
                ExpiresAt = now.AddSeconds(Math.Clamp(request.ExpiresInSeconds, 60, 86400)),
                TenantId = request.TenantId,
                UserId = request.UserId,
                ProjectId = request.ProjectId,
                SessionId = request.SessionId,
                TaskId = request.TaskId,
                Goal = request.Goal,
                GoalHash = goalHash,
                ContextRef = request.ContextRef,
                CapabilityManifestRef = request.CapabilityManifestRef,
                CompatibilityResolutionRef = request.CompatibilityResolutionRef,
                RequiredCapabilities = steps.DistinctBy(step => step.CapabilityName, StringComparer.Ordinal)
                    .Select(step => new RequiredCapability(step.CapabilityName, step.CapabilityVersionConstraint)).ToArray(),
                Artifacts = request.Artifacts,
                Steps = steps,
                Preconditions = request.Preconditions,
                Postconditions = request.Postconditions,
                RepairPolicy = new PlanRepairPolicy(maxRounds, Math.Clamp(request.MaxSameErrorRounds, 0, maxRounds), false, false),
                GenerationTrace = new GenerationTrace(request.ModelProvider, request.ModelVersion, request.PromptVersion, request.PolicyVersion),
                PlanHash = "",
            };
            var record = Store(state, caller, plan, "CANDIDATE");
            return Wire.Json(new { plan = record.Node, status = record.Status });
        });

        app.MapGet("/v1/plans/{planId}", (HttpContext context, string planId) =>
        {
            var record = state.Find(state.Plans, Wire.Caller(context), planId, "Plan");
            return Wire.Json(new { plan = record.Node, status = record.Status });
        });

        app.MapPost("/v1/plans/{planId}/validate-results", async (HttpContext context, string planId) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var result = Wire.As<PlanValidationResult>(body);
            var record = state.Find(state.Plans, caller, planId, "Plan");
            if (result.PlanId != planId || result.PlanVersion != record.Plan.PlanVersion)
                throw new CloudError(409, "PLAN_VERSION_MISMATCH", "The validation result is not for this plan version.");
            var status = result.Decision switch
            {
                PlanValidationDecision.Valid => "VALIDATED",
                PlanValidationDecision.RequireApproval => "APPROVAL_REQUIRED",
                PlanValidationDecision.ReplanRequired => "REPLAN_REQUIRED",
                _ => "REJECTED",
            };
            state.Put(state.Plans, caller, planId, record with { Status = status });
            return Wire.Json(new PlanValidationReceipt { Accepted = true, PlanId = planId, PlanVersion = result.PlanVersion, Status = status, ValidationId = result.ValidationId });
        });

        var seenEvents = new HashSet<string>(StringComparer.Ordinal);
        app.MapPost("/v1/plans/{planId}/execution-events", async (HttpContext context, string planId) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var planEvent = Wire.As<PlanEvent>(body);
            planEvent.Validate();
            var record = state.Find(state.Plans, caller, planId, "Plan");
            if (planEvent.PlanId != planId || planEvent.TaskId != record.Plan.TaskId)
                throw new CloudError(409, "PLAN_EVENT_BINDING_MISMATCH", "The event is not bound to this plan and task.");
            bool duplicate;
            lock (seenEvents) duplicate = !seenEvents.Add(planId + "/" + planEvent.EventId);
            return Wire.Json(new PlanEventReceipt { Accepted = true, PlanId = planId, EventId = planEvent.EventId, EventSeq = planEvent.EventSeq, Duplicate = duplicate });
        });

        app.MapPost("/v1/compile-reports", async (HttpContext context) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var submission = Wire.As<CompileReportSubmission>(body);
            var report = submission.Report;
            if (ZenrerioJson.CanonicalSha256(body["report"], "report_hash", "signature") != report.ReportHash)
                throw new CloudError(422, "REPORT_HASH_MISMATCH", "report_hash does not match the canonical compile report.");
            lock (state)
            {
                if (state.CompileReports.TryGetValue(report.CompileReportId, out var seen))
                    return Wire.Json(seen.Value with { Duplicate = true });
            }
            var receipt = new CompileReportReceipt
            {
                Accepted = true,
                CompileReportId = report.CompileReportId,
                ReportHash = report.ReportHash,
                CompileSuccess = report.CompileSuccess && report.ErrorCount == 0,
                ValidationLevel = report.CompileSuccess && report.ErrorCount == 0 ? "compile_success" : "compile_failed",
                RuntimeObserved = submission.Attestation.SignatureValid && submission.Attestation.ReportHash == report.ReportHash,
            };
            state.Put(state.CompileReports, caller, report.CompileReportId, receipt);
            return Wire.Json(receipt);
        });

        app.MapPost("/v1/repair-requests", async (HttpContext context) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var submission = Wire.As<RepairRequestSubmission>(body);
            var repair = submission.RepairRequest;
            var basePlan = state.Find(state.Plans, caller, repair.BasePlanId, "Plan").Plan;
            if (repair.BasePlanVersion != basePlan.PlanVersion || repair.ImmutableGoalHash != basePlan.GoalHash)
                throw new CloudError(409, "REPAIR_BASE_MISMATCH", "The repair request does not match the base plan version and goal.");
            if (repair.RepairRound < 1 || repair.RepairRound > basePlan.RepairPolicy.MaxRounds)
                throw new CloudError(422, "REPAIR_ROUNDS_EXHAUSTED", $"Repair round {repair.RepairRound} is outside 1-{basePlan.RepairPolicy.MaxRounds}.");
            state.Find(state.CompileReports, caller, repair.CompileReportId, "Compile report");
            bool duplicate;
            lock (state) duplicate = state.RepairRequests.ContainsKey(repair.RepairRequestId);
            state.Put(state.RepairRequests, caller, repair.RepairRequestId, submission);
            return Wire.Json(new RepairRequestReceipt
            {
                Accepted = true,
                RepairRequestId = repair.RepairRequestId,
                BasePlanId = basePlan.PlanId,
                RepairRound = repair.RepairRound,
                ErrorFingerprint = repair.ErrorFingerprint,
                NewTransactionAttemptId = submission.NewTransactionAttemptId,
                RequiresReapproval = repair.AllowedScope.NewDependencyAllowed || repair.AllowedScope.ArtifactStrategyChangeAllowed
                    || basePlan.Steps.Any(step => step.ApprovalPolicy is ApprovalPolicy.HumanReview or ApprovalPolicy.TwoPersonReview),
                Duplicate = duplicate,
            });
        });

        // The repair plan is the base plan with the replacement steps swapped in, a new version and
        // the repair fields of the accepted repair request; its artifacts' records are bound to it.
        app.MapPost("/v1/plans/{planId}/repair", async (HttpContext context, string planId) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var request = Wire.As<RepairPlanGenerateRequest>(body);
            var basePlan = state.Find(state.Plans, caller, planId, "Plan").Plan;
            var submission = state.Find(state.RepairRequests, caller, request.RepairRequestId, "Repair request");
            if (submission.RepairRequest.BasePlanId != planId || request.ImmutableGoalHash != basePlan.GoalHash)
                throw new CloudError(409, "REPAIR_BASE_MISMATCH", "The repair request belongs to another plan or goal.");
            var replacements = request.ReplacementSteps.ToDictionary(step => step.StepId, StringComparer.Ordinal);
            var raisesRisk = false;
            foreach (var step in request.ReplacementSteps)
            {
                var original = basePlan.Steps.FirstOrDefault(item => item.StepId == step.StepId)
                    ?? throw new CloudError(422, "REPAIR_STEP_UNKNOWN", $"Step {step.StepId} is not in the base plan.");
                if (original.CapabilityName != step.CapabilityName)
                    throw new CloudError(422, "REPAIR_CAPABILITY_CHANGED", $"Step {step.StepId} may not change its capability.");
                raisesRisk |= step.RiskLevel > original.RiskLevel;
            }
            var requiresReapproval = !request.ApprovalGranted || raisesRisk;
            var now = DateTimeOffset.UtcNow;
            var trace = new GenerationTrace(request.ModelProvider, request.ModelVersion, request.PromptVersion, request.PolicyVersion);
            var plan = basePlan with
            {
                PlanId = Wire.Id("plan", planId, request.RepairRequestId),
                PlanVersion = basePlan.PlanVersion + 1,
                CreatedAt = now,
                ExpiresAt = now.Add(basePlan.ExpiresAt - basePlan.CreatedAt),
                Steps = basePlan.Steps.Select(step => replacements.GetValueOrDefault(step.StepId, step)).ToArray(),
                GenerationTrace = trace,
                // The repair plan states the base plan's artifacts, content and hashes unchanged, under its own trace.
                Artifacts = basePlan.Artifacts.Select(artifact => artifact with { GeneratedBy = trace }).ToArray(),
                RepairOfPlanId = basePlan.PlanId,
                RepairOfPlanVersion = basePlan.PlanVersion,
                RepairRound = submission.RepairRequest.RepairRound,
                ErrorFingerprint = submission.RepairRequest.ErrorFingerprint,
                ChangedStepIds = request.ReplacementSteps.Select(step => step.StepId).ToArray(),
                PlanHash = "",
            };
            var record = Store(state, caller, plan, requiresReapproval ? "APPROVAL_REQUIRED" : "CANDIDATE");
            // The records this cloud holds of the artifacts it states are bound to the repair plan from now on.
            lock (state)
            {
                foreach (var artifact in plan.Artifacts)
                {
                    if (state.Artifacts.GetValueOrDefault(artifact.ArtifactId) is not { } owned || !owned.BelongsTo(caller))
                        continue;
                    var binding = owned.Value.Record.Binding with { PlanId = plan.PlanId, PlanVersion = plan.PlanVersion, PlanHash = record.Plan.PlanHash };
                    state.Artifacts[artifact.ArtifactId] = owned with { Value = owned.Value with { Record = owned.Value.Record with { Binding = binding } } };
                }
            }
            return Wire.Json(new
            {
                plan_record = new { plan = record.Node, status = record.Status },
                new_transaction_attempt_id = submission.NewTransactionAttemptId,
                requires_reapproval = requiresReapproval,
            });
        });
    }

    /// <summary>The capabilities the worker answers without arguments, in the catalog's order.</summary>
    private static readonly string[] ArgumentFreeCapabilities =
    [
        "tia.session.list", "tia.project.read_summary", "tia.hardware.read", "tia.hardware.read_network", "tia.hardware.read_io",
        "tia.tag.list", "tia.block.list", "tia.compile.blocks", "tia.compile.software", "tia.compile.read_result",
        "tia.xref.read_call_graph", "tia.xref.read_readwrite_graph",
    ];

    /// <summary>
    /// The planner's reading of the goal: after the posted intents, one step for each usable
    /// argument-free capability each part of whose name begins a word of the goal, each depending
    /// on the step before.
    /// </summary>
    private static IEnumerable<PlanStepIntent> GoalIntents(PlanGenerateRequest request, ClientCapabilityManifest manifest)
    {
        var words = Words(request.Goal);
        var previous = request.StepIntents[^1].StepId;
        foreach (var name in ArgumentFreeCapabilities.Where(name => request.StepIntents.All(intent => intent.CapabilityName != name)
            && manifest.Capabilities.Any(item => item.Name == name && Usable(item))
            && name["tia.".Length..].Split('.', '_').All(part => words.Any(word => word.StartsWith(part, StringComparison.Ordinal)))))
        {
            var stepId = "step_" + name["tia.".Length..].Replace('.', '_');
            yield return new PlanStepIntent { StepId = stepId, CapabilityName = name, DependsOn = [previous] };
            previous = stepId;
        }
    }

    /// <summary>The goal's words, lowercased and split at everything that is not a letter.</summary>
    private static string[] Words(string text) =>
        new string(text.Select(character => char.IsLetter(character) ? char.ToLowerInvariant(character) : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Serializes the plan, stamps plan_hash over the canonical JSON without it, and keeps it.</summary>
    private static PlanRecord Store(CloudState state, ZenrerioRequestIdentity caller, EngineeringPlan plan, string status)
    {
        var node = Wire.Node(plan);
        var hash = ZenrerioJson.CanonicalSha256(node, "plan_hash");
        node["plan_hash"] = hash;
        var record = new PlanRecord(plan with { PlanHash = hash }, node, status);
        state.Put(state.Plans, caller, plan.PlanId, record);
        return record;
    }

    private static bool Usable(CapabilitySupport capability) => capability.Support is "supported" or "partial";

    /// <summary>Version ranges: "*", an exact version, or ">=", ">", "<=", "<" before one.</summary>
    private static bool Satisfies(string version, string range)
    {
        if (range.Trim() == "*") return true;
        var op = new string(range.TakeWhile(character => character is '>' or '<' or '=').ToArray());
        if (!Version.TryParse(version, out var actual) || !Version.TryParse(range[op.Length..].Trim(), out var bound)) return false;
        var order = actual.CompareTo(bound);
        return op switch { ">=" => order >= 0, ">" => order > 0, "<=" => order <= 0, "<" => order < 0, _ => order == 0 };
    }
}
