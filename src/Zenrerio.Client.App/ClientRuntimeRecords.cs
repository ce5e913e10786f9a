/*
 * Declares immutable records that carry results and bindings through the client runtime. They hold
 * only their positional values, compare by value, and contain no logic or validation.
 */
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Domain;
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Zenrerio.Client.App;
/// <summary>
/// Recoverable defaults to false, so a result built without it counts as not recoverable.
/// </summary>
public sealed record EngineeringAgentTurnResult(string TaskId,string ConversationId,string Message,IReadOnlyList<EngineeringAgentToolTrace> ToolTraces,bool LegacyContractUsed,bool Recoverable=false);
public sealed record SemanticReviewResult(string Signal,string Category,double Confidence,string Risk,string Evidence,bool AutomaticExecutionAllowed,IReadOnlyList<string> Reasons);
/// <summary>
/// The JSON attributes fix the snake_case keys, so renaming a C# property leaves the serialized
/// names unchanged. Changing an attribute string changes the wire format.
/// </summary>
internal sealed record PlanBinding([property:JsonPropertyName("task_id")]string TaskId,[property:JsonPropertyName("context_id")]string ContextId,[property:JsonPropertyName("context_version")]int ContextVersion,[property:JsonPropertyName("context_hash")]string ContextHash,[property:JsonPropertyName("local_context_hash")]string LocalContextHash,[property:JsonPropertyName("manifest_id")]string ManifestId,[property:JsonPropertyName("manifest_hash")]string ManifestHash,[property:JsonPropertyName("resolution_id")]string ResolutionId,[property:JsonPropertyName("resolution_hash")]string ResolutionHash,[property:JsonPropertyName("project_fingerprint")]string ProjectFingerprint);
