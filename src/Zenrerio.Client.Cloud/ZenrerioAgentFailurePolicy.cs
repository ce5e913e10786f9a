/*
 * Turns failures from Cloud agent requests and local tool calls into fixed, localized user-facing
 * messages, so exception text is not shown to the user. Describe chooses a message from the
 * exception type and, for Cloud errors, the HTTP status. NormalizeToolErrorCode reduces any error
 * code to a short ASCII token or a caller-supplied fallback. DescribeToolFailure maps such a code
 * to a message, first by exact match and then by prefix.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Zenrerio.Client.Cloud;

public static class ZenrerioAgentFailurePolicy
{
    /// <summary>
    /// Order matters: the timeout and gateway statuses must be matched before the bare
    /// ZenrerioCloudException case, or they would be reported as a rejection instead of a retryable
    /// outage.
    /// </summary>
    public static string Describe(Exception exception) => exception switch
    {
        ZenrerioCloudException { StatusCode: HttpStatusCode.RequestTimeout or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout } =>
            "Cloud 模型服务暂时不可用，Agent 本轮未完成。请稍后重试或检查 Cloud 模型供应商状态。",
        ZenrerioCloudException =>
            "Cloud Agent 请求被拒绝，本轮未完成。请检查鉴权、工程身份和 Cloud 日志。",
        HttpRequestException =>
            "无法连接到 Cloud Agent 服务，本轮未完成。请检查网络和 Cloud Endpoint。",
        InvalidDataException =>
            "Cloud Agent 返回了无效数据，本轮未完成。请联系管理员检查服务版本。",
        _ => "Agent 本轮未完成。请查看诊断信息后重试。"
    };

    /// <summary>
    /// Example: "TIA_TIMEOUT" is returned unchanged. "tia timeout" contains a space, so the
    /// fallback is returned instead. Null, blank and codes of 65 or more characters also yield the
    /// fallback.
    /// </summary>
    public static string NormalizeToolErrorCode(string? errorCode, string fallback)
    {
        // The fallback is returned whenever the code is rejected, so a blank fallback throws
        // ArgumentException up front.
        ArgumentException.ThrowIfNullOrWhiteSpace(fallback);
        return string.IsNullOrWhiteSpace(errorCode) ||
               errorCode.Length > 64 ||
               errorCode.Any(static character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '_'))
            ? fallback
            : errorCode;
    }

    /// <summary>
    /// Exact codes are tested before the prefix arms, so "WORKER_CALL_FAILED" gets its own message
    /// rather than the general WORKER_ one. Any code matching nothing gets the generic message.
    /// </summary>
    public static string DescribeToolFailure(string errorCode) => errorCode switch
    {
        "PROJECT_FILE_CHANGED" => "工程文件或清单在读取期间发生变化；Client 已丢弃本次结果。",
        "TOOL_PROJECT_BINDING_MISMATCH" => "Tool Call 与当前 Client 工程绑定不一致。",
        "WORKER_CALL_FAILED" => "无法完成本地 TIA Worker 调用；请检查 Worker 和 TIA Runtime 状态。",
        _ when errorCode.StartsWith("TIA_", StringComparison.Ordinal) =>
            "TIA 只读工具未完成；请根据错误代码检查本地 Runtime 和工程状态。",
        _ when errorCode.StartsWith("WORKER_", StringComparison.Ordinal) =>
            "本地 Worker 未完成该工具调用；请根据错误代码检查 Worker 状态。",
        _ => "Client 未完成该只读工具调用；原始本地异常未发送到模型。"
    };
}
