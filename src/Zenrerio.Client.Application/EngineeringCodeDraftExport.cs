/*
 * Defines the serializable shape of a code draft package. A finding records one validation result
 * for a file path. The manifest carries the draft's identifiers, creation time, file list,
 * validation status, findings and hash under snake_case JSON names. The export record pairs that
 * manifest with the directory and manifest paths.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Application;

/// <summary>
/// Each property is declared explicitly and initialized from the same-named parameter so that its
/// JSON name attribute applies; Line stays null when a finding has no line.
/// </summary>
public sealed record EngineeringCodeDraftFinding(
	string Path,
	string Code,
	string Severity,
	string Message,
	int? Line = null)
{
	[JsonPropertyName("path")]
	public string Path { get; init; } = Path;

	[JsonPropertyName("code")]
	public string Code { get; init; } = Code;

	[JsonPropertyName("severity")]
	public string Severity { get; init; } = Severity;

	[JsonPropertyName("message")]
	public string Message { get; init; } = Message;

	[JsonPropertyName("line")]
	public int? Line { get; init; } = Line;
}

/// <summary>
/// Every required member must be set in the object initializer, while SchemaVersion and ApplyPolicy
/// default to packager constants and can still be overridden with init.
/// </summary>
public sealed record EngineeringCodeDraftManifest
{
	[JsonPropertyName("schema_version")]
	public string SchemaVersion { get; init; } = EngineeringCodeDraftPackager.SchemaVersion;

	[JsonPropertyName("draft_id")]
	public required string DraftId { get; init; }

	[JsonPropertyName("project_id")]
	public required string ProjectId { get; init; }

	[JsonPropertyName("conversation_id")]
	public required string ConversationId { get; init; }

	[JsonPropertyName("message_id")]
	public required string MessageId { get; init; }

	[JsonPropertyName("created_at")]
	public required DateTimeOffset CreatedAt { get; init; }

	[JsonPropertyName("files")]
	public required IReadOnlyList<EngineeringCodeDraftFile> Files { get; init; }

	[JsonPropertyName("validation_status")]
	public required string ValidationStatus { get; init; }

	[JsonPropertyName("findings")]
	public required IReadOnlyList<EngineeringCodeDraftFinding> Findings { get; init; }

	[JsonPropertyName("apply_policy")]
	public string ApplyPolicy { get; init; } = EngineeringCodeDraftPackager.ApplyPolicyEngineeringPlanRequired;

	[JsonPropertyName("manifest_hash")]
	public required string ManifestHash { get; init; }
}

/// <summary>
/// Holds the manifest itself alongside its draft id, hash, files, status and findings, plus the
/// DirectoryPath and ManifestPath.
/// </summary>
public sealed record EngineeringCodeDraftExport(
	string DraftId,
	string DirectoryPath,
	string ManifestPath,
	string ManifestHash,
	IReadOnlyList<EngineeringCodeDraftFile> Files,
	string ValidationStatus,
	IReadOnlyList<EngineeringCodeDraftFinding> Findings,
	EngineeringCodeDraftManifest Manifest);
