/*
 * Delivers outbox messages of type PLAN_EVENT to Zenrerio Cloud by posting each one to its plan's
 * execution-events endpoint. SendAsync rejects any other message type, then defers delivery unless
 * the client's base address passes the encryption check. Only after that does it deserialize and
 * validate the payload and post it. A non-success status throws, so a failed post reaches the
 * caller as an exception.
 */
using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

public sealed class PlanEventOutboxTransport : IOutboxTransport
{
    private readonly ZenrerioCloudClient _cloudClient;

    public PlanEventOutboxTransport(ZenrerioCloudClient cloudClient)
    {
        _cloudClient = cloudClient;
    }

    public async Task SendAsync(
        OutboxMessage message,
        CancellationToken cancellationToken)
    {
        if (message.MessageType != "PLAN_EVENT")
        {
            throw new InvalidOperationException(
                $"Unsupported Outbox message type {message.MessageType}.");
        }
        // This check runs before the payload is read, so an unencrypted endpoint defers the
        // message even when its content would not parse.
        ZenrerioOutboxTransportSecurity.RequireEncrypted(
            _cloudClient.HttpClient.BaseAddress,
            "durable Plan Events");
        // A payload that deserializes to null, such as the JSON literal null, is treated as an
        // error instead of being sent.
        var planEvent = JsonSerializer.Deserialize<PlanEvent>(
                message.PayloadJson,
                ZenrerioJson.SerializerOptions)
            ?? throw new JsonException("Plan Event Outbox payload is empty.");
        planEvent.Validate();

        // The plan id is escaped so characters such as '/' or '?' in it cannot change the request
        // path.
        var request = _cloudClient.CreateRequest(
            HttpMethod.Post,
            $"/v1/plans/{Uri.EscapeDataString(planEvent.PlanId)}/execution-events");
        request.Content = System.Net.Http.Json.JsonContent.Create(
            planEvent,
            options: ZenrerioJson.SerializerOptions);
        using var response = await _cloudClient.HttpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}
