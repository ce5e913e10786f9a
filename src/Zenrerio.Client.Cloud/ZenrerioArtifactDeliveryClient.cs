/*
 * Moves artifact bytes to and from Cloud storage. An upload checks the local bytes, opens a
 * session through the control API, PUTs the bytes straight to the session's upload URL, and then
 * finalizes with the expected hash. A download needs a Finalized record and a ticket. It caps the
 * read size and re-checks size and SHA-256 before returning the bytes. Both paths run the
 * transport check before content moves. The remaining methods wrap ZenrerioCloudHttp calls, with
 * artifact ids escaped into the route.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Transfers encrypted engineering artifacts without sending source contents to Cloud control APIs.
/// </summary>
public sealed class ZenrerioArtifactDeliveryClient(ZenrerioCloudClient client)
{
    private ZenrerioCloudClient Client { get; } = client;
    /// <summary>
    /// 256 MiB, which is 268,435,456 bytes; applied even when a record declares a larger size.
    /// </summary>
    private const long MaxDownloadBytes = 256L * 1024 * 1024;

    public async Task<ArtifactUploadSessionResponse> CreateAndUploadAsync(
        ArtifactUploadSessionRequest request,
        ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken = default)
    {
        // Runs before content validation and session creation, so no session is requested until
        // this check returns.
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            Client.HttpClient.BaseAddress,
            "engineering artifact content");
        // Local bytes are checked against the declared size and hash first, so a mismatch throws
        // before any request is made.
        ValidateContent(request.ExpectedContentHash, request.ExpectedSizeBytes, content.Span);
        var session = await CreateUploadSessionAsync(request, cancellationToken);
        // The upload URL is supplied by the server and may name a different host than the base
        // address, so it is checked separately. A relative URL throws in the Uri constructor.
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            new Uri(session.UploadUrl, UriKind.Absolute),
            "engineering artifact upload");
        using var upload = new HttpRequestMessage(HttpMethod.Put, session.UploadUrl)
        {
            Content = new ByteArrayContent(content.ToArray())
        };
        // A malformed content type throws FormatException here, after the session already exists
        // on the server.
        upload.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);

        // The absolute upload URL overrides the client's base address. Only the status code is
        // used, so the body is not buffered.
        using var response = await Client.HttpClient.SendAsync(
            upload,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // A failed PUT throws here, leaving the session unfinalized.
        response.EnsureSuccessStatusCode();
        return session;
    }

    public async Task<DeliveredArtifactRecord> UploadAndFinalizeAsync(
        ArtifactUploadSessionRequest request,
        ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken = default)
    {
        // Finalize runs only after the PUT succeeds, and it sends the same expected hash the
        // upload was validated against.
        var session = await CreateAndUploadAsync(request, content, cancellationToken);
        return await FinalizeArtifactAsync(
            session.Artifact.ArtifactId,
            new ArtifactFinalizeRequest(request.ExpectedContentHash),
            cancellationToken);
    }

    public Task<ArtifactUploadSessionResponse> CreateUploadSessionAsync(
        ArtifactUploadSessionRequest request,
        CancellationToken cancellationToken = default) =>
        ZenrerioCloudHttp.PostIdentityAsync<ArtifactUploadSessionRequest, ArtifactUploadSessionResponse>(
            Client,
            "/v1/artifacts/upload-sessions",
            request,
            cancellationToken);

    public Task<DeliveredArtifactRecord> FinalizeArtifactAsync(
        string artifactId,
        ArtifactFinalizeRequest request,
        CancellationToken cancellationToken = default) =>
        ZenrerioCloudHttp.PostIdentityAsync<ArtifactFinalizeRequest, DeliveredArtifactRecord>(
            Client,
            $"/v1/artifacts/{Escape(artifactId)}/finalize",
            request,
            cancellationToken);

    public Task<DeliveredArtifactRecord> GetArtifactAsync(
        string artifactId,
        CancellationToken cancellationToken = default) =>
        ZenrerioCloudHttp.GetAsync<DeliveredArtifactRecord>(
            Client,
            $"/v1/artifacts/{Escape(artifactId)}",
            cancellationToken);

    public Task<ArtifactDownloadTicket> CreateDownloadTicketAsync(
        string artifactId,
        ArtifactDownloadTicketRequest request,
        CancellationToken cancellationToken = default) =>
        ZenrerioCloudHttp.PostIdentityAsync<ArtifactDownloadTicketRequest, ArtifactDownloadTicket>(
            Client,
            $"/v1/artifacts/{Escape(artifactId)}/download-tickets",
            request,
            cancellationToken);

    public async Task<byte[]> DownloadArtifactAsync(
        string ticketId,
        DeliveredArtifactRecord expectedArtifact,
        CancellationToken cancellationToken = default)
    {
        ZenrerioCloudTransportSecurity.RequireEncryptedEngineeringTransport(
            Client.HttpClient.BaseAddress,
            "engineering artifact content");
        // Validation of the transport and of the record comes before the status test and the
        // download.
        ArgumentNullException.ThrowIfNull(expectedArtifact);
        // Only artifacts already marked Finalized are fetched. Any other status fails before a
        // network call.
        if (expectedArtifact.Status != ArtifactDeliveryStatus.Finalized)
        {
            throw new InvalidOperationException($"Artifact {expectedArtifact.ArtifactId} is not available for download.");
        }
        // The limit passed is the smaller of the record's size and the cap. A 10,000-byte artifact
        // gets 10,000; a record declaring 300 MiB gets 268,435,456.
        var content = await ZenrerioCloudHttp.GetBytesAsync(
            Client,
            $"/v1/artifacts/download/{Escape(ticketId)}",
            cancellationToken,
            Math.Min(expectedArtifact.SizeBytes, MaxDownloadBytes));
        // The downloaded bytes are held to the record's size and hash before they are returned.
        ValidateDownloadedContent(expectedArtifact, content);
        return content;
    }

    public Task<ArtifactDeleteResponse> DeleteArtifactAsync(
        string artifactId,
        CancellationToken cancellationToken = default) =>
        ZenrerioCloudHttp.DeleteAsync<ArtifactDeleteResponse>(
            Client,
            $"/v1/artifacts/{Escape(artifactId)}",
            cancellationToken);

    /// <summary>
    /// Blank ids throw before a route is built. Escaping stops characters such as '/' or '?' in an
    /// id from changing the path.
    /// </summary>
    private static string Escape(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return Uri.EscapeDataString(value);
    }

    public static void ValidateDownloadedContent(DeliveredArtifactRecord artifact, ReadOnlySpan<byte> content)
    {
        ValidateContent(artifact.ContentHash, artifact.SizeBytes, content);
    }

    /// <summary>
    /// Size is compared before hashing. The computed form is "sha256:" followed by 64 lowercase hex
    /// digits. FixedTimeEquals returns false for inputs of different length or different bytes, so
    /// an unprefixed or uppercase expected hash fails.
    /// </summary>
    private static void ValidateContent(string expectedHash, long expectedSize, ReadOnlySpan<byte> content)
    {
        if (content.Length != expectedSize)
        {
            throw new InvalidDataException($"Artifact size {content.Length} does not match expected size {expectedSize}.");
        }
        var actualHash = "sha256:" + Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        if (!CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(actualHash),
            Encoding.ASCII.GetBytes(expectedHash)))
        {
            throw new InvalidDataException("Artifact content hash does not match the delivery contract.");
        }
    }
}
