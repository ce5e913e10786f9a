/*
 * Builds and checks evidence of a transaction's final diff: before and after project fingerprints,
 * whether they are equal, and the changed objects. Create normalises the changed-object list,
 * checks the fields, then fills DiffHash from a canonical SHA-256 of the serialized record,
 * passing the names of the hash and signature fields to ZenrerioJson.CanonicalSha256. Validate
 * repeats the field checks, recomputes the hash the same way, and also requires SignedBy and
 * Signature to be non-blank. Create always leaves Signature empty, so Validate throws on its
 * result until Signature is set.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

public sealed record LocalFinalDiffEvidence
{
    /// <summary>
    /// Caps the stored list only; ChangedObjectCount may report a larger total.
    /// </summary>
    public const int MaxChangedObjects = 500;

    [JsonPropertyName("schema_version")] public string SchemaVersion { get; init; } = "zenrerio-local-final-diff/v1";
    [JsonPropertyName("transaction_id")] public required string TransactionId { get; init; }
    [JsonPropertyName("project_fingerprint_before")] public required string ProjectFingerprintBefore { get; init; }
    [JsonPropertyName("project_fingerprint_after")] public required string ProjectFingerprintAfter { get; init; }
    [JsonPropertyName("equal")] public required bool Equal { get; init; }
    [JsonPropertyName("changed_object_count")] public required int ChangedObjectCount { get; init; }
    [JsonPropertyName("changed_objects")] public required IReadOnlyList<string> ChangedObjects { get; init; }
    [JsonPropertyName("created_at")] public required DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("signed_by")] public required string SignedBy { get; init; }
    [JsonPropertyName("diff_hash")] public required string DiffHash { get; init; }
    [JsonPropertyName("signature")] public required string Signature { get; init; }

    public static LocalFinalDiffEvidence Create(
        string transactionId,
        string projectFingerprintBefore,
        string projectFingerprintAfter,
        bool equal,
        int changedObjectCount,
        IEnumerable<string> changedObjects,
        DateTimeOffset createdAt,
        string signedBy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionId);
        ArgumentNullException.ThrowIfNull(changedObjects);
        // Blank entries are dropped and the rest trimmed before de-duplication, so "a", " a " and
        // "a" yield one "a". Taking one more than the cap lets the check below detect an overflow
        // without reading the whole sequence: 600 distinct names stop at 501 and throw.
        var changed = changedObjects
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .Distinct(StringComparer.Ordinal)
            .Take(MaxChangedObjects + 1)
            .ToArray();
        if (changed.Length > MaxChangedObjects)
            throw new InvalidDataException($"Final Diff exceeds the {MaxChangedObjects}-object display limit.");
        // DiffHash and Signature are required, so they start empty; the hash is computed from this
        // object before being filled in.
        var evidence = new LocalFinalDiffEvidence
        {
            TransactionId = transactionId,
            ProjectFingerprintBefore = projectFingerprintBefore,
            ProjectFingerprintAfter = projectFingerprintAfter,
            Equal = equal,
            ChangedObjectCount = changedObjectCount,
            ChangedObjects = changed,
            CreatedAt = createdAt.ToUniversalTime(),
            SignedBy = signedBy,
            DiffHash = string.Empty,
            Signature = string.Empty
        };
        ValidateFields(evidence);
        // Returns a copy with only DiffHash replaced; the serialized object still has an empty
        // DiffHash.
        return evidence with
        {
            DiffHash = ZenrerioJson.CanonicalSha256(
                JsonSerializer.SerializeToElement(evidence, ZenrerioJson.SerializerOptions), "diff_hash", "signature")
        };
    }

    public void Validate()
    {
        ValidateFields(this);
        // Must serialize with the same options and field names as Create, or a record from Create
        // will fail the comparison below.
        var expected = ZenrerioJson.CanonicalSha256(
            JsonSerializer.SerializeToElement(this, ZenrerioJson.SerializerOptions), "diff_hash", "signature");
        if (!string.Equals(DiffHash, expected, StringComparison.Ordinal))
            throw new InvalidDataException("Final Diff canonical hash is invalid.");
        // Runs after the hash check, so a tampered unsigned record reports the hash error first.
        if (string.IsNullOrWhiteSpace(SignedBy) || string.IsNullOrWhiteSpace(Signature))
            throw new InvalidDataException("Final Diff is not signed.");
    }

    private static void ValidateFields(LocalFinalDiffEvidence evidence)
    {
        if (evidence.SchemaVersion != "zenrerio-local-final-diff/v1")
            throw new InvalidDataException($"Unsupported Final Diff schema {evidence.SchemaVersion}.");
        ArgumentException.ThrowIfNullOrWhiteSpace(evidence.TransactionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(evidence.SignedBy);
        if (!IsSha256(evidence.ProjectFingerprintBefore) || !IsSha256(evidence.ProjectFingerprintAfter))
            throw new InvalidDataException("Final Diff requires valid before and after project fingerprints.");
        if (evidence.ChangedObjects is null)
            throw new InvalidDataException("Final Diff changed-object list is missing.");
        // The count may exceed the list length, as when 800 objects change but only 500 are
        // listed, but it must never be smaller.
        if (evidence.ChangedObjectCount < 0 || evidence.ChangedObjectCount < evidence.ChangedObjects.Count)
            throw new InvalidDataException("Final Diff changed-object count is inconsistent.");
        if (evidence.ChangedObjects.Count > MaxChangedObjects || evidence.ChangedObjects.Any(item =>
                string.IsNullOrWhiteSpace(item) || item.Length > 1024))
        {
            throw new InvalidDataException("Final Diff changed-object list is invalid.");
        }
        // An equal diff needs a zero count and an empty list, and a changed diff needs a count of
        // at least one, so Equal and a zero count always agree.
        if (evidence.Equal && (evidence.ChangedObjectCount != 0 || evidence.ChangedObjects.Count != 0))
            throw new InvalidDataException("An equal Final Diff cannot contain changed objects.");
        if (!evidence.Equal && evidence.ChangedObjectCount == 0)
            throw new InvalidDataException("A changed Final Diff must report at least one changed object.");
    }

    /// <summary>
    /// "sha256:" is 7 characters plus 64 lowercase hex digits, giving 71. Uppercase hex is
    /// rejected.
    /// </summary>
    private static bool IsSha256(string? value)
        => value is not null && value.StartsWith("sha256:", StringComparison.Ordinal) &&
           value.Length == 71 && value.AsSpan(7).IndexOfAnyExcept("0123456789abcdef") < 0;
}

/// <summary>
/// Pairs a transaction's outcome and compile report with its final diff, which is null when there
/// is none.
/// </summary>
public sealed record LocalExecutionEvidenceRecord(
    string TransactionId,
    string Outcome,
    ClientCompileReport CompileReport,
    LocalFinalDiffEvidence? FinalDiff,
    DateTimeOffset UpdatedAt);
