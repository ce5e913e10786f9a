/*
 * Converts plaintext to protected bytes and back, both directions taking associated data.
 */
namespace Zenrerio.Client.Application;

public interface ILocalPayloadProtector
{
    byte[] Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData);

    byte[] Unprotect(ReadOnlySpan<byte> protectedPayload, ReadOnlySpan<byte> associatedData);
}
