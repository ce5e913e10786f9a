/*
 * Picks the cloud base URL from the environment variable, then from the configured value, then
 * from DefaultBaseUrl. It rejects anything other than an absolute http(s) URL with at most a /v1
 * path and reduces the result to scheme plus authority.
 */
namespace Zenrerio.Client.Cloud;

public static class ZenrerioCloudEndpoint
{
    public const string EnvironmentVariable = "ZENRERIO_CLOUD_BASE_URL";
    public const string DefaultBaseUrl = "http://203.0.113.10";

    public static string Resolve(string? configuredBaseUrl = null)
    {
        // A whitespace-only variable counts as unset. An empty configured string is not null, so
        // it reaches NormalizeBaseUrl and throws.
        var environmentValue = Environment.GetEnvironmentVariable(EnvironmentVariable);
        return NormalizeBaseUrl(
            string.IsNullOrWhiteSpace(environmentValue) ? configuredBaseUrl ?? DefaultBaseUrl : environmentValue);
    }

    public static string NormalizeBaseUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            throw new ArgumentException("Zenrerio Cloud Base URL must be an absolute HTTP(S) URL.", nameof(value));
        }

        if (!string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new ArgumentException(
                "Zenrerio Cloud Base URL must not contain credentials, a query, or a fragment.",
                nameof(value));
        }

        var apiPath = uri.AbsolutePath.TrimEnd('/');
        if (apiPath.Length > 0 && !string.Equals(apiPath, "/v1", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Zenrerio Cloud Base URL may only contain the optional /v1 API prefix.",
                nameof(value));
        }

        return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }
}
