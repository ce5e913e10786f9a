/*
 * Builds the plan and validation context shared by the application tests. Plan() assembles an
 * import-then-compile plan with fixed ids, hashes and a fixed clock, and lets a test change it
 * before plan_hash is computed. Context() mirrors the plan's identifiers and references, so an
 * unchanged plan validates cleanly. Json and ToJson use ZenrerioJson.SerializerOptions, so
 * argument values and serialized plans match what EngineeringPlanDocument.Parse reads.
 */
using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Application.Tests;

/// <summary>
/// A plan built from the 005 records as the cloud sends it (plan_hash over the plan without
/// plan_hash, goal_hash over {"goal"}), and the context the client validates it in.
/// </summary>
internal static class TestPlans
{
    /// <summary>
    /// The fixed instant is also the context's current time: plans are created one minute before it
    /// and expire 30 minutes after it.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);
    public static readonly string Fingerprint = "sha256:" + new string('f', 64);
    /// <summary>
    /// These hashes appear both in Plan()'s references and in Context(), so changing only one side
    /// makes the two disagree.
    /// </summary>
    private static readonly string ContextHash = "sha256:" + new string('c', 64);
    private static readonly string ManifestHash = "sha256:" + new string('d', 64);
    private static readonly string ResolutionHash = "sha256:" + new string('e', 64);
    private static readonly GenerationTrace Trace = new("stand-in", "model-1", "prompt/v1", "policy/v1");

    public static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, ZenrerioJson.SerializerOptions);

    /// <summary>
    /// Only tia.block.import steps get a block_name argument of FB_Motor and the input artifact
    /// art_scl. The rollback policy's second flag is true only for Snapshot rollback.
    /// </summary>
    public static EngineeringPlanStep Step(string id, string capability, CapabilityRiskLevel risk, RollbackMode rollback, params string[] dependsOn) => new()
    {
        StepId = id,
        CapabilityName = capability,
        CapabilityVersionConstraint = ">=1.0",
        Arguments = capability == "tia.block.import" ? new Dictionary<string, JsonElement> { ["block_name"] = Json("FB_Motor") } : [],
        DependsOn = dependsOn,
        InputArtifactIds = capability == "tia.block.import" ? ["art_scl"] : [],
        RiskLevel = risk,
        ApprovalPolicy = ApprovalPolicy.HumanReview,
        IdempotencyKey = "idem_" + id,
        TimeoutSeconds = 300,
        RetryPolicy = new RetryPolicy(1, []),
        RollbackPolicy = new RollbackPolicy(rollback, rollback == RollbackMode.Snapshot),
    };

    /// <summary>Import FB_Motor from an SCL artifact, then compile it; change is applied before hashing.</summary>
    public static EngineeringPlan Plan(Func<EngineeringPlan, EngineeringPlan>? change = null)
    {
        const string goal = "Add the motor start block FB_Motor";
        var plan = new EngineeringPlan
        {
            PlanId = "plan_1",
            PlanVersion = 1,
            CreatedAt = Now.AddMinutes(-1),
            ExpiresAt = Now.AddMinutes(30),
            TenantId = "tenant_1",
            UserId = "user_1",
            ProjectId = "project_1",
            SessionId = "session_1",
            TaskId = "task_1",
            Goal = goal,
            GoalHash = ZenrerioJson.CanonicalSha256(Json(new { goal })),
            ContextRef = new ContextReference("ctx_1", 4, ContextHash),
            CapabilityManifestRef = new CapabilityManifestReference("manifest_1", ManifestHash),
            CompatibilityResolutionRef = new CompatibilityResolutionReference("compat_1", ResolutionHash),
            RequiredCapabilities = [new("tia.block.import", ">=1.0"), new("tia.compile.block", ">=1.0")],
            Artifacts =
            [
                new ArtifactReference
                {
                    // art_scl is also listed in Context()'s set of available artifacts, which the
                    // import step's input refers to.
                    ArtifactId = "art_scl",
                    ArtifactType = ArtifactType.TiaSclSource,
                    SchemaVersion = "scl/v1",
                    ContentHash = "sha256:" + new string('a', 64),
                    StorageScope = ArtifactStorageScope.Ephemeral,
                    Uri = "zenrerio://artifacts/art_scl",
                    Target = new ArtifactTarget(EngineeringObjectType.ProgramBlock, "FB_Motor"),
                    GeneratedBy = Trace,
                },
            ],
            Steps =
            [
                Step("s1", "tia.block.import", CapabilityRiskLevel.Medium, RollbackMode.Snapshot),
                Step("s2", "tia.compile.block", CapabilityRiskLevel.Low, RollbackMode.None, "s1"),
            ],
            Preconditions =
            [
                new Condition("pre_fingerprint", ConditionType.ProjectFingerprint, null, "EQ", Json(Fingerprint), "blocking", "Project unchanged since the probe."),
                new Condition("pre_import", ConditionType.CapabilitySupported, null, "EQ", Json("tia.block.import"), "blocking", "Worker can import blocks."),
            ],
            RepairPolicy = new PlanRepairPolicy(3, 2, false, false),
            GenerationTrace = Trace,
            PlanHash = string.Empty,
        };
        // The change runs before hashing, so the hash covers it. A test that wants a stale hash
        // edits the returned plan instead.
        plan = change?.Invoke(plan) ?? plan;
        return plan with { PlanHash = ZenrerioJson.CanonicalSha256(plan, "plan_hash") };
    }

    public static string ToJson(EngineeringPlan plan) => JsonSerializer.Serialize(plan, ZenrerioJson.SerializerOptions);

    /// <summary>
    /// Tenant, project, task, user and session match the plan; context version 4 and the three
    /// reference hashes match its references; the observed pre_fingerprint equals the value the EQ
    /// precondition expects.
    /// </summary>
    public static PlanValidationContext Context() => new(
        "tenant_1", "project_1", "task_1", Fingerprint, 4, ContextHash, "manifest_1", ManifestHash,
        PlanValidator.KnownCapabilities, Now, "user_1", "session_1", "compat_1", ResolutionHash,
        new HashSet<string>(["art_scl"]),
        new Dictionary<string, JsonElement> { ["pre_fingerprint"] = Json(Fingerprint) });
}
