/*
 * Immutable record holding a finished response's message, sequence number, JSON summary and
 * completion time.
 */
namespace Zenrerio.Client.Cloud;

using System;
using System.Text.Json;

/// <summary>
/// ToolLimitReached is false unless a caller passes it.
/// </summary>
public sealed record LegacyEngineeringAgentTerminalResponse(
    string Message,
    string? ResponseId,
    long EventSequence,
    JsonElement Summary,
    DateTimeOffset CompletedAt,
    bool ToolLimitReached = false);
