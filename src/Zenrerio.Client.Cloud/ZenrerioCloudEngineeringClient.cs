/*
 * Wraps the engineering routes of the cloud API around one shared ZenrerioCloudClient, and every
 * call reuses its base address, request factory and identity. Each public method maps to one
 * route, escapes any id it puts into the path, and hands the body either to ZenrerioCloudHttp or
 * to the local SendAsync. Compile-report, repair-request and repair-plan calls first run a
 * transport check on the client's base address. GeneratePlanAsync and the typed
 * GenerateRepairPlanAsync unpack and check the returned JSON themselves, and throw a
 * ZenrerioCloudException with status BadGateway when the payload is malformed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Engineering endpoints over a shared ZenrerioCloudClient. Most calls go through
/// ZenrerioCloudHttp; GET, DELETE, task reconcile and the generic validation post use the local
/// SendAsync, which never adds identity fields.
/// </summary>
public sealed class ZenrerioCloudEngineeringClient
{
    /// <summary>
    /// Shared client that supplies HttpClient, CreateRequest and, for identity posts, the Identity
    /// merged into each body; this class never disposes it.
    /// </summary>
    private readonly ZenrerioCloudClient _client;
    public ZenrerioCloudEngineeringClient(ZenrerioCloudClient client) => _client = client;

    /// <summary>
    /// The id goes through Escape, so an id such as "a/b" is sent as "a%2Fb" and stays a single
    /// path segment.
    /// </summary>
    public Task<JsonDocument> GetPlanAsync(string planId, CancellationToken cancellationToken) =>
        SendAsync<object>(HttpMethod.Get, $"/v1/plans/{Escape(planId)}", null, cancellationToken);

    public Task<JsonDocument> GetCapabilityCatalogAsync(CancellationToken cancellationToken) =>
        SendAsync<object>(HttpMethod.Get, "/v1/capabilities/catalog", null, cancellationToken);

    /// <summary>
    /// The typed and generic overloads post to the same route. A ClientCapabilityManifestSubmission
    /// argument binds to this non-generic one, and both return the raw JsonDocument, which the
    /// caller must dispose.
    /// </summary>
    public Task<JsonDocument> SubmitCapabilityManifestAsync(ClientCapabilityManifestSubmission submission, CancellationToken cancellationToken) =>
        ZenrerioCloudHttp.PostIdentityAsync<ClientCapabilityManifestSubmission, JsonDocument>(_client, "/v1/capabilities/manifests", submission, cancellationToken);

    public Task<JsonDocument> SubmitCapabilityManifestAsync<T>(T submission, CancellationToken cancellationToken) =>
        ZenrerioCloudHttp.PostIdentityAsync<T, JsonDocument>(_client, "/v1/capabilities/manifests", submission, cancellationToken);

    public Task<JsonDocument> ResolveCapabilitiesAsync<T>(T request, CancellationToken cancellationToken) =>
        ZenrerioCloudHttp.PostIdentityAsync<T, JsonDocument>(_client, "/v1/capabilities/resolve", request, cancellationToken);

    public Task<JsonDocument> ResolveCompatibilityAsync<T>(T request, CancellationToken cancellationToken) =>
        ZenrerioCloudHttp.PostIdentityAsync<T, JsonDocument>(_client, "/v1/compatibility/resolve", request, cancellationToken);

    public async Task<EngineeringPlanDocument> GeneratePlanAsync<T>(
        T request,
        CancellationToken cancellationToken)
    {
        // The response document is disposed when the method returns, so the plan is copied out as
        // raw text before parsing and the returned EngineeringPlanDocument is built only from that
        // string.
        using var response = await ZenrerioCloudHttp.PostIdentityAsync<T, JsonDocument>(
            _client,
            "/v1/plans/generate",
            request,
            cancellationToken);
        // TryGetProperty needs an object root; a root that is an array or other value throws
        // InvalidOperationException instead of reaching the PLAN_PAYLOAD_MISSING error below.
        if (!response.RootElement.TryGetProperty("plan", out var plan))
        {
            throw new ZenrerioCloudException(
                HttpStatusCode.BadGateway,
                "PLAN_PAYLOAD_MISSING",
                "Cloud response does not contain a Plan.");
        }

        return EngineeringPlanDocument.Parse(plan.GetRawText());
    }

    /// <summary>
    /// The generic overload goes through the local SendAsync and the typed one through
    /// ZenrerioCloudHttp.PostAsync. Neither adds identity fields, and only the typed one
    /// deserializes the reply into a PlanValidationReceipt.
    /// </summary>
    public Task<JsonDocument> SubmitPlanValidationAsync<T>(string planId, T validation, CancellationToken cancellationToken) =>
        SendAsync<T>(HttpMethod.Post, $"/v1/plans/{Escape(planId)}/validate-results", validation, cancellationToken);
    public Task<PlanValidationReceipt> SubmitPlanValidationAsync(string planId, PlanValidationResult validation, CancellationToken cancellationToken = default) =>
        ZenrerioCloudHttp.PostAsync<PlanValidationResult, PlanValidationReceipt>(_client, $"/v1/plans/{Escape(planId)}/validate-results", validation, cancellationToken);
    public Task<PlanEventReceipt> SubmitPlanEventAsync(string planId, PlanEvent planEvent, CancellationToken cancellationToken = default)
    {
        // Validation runs before any request is built, so an event that fails it is never sent.
        planEvent.Validate();
        return ZenrerioCloudHttp.PostAsync<PlanEvent, PlanEventReceipt>(_client, $"/v1/plans/{Escape(planId)}/execution-events", planEvent, cancellationToken);
    }
    public Task<JsonDocument> SubmitCompileReportAsync<T>(T report, CancellationToken cancellationToken)
    {
        // The transport check runs on the base address before the post, so if it throws, nothing
        // is sent; the repair-request and repair-plan methods below follow the same order.
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            _client.HttpClient.BaseAddress,
            "Compile Reports");
        return ZenrerioCloudHttp.PostIdentityAsync<T, JsonDocument>(
            _client,
            "/v1/compile-reports",
            report,
            cancellationToken);
    }
    public Task<CompileReportReceipt> SubmitCompileReportAsync(CompileReportSubmission submission, CancellationToken cancellationToken)
    {
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            _client.HttpClient.BaseAddress,
            "Compile Reports");
        return ZenrerioCloudHttp.PostIdentityAsync<CompileReportSubmission, CompileReportReceipt>(_client, "/v1/compile-reports", submission, cancellationToken);
    }
    public Task<RepairRequestReceipt> SubmitRepairRequestAsync(RepairRequestSubmission request, CancellationToken cancellationToken)
    {
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            _client.HttpClient.BaseAddress,
            "Repair Requests");
        return ZenrerioCloudHttp.PostIdentityAsync<RepairRequestSubmission, RepairRequestReceipt>(_client, "/v1/repair-requests", request, cancellationToken);
    }
    /// <summary>
    /// This overload posts with identity fields after the same transport check as the typed one,
    /// but it leaves the reply as a JsonDocument that the caller must dispose.
    /// </summary>
    public Task<JsonDocument> SubmitRepairRequestAsync<T>(T request, CancellationToken cancellationToken)
    {
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            _client.HttpClient.BaseAddress,
            "Repair Requests");
        return ZenrerioCloudHttp.PostIdentityAsync<T, JsonDocument>(_client, "/v1/repair-requests", request, cancellationToken);
    }
    public Task<JsonDocument> GenerateRepairPlanAsync<T>(string planId, T request, CancellationToken cancellationToken)
    {
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            _client.HttpClient.BaseAddress,
            "Repair Plans");
        return ZenrerioCloudHttp.PostIdentityAsync<T, JsonDocument>(
            _client,
            $"/v1/plans/{Escape(planId)}/repair",
            request,
            cancellationToken);
    }
    /// <summary>
    /// Returns a repair result only after five checks on the reply: plan_record.plan is present,
    /// the parsed plan's hash is valid, new_transaction_attempt_id is not blank,
    /// requires_reapproval is a JSON boolean, and plan_record.status is CANDIDATE or
    /// APPROVAL_REQUIRED. Each failure throws a ZenrerioCloudException with status BadGateway and
    /// its own code.
    /// </summary>
    public async Task<RepairPlanGenerationResult> GenerateRepairPlanAsync(
        string planId,
        RepairPlanGenerateRequest request,
        CancellationToken cancellationToken)
    {
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            _client.HttpClient.BaseAddress,
            "Repair Plans");
        using var response = await ZenrerioCloudHttp.PostIdentityAsync<RepairPlanGenerateRequest, JsonDocument>(
            _client,
            $"/v1/plans/{Escape(planId)}/repair",
            request,
            cancellationToken);
        var root = response.RootElement;
        // Both levels are required: a reply with plan_record but no nested plan fails here the
        // same way as one with no plan_record.
        if (!root.TryGetProperty("plan_record", out var record) || !record.TryGetProperty("plan", out var payload))
            throw new ZenrerioCloudException(
                HttpStatusCode.BadGateway,
                "REPAIR_PLAN_PAYLOAD_MISSING",
                "Cloud response does not contain a Repair Plan.");
        var plan = EngineeringPlanDocument.Parse(payload.GetRawText());
        // The check uses the parsed document's own HashIsValid, so a plan whose hash does not
        // match is rejected even though the payload parsed.
        if (!plan.HashIsValid)
            throw new ZenrerioCloudException(
                HttpStatusCode.BadGateway,
                "REPAIR_PLAN_HASH_INVALID",
                "Cloud Repair Plan hash is invalid.");
        // GetString throws InvalidOperationException when the property exists but is not a string
        // or null. That error is not turned into a ZenrerioCloudException.
        var attempt = root.TryGetProperty("new_transaction_attempt_id", out var value) ? value.GetString() : null;
        // IsNullOrWhiteSpace also covers a JSON null and a value such as "  ", and both end here
        // as REPAIR_TRANSACTION_ATTEMPT_MISSING.
        if (string.IsNullOrWhiteSpace(attempt))
            throw new ZenrerioCloudException(
                HttpStatusCode.BadGateway,
                "REPAIR_TRANSACTION_ATTEMPT_MISSING",
                "Cloud response does not contain the Repair transaction attempt ID.");
        // Only the JSON literals true and false pass; a string "true", a 1 or a null all fail, so
        // GetBoolean below cannot throw.
        if (!root.TryGetProperty("requires_reapproval", out var reapproval)
            || reapproval.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw new ZenrerioCloudException(
                HttpStatusCode.BadGateway,
                "REPAIR_REAPPROVAL_STATUS_MISSING",
                "Cloud response does not contain a valid Repair reapproval status.");
        var requiresReapproval = reapproval.GetBoolean();
        // A missing status gives null, which fails the match below; a status that is present but
        // neither a string nor null makes GetString throw, as with the attempt id.
        var status = record.TryGetProperty("status", out var statusElement)
            ? statusElement.GetString()
            : null;
        // The match is exact and case-sensitive, so "candidate" and "APPROVED" are both rejected.
        if (status is not ("CANDIDATE" or "APPROVAL_REQUIRED"))
            throw new ZenrerioCloudException(
                HttpStatusCode.BadGateway,
                "REPAIR_PLAN_STATUS_INVALID",
                "Cloud response contains an invalid Repair Plan status.");
        return new RepairPlanGenerationResult(plan, attempt, requiresReapproval, status);
    }

    /// <summary>
    /// Reconcile posts the body unchanged through the local SendAsync, so no identity fields are
    /// merged even though the route carries a task id.
    /// </summary>
    public Task<JsonDocument> ReconcileTaskAsync<T>(string taskId, T request, CancellationToken cancellationToken) =>
        SendAsync<T>(HttpMethod.Post, $"/v1/tasks/{Escape(taskId)}/reconcile", request, cancellationToken);

    public Task<JsonDocument> CreateEphemeralContextAsync<T>(T request, CancellationToken cancellationToken) =>
        ZenrerioCloudHttp.PostIdentityAsync<T, JsonDocument>(_client, "/v1/context/ephemeral", request, cancellationToken);

    /// <summary>
    /// Both values are escaped, the reason as a query value: a reason of "user closed" is sent as
    /// reason=user%20closed.
    /// </summary>
    public Task<JsonDocument> DeleteEphemeralContextAsync(string contextId, string reason, CancellationToken cancellationToken) =>
        SendAsync<object>(HttpMethod.Delete, $"/v1/context/ephemeral/{Escape(contextId)}?reason={Escape(reason)}", null, cancellationToken);

    public Task<JsonDocument> SearchAssetsAsync<T>(T request, CancellationToken cancellationToken) =>
        ZenrerioCloudHttp.PostIdentityAsync<T, JsonDocument>(_client, "/v1/assets/search", request, cancellationToken);

    public Task<JsonDocument> AdaptAssetAsync<T>(string assetId, T request, CancellationToken cancellationToken) =>
        ZenrerioCloudHttp.PostIdentityAsync<T, JsonDocument>(_client, $"/v1/assets/{Escape(assetId)}/adapt", request, cancellationToken);

    public Task<JsonDocument> PredictSemanticBatchAsync<T>(T request, CancellationToken cancellationToken) =>
        ZenrerioCloudHttp.PostIdentityAsync<T, JsonDocument>(_client, "/v1/semantic/predict-batch", request, cancellationToken);

    /// <summary>
    /// Sends the request and turns the reply into a JsonDocument that the caller owns and must
    /// dispose; non-success statuses become exceptions through the local ParseError.
    /// </summary>
    private async Task<JsonDocument> SendAsync<T>(HttpMethod method, string path, T body, CancellationToken cancellationToken)
    {
        using var request = _client.CreateRequest(method, path);
        // A null body leaves the request without content, which is how the GET and DELETE calls
        // send nothing.
        if (body != null)
            request.Content = JsonContent.Create(body, options: ZenrerioJson.SerializerOptions);
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed through the
        // size-capped reader instead of being buffered whole by HttpClient.
        using var response = await _client.HttpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // Success bodies may be up to 2 MiB and error bodies up to 64 KiB; a larger body throws
        // InvalidDataException before any status handling.
        var text = await ZenrerioCloudHttp.ReadResponseTextAsync(
            response.Content,
            response.IsSuccessStatusCode
                ? ZenrerioCloudHttp.MaxJsonResponseBytes
                : ZenrerioCloudHttp.MaxErrorResponseBytes,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw ParseError(response.StatusCode, text);

        try
        {
            // An empty or whitespace success body, such as a 204 reply gives, is read as "{}" so
            // callers get an empty object instead of a parse failure.
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        }
        catch (JsonException exception)
        {
            // Unlike the ZenrerioCloudHttp path, the message here does not include the parser's
            // text; the raw body travels with the exception.
            throw new ZenrerioCloudException(
                HttpStatusCode.BadGateway,
                "INVALID_CLOUD_JSON",
                "Cloud returned invalid JSON.",
                text)
            {
                Source = exception.Source
            };
        }
    }

    /// <summary>
    /// Error bodies may nest the fields under "detail" or carry them at the root. If either field
    /// is missing or not a string, the code falls back to HTTP_&lt;status&gt; and a generic
    /// message. Unlike the helper in ZenrerioCloudHttp, a plain JSON string detail falls through
    /// to the non-JSON message.
    /// </summary>
    private static ZenrerioCloudException ParseError(HttpStatusCode status, string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // Example: {"detail":{"code":"E1","message":"m"}} gives code E1 and message m, while
            // {"code":"E1"} at the root gives E1 with the generic message. An array body is not an
            // object and falls through to the final return.
            var root = document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("detail", out var detail) ? detail : document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                var code = root.TryGetProperty("code", out var codeElement) && codeElement.ValueKind == JsonValueKind.String ? codeElement.GetString() : null;
                var message = root.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String ? messageElement.GetString() : null;
                return new ZenrerioCloudException(status, code ?? $"HTTP_{(int)status}", message ?? "Zenrerio Cloud request failed.", body);
            }
        }
        catch (JsonException)
        {
        }
        // Reached for unparseable bodies and for JSON that is not an object after the detail step;
        // a 500 with body oops gives code HTTP_500 and the non-JSON message.
        return new ZenrerioCloudException(
            status,
            $"HTTP_{(int)status}",
            string.IsNullOrWhiteSpace(body) ? "Zenrerio Cloud request failed." : "Zenrerio Cloud returned a non-JSON error response.",
            body);
    }
    /// <summary>
    /// Uri.EscapeDataString percent-encodes everything outside the unreserved set, including '/',
    /// '?' and '&amp;', so path and query values cannot change the route.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);
}
