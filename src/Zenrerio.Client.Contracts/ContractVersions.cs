/*
 * Holds constant version identifiers for the engineering contract and the canonical JSON format.
 */
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

public static class ContractVersions
{
    public const string EngineeringV1 = "zenrerio.engineering/v1";
    public const string CanonicalJsonV1 = "zenrerio-canonical-json/v1";
}
