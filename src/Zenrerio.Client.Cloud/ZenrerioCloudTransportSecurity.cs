using System.Text.RegularExpressions;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Engineering data (project context, files, TIA reads, tool results, artifacts, reports) leaves
/// the Client only over HTTPS; a plain HTTP endpoint still serves non-engineering chat.
/// </summary>
public static partial class ZenrerioCloudTransportSecurity
{
    /// <summary>
    /// Tools whose results carry no project data and may therefore run over plain HTTP; every
    /// other tool, including unknown ones, needs an encrypted endpoint.
    /// </summary>
    private static readonly HashSet<string> PlainTransportTools = new(StringComparer.Ordinal)
    {
        "local.workspace.progress",
        "cloud.project.overview",
    };

    public static bool CanTransmitEngineeringData(Uri? endpoint) =>
        endpoint is { IsAbsoluteUri: true } && endpoint.Scheme == Uri.UriSchemeHttps;

    public static bool CanTransmitEngineeringData(HttpClient httpClient) =>
        CanTransmitEngineeringData(httpClient.BaseAddress);

    /// <summary>Throws before anything is sent when the endpoint is not HTTPS.</summary>
    public static void RequireEncryptedEngineeringTransport(Uri? endpoint, string dataKind)
    {
        if (!CanTransmitEngineeringData(endpoint))
        {
            throw new InvalidOperationException($"当前 Cloud Endpoint 不是 HTTPS，不能发送 {dataKind}。");
        }
    }

    /// <summary>
    /// Over plain HTTP a user message may not carry pasted engineering code: a fenced block or a
    /// PLC block declaration is refused. Over HTTPS every non-blank message passes.
    /// </summary>
    public static void RequireSafeUserMessage(Uri? endpoint, string userMessage)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userMessage);
        if (!CanTransmitEngineeringData(endpoint)
            && (userMessage.Contains("```", StringComparison.Ordinal) || EngineeringSourceRegex().IsMatch(userMessage)))
        {
            throw new InvalidOperationException("当前 Cloud Endpoint 不是 HTTPS，不能发送包含工程代码的消息。请切换 HTTPS。");
        }
    }

    public static bool RequiresEncryptedEngineeringAgentTool(string tool) => !PlainTransportTools.Contains(tool);

    /// <summary>
    /// Returns the trimmed token; a blank token, one with white space or control characters
    /// inside, or one longer than 16 KiB is refused, so it can never break the Authorization header.
    /// </summary>
    public static string ValidateBearerToken(string value, string label)
    {
        var token = value?.Trim();
        if (string.IsNullOrEmpty(token) || token.Length > 16 * 1024
            || token.Any(static character => char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            throw new ArgumentException($"{label} is empty or not a valid bearer token.", nameof(value));
        }
        return token;
    }

    [GeneratedRegex("(?im)^\\s*(FUNCTION_BLOCK|FUNCTION|ORGANIZATION_BLOCK|DATA_BLOCK)\\s+\\S", RegexOptions.CultureInvariant)]
    private static partial Regex EngineeringSourceRegex();
}
