/*
 * Holds one review finding as an immutable five-value record.
 */
using System.Net.Http;
using System.Text.Json;

namespace Zenrerio.Client.App;

/// <summary>
/// Records compare equal when all five values match.
/// </summary>
public sealed record SemanticReviewItem(
    string Signal,
    string Category,
    double Confidence,
    string Risk,
    string Evidence);
