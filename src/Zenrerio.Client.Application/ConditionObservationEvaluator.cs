/*
 * Checks a set of conditions against locally observed JSON values, keyed by condition ID, and
 * returns the conditions that failed. Evaluate walks each condition, looks up its observation, and
 * hands the actual and expected values to EvaluateOperator. EvaluateOperator compares them by
 * canonical JSON bytes for equality and membership, or as decimals for ordering. A missing
 * observation fails the condition unless its severity is exactly "warning". An empty result means
 * every condition passed or was skipped.
 */
using Zenrerio.Client.Contracts;
using System.Text.Json;

namespace Zenrerio.Client.Application;

public static class ConditionObservationEvaluator
{
    public static IReadOnlyList<ConditionObservationFailure> Evaluate(
        IEnumerable<Condition> conditions,
        IReadOnlyDictionary<string, JsonElement> observations)
    {
        var failures = new List<ConditionObservationFailure>();
        foreach (var condition in conditions)
        {
            if (!observations.TryGetValue(condition.ConditionId, out var actual))
            {
                // The comparison is ordinal, so "Warning" or "WARNING" still produce a failure;
                // only the exact "warning" severity skips a missing observation silently.
                if (!string.Equals(condition.Severity, "warning", StringComparison.Ordinal))
                {
                    failures.Add(new ConditionObservationFailure(
                        condition.ConditionId,
                        "No local observation was available.",
                        null));
                }
                continue;
            }

            // The failure keeps the observed value so the caller can report what was actually
            // seen.
            if (!EvaluateOperator(actual, condition.Expected, condition.Operator))
            {
                failures.Add(new ConditionObservationFailure(
                    condition.ConditionId,
                    "Observed value does not satisfy the condition.",
                    actual));
            }
        }
        return failures;
    }

    private static bool EvaluateOperator(JsonElement actual, JsonElement expected, string operatorName)
    {
        // Equality compares canonical JSON bytes, so the comparison depends on
        // ZenrerioJson.CanonicalBytes rather than on the raw text.
        var equal = ZenrerioJson.CanonicalBytes(actual, Array.Empty<string>()).AsSpan()
            .SequenceEqual(ZenrerioJson.CanonicalBytes(expected, Array.Empty<string>()));
        // Any other operator name, including lowercase spellings, falls through to the final
        // return false, so the condition is reported as failed.
        switch (operatorName)
        {
            case "EQ": return equal;
            case "NE": return !equal;
            case "IN":
            case "NOT_IN":
                // A non-array expected value makes both IN and NOT_IN return false, so NOT_IN
                // against a scalar fails rather than passes.
                if (expected.ValueKind != JsonValueKind.Array)
                {
                    break;
                }
                // Whether any item matches is compared with whether the operator is IN. For
                // example, with actual 3 and expected [1,3], Any is true, so IN gives true and
                // NOT_IN gives false.
                return expected.EnumerateArray().Any(item => ZenrerioJson.CanonicalBytes(item, Array.Empty<string>()).AsSpan()
                        .SequenceEqual(ZenrerioJson.CanonicalBytes(actual, Array.Empty<string>())))
                    == (operatorName == "IN");
            case "GT" or "LT" or "GTE" or "LTE":
                // Both values must be JSON numbers that fit in a decimal. A string such as "5", or
                // a number outside decimal range, breaks out of the switch and yields false.
                if (actual.ValueKind != JsonValueKind.Number || expected.ValueKind != JsonValueKind.Number
                    || !actual.TryGetDecimal(out var actualNumber) || !expected.TryGetDecimal(out var expectedNumber))
                {
                    break;
                }
                // The case label admits only four names, so the default arm handles LTE.
                return operatorName switch
                {
                    "GT" => actualNumber > expectedNumber,
                    "GTE" => actualNumber >= expectedNumber,
                    "LT" => actualNumber < expectedNumber,
                    _ => actualNumber <= expectedNumber
                };
        }
        return false;
    }
}
