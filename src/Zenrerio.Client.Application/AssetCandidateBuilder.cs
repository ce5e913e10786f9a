using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

/// <summary>
/// Builds the local manifest of an asset candidate: a de-identification scan of the source plus
/// hashes binding it to its source and successful compile report. Nothing here uploads anything.
/// </summary>
public static partial class AssetCandidateBuilder
{
    public static LocalAssetCandidateManifest Build(AssetCandidateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.CandidateId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.AssetType);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.PlcFamily);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.UserConsentId);
        ArgumentNullException.ThrowIfNull(request.SourceContent);
        if (!request.CompileReport.CompileSuccess)
        {
            throw new InvalidOperationException("An asset candidate requires a successful Compile Report.");
        }

        var findings = Scan(request.SourceContent, request.ForbiddenIdentifiers);
        var manifest = new LocalAssetCandidateManifest
        {
            CandidateId = request.CandidateId,
            AssetType = request.AssetType,
            SourceHash = "sha256:" + Convert.ToHexString(SHA256.HashData(request.SourceContent)).ToLowerInvariant(),
            TiaRuntime = request.Runtime,
            PlcFamily = request.PlcFamily,
            CompileReportId = request.CompileReport.CompileReportId,
            CompileReportHash = request.CompileReport.ReportHash,
            DeidentificationPassed = findings.All(item => item.Severity != "BLOCKING"),
            UserConsentId = request.UserConsentId,
            Findings = findings,
            CreatedAt = request.CreatedAt.ToUniversalTime(),
            ManifestHash = string.Empty,
            SourceRelativePath = request.SourceRelativePath,
            ObjectUri = request.ObjectUri
        };
        return manifest with { ManifestHash = Hash(manifest) };
    }

    /// <summary>
    /// The hash covers every field except manifest_hash, so any later edit of a stored manifest,
    /// such as flipping deidentification_passed, fails here.
    /// </summary>
    public static bool VerifyManifest(LocalAssetCandidateManifest manifest) =>
        manifest is not null
        && manifest.Findings is not null
        && manifest.DeidentificationPassed == manifest.Findings.All(item => item.Severity != "BLOCKING")
        && string.Equals(manifest.ManifestHash, Hash(manifest), StringComparison.Ordinal);

    /// <summary>
    /// The object URI goes verbatim into the package sent to the cloud, so only an absolute URI
    /// that is not a local file, data or inline payload passes.
    /// </summary>
    public static void ValidateObjectUri(string? objectUri)
    {
        if (string.IsNullOrWhiteSpace(objectUri)
            || objectUri.Length > 2048
            || !Uri.TryCreate(objectUri, UriKind.Absolute, out var parsed)
            || parsed.Scheme is "file" or "data" or "inline"
            || !string.IsNullOrEmpty(parsed.UserInfo))
        {
            throw new InvalidDataException("Asset candidate object URI must be an absolute Cloud object reference.");
        }
    }

    private static string Hash(LocalAssetCandidateManifest manifest) =>
        ZenrerioJson.CanonicalSha256(manifest, "manifest_hash");

    /// <summary>
    /// Every forbidden identifier (project, tenant, project file name), network address, mail
    /// address or credential assignment blocks the candidate; the location is the 1-based line.
    /// </summary>
    private static IReadOnlyList<AssetCheckFinding> Scan(byte[] content, IReadOnlyList<string> forbiddenIdentifiers)
    {
        var findings = new List<AssetCheckFinding>();
        string text;
        try
        {
            text = new UTF8Encoding(false, true).GetString(content);
        }
        catch (DecoderFallbackException)
        {
            return [new AssetCheckFinding("SOURCE_NOT_UTF8", "BLOCKING", "file", "Source is not valid UTF-8 text and cannot be scanned.")];
        }

        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            var location = $"line {index + 1}";
            foreach (var identifier in forbiddenIdentifiers.Where(item => !string.IsNullOrWhiteSpace(item)))
            {
                if (line.Contains(identifier, StringComparison.OrdinalIgnoreCase))
                {
                    findings.Add(new AssetCheckFinding("FORBIDDEN_IDENTIFIER", "BLOCKING", location, "Source contains a project or tenant identifier."));
                }
            }
            if (IpAddressRegex().IsMatch(line))
                findings.Add(new AssetCheckFinding("NETWORK_ADDRESS", "BLOCKING", location, "Source contains an IP address."));
            if (MailAddressRegex().IsMatch(line))
                findings.Add(new AssetCheckFinding("MAIL_ADDRESS", "BLOCKING", location, "Source contains a mail address."));
            if (CredentialRegex().IsMatch(line))
                findings.Add(new AssetCheckFinding("CREDENTIAL", "BLOCKING", location, "Source assigns a password, secret or token."));
        }
        return findings;
    }

    [GeneratedRegex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.CultureInvariant)]
    private static partial Regex IpAddressRegex();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex MailAddressRegex();

    [GeneratedRegex(@"\b(?:password|passwd|pwd|secret|token|api_?key)\b\s*:?=\s*\S", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CredentialRegex();
}
