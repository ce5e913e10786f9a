/*
 * Carries a failed call's HTTP status, service error code and raw body for outbox delivery
 * handling.
 */
using System.Net;
using Zenrerio.Client.Application;

namespace Zenrerio.Client.Cloud;

public sealed class ZenrerioCloudException : Exception, IOutboxDeliveryFailure
{
    public ZenrerioCloudException(HttpStatusCode statusCode, string? code, string message, string? responseBody = null)
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
        ResponseBody = responseBody;
    }

    public HttpStatusCode StatusCode { get; }

    public string? Code { get; }

    public string? ResponseBody { get; }

    /// <summary>
    /// Only 408, 429, 500, 502, 503 and 504 are retryable; 501 and every other status are not.
    /// </summary>
    public bool Retryable => StatusCode is HttpStatusCode.RequestTimeout
        or HttpStatusCode.TooManyRequests
        or HttpStatusCode.InternalServerError
        or HttpStatusCode.BadGateway
        or HttpStatusCode.ServiceUnavailable
        or HttpStatusCode.GatewayTimeout;

    string? IOutboxDeliveryFailure.ErrorCode => Code;
}
