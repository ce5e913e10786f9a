/*
 * Round-trips a record through ProtectedLocalJsonStore with an AES-GCM protector under a random
 * 32-byte key. A read succeeds only when the key, the store's purpose string and the binding
 * string all match those used on write. A file holding plain JSON is refused unless the caller
 * passes allowLegacyPlaintext, and such a read is then flagged as legacy.
 */
using System.Security.Cryptography;
using System.Text;
using Zenrerio.Client.Application;
using Zenrerio.Client.Security;

namespace Zenrerio.Application.Tests;

public sealed class ProtectedJsonStoreTests : IDisposable
{
    /// <summary>
    /// The legacy file below uses the snake_case names task_id, session_protocol and turn for these
    /// properties, which is how they are read back.
    /// </summary>
    private sealed record Checkpoint(string TaskId, string SessionProtocol, int Turn);

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory, which
    /// Dispose deletes with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zenrerio-protected-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Written and read as ClientRuntime keeps cloud agent checkpoints: the binding is file name plus task id.</summary>
    [Fact]
    public void RoundTripsAndRefusesAnotherBinding()
    {
        using var protector = new AesGcmPayloadProtector(RandomNumberGenerator.GetBytes(32));
        var store = new ProtectedLocalJsonStore(protector, "cloud-agent-checkpoint");
        var path = Path.Combine(_dir, "checkpoints", "task_1.json");
        var checkpoint = new Checkpoint("task_1", "native", 3);

        store.Write(path, "task_1.json:task_1", checkpoint);
        var read = store.Read<Checkpoint>(path, "task_1.json:task_1", allowLegacyPlaintext: true);

        Assert.Equal(checkpoint, read.Value);
        Assert.False(read.WasLegacyPlaintext);
        // The value "native" must not appear in the written bytes, so the file is not plain JSON.
        Assert.DoesNotContain("native", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        // Only the target file is left in the checkpoints directory after Write, which shows Write
        // created the missing directory.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        // Three separate mismatches must each fail decryption: another binding string, another
        // purpose string and another key.
        Assert.ThrowsAny<CryptographicException>(() => store.Read<Checkpoint>(path, "task_1.json:task_2"));
        Assert.ThrowsAny<CryptographicException>(() => new ProtectedLocalJsonStore(protector, "other-purpose").Read<Checkpoint>(path, "task_1.json:task_1"));
        using (var otherKey = new AesGcmPayloadProtector(RandomNumberGenerator.GetBytes(32)))
        {
            Assert.ThrowsAny<CryptographicException>(() => new ProtectedLocalJsonStore(otherKey, "cloud-agent-checkpoint").Read<Checkpoint>(path, "task_1.json:task_1"));
        }

        // The protected file is overwritten with plain JSON to act as a pre-encryption checkpoint.
        File.WriteAllText(path, """{"task_id":"task_1","session_protocol":"legacy","turn":1}""");
        Assert.Throws<InvalidDataException>(() => store.Read<Checkpoint>(path, "task_1.json:task_1"));
        var legacy = store.Read<Checkpoint>(path, "task_1.json:task_1", allowLegacyPlaintext: true);
        Assert.True(legacy.WasLegacyPlaintext);
        Assert.Equal("legacy", legacy.Value.SessionProtocol);
    }
}
