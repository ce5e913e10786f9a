using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// POST /v1/tasks body that starts a native Cloud agent task. ModelRequest is the Client's model
/// request object (goal, context, tools, client_capabilities, idempotency_key) sent unchanged; the
/// identity fields are stamped at the top level beside task_id.
/// </summary>
public sealed record CreateModelTaskRequest(
    [property: JsonPropertyName("task_id")] string TaskId,
    [property: JsonPropertyName("model_request")] JsonElement ModelRequest);
