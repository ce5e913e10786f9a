/*
 * Holds the protocol version strings; V1 is the only one defined.
 */
namespace Zenrerio.Client.WorkerProtocol;

public static class WorkerProtocolVersions
{
    public const string V1 = "zenrerio.tiaworker/v1";
}
