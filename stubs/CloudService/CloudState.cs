// Stands in for the Zenrerio cloud service's storage and capability catalog: in-memory records of
// manifests, contexts, resolutions, plans, tasks, artifacts and assets, kept for the process only;
// plus the project and catalog routes.
using System.Text.Json.Nodes;
using Zenrerio.Client.Contracts;

namespace Zenrerio.CloudService;

public sealed record Owned<T>(string TenantId, string ProjectId, T Value)
{
    public bool BelongsTo(ZenrerioRequestIdentity caller) => TenantId == caller.TenantId && ProjectId == caller.ProjectId;
}

public sealed class CloudState
{
    public Dictionary<string, Owned<ClientCapabilityManifest>> Manifests { get; } = [];
    public Dictionary<string, Owned<(JsonObject Manifest, string Hash)>> Contexts { get; } = [];
    public Dictionary<string, Owned<(string ManifestHash, string Hash, Dictionary<string, string> Ranges)>> Resolutions { get; } = [];
    public Dictionary<string, Owned<PlanRecord>> Plans { get; } = [];
    public Dictionary<string, Owned<CompileReportReceipt>> CompileReports { get; } = [];
    public Dictionary<string, Owned<RepairRequestSubmission>> RepairRequests { get; } = [];
    public Dictionary<string, AgentTask> Tasks { get; } = [];
    public Dictionary<string, int> ModelTurns { get; } = [];
    public Dictionary<string, Owned<StoredArtifact>> Artifacts { get; } = [];
    /// <summary>Artifact bytes by content hash; records point at them through object_name.</summary>
    public Dictionary<string, byte[]> Objects { get; } = [];
    public Dictionary<string, (string ArtifactId, string DeviceId, DateTimeOffset ExpiresAt)> Tickets { get; } = [];
    public Dictionary<string, Owned<CandidateAssetPackageContract>> Assets { get; } = [];
    public Dictionary<string, DateTimeOffset> ProjectActivity { get; } = [];

    /// <summary>The record when it exists and belongs to the caller's tenant and project.</summary>
    public T Find<T>(Dictionary<string, Owned<T>> store, ZenrerioRequestIdentity caller, string id, string what)
    {
        lock (this)
        {
            return store.TryGetValue(id, out var owned) && owned.BelongsTo(caller)
                ? owned.Value
                : throw Wire.NotFound(what, id);
        }
    }

    public void Put<T>(Dictionary<string, Owned<T>> store, ZenrerioRequestIdentity caller, string id, T value)
    {
        lock (this)
        {
            store[id] = new Owned<T>(caller.TenantId, caller.ProjectId, value);
            ProjectActivity[caller.TenantId + "/" + caller.ProjectId] = DateTimeOffset.UtcNow;
        }
    }
}

public sealed record PlanRecord(EngineeringPlan Plan, JsonObject Node, string Status);

public sealed record StoredArtifact(DeliveredArtifactRecord Record, string UploadToken, bool Uploaded);

/// <summary>The capability catalog of this cloud: risk, approval floor and access of every capability.</summary>
public static class CatalogRoutes
{
    public sealed record Capability(string Name, CapabilityRiskLevel Risk, ApprovalPolicy Approval, bool Write);

    /// <summary>One capability a line: name, risk (d/l/m/c), approval (a/c/h/t), access (r/w).</summary>
    public static readonly IReadOnlyDictionary<string, Capability> Capabilities = """
        tia.session.list d a r|tia.session.status d a r|tia.project.attach l c w|tia.project.open l c w
        tia.project.read_summary d a r|tia.project.check_consistency d a r|tia.project.save m h w|tia.project.close l c w
        tia.hardware.read d a r|tia.hardware.read_network d a r|tia.hardware.read_io d a r|tia.hardware.modify_address c t w
        tia.tag.list d a r|tia.tag.read d a r|tia.tag.create l h w|tia.tag.update l h w|tia.tag.update_address m t w
        tia.tag.update_type m h w|tia.tag.cleanup m h w|tia.block.list d a r|tia.block.read d a r|tia.block.export d c r
        tia.block.import m h w|tia.block.create l h w|tia.block.delete m h w|tia.block.inspect d a r
        tia.source.generate_scl d c r|tia.source.generate_lad d c r|tia.source.import_awl m h w|tia.source.import m h w
        tia.source.compile l h w|tia.compile.block l h w|tia.compile.blocks l h w|tia.compile.software m h w
        tia.compile.read_result d a r|tia.xref.search_tag d a r|tia.xref.search_address d a r|tia.xref.search_block d a r
        tia.xref.read_call_graph d a r|tia.xref.read_readwrite_graph d a r|tia.snapshot.create d c w|tia.snapshot.compare d a r
        tia.snapshot.restore m h w|tia.rollback m h w|tia.diff.generate d a r
        """.Split(['|', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(line => line.Split(' '))
        .Select(part => new Capability(
            part[0],
            part[1] switch { "d" => CapabilityRiskLevel.DiscoveryOnly, "l" => CapabilityRiskLevel.Low, "m" => CapabilityRiskLevel.Medium, _ => CapabilityRiskLevel.Critical },
            part[2] switch { "a" => ApprovalPolicy.Automatic, "c" => ApprovalPolicy.ClientConfirmation, "h" => ApprovalPolicy.HumanReview, _ => ApprovalPolicy.TwoPersonReview },
            part[3] == "w"))
        .ToDictionary(item => item.Name, StringComparer.Ordinal);

    public const string CatalogVersion = "zenrerio-catalog/v1";

    public static void Map(WebApplication app, CloudState state)
    {
        app.MapGet("/v1/capabilities/catalog", (HttpContext context) =>
        {
            Wire.Caller(context);
            var definitions = Capabilities.Values.Select(item => new
            {
                name = item.Name,
                version = "1.0.0",
                access = item.Write ? "write" : "read",
                risk_level = item.Risk,
                approval_policy = item.Approval,
                input_schema_version = "1.0.0",
                output_schema_version = "1.0.0",
            }).ToArray();
            return Wire.Json(new
            {
                contract_version = ContractVersions.EngineeringV1,
                catalog_version = CatalogVersion,
                catalog_hash = ZenrerioJson.CanonicalSha256(definitions),
                definitions,
            });
        });

        // The project as this cloud knows it: what the caller's tenant has stored for it so far.
        app.MapGet("/v1/projects/{projectId}", (HttpContext context, string projectId) =>
        {
            var caller = Wire.Caller(context);
            if (projectId != caller.ProjectId)
                throw new CloudError(403, "PROJECT_FORBIDDEN", "The project id does not match X-Zenrerio-Project-Id.");
            lock (state)
            {
                int Count<T>(Dictionary<string, Owned<T>> store) => store.Values.Count(item => item.BelongsTo(caller));
                var lastPlan = state.Plans.Values.Where(item => item.BelongsTo(caller))
                    .MaxBy(item => item.Value.Plan.CreatedAt)?.Value.Plan;
                return Wire.Json(new
                {
                    project_id = projectId,
                    name = projectId,
                    tenant_id = caller.TenantId,
                    updated_at = state.ProjectActivity.GetValueOrDefault(caller.TenantId + "/" + projectId, DateTimeOffset.UtcNow),
                    memory = new Dictionary<string, object?>
                    {
                        ["capability_manifests"] = Count(state.Manifests),
                        ["plans"] = Count(state.Plans),
                        ["artifacts"] = Count(state.Artifacts),
                        ["asset_candidates"] = Count(state.Assets),
                        ["last_plan_goal"] = lastPlan?.Goal,
                    },
                });
            }
        });
    }
}
