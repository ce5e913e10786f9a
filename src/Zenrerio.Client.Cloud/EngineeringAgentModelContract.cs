/*
 * Immutable records for the data exchanged with a cloud model endpoint: the prompt, the model's
 * reply, the tool calls it carries, and tool results keyed to those calls by ToolCallId.
 */
#nullable enable

using System.Collections.Generic;
using System.Text.Json;

namespace Zenrerio.Client.Cloud
{
    /// <summary>
    /// Arguments stay as raw JsonElement values by name, so each consumer reads its own types.
    /// </summary>
    public sealed record EngineeringAgentToolCall(
        string ToolCallId,
        string Tool,
        IReadOnlyDictionary<string, JsonElement> Arguments);

    /// <summary>
    /// ErrorCode and ErrorMessage default to null, so a successful result needs only four values.
    /// </summary>
    public sealed record EngineeringAgentToolResult(
        string ToolCallId,
        string Tool,
        bool Success,
        JsonElement Result,
        string? ErrorCode = null,
        string? ErrorMessage = null);

    /// <summary>
    /// SelectedContext and AvailableTools are typed as object, so any serializable shape fits.
    /// </summary>
    public sealed record EngineeringAgentPrompt(
        int ContextVersion,
        string UserMessage,
        IReadOnlyList<EngineeringAgentConversationTurn> Conversation,
        object SelectedContext,
        IReadOnlyList<object> AvailableTools,
        IReadOnlyDictionary<string, object> ClientCapabilities,
        string IdempotencyKey);

    public sealed record EngineeringAgentCloudResponse(
        EngineeringAgentModelResponse Response,
        bool LegacyContractUsed);

    /// <summary>One conversation turn on the wire: {"role": "user"|"assistant", "content": "..."}.</summary>
    public sealed record EngineeringAgentConversationTurn(string Role, string Content);

    /// <summary>
    /// The POST /v1/model/responses reply: {message, tool_calls:[{tool_call_id, tool, arguments}],
    /// response_id, event_sequence, summary:{provider, model}}. Missing fields read as empty.
    /// </summary>
    public sealed record EngineeringAgentModelResponse
    {
        public string Message { get; init; } = string.Empty;

        /// <summary>
        /// The collection expression makes the default an empty list rather than null.
        /// </summary>
        public IReadOnlyList<EngineeringAgentToolCall> ToolCalls { get; init; } = [];

        public string? ResponseId { get; init; }

        public long EventSequence { get; init; }

        /// <summary>
        /// An unset JsonElement has ValueKind Undefined, so check the kind before reading it.
        /// </summary>
        public JsonElement Summary { get; init; }
    }
}
