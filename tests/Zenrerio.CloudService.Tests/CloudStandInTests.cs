/*
 * Drives each route group of the cloud service through the same client classes the app uses. Every
 * test gets a ZenrerioCloudClient from the shared StandInFixture, passing its own task id into the
 * request identity. GeneratePlanAsync is the shared setup for the plan tests. It posts a signed
 * capability manifest, an ephemeral context and a compatibility resolution before it asks for a
 * plan. It then returns the request, the document and a matching PlanValidationContext, so tests
 * can validate plans locally. Each test calls routes in dependency order. A compile report and
 * repair request come before the repair plan; upload and finalize come before the download ticket,
 * the download and the delete.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Security;

namespace Zenrerio.CloudService.Tests;

/// <summary>Each route group of the cloud stand-in, through the 004 clients as the client app calls them.</summary>
public sealed class CloudStandInTests(StandInFixture cloud) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// One runtime descriptor is reused by the manifest, the compile report, the artifact binding
    /// and the download ticket's expectations, so all of them name the same runtime.
    /// </summary>
    private static readonly TiaRuntimeDescriptor Runtime = new("G1", "V18", "2", "18.0.2.0", "runtime_fp_1",
        new Dictionary<string, IReadOnlyList<string>> { ["SCL"] = ["source-v1"], ["SIMATICML"] = ["V18"] });

    [Fact]
    public async Task OverviewReadsTheProjectAndTheCapabilityCatalog()
    {
        // The project id is passed explicitly; the tenant comes from the identity that
        // StandInFixture.Client attaches.
        var overview = await new ZenrerioCloudOverviewClient(cloud.Client("task_overview")).GetAsync("project_a");

        // tenant_a is the tenant in the fixture's request identity, so the overview is checked
        // against the caller's own tenant.
        Assert.Equal(("project_a", "tenant_a", ContractVersions.EngineeringV1), (overview.ProjectId, overview.TenantId, overview.ContractVersion));
        // Assert.Contains compares records by value, so one catalog entry must match all four
        // fields, including the "discovery_only" mode.
        Assert.Contains(new CloudCapabilitySummary("tia.project.read_summary", "1.0.0", "read", "discovery_only"), overview.Capabilities);
        Assert.Contains(overview.ProjectMemory, item => item.Key == "plans");
    }

    [Fact]
    public async Task GeneratedPlanPassesThePlanValidatorAndTakesItsValidationAndEvents()
    {
        // By the time this returns, the manifest, context and compatibility resolution for
        // task_plan are already on the service.
        var planned = await GeneratePlanAsync("task_plan");
        var plan = planned.Document.Plan;
        // Validation runs locally against a context built from the same manifest, context hash and
        // resolution that the request carried.
        var validation = new PlanValidator().Validate(planned.Document, planned.Context);
        var engineering = new ZenrerioCloudEngineeringClient(planned.Client);

        // The issue codes are the failure message, so a failed assertion shows which checks broke.
        Assert.True(validation.IsValid, string.Join("; ", validation.Issues.Select(issue => issue.Code)));
        // A valid plan still needs approval; the service reports the same outcome as
        // APPROVAL_REQUIRED when the validation is submitted.
        Assert.Equal(PlanValidationDecision.RequireApproval, validation.Decision);
        // Assert.Single returns the plan's only artifact, which must equal the ArtifactReference
        // sent in the request field for field.
        Assert.Equal(planned.Artifact, Assert.Single(plan.Artifacts));
        // The steps keep the order and ids of the request's step intents.
        Assert.Equal(["step_discover", "step_import_01", "step_compile"], plan.Steps.Select(step => step.StepId));
        // ToContract turns the local result into the submitted form under the id validation_1.
        var receipt = await engineering.SubmitPlanValidationAsync(plan.PlanId, validation.ToContract("validation_1", plan, planned.Context));
        Assert.Equal((true, "APPROVAL_REQUIRED"), (receipt.Accepted, receipt.Status));
        var planEvent = new PlanEvent { EventId = "event_1", TaskId = plan.TaskId, PlanId = plan.PlanId, TransactionId = "tx_1", EventSeq = 1, EventType = "plan.transaction.started", Payload = new Dictionary<string, object?>(), CreatedAt = DateTimeOffset.UtcNow };
        // The identical event is posted twice: the first post is new, and the second, with the
        // same EventId and EventSeq, comes back flagged Duplicate.
        Assert.False((await engineering.SubmitPlanEventAsync(plan.PlanId, planEvent)).Duplicate);
        Assert.True((await engineering.SubmitPlanEventAsync(plan.PlanId, planEvent)).Duplicate);
        // The stored plan is a JsonDocument, disposed by the using declaration.
        using var stored = await engineering.GetPlanAsync(plan.PlanId, default);
        // The stored plan's plan_hash equals the hash of the generated document, so the service
        // keeps the plan it returned.
        Assert.Equal(plan.PlanHash, stored.RootElement.GetProperty("plan").GetProperty("plan_hash").GetString());

        // A step whose capability the posted manifest does not offer is refused in the error format.
        var refused = await Assert.ThrowsAsync<ZenrerioCloudException>(() => engineering.GeneratePlanAsync(
            planned.Request with { StepIntents = [new PlanStepIntent { StepId = "step_delete", CapabilityName = "tia.block.delete" }] }, default));
        // ZenrerioCloudException carries the HTTP status and the error code, so both can be
        // checked together.
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "CAPABILITY_NOT_IN_MANIFEST"), (refused.StatusCode, refused.Code));
    }

    [Fact]
    public async Task FailedCompileReportLeadsToARepairPlanBoundToItsRequest()
    {
        // Uses its own task id so this plan's manifest, context and resolution are separate from
        // the other plan test's.
        var planned = await GeneratePlanAsync("task_repair");
        var plan = planned.Document.Plan;
        var engineering = new ZenrerioCloudEngineeringClient(planned.Client);
        // The report has a single ERROR diagnostic on Conveyor and is tied to the plan id, plan
        // version and transaction tx_1.
        var report = CompileReportBuilder.Build("report_1", plan.PlanId, plan.PlanVersion, "tx_1", new CompileTarget("SOURCE", ["Conveyor"]), Runtime,
            [new CompileDiagnostic("d1", "ERROR", "E_SYNTAX", "Missing semicolon", "Conveyor", "line 3")], "sha256:" + new string('b', 64), "device_key");
        // The attestation copies report.ReportHash, so it refers to exactly this report.
        var compiled = await engineering.SubmitCompileReportAsync(new CompileReportSubmission(report, new CompileReportAttestation
        {
            AttestationId = "attestation_1", SourceReference = "worker:test", ReportHash = report.ReportHash, SignatureValid = true, VerifiedAt = DateTimeOffset.UtcNow,
        }), default);
        // The builder derives the repair request from the plan and the failed report. That
        // includes the failed step, the error fingerprint and the new transaction attempt id
        // checked below.
        var submission = CompileRepairRequestBuilder.Build(plan, report, "snapshot_1");
        // The repair request has to be submitted first, because GenerateRepairPlanAsync needs the
        // RepairRequestId from this receipt.
        var repairReceipt = await engineering.SubmitRepairRequestAsync(submission, default);
        // The failed step is whichever one the builder chose, so the test does not hard-code a
        // step id.
        var failed = plan.Steps.Single(step => step.StepId == submission.RepairRequest.FailedStepId);
        // The with expression keeps the step's id and capability and replaces only its arguments.
        // It adds retry=true so the test can see that the replacement reached the repair plan.
        var replacement = failed with { Arguments = new Dictionary<string, JsonElement> { ["source_name"] = JsonSerializer.SerializeToElement("Conveyor"), ["retry"] = JsonSerializer.SerializeToElement(true) } };

        // ImmutableGoalHash is the base plan's GoalHash, so the repair keeps the original goal.
        var repair = await engineering.GenerateRepairPlanAsync(plan.PlanId, new RepairPlanGenerateRequest
        {
            RepairRequestId = repairReceipt.RepairRequestId, ImmutableGoalHash = plan.GoalHash, ChangedObjectIds = ["Conveyor"], ReplacementSteps = [replacement],
            ModelProvider = "zenrerio_cloud_agent", ModelVersion = "engineering-agent", PromptVersion = "compile-repair-agent/v1", PolicyVersion = "client-repair-policy/v1",
        }, default);

        // One ERROR diagnostic is enough for the service to mark the compile as failed.
        Assert.Equal((false, "compile_failed"), (compiled.CompileSuccess, compiled.ValidationLevel));
        // The receipt echoes the request id and new attempt id that the builder produced.
        Assert.Equal((submission.RepairRequest.RepairRequestId, submission.NewTransactionAttemptId), (repairReceipt.RepairRequestId, repairReceipt.NewTransactionAttemptId));
        var repaired = repair.Document.Plan;
        // The repair plan points back to the base plan's id and version as round 1 and carries the
        // repair request's error fingerprint.
        Assert.Equal((plan.PlanId, plan.PlanVersion, 1, submission.RepairRequest.ErrorFingerprint), (repaired.RepairOfPlanId, repaired.RepairOfPlanVersion, repaired.RepairRound, repaired.ErrorFingerprint));
        // A repair plan must be approved again; its attempt id is the one from the repair request.
        Assert.Equal((submission.NewTransactionAttemptId, true, "APPROVAL_REQUIRED"), (repair.NewTransactionAttemptId, repair.RequiresReapproval, repair.CloudStatus));
        // Only the replaced step is listed as changed.
        Assert.Equal([failed.StepId], repaired.ChangedStepIds);
        // The retry flag sent in the replacement step is present in the repaired plan.
        Assert.True(repaired.Steps.Single(step => step.StepId == failed.StepId).Arguments["retry"].GetBoolean());
        // The base plan's artifact stands under the repair plan's own policy version, so the plan validates.
        var validation = new PlanValidator().Validate(repair.Document, planned.Context);
        Assert.True(validation.IsValid, string.Join("; ", validation.Issues.Select(issue => issue.Code)));
        // The repair plan carries one artifact with the base artifact's content hash.
        Assert.Equal(planned.Artifact.ContentHash, Assert.Single(repaired.Artifacts).ContentHash);
    }

    [Fact]
    public async Task LegacyAgentSessionAsksForAnOfferedToolThenAnswersFromItsObservation()
    {
        // Records every tool call the session hands to the local callback.
        var executed = new List<EngineeringAgentToolCall>();
        // The search tool's schema requires a query of 1 to 256 characters and rejects other
        // properties; the progress tool accepts any object.
        object[] tools =
        [
            new { name = "local.workspace.progress", description = "Read workspace progress.", inputSchema = new { type = "object", additionalProperties = true } },
            new { name = "local.project.search_text", description = "Search the engineering file index for an exact text fragment.", inputSchema = new { type = "object", additionalProperties = false, required = new[] { "query" }, properties = new { query = new { type = "string", minLength = 1, maxLength = 256 }, limit = new { type = "integer", minimum = 1 } } } },
        ];

        // The engineering agent client is built with legacyOnly: true. The callback answers every
        // call with one match and has_more=false, and the last delegate ignores whatever it
        // receives.
        var result = await new ZenrerioLegacyEngineeringAgentSession(new ZenrerioEngineeringAgentClient(cloud.Client("task_legacy"), legacyOnly: true)).RunAsync(
            1, "Search the project text for Motor_1_Start", [], new { project = "Demo" }, tools, "conversation_1:task_legacy",
            (call, _) =>
            {
                executed.Add(call);
                return Task.FromResult(new EngineeringAgentToolResult(call.ToolCallId, call.Tool, true, JsonSerializer.SerializeToElement(new { matches = new[] { "Main.scl:12" }, has_more = false })));
            },
            _ => { });

        // The session dispatches exactly one tool call.
        var call = Assert.Single(executed);
        // The session asked for the search tool, with a query equal to the identifier named in the
        // message.
        Assert.Equal(("local.project.search_text", "Motor_1_Start"), (call.Tool, call.Arguments["query"].GetString()));
        // One trace: tool name, success, and null for both remaining fields.
        Assert.Equal(new EngineeringAgentToolTrace("local.project.search_text", true, null, null), Assert.Single(result.ToolTraces));
        // The final message summarizes the observation: the matches array of one element becomes
        // "1 item(s)", followed by the has_more flag.
        Assert.Contains("local.project.search_text: matches: 1 item(s), has_more=false", result.Message);
        Assert.Equal("zenrerio-cloud-stand-in", result.Summary.GetProperty("provider").GetString());
    }

    [Fact]
    public async Task CloudTaskStreamsOneToolCallWaitsForItsResultThenCompletes()
    {
        // The runtime client and the session share one client, so both address task_native.
        var client = cloud.Client("task_native");
        var runtime = new ZenrerioCloudRuntimeClient(client);
        var modelRequest = JsonSerializer.SerializeToElement(new
        {
            goal = "Read the project summary",
            context_version = 1,
            tools = new object[]
            {
                new { name = "tia.tag.list", description = "List PLC tags.", input_schema = new { type = "object" } },
                new { name = "tia.project.read_summary", description = "Read a summary of the attached TIA project.", input_schema = new { type = "object" } },
            },
        }, ZenrerioJson.SerializerOptions);
        var executed = new List<CloudToolCall>();

        // The session runs the task to completion and calls the callback once per tool call. Each
        // result reuses the call's response and tool call ids, with an idempotency key built from
        // the task and call id.
        var result = await new ZenrerioCloudAgentSession(client).RunAsync(
            new CreateModelTaskRequest("task_native", modelRequest),
            (call, _) =>
            {
                executed.Add(call);
                return Task.FromResult(new ToolResultRequest
                {
                    ResponseId = call.ResponseId, ToolCallId = call.ToolCallId, ToolResultId = "result_" + call.ToolCallId,
                    IdempotencyKey = "task_native:" + call.ToolCallId + ":result", Status = ToolResultStatus.Success,
                    Result = new Dictionary<string, object> { ["blocks"] = 3 },
                });
            });

        Assert.Equal("tia.project.read_summary", Assert.Single(executed).Tool);
        // Latest sequence 3 belongs to the final response.completed event, after one call and one
        // accepted result.
        Assert.Equal((CloudTaskStatus.Completed, 1, 1, 3L, "response.completed"), (result.TaskStatus, result.ToolCalls, result.AcceptedResults, result.LastAckedEventSeq, result.FinalEvent));
        // The message renders the result dictionary as key=value after the tool name: blocks=3.
        Assert.Contains("tia.project.read_summary: blocks=3", result.Message);
        // The snapshot is fetched twice, once per asserted field, and both reads agree after
        // completion.
        Assert.Equal((CloudTaskStatus.Completed, 3L), ((await runtime.GetTaskSnapshotAsync("task_native")).TaskStatus, (await runtime.GetTaskSnapshotAsync("task_native")).LatestEventSeq));
        // Querying events from 1 with a limit of 10 returns the accepted result followed by the
        // completion.
        Assert.Equal(["tool_result.accepted", "response.completed"], (await runtime.GetTaskEventsAsync("task_native", 1, 10)).Events.Select(item => item.EventType));
        // Reconciling at the latest sequence, 3, of a finished task tells the client the task
        // completed.
        var reconcile = await runtime.ReconcileTaskAsync("task_native", new ReconcileTaskRequest { LastAckedEventSeq = 3, ClientStateVersion = 3, ContextVersion = 1 });
        Assert.Equal(ReconciliationAction.TASK_COMPLETED, reconcile.RequiredAction);
        // The resume token records the acknowledged sequence it was created with.
        Assert.Equal(3, (await runtime.CreateTaskResumeTokenAsync("task_native", new CreateResumeTokenRequest(3))).LastAckedEventSeq);

        // The SSE form of model responses starts the caller's task and streams its tool call.
        using (var stream = new ZenrerioModelStreamClient(cloud.Client("task_sse")))
        {
            // Only the first streamed item is checked; break leaves the loop, and the using block
            // disposes the stream client.
            await foreach (var item in stream.StreamAsync(modelRequest, null, null, default))
            {
                Assert.Equal(("tool_call.created", "tia.project.read_summary"), (item.EventType, item.Payload.GetProperty("tool_call").GetProperty("tool").GetString()));
                break;
            }
        }

        // A task still waiting for its tool result is cancelled, and reconciling it says so.
        var waiting = new ZenrerioCloudRuntimeClient(cloud.Client("task_cancel"));
        // Creating the task without a session leaves it waiting, since nothing posts a tool
        // result.
        Assert.Equal(CloudTaskStatus.WaitingToolResult, (await waiting.CreateCloudAgentTaskAsync(new CreateModelTaskRequest("task_cancel", modelRequest))).TaskStatus);
        // The cancel request names no task; the client was built for task_cancel.
        Assert.Equal("CANCELLED", (await waiting.CancelModelAsync(new CancelModelRequest { Reason = "user_cancelled" })).Status);
        // After the cancel, reconciliation reports the task as cancelled instead of asking for a
        // tool result.
        Assert.Equal(ReconciliationAction.TASK_CANCELLED, (await waiting.ReconcileTaskAsync("task_cancel", new ReconcileTaskRequest { LastAckedEventSeq = 2, ClientStateVersion = 2, ContextVersion = 1 })).RequiredAction);
    }

    [Fact]
    public async Task UploadedArtifactDownloadsWithItsHashAndIsDeleted()
    {
        var delivery = new ZenrerioArtifactDeliveryClient(cloud.Client("task_artifact"));
        // The bytes to upload; their length and hash become the upload's expectations.
        var content = Encoding.UTF8.GetBytes("FUNCTION_BLOCK \"Conveyor\"\nEND_FUNCTION_BLOCK\n");
        // The hash has the form "sha256:" followed by lowercase hex of SHA-256 over the exact
        // uploaded bytes, matching the format of record.ContentHash.
        var hash = "sha256:" + Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        // The binding ties the artifact to a plan, context, target, runtime and project
        // fingerprint; the download ticket repeats these as expectations.
        var binding = new ArtifactExecutionBinding
        {
            PlanId = "plan_1", PlanVersion = 1, PlanHash = "sha256:" + new string('c', 64), ContextRef = new ContextReference("ctx_1", 1, "sha256:" + new string('d', 64)),
            Target = new CloudArtifactTarget(CloudEngineeringObjectType.SclSource, "Conveyor"), TiaRuntime = Runtime, ProjectFingerprint = "fp_1",
        };

        // Uploads the content and finalizes it against the expected hash and size in one call.
        var record = await delivery.UploadAndFinalizeAsync(new ArtifactUploadSessionRequest
        {
            ArtifactId = "artifact_1", ArtifactType = DeliveredArtifactType.SclSource, SchemaVersion = "source-v1", ExpectedContentHash = hash,
            ExpectedSizeBytes = content.Length, ContentType = "text/plain; charset=utf-8", Binding = binding,
        }, content);
        // Every expectation repeats the value uploaded in the binding, so the ticket is issued for
        // the same artifact.
        var ticket = await delivery.CreateDownloadTicketAsync("artifact_1", new ArtifactDownloadTicketRequest
        {
            ExpectedContentHash = hash, ExpectedSchemaVersion = "source-v1", ExpectedPlanHash = binding.PlanHash, ExpectedContextVersion = 1,
            ExpectedProjectFingerprint = "fp_1", ExpectedTarget = binding.Target, ExpectedTiaRuntime = Runtime,
        });
        // The download needs the ticket id and the artifact's current record, and it returns the
        // raw bytes.
        var downloaded = await delivery.DownloadArtifactAsync(ticket.TicketId, await delivery.GetArtifactAsync("artifact_1"));

        Assert.Equal((ArtifactDeliveryStatus.Finalized, hash, (long)content.Length), (record.Status, record.ContentHash, record.SizeBytes));
        Assert.NotNull(record.FinalizedAt);
        Assert.Equal(content, downloaded);
        // Deleting returns DELETED, and a later read still finds the record in that status.
        Assert.Equal(ArtifactDeliveryStatus.DELETED, (await delivery.DeleteArtifactAsync("artifact_1")).Status);
        Assert.Equal(ArtifactDeliveryStatus.DELETED, (await delivery.GetArtifactAsync("artifact_1")).Status);
    }

    [Fact]
    public async Task AssetReviewAndSemanticPredictionsFollowThePostedFields()
    {
        var client = cloud.Client("task_asset");
        var domain = new ZenrerioCloudDomainClient(client);
        // A candidate package marked user-authorized and de-identified, with one sanitized source
        // object reference.
        var package = new CandidateAssetPackageContract
        {
            PackageId = "candidate_1", AssetType = "FB", Name = "Conveyor",
            Interface = new AssetInterfaceContract([], "Conveyor()", new Dictionary<string, object>(), new Dictionary<string, object>()),
            Compatibility = new AssetCompatibilityContract(["V18"], ["S7-1500"], [], [], [], []),
            ObjectRefs = [new AssetObjectReferenceContract("obj_1", "SANITIZED_SOURCE", "object://candidate_1", "sha256:" + new string('e', 64), true, null, new Dictionary<string, object?>())],
            Fingerprints = new Dictionary<string, string> { ["structure_hash"] = "sha256:" + new string('f', 64) },
            UserAuthorized = true, Deidentified = true,
        };

        using var submitted = await domain.SubmitAssetCandidateAsync(package);
        // The version id from the submit response is what the review's compile report refers to.
        var versionId = submitted.RootElement.GetProperty("version").GetProperty("asset_version_id").GetString()!;
        // Serializes the package with the client's JSON options into a mutable JsonObject, so
        // tenant and project ids can be added before review.
        var asset = (JsonObject)JsonSerializer.SerializeToNode(package, ZenrerioJson.SerializerOptions)!;
        asset["tenant_id"] = "tenant_a";
        asset["project_id"] = "project_a";
        using var review = await domain.ReviewAssetCandidateAsync(new
        {
            asset,
            compile_report = new AssetCompileReportContract { ReportId = "report_1", AssetVersionId = versionId, CompileSuccess = true, TiaPortalVersion = "V18", ArtifactHash = "sha256:" + new string('f', 64) },
            review_context_policy_version = "asset-review-prompts-v1",
        });
        // One tag candidate with a single required label goes to the semantic batch route.
        using var semantic = await new ZenrerioCloudEngineeringClient(client).PredictSemanticBatchAsync(new
        {
            candidates = new[] { new { candidate_id = "tag:Motors:Conveyor_Run", tag = "Conveyor_Run", comment = "Conveyor motor run command", address = "%Q0.0", data_type = "Bool", context = "Motors" } },
            required_labels = new[] { "motor_mcc_standard" },
        }, default);

        Assert.False(string.IsNullOrEmpty(submitted.RootElement.GetProperty("candidate_package_id").GetString()));
        Assert.Equal("PASSED", review.RootElement.GetProperty("decision").GetString());
        var prediction = Assert.Single(semantic.RootElement.GetProperty("predictions").EnumerateArray());
        // The Conveyor run output comes back as a motor with high risk.
        Assert.Equal(("tag:Motors:Conveyor_Run", "motor", "high"), (prediction.GetProperty("candidate_id").GetString(), prediction.GetProperty("category").GetString(), prediction.GetProperty("risk_level").GetString()));
        Assert.True(prediction.GetProperty("labels").GetProperty("motor_mcc_standard").GetBoolean());
        // Even a high-risk prediction does not allow automatic execution.
        Assert.False(prediction.GetProperty("auto_execution_allowed").GetBoolean());
    }

    /// <summary>
    /// Everything later steps need from one generated plan: the client bound to its task, the
    /// request, the document, the local validation context and the artifact.
    /// </summary>
    private sealed record PlannedTask(ZenrerioCloudClient Client, PlanGenerateRequest Request, EngineeringPlanDocument Document, PlanValidationContext Context, ArtifactReference Artifact);

    /// <summary>Manifest, context, compatibility and plan for one code-draft-like import, as 002 requests them.</summary>
    private async Task<PlannedTask> GeneratePlanAsync(string taskId)
    {
        var client = cloud.Client(taskId);
        var engineering = new ZenrerioCloudEngineeringClient(client);
        var now = DateTimeOffset.UtcNow;
        // Every capability in the manifest is version 1.0.0, supported and runtime verified; only
        // the name and access differ.
        CapabilitySupport Capability(string name, string access) => new(name, "1.0.0", access, "supported", "runtime_verified", "v1", "v1", []);
        // A fresh P-256 key for each call; the signer owns it, and the using declaration disposes
        // both.
        using var signer = new EcdsaP256PayloadSigner("device_key", ECDsa.Create(ECCurve.NamedCurves.nistP256), ownsKey: true);
        // The manifest is valid for 30 minutes from now and lists exactly the three capabilities
        // the step intents use.
        var manifest = new CapabilityManifestFactory(signer).Create(new CapabilityManifestInput(
            "manifest_" + taskId, 1, now, now.AddMinutes(30), "1.0.0", "device_a", "tenant_a", "project_a", "fp_1", "attached", true, "zenrerio-catalog/v1", Runtime,
            [Capability("tia.project.read_summary", "read"), Capability("tia.source.import", "write"), Capability("tia.compile.blocks", "write")]));
        // The attestation copies manifest.ManifestHash, so it refers to this manifest.
        using var submitted = await engineering.SubmitCapabilityManifestAsync(new ClientCapabilityManifestSubmission(manifest, new ManifestAttestation
        {
            AttestationId = "attestation_" + taskId, Source = ExternalVerificationSource.LiveProbe, SourceReference = "worker:test", ManifestHash = manifest.ManifestHash, SignatureValid = true, VerifiedAt = now,
        }), default);
        var payload = "{\"project\":\"Demo\"}";
        // The artifact's content_hash is SHA-256 over the payload's UTF-8 bytes in the same
        // "sha256:" lowercase hex form.
        using var context = await engineering.CreateEphemeralContextAsync(new
        {
            context_id = "ctx_" + taskId,
            context_version = 1,
            ttl_seconds = 1800,
            artifacts = new[] { new { artifact_id = "tia-project-summary-" + taskId, content_hash = "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant(), source_version = 1, payload, sensitivity = "CONFIDENTIAL" } },
        }, default);
        // The context hash is computed locally over the returned manifest. The request and the
        // validation context both use it, so the two agree.
        var contextHash = ZenrerioJson.CanonicalSha256(context.RootElement.GetProperty("manifest"));
        var artifact = new ArtifactReference
        {
            ArtifactId = "artifact_" + taskId, ArtifactType = ArtifactType.TiaSclSource, SchemaVersion = "source-v1", ContentHash = "sha256:" + new string('a', 64),
            StorageScope = ArtifactStorageScope.Ephemeral, Uri = $"object://ephemeral/{taskId}/artifact", Target = new ArtifactTarget(EngineeringObjectType.SclSource, "Conveyor"),
            GeneratedBy = new GenerationTrace("zenrerio-cloud-agent", "undisclosed", "engineering-agent-v1", "client-policy-v1"),
        };
        // Asks for a resolution requiring at least 1.0.0 of each capability, plus the artifact's
        // type and schema version.
        using var compatibility = await engineering.ResolveCompatibilityAsync(new
        {
            SchemaVersion = ContractVersions.EngineeringV1, ManifestId = manifest.ManifestId, ManifestHash = manifest.ManifestHash,
            RequiredCapabilities = new[] { "tia.project.read_summary", "tia.source.import", "tia.compile.blocks" }.Select(name => new { Name = name, VersionRange = ">=1.0.0" }).ToArray(),
            ArtifactSchemas = new[] { new { artifact.ArtifactType, artifact.SchemaVersion } },
        }, default);
        var resolution = new CompatibilityResolutionReference(
            compatibility.RootElement.GetProperty("resolution_id").GetString()!, compatibility.RootElement.GetProperty("resolution_hash").GetString()!);
        // DependsOn chains the intents discover, import, compile; only the import takes the
        // artifact. The single blocking postcondition expects zero compile errors.
        var request = new PlanGenerateRequest
        {
            TenantId = "tenant_a", UserId = "user_a", ProjectId = "project_a", SessionId = "session_a", TaskId = taskId, DeviceId = "device_a",
            Goal = "Import verified Agent code draft for Conveyor and compile the TIA project.",
            ContextRef = new ContextReference("ctx_" + taskId, 1, contextHash),
            CapabilityManifestRef = new CapabilityManifestReference(manifest.ManifestId, manifest.ManifestHash),
            CompatibilityResolutionRef = resolution,
            StepIntents =
            [
                new PlanStepIntent { StepId = "step_discover", CapabilityName = "tia.project.read_summary" },
                new PlanStepIntent { StepId = "step_import_01", CapabilityName = "tia.source.import", Arguments = new Dictionary<string, object?> { ["source_name"] = "Conveyor" }, DependsOn = ["step_discover"], InputArtifactIds = [artifact.ArtifactId], TimeoutSeconds = 600 },
                new PlanStepIntent { StepId = "step_compile", CapabilityName = "tia.compile.blocks", DependsOn = ["step_import_01"], TimeoutSeconds = 900 },
            ],
            Artifacts = [artifact],
            Postconditions = [new Condition("condition_compile_error_count", ConditionType.CompileClean, null, "EQ", JsonSerializer.SerializeToElement(0), "blocking", "Compiles with zero errors.")],
            ModelProvider = "client-cloud-planner", ModelVersion = "planner-v1", PromptVersion = "engineering-plan-v1", PolicyVersion = "client-policy-v1",
        };
        var document = await engineering.GeneratePlanAsync(request, default);
        // The allowed capabilities are the manifest's names under ordinal comparison. The artifact
        // set holds the one artifact, and the condition map gives the postcondition id the value
        // 0.
        var validationContext = new PlanValidationContext("tenant_a", "project_a", taskId, "fp_1", 1, contextHash, manifest.ManifestId, manifest.ManifestHash,
            manifest.Capabilities.Select(item => item.Name).ToHashSet(StringComparer.Ordinal), DateTimeOffset.UtcNow, "user_a", "session_a",
            resolution.ResolutionId, resolution.ResolutionHash, new HashSet<string>([artifact.ArtifactId]),
            new Dictionary<string, JsonElement> { ["condition_compile_error_count"] = JsonSerializer.SerializeToElement(0) });
        return new PlannedTask(client, request, document, validationContext, artifact);
    }
}
