using System.Text.Json;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// One SSE event. Its data must be a JSON object
/// <c>{event_id, event_seq, event_type, task_id, request_id, response_id, cloud_state_version,
/// context_version, payload}</c>; missing fields read as null or 0. A named SSE <c>event:</c> wins
/// over event_type, and event_seq falls back to the SSE <c>id:</c>. The document is disposed here;
/// Payload is a detached copy (the whole data object when there is no payload field).
/// </summary>
public sealed record ModelStreamEvent
{
    public ModelStreamEvent(string? id, string eventName, JsonDocument data)
    {
        using (data)
        {
            var root = data.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException($"SSE event {eventName} data is not a JSON object.");
            }
            EventId = Text(root, "event_id") ?? id;
            EventType = eventName != "message" ? eventName : Text(root, "event_type") ?? eventName;
            EventSequence = Number(root, "event_seq") ?? (long.TryParse(id, out var sequence) ? sequence : 0);
            TaskId = Text(root, "task_id");
            RequestId = Text(root, "request_id");
            ResponseId = Text(root, "response_id");
            CloudStateVersion = Number(root, "cloud_state_version") ?? 0;
            ContextVersion = (int)(Number(root, "context_version") ?? 0);
            Payload = (root.TryGetProperty("payload", out var payload) ? payload : root).Clone();
        }
    }

    public string? EventId { get; }
    public string EventType { get; }
    public long EventSequence { get; }
    public string? TaskId { get; }
    public string? RequestId { get; }
    public string? ResponseId { get; }
    public long CloudStateVersion { get; }
    public int ContextVersion { get; }
    public JsonElement Payload { get; }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static long? Number(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : null;
}
