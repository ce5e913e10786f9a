namespace Zenrerio.Client.Application;

/// <summary>
/// Delivery was put off rather than refused: the message stays in the outbox for a later attempt.
/// </summary>
public sealed class OutboxDeliveryDeferredException(string errorCode, string message) : Exception(message), IOutboxDeliveryFailure
{
    public bool Retryable => true;

    public string ErrorCode { get; } = errorCode;
}
