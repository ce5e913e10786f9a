// Stands in for the Zenrerio cloud asset library and semantic tag model: asset candidate
// submission, asset review, and semantic predict-batch. Review decisions and predictions are
// derived from the posted fields only.
using System.Text.Json.Nodes;
using Zenrerio.Client.Contracts;

namespace Zenrerio.CloudService;

public static class AssetRoutes
{
    private static readonly (string Category, string[] Keywords)[] Categories =
    [
        ("motor", ["motor", "mtr", "drive", "fan", "电机"]),
        ("valve", ["valve", "vlv", "阀"]),
        ("pump", ["pump", "泵"]),
        ("sensor", ["sensor", "temp", "pressure", "level", "flow", "传感"]),
        ("alarm", ["alarm", "fault", "error", "报警", "故障"]),
        ("command", ["start", "stop", "reset", "cmd", "启动", "停止"]),
        ("status", ["ready", "running", "status", "feedback", "状态"]),
    ];

    public static void Map(WebApplication app, CloudState state)
    {
        app.MapPost("/v1/assets/candidates", async (HttpContext context) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var package = Wire.As<CandidateAssetPackageContract>(body);
            var packageHash = ZenrerioJson.CanonicalSha256(package);
            var packageId = Wire.Id("pkg", caller.TenantId, caller.ProjectId, package.PackageId);
            var versionId = Wire.Id("assetver", packageId, package.Version, packageHash);
            state.Put(state.Assets, caller, versionId, package);
            return Wire.Json(new
            {
                candidate_package_id = packageId,
                status = "SUBMITTED",
                package_hash = packageHash,
                version = new { asset_version_id = versionId, version = package.Version },
                received_at = DateTimeOffset.UtcNow,
            });
        });

        app.MapPost("/v1/assets/reviews", async (HttpContext context) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var asset = Wire.As<CandidateAssetPackageContract>(body["asset"]);
            var report = Wire.As<AssetCompileReportContract>(body["compile_report"]);
            var versionId = report.AssetVersionId ?? throw new CloudError(422, "ASSET_VERSION_MISSING", "compile_report.asset_version_id is required.");
            var submitted = state.Find(state.Assets, caller, versionId, "Asset version");
            var findings = new List<(string Code, bool Reject, string Message)>();
            void Check(bool failed, string code, bool reject, string message)
            {
                if (failed) findings.Add((code, reject, message));
            }
            Check(ZenrerioJson.CanonicalSha256(asset) != ZenrerioJson.CanonicalSha256(submitted), "ASSET_CHANGED", true, "The reviewed asset differs from the submitted package.");
            Check(asset.RawCodeIncluded, "RAW_CODE_INCLUDED", true, "Candidates may not carry raw engineering code.");
            Check(!asset.Deidentified, "NOT_DEIDENTIFIED", true, "The candidate is not de-identified.");
            Check(!asset.UserAuthorized, "USER_NOT_AUTHORIZED", true, "The user did not authorize the submission.");
            Check(!report.CompileSuccess, "COMPILE_FAILED", true, "The compile report does not show a successful compile.");
            Check(asset.ObjectRefs.Any(item => !item.Sanitized), "OBJECT_NOT_SANITIZED", true, "An object reference is not sanitized.");
            Check(asset.ObjectRefs.Count == 0, "OBJECT_REFS_MISSING", false, "The candidate references no sanitized object.");
            Check(asset.Fingerprints.GetValueOrDefault("structure_hash") != report.ArtifactHash, "COMPILE_REPORT_NOT_BOUND", false, "The compile report hash is not the candidate's structure hash.");
            Check(report.TiaPortalVersion is null || !asset.Compatibility.TiaPortalVersions.Contains(report.TiaPortalVersion), "TIA_VERSION_UNDECLARED", false, "The compiled TIA version is not among the declared compatible versions.");
            var decision = findings.Any(item => item.Reject) ? "AUTO_REJECTED" : findings.Count > 0 ? "NEEDS_REVISION" : "PASSED";
            return Wire.Json(new
            {
                review_id = Wire.Id("review", versionId, report.ReportId, decision),
                asset_version_id = versionId,
                decision,
                findings = findings.Select(item => new { code = item.Code, severity = item.Reject ? "blocking" : "warning", message = item.Message }),
                review_context_policy_version = Wire.Text(body, "review_context_policy_version"),
                reviewed_at = DateTimeOffset.UtcNow,
            });
        });

        app.MapPost("/v1/semantic/predict-batch", async (HttpContext context) =>
        {
            var (body, _) = await Wire.ReadAsync(context);
            var labels = (body["required_labels"] as JsonArray ?? []).Select(item => item?.ToString() ?? "").ToArray();
            var predictions = (body["candidates"] as JsonArray ?? []).OfType<JsonObject>().Select(candidate => Predict(candidate, labels)).ToArray();
            return Wire.Json(new { model = "semantic-stand-in-v1", predictions });
        });
    }

    /// <summary>
    /// Category from keywords at the start of words of the tag, comment and context; direction
    /// from the address; the confidence grows with agreeing evidence and drops with conflicting
    /// categories.
    /// </summary>
    private static object Predict(JsonObject candidate, string[] labels)
    {
        var tag = Wire.Text(candidate, "tag") ?? "";
        var raw = $"{tag} {Wire.Text(candidate, "comment")} {Wire.Text(candidate, "context")}";
        var text = raw.ToLowerInvariant();
        // A word starts after a non-letter (such as '_'), at a lower-to-upper case change, or at any
        // uncased letter, since Chinese text does not mark its word boundaries.
        var starts = Enumerable.Range(0, raw.Length).Where(index => index == 0 || !char.IsLetter(raw[index - 1])
            || char.IsLower(raw[index - 1]) && char.IsUpper(raw[index])
            || char.GetUnicodeCategory(raw[index]) == System.Globalization.UnicodeCategory.OtherLetter).ToArray();
        bool Matches(string keyword) => starts.Any(index => text.AsSpan(index).StartsWith(keyword, StringComparison.Ordinal));
        var address = Wire.Text(candidate, "address")?.Trim().ToUpperInvariant();
        var hits = Categories.Select(item => (item.Category, Matched: item.Keywords.Where(Matches).ToArray()))
            .Where(item => item.Matched.Length > 0).OrderByDescending(item => item.Matched.Length).ToArray();
        var category = hits.Length > 0 ? hits[0].Category : "unknown";
        var direction = address switch
        {
            null or "" => null,
            _ when address.StartsWith("%Q", StringComparison.Ordinal) => "output",
            _ when address.StartsWith("%I", StringComparison.Ordinal) => "input",
            _ => "memory",
        };
        var evidence = hits.SelectMany(item => item.Matched.Select(word => $"'{tag}' matches {item.Category} keyword '{word}'")).ToList();
        if (direction is not null) evidence.Add($"address {address} is a process {direction}");
        if (Wire.Text(candidate, "data_type") is { } dataType) evidence.Add($"data type {dataType}");
        var confidence = hits.Length == 0
            ? 0.2
            : Math.Min(0.95, 0.4 + 0.2 * hits[0].Matched.Length + (direction is null ? 0 : 0.1) + (string.IsNullOrWhiteSpace(Wire.Text(candidate, "comment")) ? 0 : 0.1)) - 0.15 * (hits.Length - 1);
        var risk = direction switch
        {
            "output" when category is "motor" or "valve" or "pump" or "command" => "high",
            "output" or null => "medium",
            _ => "low",
        };
        return new
        {
            candidate_id = Wire.Text(candidate, "candidate_id"),
            tag,
            category,
            confidence = Math.Round(Math.Max(confidence, 0.05), 2),
            risk_level = risk,
            evidence,
            labels = labels.ToDictionary(label => label, label => label.Split('_')[0] == category),
            calibration = new { conflicting_categories = hits.Skip(1).Select(item => item.Category).ToArray() },
            auto_execution_allowed = confidence >= 0.9 && risk == "low" && hits.Length == 1,
        };
    }
}
