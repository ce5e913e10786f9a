/*
 * Gates outbox delivery on the cloud transport check, deferring the message instead of sending it
 * when transmission is not allowed.
 */
using Zenrerio.Client.Application;

namespace Zenrerio.Client.Cloud;

public static class ZenrerioOutboxTransportSecurity
{
    public static void RequireEncrypted(Uri? endpoint, string dataKind)
    {
        if (ZenrerioCloudTransportSecurity.CanTransmitEngineeringData(endpoint))
        {
            return;
        }
        // The message text names the data kind, e.g. 'Deferred durable Plan Events until Zenrerio
        // Cloud uses an encrypted endpoint.'
        throw new OutboxDeliveryDeferredException(
            "OUTBOX_TRANSPORT_NOT_READY",
            $"Deferred {dataKind} until Zenrerio Cloud uses an encrypted endpoint.");
    }
}
