/*
 * Immutable record pairing a condition id and reason text with an optional JSON value.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Zenrerio.Client.Application;

public sealed record ConditionObservationFailure(
    string ConditionId,
    string Reason,
    JsonElement? Actual);
