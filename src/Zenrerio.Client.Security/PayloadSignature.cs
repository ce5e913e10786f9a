/*
 * Carries a signature's algorithm, key identifier and value together as one immutable record.
 */
namespace Zenrerio.Client.Security;

public sealed record PayloadSignature(string Algorithm, string KeyId, string Value);
