using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenrerio.Client.Contracts;

/// <summary>
/// Reports the outcome of a local MCP tool execution.
/// </summary>
public sealed record ToolResultError
{
    /// <summary>The execution error code selected from the closed contract value set.</summary>
    [JsonPropertyName("code")]
    public required string Code { get; init; }

    /// <summary>The human-readable explanation suitable for agent repair context.</summary>
    [JsonPropertyName("message")]
    public required string Message { get; init; }

    /// <summary>Indicates whether the agent can retry without changing facts.</summary>
    [JsonPropertyName("retryable")]
    public bool Retryable { get; init; }

    /// <summary>
    /// The typed map of additional execution details; empty by default.
    /// </summary>
    [JsonPropertyName("details")]
    public IReadOnlyDictionary<string, object> Details { get; init; } = new Dictionary<string, object>();
}

/// <summary>
/// Identifies a compile report without embedding its full body in the compile response.
/// </summary>
/// <param name="CompileReportId">The compile report identifier for a successful report.</param>
/// <param name="ReportHash">The content hash for the emitted compile report.</param>
public sealed record CompileReportReference(
    [property: JsonPropertyName("compile_report_id")] string CompileReportId,
    [property: JsonPropertyName("report_hash")] string ReportHash);
