/*
 * Exposes each Zenrerio Cloud operation as a method bound to one fixed HTTP route that returns the
 * raw JsonDocument response, handing transport to ZenrerioCloudHttp with the ZenrerioCloudClient
 * captured by the primary constructor. Caller-supplied path segments pass through EscapeRequired.
 * Project-scoped routes first pass EnsureProjectIdentity against client.Identity. The asset submit
 * and review routes run a transport check on the client's base address before posting. No method
 * is async, so argument and check failures throw directly at the call instead of surfacing through
 * the returned task.
 */
using System.Text.Json;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Thin wrappers over ZenrerioCloudHttp; the choice between the Identity and plain Post variants is
/// fixed per endpoint, and changing it changes what identity reaches the service for that route.
/// </summary>
public sealed class ZenrerioCloudDomainClient(ZenrerioCloudClient client)
{
    public Task<JsonDocument> SubmitAssetCandidateAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
    {
        // The check receives the client's BaseAddress and this route's label and runs before the
        // POST is built, so if it throws, no request is sent and the caller gets the exception
        // synchronously.
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(client.HttpClient.BaseAddress, "Asset Candidates");
        return ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/assets/candidates", request, cancellationToken);
    }

    /// <summary>
    /// Search uses the same identity POST as submission but performs no transport check; in this
    /// class only the submit and review routes run that check.
    /// </summary>
    public Task<JsonDocument> SearchAssetsAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/assets/search", request, cancellationToken);

    public Task<JsonDocument> ReviewAssetCandidateAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
    {
        // This is the same guard as submission, under the review route's own label, and it runs
        // ahead of the identity POST for the same reason.
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(client.HttpClient.BaseAddress, "Asset Candidate Reviews");
        return ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/assets/reviews", request, cancellationToken);
    }

    public Task<JsonDocument> ScoreAssetReviewAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/assets/score", request, cancellationToken);

    /// <summary>
    /// The release-decision and status-transition routes take the whole change in the request body,
    /// so no path segment is escaped here.
    /// </summary>
    public Task<JsonDocument> DecideAssetReleaseAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/assets/release-decisions", request, cancellationToken);

    public Task<JsonDocument> TransitionAssetStatusAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/assets/status-transitions", request, cancellationToken);

    /// <summary>
    /// The asset ID is escaped as a single path segment, so "a/b c" becomes "a%2Fb%20c" rather than
    /// adding path levels; it is not compared with the client identity.
    /// </summary>
    public Task<JsonDocument> AdaptAssetAsync<TRequest>(string assetId, TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, $"/v1/assets/{EscapeRequired(assetId)}/adapt", request, cancellationToken);

    /// <summary>
    /// This uses the same escaping as adapt, so a null, empty or whitespace asset ID throws before
    /// any request is made.
    /// </summary>
    public Task<JsonDocument> RecordAssetUsageEventAsync<TRequest>(
        string assetId,
        TRequest request,
        CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, $"/v1/assets/{EscapeRequired(assetId)}/usage-events", request, cancellationToken);

    public Task<JsonDocument> ApplyEngineeringFeedbackAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/engineering/feedback", request, cancellationToken);

    public Task<JsonDocument> GetEngineeringModelSnapshotAsync(string projectId, CancellationToken cancellationToken = default)
    {
        // The identity match comes before escaping, so a mismatched ID throws ArgumentException
        // even when it would escape cleanly. For example, identity "Alpha" with argument "alpha"
        // is rejected under the ordinal comparison.
        EnsureProjectIdentity(projectId);
        return ZenrerioCloudHttp.GetAsync<JsonDocument>(client, $"/v1/engineering/model/{EscapeRequired(projectId)}", cancellationToken);
    }

    /// <summary>
    /// The feedback ID is only escaped and required to be non-blank; unlike project IDs, it is not
    /// tied to the client identity.
    /// </summary>
    public Task<JsonDocument> RollbackEngineeringFeedbackAsync<TRequest>(string feedbackId, TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, $"/v1/engineering/feedback/{EscapeRequired(feedbackId)}/rollback", request, cancellationToken);

    /// <summary>
    /// The workflow and knowledge routes below all post through the identity variant with a
    /// body-only request.
    /// </summary>
    public Task<JsonDocument> PrepareIntegratedPlanAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/workflows/prepare-plan", request, cancellationToken);

    public Task<JsonDocument> ApplyIntegratedFeedbackAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/workflows/feedback", request, cancellationToken);

    public Task<JsonDocument> SearchKnowledgeAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/knowledge/search", request, cancellationToken);

    public Task<JsonDocument> CompileKnowledgeAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/knowledge/compile", request, cancellationToken);

    public Task<JsonDocument> GetProjectAsync(string projectId, CancellationToken cancellationToken = default)
    {
        // Only the client's own project can be read; any other ID is rejected locally without
        // contacting the service.
        EnsureProjectIdentity(projectId);
        return ZenrerioCloudHttp.GetAsync<JsonDocument>(client, $"/v1/projects/{EscapeRequired(projectId)}", cancellationToken);
    }

    public Task<JsonDocument> UpdateProjectMemoryAsync<TRequest>(string projectId, TRequest request, CancellationToken cancellationToken = default)
    {
        EnsureProjectIdentity(projectId);
        // This is the only PUT in the class, and it goes through the identity variant after the
        // same project match used by the GET routes.
        return ZenrerioCloudHttp.PutIdentityAsync<TRequest, JsonDocument>(client, $"/v1/projects/{EscapeRequired(projectId)}/memory", request, cancellationToken);
    }

    /// <summary>
    /// Parameterless reads go through plain GetAsync; no GET in this class uses an identity
    /// variant.
    /// </summary>
    public Task<JsonDocument> GetEvidenceFragmentToolSchemaAsync(CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.GetAsync<JsonDocument>(client, "/v1/context/evidence-fragment-tool-schema", cancellationToken);

    public Task<JsonDocument> GetCapabilityCatalogAsync(CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.GetAsync<JsonDocument>(client, "/v1/capabilities/catalog", cancellationToken);

    /// <summary>
    /// Capability, compatibility, skill and policy writes use plain PostAsync, while the asset,
    /// engineering, workflow, knowledge, audit and governance writes use the identity variant.
    /// </summary>
    public Task<JsonDocument> SubmitCapabilityManifestAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostAsync<TRequest, JsonDocument>(client, "/v1/capabilities/manifests", request, cancellationToken);

    public Task<JsonDocument> ResolveCapabilitiesAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostAsync<TRequest, JsonDocument>(client, "/v1/capabilities/resolve", request, cancellationToken);

    public Task<JsonDocument> GetOpennessGenerationsAsync(CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.GetAsync<JsonDocument>(client, "/v1/compatibility/openness-generations", cancellationToken);

    public Task<JsonDocument> ResolveCompatibilityAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostAsync<TRequest, JsonDocument>(client, "/v1/compatibility/resolve", request, cancellationToken);

    /// <summary>
    /// The "engineering/v1" part of this path is fixed route text nested under the /v1 prefix, not
    /// a parameter.
    /// </summary>
    public Task<JsonDocument> ListContractSchemasAsync(CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.GetAsync<JsonDocument>(client, "/v1/contracts/engineering/v1/schemas", cancellationToken);

    /// <summary>
    /// The schema name is escaped, so "a b" is sent as "a%20b". A null name throws
    /// ArgumentNullException, and an empty or whitespace name throws ArgumentException.
    /// </summary>
    public Task<JsonDocument> GetContractSchemaAsync(string schemaName, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.GetAsync<JsonDocument>(client, $"/v1/contracts/engineering/v1/schemas/{EscapeRequired(schemaName)}", cancellationToken);

    public Task<JsonDocument> GetSkillManifestAsync(CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.GetAsync<JsonDocument>(client, "/v1/skills/manifest", cancellationToken);

    public Task<JsonDocument> MatchSkillsAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostAsync<TRequest, JsonDocument>(client, "/v1/skills/match", request, cancellationToken);

    public Task<JsonDocument> CheckSkillCompatibilityAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostAsync<TRequest, JsonDocument>(client, "/v1/skills/compatibility", request, cancellationToken);

    public Task<JsonDocument> GetPolicyManifestAsync(CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.GetAsync<JsonDocument>(client, "/v1/policies/manifest", cancellationToken);

    public Task<JsonDocument> EvaluatePolicyAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostAsync<TRequest, JsonDocument>(client, "/v1/policies/evaluate", request, cancellationToken);

    public Task<JsonDocument> CheckPolicyCompatibilityAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostAsync<TRequest, JsonDocument>(client, "/v1/policies/compatibility", request, cancellationToken);

    public Task<JsonDocument> GetUsageAsync(CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.GetAsync<JsonDocument>(client, "/v1/usage", cancellationToken);

    public Task<JsonDocument> RecordAuditEventAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/audit/events", request, cancellationToken);

    /// <summary>
    /// Enqueueing uses the identity POST, whereas leasing and completing jobs below use plain
    /// PostAsync.
    /// </summary>
    public Task<JsonDocument> EnqueueJobAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/queues/jobs", request, cancellationToken);

    /// <summary>
    /// The queue name becomes one escaped path segment, so a name containing "/" cannot reach a
    /// different queue route.
    /// </summary>
    public Task<JsonDocument> LeaseQueueJobAsync<TRequest>(string queueName, TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostAsync<TRequest, JsonDocument>(client, $"/v1/queues/{EscapeRequired(queueName)}/lease", request, cancellationToken);

    /// <summary>
    /// The job ID is escaped the same way. No check links the job to the queue it was leased from.
    /// </summary>
    public Task<JsonDocument> CompleteQueueJobAsync<TRequest>(string jobId, TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostAsync<TRequest, JsonDocument>(client, $"/v1/queues/jobs/{EscapeRequired(jobId)}/complete", request, cancellationToken);

    public Task<JsonDocument> GetQueueStatusAsync(CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.GetAsync<JsonDocument>(client, "/v1/queues/status", cancellationToken);

    /// <summary>
    /// The twelve governance routes all go through PostGovernanceAsync, so the variant they use is
    /// decided in one place.
    /// </summary>
    public Task<JsonDocument> UpsertTenantAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => PostGovernanceAsync("/v1/governance/tenants", request, cancellationToken);

    public Task<JsonDocument> UpsertUserAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => PostGovernanceAsync("/v1/governance/users", request, cancellationToken);

    public Task<JsonDocument> EvaluateAuthBoundaryAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => PostGovernanceAsync("/v1/governance/auth/evaluate", request, cancellationToken);

    public Task<JsonDocument> RecordGovernanceAuditEventAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => PostGovernanceAsync("/v1/governance/audit-events", request, cancellationToken);

    public Task<JsonDocument> RecordGovernanceUsageEventAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => PostGovernanceAsync("/v1/governance/usage-events", request, cancellationToken);

    public Task<JsonDocument> EvaluateQuotaAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => PostGovernanceAsync("/v1/governance/quota/evaluate", request, cancellationToken);

    public Task<JsonDocument> EvaluateKnowledgePermissionAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => PostGovernanceAsync("/v1/governance/knowledge-permissions/evaluate", request, cancellationToken);

    public Task<JsonDocument> EvaluateContextRetentionAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => PostGovernanceAsync("/v1/governance/context-retention/evaluate", request, cancellationToken);

    public Task<JsonDocument> RecordAssetLicenseAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => PostGovernanceAsync("/v1/governance/assets/licenses", request, cancellationToken);

    public Task<JsonDocument> RequestAssetDeletionAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => PostGovernanceAsync("/v1/governance/assets/delete-requests", request, cancellationToken);

    public Task<JsonDocument> EvaluateAutoExecutionAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => PostGovernanceAsync("/v1/governance/auto-execution/evaluate", request, cancellationToken);

    public Task<JsonDocument> RecordVersionAuditAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => PostGovernanceAsync("/v1/governance/version-audits", request, cancellationToken);

    public Task<JsonDocument> GenerateArtifactAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(client, "/v1/artifacts/generate", request, cancellationToken);

    /// <summary>
    /// PostAsync takes a request value, so an empty anonymous object stands in as the body for a
    /// call that carries no data.
    /// </summary>
    public Task<JsonDocument> CleanupExpiredArtifactsAsync(CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.PostAsync<object, JsonDocument>(client, "/v1/artifacts/cleanup-expired", new { }, cancellationToken);

    /// <summary>
    /// The health and readiness paths have no /v1 prefix and are resolved against the client's base
    /// address as written.
    /// </summary>
    public Task<JsonDocument> GetHealthAsync(CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.GetAsync<JsonDocument>(client, "/health", cancellationToken);

    public Task<JsonDocument> GetReadyAsync(CancellationToken cancellationToken = default)
        => ZenrerioCloudHttp.GetAsync<JsonDocument>(client, "/ready", cancellationToken);

    /// <summary>
    /// Every governance route uses the identity POST through this single point, so changing the
    /// variant here changes what identity reaches the service for all twelve routes at once.
    /// </summary>
    private Task<JsonDocument> PostGovernanceAsync<TRequest>(
        string path,
        TRequest request,
        CancellationToken cancellationToken)
        => ZenrerioCloudHttp.PostIdentityAsync<TRequest, JsonDocument>(
            client,
            path,
            request,
            cancellationToken);

    /// <summary>
    /// The ID must be non-blank and exactly equal under ordinal comparison to
    /// client.Identity.ProjectId, so differences in case or surrounding spaces are rejected.
    /// </summary>
    private void EnsureProjectIdentity(string projectId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        if (!string.Equals(projectId, client.Identity.ProjectId, StringComparison.Ordinal))
        {
            throw new ArgumentException("Project ID must match the Zenrerio Cloud client identity.", nameof(projectId));
        }
    }

    /// <summary>
    /// Blank values are rejected before escaping, because an empty segment would produce a path
    /// such as "/v1/assets//adapt".
    /// </summary>
    private static string EscapeRequired(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return Uri.EscapeDataString(value);
    }
}
