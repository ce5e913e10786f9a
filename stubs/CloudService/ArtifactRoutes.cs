// Stands in for the Zenrerio cloud artifact store: upload sessions, upload, finalize, read, download
// tickets, download and delete. Bytes are kept in memory by their SHA-256 content hash and every
// record and download is checked against that hash.
using System.Security.Cryptography;
using Zenrerio.Client.Contracts;

namespace Zenrerio.CloudService;

public static class ArtifactRoutes
{
    public static void Map(WebApplication app, CloudState state)
    {
        app.MapPost("/v1/artifacts/upload-sessions", async (HttpContext context) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var request = Wire.As<ArtifactUploadSessionRequest>(body);
            if (!IsSha256(request.ExpectedContentHash) || request.ExpectedSizeBytes < 0)
                throw new CloudError(422, "ARTIFACT_CONTRACT_INVALID", "expected_content_hash must be sha256:<64 lowercase hex> and the size non-negative.");
            var now = DateTimeOffset.UtcNow;
            var artifactId = request.ArtifactId ?? Wire.Id("artifact", caller.TenantId, caller.ProjectId, caller.TaskId, request.ExpectedContentHash);
            lock (state)
            {
                if (state.Artifacts.TryGetValue(artifactId, out var existing) && existing.Value.Record.Status != ArtifactDeliveryStatus.DELETED
                    && (existing.TenantId != caller.TenantId || existing.Value.Record.ContentHash != request.ExpectedContentHash))
                    throw new CloudError(409, "ARTIFACT_EXISTS", $"Artifact {artifactId} already holds other content.");
            }
            var record = new DeliveredArtifactRecord
            {
                ArtifactId = artifactId,
                ArtifactVersion = request.ArtifactVersion ?? "1.0.0",
                TenantId = caller.TenantId,
                ProjectId = caller.ProjectId,
                TaskId = caller.TaskId,
                DeviceId = caller.DeviceId,
                ArtifactType = request.ArtifactType,
                SchemaVersion = request.SchemaVersion,
                ContentHash = request.ExpectedContentHash,
                SizeBytes = request.ExpectedSizeBytes,
                ContentType = request.ContentType ?? "application/octet-stream",
                StorageScope = request.StorageScope,
                ObjectName = "objects/" + request.ExpectedContentHash["sha256:".Length..],
                Status = ArtifactDeliveryStatus.PENDING_UPLOAD,
                Binding = request.Binding,
                CreatedAt = now,
                ExpiresAt = now.AddSeconds(Math.Clamp(request.ExpiresInSeconds, 60, 86400)),
            };
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            state.Put(state.Artifacts, caller, artifactId, new StoredArtifact(record, token, false));
            return Wire.Json(new ArtifactUploadSessionResponse
            {
                Artifact = record,
                UploadUrl = $"{context.Request.Scheme}://{context.Request.Host}/v1/artifacts/{Uri.EscapeDataString(artifactId)}/content/{token}",
                UploadExpiresAt = now.AddMinutes(15),
            });
        });

        // The upload URL itself authorizes the PUT, which carries no identity headers.
        app.MapPut("/v1/artifacts/{artifactId}/content/{token}", async (HttpContext context, string artifactId, string token) =>
        {
            Owned<StoredArtifact>? owned;
            lock (state) owned = state.Artifacts.GetValueOrDefault(artifactId);
            if (owned is null || owned.Value.UploadToken != token)
                throw new CloudError(404, "UPLOAD_SESSION_NOT_FOUND", "The upload URL is unknown.");
            if (owned.Value.Record.Status != ArtifactDeliveryStatus.PENDING_UPLOAD)
                throw new CloudError(409, "ARTIFACT_NOT_PENDING", $"Artifact {artifactId} is {owned.Value.Record.Status}.");
            using var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer, context.RequestAborted);
            var bytes = buffer.ToArray();
            var hash = "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (hash != owned.Value.Record.ContentHash || bytes.LongLength != owned.Value.Record.SizeBytes)
                throw new CloudError(422, "ARTIFACT_CONTENT_MISMATCH", "The uploaded bytes do not match the expected size and content hash.");
            lock (state)
            {
                state.Objects[hash] = bytes;
                state.Artifacts[artifactId] = owned with { Value = owned.Value with { Uploaded = true } };
            }
            return Results.NoContent();
        });

        app.MapPost("/v1/artifacts/{artifactId}/finalize", async (HttpContext context, string artifactId) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var request = Wire.As<ArtifactFinalizeRequest>(body);
            var stored = state.Find(state.Artifacts, caller, artifactId, "Artifact");
            if (request.ExpectedContentHash != stored.Record.ContentHash)
                throw new CloudError(409, "ARTIFACT_HASH_MISMATCH", "expected_content_hash is not the hash of this artifact.");
            if (stored.Record.Status == ArtifactDeliveryStatus.Finalized)
                return Wire.Json(stored.Record);
            if (!stored.Uploaded || stored.Record.Status != ArtifactDeliveryStatus.PENDING_UPLOAD)
                throw new CloudError(409, "ARTIFACT_NOT_UPLOADED", $"Artifact {artifactId} has no uploaded content.");
            var record = stored.Record with { Status = ArtifactDeliveryStatus.Finalized, FinalizedAt = DateTimeOffset.UtcNow };
            state.Put(state.Artifacts, caller, artifactId, stored with { Record = record });
            return Wire.Json(record);
        });

        app.MapGet("/v1/artifacts/{artifactId}", (HttpContext context, string artifactId) =>
            Wire.Json(state.Find(state.Artifacts, Wire.Caller(context), artifactId, "Artifact").Record));

        // A ticket is issued only when every expected_* value matches the stored record.
        app.MapPost("/v1/artifacts/{artifactId}/download-tickets", async (HttpContext context, string artifactId) =>
        {
            var (body, caller) = await Wire.ReadAsync(context);
            var request = Wire.As<ArtifactDownloadTicketRequest>(body);
            var record = state.Find(state.Artifacts, caller, artifactId, "Artifact").Record;
            var now = DateTimeOffset.UtcNow;
            if (record.Status != ArtifactDeliveryStatus.Finalized || record.ExpiresAt <= now)
                throw new CloudError(409, "ARTIFACT_NOT_AVAILABLE", $"Artifact {artifactId} is not available for download.");
            var mismatch = new (string Field, bool Same)[]
            {
                ("expected_content_hash", request.ExpectedContentHash == record.ContentHash),
                ("expected_schema_version", request.ExpectedSchemaVersion == record.SchemaVersion),
                ("expected_plan_hash", request.ExpectedPlanHash == record.Binding.PlanHash),
                ("expected_context_version", request.ExpectedContextVersion == record.Binding.ContextRef.ContextVersion),
                ("expected_project_fingerprint", request.ExpectedProjectFingerprint == record.Binding.ProjectFingerprint),
                ("expected_target", request.ExpectedTarget == record.Binding.Target),
                ("expected_tia_runtime", ZenrerioJson.CanonicalSha256(request.ExpectedTiaRuntime) == ZenrerioJson.CanonicalSha256(record.Binding.TiaRuntime)),
            }.Where(item => !item.Same).Select(item => item.Field).ToArray();
            if (mismatch.Length > 0)
                throw new CloudError(409, "ARTIFACT_BINDING_MISMATCH", "The artifact is not bound as expected: " + string.Join(", ", mismatch));
            var ticketId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var expiresAt = now.AddSeconds(Math.Clamp(request.ExpiresInSeconds, 30, 3600));
            lock (state) state.Tickets[ticketId] = (artifactId, caller.DeviceId, expiresAt);
            return Wire.Json(new ArtifactDownloadTicket
            {
                TicketId = ticketId,
                ArtifactId = artifactId,
                DeviceId = caller.DeviceId,
                DownloadUrl = $"{context.Request.Scheme}://{context.Request.Host}/v1/artifacts/download/{ticketId}",
                ExpiresAt = expiresAt,
            });
        });

        app.MapGet("/v1/artifacts/download/{ticketId}", (HttpContext context, string ticketId) =>
        {
            var caller = Wire.Caller(context);
            (string ArtifactId, string DeviceId, DateTimeOffset ExpiresAt) ticket;
            lock (state)
            {
                if (!state.Tickets.Remove(ticketId, out ticket) || ticket.DeviceId != caller.DeviceId || ticket.ExpiresAt <= DateTimeOffset.UtcNow)
                    throw new CloudError(404, "TICKET_NOT_FOUND", "The download ticket is unknown, used, expired or for another device.");
            }
            var record = state.Find(state.Artifacts, caller, ticket.ArtifactId, "Artifact").Record;
            byte[]? bytes;
            lock (state) bytes = state.Objects.GetValueOrDefault(record.ContentHash);
            return record.Status == ArtifactDeliveryStatus.Finalized && bytes is not null
                ? Results.Bytes(bytes, record.ContentType)
                : throw new CloudError(410, "ARTIFACT_GONE", $"Artifact {record.ArtifactId} content is no longer stored.");
        });

        app.MapDelete("/v1/artifacts/{artifactId}", (HttpContext context, string artifactId) =>
        {
            var caller = Wire.Caller(context);
            var stored = state.Find(state.Artifacts, caller, artifactId, "Artifact");
            var record = stored.Record.Status == ArtifactDeliveryStatus.DELETED
                ? stored.Record
                : stored.Record with { Status = ArtifactDeliveryStatus.DELETED, DeletedAt = DateTimeOffset.UtcNow };
            state.Put(state.Artifacts, caller, artifactId, stored with { Record = record });
            lock (state)
            {
                // Bytes go once no live record points at their hash.
                if (!state.Artifacts.Values.Any(item => item.Value.Record.ContentHash == record.ContentHash && item.Value.Record.Status != ArtifactDeliveryStatus.DELETED))
                    state.Objects.Remove(record.ContentHash);
            }
            return Wire.Json(new ArtifactDeleteResponse { ArtifactId = artifactId, Status = record.Status, DeletedAt = record.DeletedAt!.Value });
        });
    }

    private static bool IsSha256(string value) =>
        value.Length == 71 && value.StartsWith("sha256:", StringComparison.Ordinal) && value.AsSpan(7).IndexOfAnyExcept("0123456789abcdef") < 0;
}
