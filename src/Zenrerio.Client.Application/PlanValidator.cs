/*
 * Checks an engineering plan locally against the active workspace context and a built-in catalog
 * of capability policies, with no I/O. It returns one of Forbidden, ReplanRequired,
 * RequireApproval or Valid, along with every issue found and any risk overrides. The plan overload
 * runs identity, time, goal-hash, freshness and capability checks inline. It then calls
 * ValidateContractShape, ValidateGraph and ValidateWriteSafety, which all append to one shared
 * issue list, and decides only after every check has run. The document overload wraps this and
 * forces Forbidden when the document's payload hash is invalid.
 */
using System.Text.Json;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

/// <summary>
/// Performs no-I/O local preflight checks. This service may forbid or request approval, but it never force-allows a high-risk plan.
/// </summary>
public sealed class PlanValidator
{
    /// <summary>
    /// Catalog keyed by capability name, compared ordinally and so case-sensitively. Each entry
    /// gives a minimum risk level, a minimum approval policy and whether the capability writes. A
    /// name is "known" only if it has an entry here. That drives UNKNOWN_CAPABILITY, the
    /// write-safety check and the risk and approval floors, so a plan using a capability without an
    /// entry is always blocked. For example, tia.hardware.modify_address requires at least Critical
    /// risk and TwoPersonReview.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CapabilityPolicy> CapabilityPolicies = new Dictionary<string, CapabilityPolicy>(StringComparer.Ordinal)
    {
        ["tia.session.list"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.session.status"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.project.attach"] = new(CapabilityRiskLevel.Low, ApprovalPolicy.ClientConfirmation, true),
        ["tia.project.open"] = new(CapabilityRiskLevel.Low, ApprovalPolicy.ClientConfirmation, true),
        ["tia.project.read_summary"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.project.check_consistency"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.project.save"] = new(CapabilityRiskLevel.Medium, ApprovalPolicy.HumanReview, true),
        ["tia.project.close"] = new(CapabilityRiskLevel.Low, ApprovalPolicy.ClientConfirmation, true),
        ["tia.hardware.read"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.hardware.read_network"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.hardware.read_io"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.hardware.modify_address"] = new(CapabilityRiskLevel.Critical, ApprovalPolicy.TwoPersonReview, true),
        ["tia.tag.list"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.tag.read"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.tag.create"] = new(CapabilityRiskLevel.Low, ApprovalPolicy.HumanReview, true),
        ["tia.tag.update"] = new(CapabilityRiskLevel.Low, ApprovalPolicy.HumanReview, true),
        ["tia.tag.update_address"] = new(CapabilityRiskLevel.Medium, ApprovalPolicy.TwoPersonReview, true),
        ["tia.tag.update_type"] = new(CapabilityRiskLevel.Medium, ApprovalPolicy.HumanReview, true),
        ["tia.tag.cleanup"] = new(CapabilityRiskLevel.Medium, ApprovalPolicy.HumanReview, true),
        ["tia.block.list"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.block.read"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.block.export"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.ClientConfirmation, false),
        ["tia.block.import"] = new(CapabilityRiskLevel.Medium, ApprovalPolicy.HumanReview, true),
        ["tia.block.create"] = new(CapabilityRiskLevel.Low, ApprovalPolicy.HumanReview, true),
        ["tia.block.delete"] = new(CapabilityRiskLevel.Medium, ApprovalPolicy.HumanReview, true),
        ["tia.block.inspect"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.source.generate_scl"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.ClientConfirmation, false),
        ["tia.source.generate_lad"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.ClientConfirmation, false),
        ["tia.source.import_awl"] = new(CapabilityRiskLevel.Medium, ApprovalPolicy.HumanReview, true),
        ["tia.source.import"] = new(CapabilityRiskLevel.Medium, ApprovalPolicy.HumanReview, true),
        ["tia.source.compile"] = new(CapabilityRiskLevel.Low, ApprovalPolicy.HumanReview, true),
        ["tia.compile.block"] = new(CapabilityRiskLevel.Low, ApprovalPolicy.HumanReview, true),
        ["tia.compile.blocks"] = new(CapabilityRiskLevel.Low, ApprovalPolicy.HumanReview, true),
        ["tia.compile.software"] = new(CapabilityRiskLevel.Medium, ApprovalPolicy.HumanReview, true),
        ["tia.compile.read_result"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.xref.search_tag"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.xref.search_address"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.xref.search_block"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.xref.read_call_graph"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.xref.read_readwrite_graph"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.snapshot.create"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.ClientConfirmation, true),
        ["tia.snapshot.compare"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
        ["tia.snapshot.restore"] = new(CapabilityRiskLevel.Medium, ApprovalPolicy.HumanReview, true),
        ["tia.rollback"] = new(CapabilityRiskLevel.Medium, ApprovalPolicy.HumanReview, true),
        ["tia.diff.generate"] = new(CapabilityRiskLevel.DiscoveryOnly, ApprovalPolicy.Automatic, false),
    };

    /// <summary>
    /// Builds a fresh set on every access, so callers get a copy of the keys and cannot change the
    /// catalog through it.
    /// </summary>
    public static IReadOnlySet<string> KnownCapabilities =>
        CapabilityPolicies.Keys.ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Validates the plan first, so a hash failure still reports every plan issue alongside the
    /// hash issue.
    /// </summary>
    public LocalPlanValidationResult Validate(EngineeringPlanDocument document, PlanValidationContext context)
    {
        var baseResult = Validate(document.Plan, context);
        if (document.HashIsValid)
        {
            return baseResult;
        }

        // The hash issue goes first and the decision becomes Forbidden even if the plan alone
        // would have been ReplanRequired; risk overrides are dropped as null.
        var issue = new ValidationIssue("PLAN_HASH_MISMATCH", "Plan payload hash does not match plan_hash.", true);
        return new LocalPlanValidationResult(PlanValidationDecision.Forbidden, [issue, .. baseResult.Issues], null);
    }

    public LocalPlanValidationResult Validate(EngineeringPlan plan, PlanValidationContext context)
    {
        // Both lists are shared by all helper checks below, which only append to them.
        var issues = new List<ValidationIssue>();
        var riskOverrides = new List<RiskOverride>();

        // Only the exact EngineeringV1 contract version is accepted.
        if (plan.ContractVersion != ContractVersions.EngineeringV1)
        {
            issues.Add(new ValidationIssue("CONTRACT_VERSION_UNSUPPORTED", $"Unsupported contract {plan.ContractVersion}.", true));
        }
        // Tenant, project and task must always match; user and session below are compared only
        // when the context supplies them, so a null context value skips that check.
        if (plan.TenantId != context.TenantId || plan.ProjectId != context.ProjectId || plan.TaskId != context.TaskId)
        {
            issues.Add(new ValidationIssue("IDENTITY_BINDING_MISMATCH", "Plan identity does not match the active workspace.", true));
        }
        if (context.UserId is not null && plan.UserId != context.UserId)
        {
            issues.Add(new ValidationIssue("USER_BINDING_MISMATCH", "Plan user does not match the active Cloud identity.", true));
        }
        if (context.SessionId is not null && plan.SessionId != context.SessionId)
        {
            issues.Add(new ValidationIssue("SESSION_BINDING_MISMATCH", "Plan session does not match the active Cloud identity.", true));
        }
        // A plan whose expiry equals the current time already counts as expired.
        if (plan.ExpiresAt <= context.Now)
        {
            issues.Add(new ValidationIssue("PLAN_EXPIRED", "Plan has expired.", true));
        }
        // Allows up to five minutes of clock skew: a plan created exactly five minutes after Now
        // passes, one created a second later fails.
        if (plan.CreatedAt > context.Now.AddMinutes(5))
        {
            issues.Add(new ValidationIssue("PLAN_CREATED_IN_FUTURE", "Plan creation time is outside the accepted clock skew.", true));
        }
        // A whitespace-only goal counts as missing, and then the goal hash is not checked at all.
        if (string.IsNullOrWhiteSpace(plan.Goal))
        {
            issues.Add(new ValidationIssue("PLAN_GOAL_MISSING", "Plan goal is required.", true));
        }
        else
        {
            // Recomputes the goal hash by serializing an object whose only property is goal with
            // the shared serializer options and hashing its canonical JSON, so plan.GoalHash must
            // have been produced the same way.
            var recomputedGoalHash = ZenrerioJson.CanonicalSha256(JsonSerializer.SerializeToElement(
                new { goal = plan.Goal }, ZenrerioJson.SerializerOptions));
            // Ordinal comparison, so a hash differing only in letter case is a mismatch.
            if (!string.Equals(plan.GoalHash, recomputedGoalHash, StringComparison.Ordinal))
            {
                issues.Add(new ValidationIssue("GOAL_HASH_MISMATCH", "Plan goal_hash does not match the canonical goal payload.", true));
            }
        }
        // Context, manifest and compatibility staleness use the codes that later turn the decision
        // into ReplanRequired instead of Forbidden.
        if (plan.ContextRef.ContextVersion != context.ContextVersion || plan.ContextRef.ContextHash != context.ContextHash)
        {
            issues.Add(new ValidationIssue("CONTEXT_STALE", "Plan context is no longer current.", true));
        }
        if (plan.CapabilityManifestRef.ManifestId != context.ManifestId || plan.CapabilityManifestRef.ManifestHash != context.ManifestHash)
        {
            issues.Add(new ValidationIssue("MANIFEST_STALE", "Plan capability manifest is no longer current.", true));
        }
        // Compatibility is compared only when the context names a resolution; the hash is then
        // compared as well, even if it is null on either side.
        if (context.CompatibilityResolutionId is not null)
        {
            if (plan.CompatibilityResolutionRef.ResolutionId != context.CompatibilityResolutionId
                || plan.CompatibilityResolutionRef.ResolutionHash != context.CompatibilityResolutionHash)
            {
                issues.Add(new ValidationIssue("COMPATIBILITY_STALE", "Plan compatibility resolution is no longer current.", true));
            }
        }
        // Each declared capability yields at most one issue here: an unknown name is reported
        // instead of an unavailable one. Steps are checked separately in ValidateContractShape.
        foreach (var capability in plan.RequiredCapabilities)
        {
            if (!CapabilityPolicies.ContainsKey(capability.Name))
            {
                issues.Add(new ValidationIssue("UNKNOWN_CAPABILITY", $"Capability {capability.Name} is not in the Client Catalog.", true));
            }
            else if (!context.SupportedCapabilities.Contains(capability.Name))
            {
                issues.Add(new ValidationIssue("CAPABILITY_MISSING", $"Capability {capability.Name} is unavailable.", true));
            }
        }

        // All three helpers run regardless of earlier failures; their order only affects the order
        // of issues in the result.
        ValidateContractShape(plan, context, issues, riskOverrides);
        ValidateGraph(plan, issues);
        ValidateWriteSafety(plan, issues);

        // Any stale code wins over every other blocking issue. For example, CONTEXT_STALE together
        // with PLAN_EXPIRED yields ReplanRequired, not Forbidden.
        if (issues.Any(i => i.Blocking))
        {
            var decision = issues.Any(i => i.Code is "CONTEXT_STALE" or "MANIFEST_STALE" or "COMPATIBILITY_STALE")
                ? PlanValidationDecision.ReplanRequired : PlanValidationDecision.Forbidden;
            return new LocalPlanValidationResult(decision, issues, riskOverrides);
        }
        // With no blocking issues, any step declaring HumanReview or TwoPersonReview, or any
        // recorded risk override, requires approval. Non-blocking issues, such as warning-severity
        // conditions, are still returned with a Valid decision.
        return new LocalPlanValidationResult(plan.Steps.Any(s => s.ApprovalPolicy is ApprovalPolicy.HumanReview or ApprovalPolicy.TwoPersonReview) || riskOverrides.Count > 0
            ? PlanValidationDecision.RequireApproval : PlanValidationDecision.Valid, issues, riskOverrides);
    }

    /// <summary>
    /// Checks step ids and dependencies for duplicates, self-references, dangling references and
    /// cycles.
    /// </summary>
    private static void ValidateGraph(EngineeringPlan plan, ICollection<ValidationIssue> issues)
    {
        // Each duplicated id is reported once, however many steps share it.
        foreach (var duplicate in plan.Steps.GroupBy(step => step.StepId, StringComparer.Ordinal).Where(group => group.Count() > 1).Select(group => group.Key).ToArray())
        {
            issues.Add(new ValidationIssue("DUPLICATE_STEP_ID", $"Plan contains duplicate step {duplicate}.", true));
        }
        // Keeps only the first step for each id, so a later duplicate's dependencies are ignored
        // by the unknown-dependency lookup and by the cycle search.
        var steps = plan.Steps.GroupBy(step => step.StepId, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        foreach (var step in plan.Steps)
        {
            // A self-dependency is also a one-step cycle, so it additionally produces
            // STEP_DEPENDENCY_CYCLE.
            if (step.DependsOn.Contains(step.StepId, StringComparer.Ordinal))
            {
                issues.Add(new ValidationIssue("SELF_STEP_DEPENDENCY", $"Step {step.StepId} depends on itself.", true));
            }
            if (step.DependsOn.Distinct(StringComparer.Ordinal).Count() != step.DependsOn.Count)
            {
                issues.Add(new ValidationIssue("DUPLICATE_STEP_DEPENDENCY", $"Step {step.StepId} contains duplicate dependencies.", true));
            }
            // Each dangling reference gives its own issue; the same missing id listed twice is
            // reported twice.
            foreach (var missing in step.DependsOn.Where(id => !steps.ContainsKey(id)))
            {
                issues.Add(new ValidationIssue("UNKNOWN_STEP_DEPENDENCY", $"Step {step.StepId} depends on unknown step {missing}.", true));
            }
        }

        // Depth-first search state: visiting holds ids on the current path, and visited holds ids
        // whose dependencies are fully explored without a cycle.
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Any stops at the first cycle found, so at most one cycle issue is added however many
        // cycles exist.
        if (steps.Keys.Any(HasCycle))
        {
            issues.Add(new ValidationIssue("STEP_DEPENDENCY_CYCLE", "Plan step dependencies contain a cycle.", true));
        }
        bool HasCycle(string id)
        {
            // The id is already on the current path, so a cycle exists. For example, with A
            // depending on B and B on A, HasCycle(A) visits B, then reaches A again here. The sets
            // are not cleaned up because the search stops.
            if (!visiting.Add(id))
            {
                return true;
            }
            // Already explored: undo the Add just made and report no cycle, so shared dependencies
            // are not walked again.
            if (visited.Contains(id))
            {
                visiting.Remove(id);
                return false;
            }
            if (steps.TryGetValue(id, out var step))
            {
                foreach (var dependency in step.DependsOn)
                {
                    // Dependencies without a step are skipped because they were already reported
                    // as unknown.
                    if (steps.ContainsKey(dependency) && HasCycle(dependency))
                    {
                        return true;
                    }
                }
            }
            visiting.Remove(id);
            visited.Add(id);
            return false;
        }
    }

    /// <summary>
    /// Enforces that catalog write capabilities either roll back or carry review-level approval,
    /// and that snapshot-based rollback actually takes a snapshot.
    /// </summary>
    private static void ValidateWriteSafety(EngineeringPlan plan, ICollection<ValidationIssue> issues)
    {
        foreach (var step in plan.Steps)
        {
            // Unsafe means a catalog write, no rollback, and approval below HumanReview. Example:
            // tia.tag.create with rollback None and ClientConfirmation is flagged, while the same
            // step with HumanReview passes. Capabilities not in the catalog never count as writes
            // here.
            var unsafeWrite = IsWriteCapability(step.CapabilityName)
                && step.RollbackPolicy.Mode == RollbackMode.None
                && step.ApprovalPolicy is not (ApprovalPolicy.HumanReview or ApprovalPolicy.TwoPersonReview);
            if (unsafeWrite)
            {
                issues.Add(new ValidationIssue("UNSAFE_NON_ROLLBACK_STEP", $"Step {step.StepId} has no rollback and no explicit Client approval.", true));
            }
            // Snapshot and Checkpoint rollback modes both demand SnapshotRequired to be set.
            if (step.RollbackPolicy.Mode is RollbackMode.Snapshot or RollbackMode.Checkpoint && !step.RollbackPolicy.SnapshotRequired)
            {
                issues.Add(new ValidationIssue("SNAPSHOT_REQUIRED", $"Step {step.StepId} requires a snapshot.", true));
            }
        }
    }

    /// <summary>
    /// Checks structural rules on steps, artifacts, repair fields, conditions and repair policy,
    /// then enforces the catalog's risk and approval floors per step.
    /// </summary>
    private static void ValidateContractShape(EngineeringPlan plan, PlanValidationContext context,
        ICollection<ValidationIssue> issues, ICollection<RiskOverride> riskOverrides)
    {
        if (plan.Steps.Count == 0)
        {
            issues.Add(new ValidationIssue("PLAN_STEPS_MISSING", "Plan must contain at least one step.", true));
        }
        // Duplicates are detected by comparing the distinct-name count with the total count.
        if (plan.RequiredCapabilities.Select(item => item.Name).Distinct(StringComparer.Ordinal).Count() != plan.RequiredCapabilities.Count)
        {
            issues.Add(new ValidationIssue("DUPLICATE_REQUIRED_CAPABILITY", "Plan contains duplicate required capabilities.", true));
        }

        var artifactIds = plan.Artifacts.Select(item => item.ArtifactId).ToArray();
        if (artifactIds.Distinct(StringComparer.Ordinal).Count() != artifactIds.Length)
        {
            issues.Add(new ValidationIssue("DUPLICATE_ARTIFACT_ID", "Plan contains duplicate artifact ids.", true));
        }
        // Collects every artifact id used as an input by any step, so unreferenced artifacts can
        // be reported below.
        var artifactReferences = plan.Steps.SelectMany(step => step.InputArtifactIds).ToHashSet(StringComparer.Ordinal);
        foreach (var artifact in plan.Artifacts)
        {
            // The message may show a blank id, because the id itself is one of the fields checked.
            if (string.IsNullOrWhiteSpace(artifact.ArtifactId) || string.IsNullOrWhiteSpace(artifact.SchemaVersion)
                || string.IsNullOrWhiteSpace(artifact.Uri) || string.IsNullOrWhiteSpace(artifact.Target.ObjectId))
            {
                issues.Add(new ValidationIssue("ARTIFACT_CONTRACT_INVALID", $"Artifact {artifact.ArtifactId} has an incomplete execution contract.", true));
            }
            if (!IsSha256Hash(artifact.ContentHash))
            {
                issues.Add(new ValidationIssue("ARTIFACT_HASH_INVALID", $"Artifact {artifact.ArtifactId} does not declare a valid SHA-256 hash.", true));
            }
            // LOCAL_ONLY artifacts are always rejected on this path.
            if (artifact.StorageScope == ArtifactStorageScope.LocalOnly)
            {
                issues.Add(new ValidationIssue("ARTIFACT_STORAGE_SCOPE_UNSUPPORTED", $"Artifact {artifact.ArtifactId} is LOCAL_ONLY but this execution path requires Cloud delivery.", true));
            }
            if (string.IsNullOrWhiteSpace(artifact.GeneratedBy.ModelProvider)
                || string.IsNullOrWhiteSpace(artifact.GeneratedBy.ModelVersion)
                || string.IsNullOrWhiteSpace(artifact.GeneratedBy.PromptVersion)
                || string.IsNullOrWhiteSpace(artifact.GeneratedBy.PolicyVersion))
            {
                issues.Add(new ValidationIssue("ARTIFACT_GENERATION_TRACE_MISSING", $"Artifact {artifact.ArtifactId} has an incomplete generation trace.", true));
            }
            // The artifact's policy version must equal the plan's generation-trace policy version
            // exactly, case included.
            if (!string.Equals(artifact.GeneratedBy.PolicyVersion, plan.GenerationTrace.PolicyVersion, StringComparison.Ordinal))
            {
                issues.Add(new ValidationIssue("ARTIFACT_POLICY_MISMATCH", $"Artifact {artifact.ArtifactId} was generated under a different Policy version.", true));
            }
            if (!artifactReferences.Contains(artifact.ArtifactId))
            {
                issues.Add(new ValidationIssue("ARTIFACT_UNREFERENCED", $"Artifact {artifact.ArtifactId} is not referenced by any Plan Step.", true));
            }
        }

        // The five repair extension fields must be all present or all null; mixing them is
        // blocking.
        var repairFields = new object?[]
        {
            plan.RepairOfPlanId, plan.RepairOfPlanVersion, plan.RepairRound,
            plan.ErrorFingerprint, plan.ChangedStepIds
        };
        if (repairFields.Any(value => value is not null) && repairFields.Any(value => value is null))
        {
            issues.Add(new ValidationIssue("REPAIR_FIELDS_INCOMPLETE", "Repair plan extension fields must be supplied together.", true));
        }
        // These checks run whenever ChangedStepIds is non-null, even if other repair fields are
        // missing; an empty list is rejected and every id must name a step in this plan.
        if (plan.ChangedStepIds is not null)
        {
            if (plan.ChangedStepIds.Count == 0)
            {
                issues.Add(new ValidationIssue("REPAIR_CHANGED_STEPS_MISSING", "Repair plans must declare changed_step_ids.", true));
            }
            var stepIds = plan.Steps.Select(step => step.StepId).ToHashSet(StringComparer.Ordinal);
            foreach (var changed in plan.ChangedStepIds.Where(id => !stepIds.Contains(id)))
            {
                issues.Add(new ValidationIssue("REPAIR_CHANGED_STEP_UNKNOWN", $"Repair plan references unknown changed step {changed}.", true));
            }
        }

        var declaredCapabilities = plan.RequiredCapabilities.Select(item => item.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var step in plan.Steps)
        {
            // One step can collect several issues here at once, for example undeclared, unknown
            // and unavailable for the same capability name.
            if (!declaredCapabilities.Contains(step.CapabilityName))
            {
                issues.Add(new ValidationIssue("STEP_CAPABILITY_UNDECLARED", $"Step {step.StepId} uses undeclared capability {step.CapabilityName}.", true));
            }
            if (!CapabilityPolicies.ContainsKey(step.CapabilityName))
            {
                issues.Add(new ValidationIssue("UNKNOWN_CAPABILITY", $"Step {step.StepId} uses unknown Capability {step.CapabilityName}; it is not in the Client Catalog.", true));
            }
            if (!context.SupportedCapabilities.Contains(step.CapabilityName))
            {
                issues.Add(new ValidationIssue("STEP_CAPABILITY_UNAVAILABLE", $"Step {step.StepId} capability {step.CapabilityName} is unavailable.", true));
            }
            if (string.IsNullOrWhiteSpace(step.IdempotencyKey))
            {
                issues.Add(new ValidationIssue("IDEMPOTENCY_KEY_MISSING", $"Step {step.StepId} has no idempotency key.", true));
            }
            // Both ranges are inclusive: 1 to 3600 seconds and 1 to 10 attempts.
            if (step.TimeoutSeconds is < 1 or > 3600)
            {
                issues.Add(new ValidationIssue("STEP_TIMEOUT_INVALID", $"Step {step.StepId} timeout is outside 1-3600 seconds.", true));
            }
            if (step.RetryPolicy.MaxAttempts is < 1 or > 10)
            {
                issues.Add(new ValidationIssue("STEP_RETRY_INVALID", $"Step {step.StepId} retry count is outside 1-10.", true));
            }
        }
        // Blank keys are left out because IDEMPOTENCY_KEY_MISSING already covers them; each reused
        // key is reported once.
        foreach (var duplicateKey in plan.Steps.Where(step => !string.IsNullOrWhiteSpace(step.IdempotencyKey))
                     .GroupBy(step => step.IdempotencyKey, StringComparer.Ordinal)
                     .Where(group => group.Count() > 1))
        {
            issues.Add(new ValidationIssue("DUPLICATE_IDEMPOTENCY_KEY", $"Idempotency key {duplicateKey.Key} is reused by multiple steps.", true));
        }

        // A usable input must be declared in the plan and, when the context lists available
        // artifacts, also appear there. Example: declared {a, b} and available {b, c} leave only
        // b, so a step using a gets ARTIFACT_UNAVAILABLE. Without a context list, declared
        // artifacts are enough.
        var knownArtifactIds = plan.Artifacts.Select(item => item.ArtifactId).ToHashSet(StringComparer.Ordinal);
        if (context.AvailableArtifactIds is not null)
        {
            knownArtifactIds.IntersectWith(context.AvailableArtifactIds);
        }
        foreach (var step in plan.Steps)
        {
            foreach (var artifactId in step.InputArtifactIds.Where(id => !knownArtifactIds.Contains(id)))
            {
                issues.Add(new ValidationIssue("ARTIFACT_UNAVAILABLE", $"Step {step.StepId} references unavailable Artifact {artifactId}.", true));
            }
        }

        // Plan-level preconditions come first, then each step's, and all are checked against
        // current local observations.
        foreach (var condition in plan.Preconditions
            .Concat(plan.Steps.SelectMany(step => step.Preconditions)))
        {
            ValidateCondition(condition, context, issues);
        }
        // Postconditions describe the state after execution, so here only their form is checked.
        foreach (var condition in plan.Postconditions
            .Concat(plan.Steps.SelectMany(step => step.Postconditions)))
        {
            ValidateCondition(condition, context, issues, observe: false);
        }

        // Both round limits must lie in 0 to 10, same-error rounds may not exceed total rounds,
        // and goal changes must be disallowed. Example: MaxRounds 3 with MaxSameErrorRounds 5 is
        // invalid.
        if (plan.RepairPolicy.MaxRounds is < 0 or > 10 || plan.RepairPolicy.MaxSameErrorRounds is < 0 or > 10
            || plan.RepairPolicy.MaxSameErrorRounds > plan.RepairPolicy.MaxRounds || plan.RepairPolicy.GoalChangeAllowed)
        {
            issues.Add(new ValidationIssue("REPAIR_POLICY_INVALID", "Plan repair policy exceeds Client safety limits.", true));
        }

        // Cloud-declared low risk/approval cannot weaken a local capability floor.
        foreach (var step in plan.Steps)
        {
            // Unknown capabilities were already reported, so they have no floor to enforce here.
            if (!CapabilityPolicies.TryGetValue(step.CapabilityName, out var policy))
            {
                continue;
            }
            // Compares by rank, so a step declaring Low for a Medium-floor capability is blocked
            // and records the catalog level as effective.
            if (RiskRank(step.RiskLevel) < RiskRank(policy.Risk))
            {
                issues.Add(new ValidationIssue("RISK_UNDERSPECIFIED", $"Step {step.StepId} declares {step.RiskLevel} risk but local policy requires {policy.Risk}.", true));
                riskOverrides.Add(new RiskOverride
                {
                    StepId = step.StepId,
                    PlannedRiskLevel = step.RiskLevel,
                    EffectiveRiskLevel = policy.Risk,
                    Reason = "Local capability policy overrides the Cloud-declared risk level."
                });
            }
            // Approval below the floor is blocking but, unlike risk, records no override.
            if (ApprovalRank(step.ApprovalPolicy) < ApprovalRank(policy.Approval))
            {
                issues.Add(new ValidationIssue("APPROVAL_UNDERSPECIFIED", $"Step {step.StepId} declares {step.ApprovalPolicy} approval but local policy requires {policy.Approval}.", true));
            }
        }
    }

    /// <summary>
    /// Only capabilities in the catalog with the write flag count as writes.
    /// </summary>
    private static bool IsWriteCapability(string capability)
        => CapabilityPolicies.TryGetValue(capability, out var policy) && policy.Write;

    /// <summary>
    /// Accepts exactly "sha256:" followed by 64 lowercase hex digits, 71 characters in all;
    /// uppercase hex or any other prefix fails.
    /// </summary>
    private static bool IsSha256Hash(string? value)
        => !string.IsNullOrWhiteSpace(value)
            && value.Length == "sha256:".Length + 64
            && value.StartsWith("sha256:", StringComparison.Ordinal)
            && value.AsSpan(7).IndexOfAnyExcept("0123456789abcdef") < 0;

    /// <summary>
    /// Critical, and any level not listed, ranks highest at 3.
    /// </summary>
    private static int RiskRank(CapabilityRiskLevel level) => level switch
    {
        CapabilityRiskLevel.DiscoveryOnly => 0,
        CapabilityRiskLevel.Low => 1,
        CapabilityRiskLevel.Medium => 2,
        _ => 3
    };

    /// <summary>
    /// TwoPersonReview, and any policy not listed, ranks highest at 3.
    /// </summary>
    private static int ApprovalRank(ApprovalPolicy policy) => policy switch
    {
        ApprovalPolicy.Automatic => 0,
        ApprovalPolicy.ClientConfirmation => 1,
        ApprovalPolicy.HumanReview => 2,
        _ => 3
    };

    /// <summary>
    /// Checks a condition's form and, when observe is true, evaluates it against the context's
    /// observed value for its id.
    /// </summary>
    private static void ValidateCondition(Condition condition, PlanValidationContext context, ICollection<ValidationIssue> issues, bool observe = true)
    {
        // Relies on enum declaration order: every condition type declared at or before
        // PropertyEquals needs a subject.
        var requiresSubject = condition.ConditionType <= ConditionType.PropertyEquals;
        if (requiresSubject && condition.Subject is null)
        {
            issues.Add(new ValidationIssue("CONDITION_SUBJECT_MISSING", $"Condition {condition.ConditionId} requires a subject.", true));
        }
        if (condition.ConditionType == ConditionType.PropertyEquals && string.IsNullOrWhiteSpace(condition.Subject?.PropertyName))
        {
            issues.Add(new ValidationIssue("CONDITION_PROPERTY_MISSING", $"Condition {condition.ConditionId} requires a property name.", true));
        }
        // Operator and severity are parsed case-sensitively against their enums.
        if (!Enum.TryParse<ConditionOperator>(condition.Operator, false, out _))
        {
            issues.Add(new ValidationIssue("CONDITION_OPERATOR_INVALID", $"Condition {condition.ConditionId} uses unsupported operator {condition.Operator}.", true));
        }
        if (!Enum.TryParse<ConditionSeverity>(condition.Severity, false, out _))
        {
            issues.Add(new ValidationIssue("CONDITION_SEVERITY_INVALID", $"Condition {condition.ConditionId} uses unsupported severity {condition.Severity}.", true));
        }
        // Without a required subject, nothing further can be evaluated, so form issues are all
        // that is reported.
        if (condition.Subject is null && requiresSubject)
        {
            return;
        }

        // Capability conditions take the name from the subject's object id, or else from a string
        // Expected value. They are checked even for postconditions, since they do not depend on
        // execution.
        if (condition.ConditionType == ConditionType.CapabilitySupported)
        {
            var capability = condition.Subject?.ObjectId ?? (condition.Expected.ValueKind == JsonValueKind.String ? condition.Expected.GetString() : null);
            if (string.IsNullOrWhiteSpace(capability) || !context.SupportedCapabilities.Contains(capability))
            {
                // The result is blocking unless severity is exactly "warning".
                issues.Add(new ValidationIssue($"CONDITION_FAILED:{condition.ConditionId}", $"Condition {condition.ConditionId} requires capability {capability ?? "(missing)"}.", condition.Severity != "warning"));
            }
            return;
        }
        // Postconditions stop here, after form and capability checks, because there is no observed
        // value yet.
        if (!observe)
        {
            return;
        }
        // A missing observation is reported as unverified rather than failed, and it is blocking
        // unless severity is "warning".
        if (context.ObservedConditionValues is null || !context.ObservedConditionValues.TryGetValue(condition.ConditionId, out var actual))
        {
            issues.Add(new ValidationIssue($"CONDITION_UNVERIFIED:{condition.ConditionId}", $"Condition {condition.ConditionId} has no current local observation.", condition.Severity != "warning"));
            return;
        }
        if (!EvaluateOperator(actual, condition.Expected, condition.Operator))
        {
            issues.Add(new ValidationIssue($"CONDITION_FAILED:{condition.ConditionId}", $"Condition {condition.ConditionId} evaluated to false.", condition.Severity != "warning"));
        }
    }

    /// <summary>
    /// EQ, NE, IN and NOT_IN compare the canonical byte forms of the JSON values. IN and NOT_IN
    /// need an array Expected value; otherwise they fall through to false, as do unknown operators.
    /// </summary>
    private static bool EvaluateOperator(JsonElement actual, JsonElement expected, string operatorName) => operatorName switch
    {
        "EQ" => ZenrerioJson.CanonicalBytes(actual).SequenceEqual(ZenrerioJson.CanonicalBytes(expected)),
        "NE" => !ZenrerioJson.CanonicalBytes(actual).SequenceEqual(ZenrerioJson.CanonicalBytes(expected)),
        "IN" when expected.ValueKind == JsonValueKind.Array => expected.EnumerateArray()
            .Any(item => ZenrerioJson.CanonicalBytes(item).SequenceEqual(ZenrerioJson.CanonicalBytes(actual))),
        "NOT_IN" when expected.ValueKind == JsonValueKind.Array => !expected.EnumerateArray()
            .Any(item => ZenrerioJson.CanonicalBytes(item).SequenceEqual(ZenrerioJson.CanonicalBytes(actual))),
        "GT" or "GTE" or "LT" or "LTE" => CompareNumbers(actual, expected, operatorName),
        _ => false,
    };

    /// <summary>
    /// Both values must be JSON numbers that fit in a decimal, otherwise the result is false.
    /// Example: actual 5 against expected "3" as a string is false for every operator.
    /// </summary>
    private static bool CompareNumbers(JsonElement actual, JsonElement expected, string operatorName)
    {
        if (actual.ValueKind != JsonValueKind.Number || expected.ValueKind != JsonValueKind.Number
            || !actual.TryGetDecimal(out var left) || !expected.TryGetDecimal(out var right))
        {
            return false;
        }
        return operatorName switch
        {
            "GT" => left > right,
            "GTE" => left >= right,
            "LT" => left < right,
            "LTE" => left <= right,
            _ => false,
        };
    }

    /// <summary>
    /// Catalog entry: Risk and Approval are minimums a step must declare, and Write marks
    /// capabilities subject to the rollback-or-review rule.
    /// </summary>
    private sealed record CapabilityPolicy(CapabilityRiskLevel Risk, ApprovalPolicy Approval, bool Write);
}
