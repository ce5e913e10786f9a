/*
 * Builds a map from condition IDs to JSON evidence values for an engineering plan. Fingerprint,
 * context version, capability, artifact hash and approval conditions are answered directly from
 * the arguments and the plan. Object, property, count and compile conditions are answered from
 * worker commands that list tags, list blocks or read the compile result; each command is issued
 * only when some condition needs it. Listed names go into case-insensitive lookups that each
 * condition's subject is then matched against. ObservePlanConditionsAsync is the pre-execution
 * entry point.
 */
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Diagnostics;
using Zenrerio.Client.Domain;
using Zenrerio.Client.Persistence;
using Zenrerio.Client.Security;
using Zenrerio.Client.WorkerProtocol;
using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.Client.App;

public sealed partial class ClientRuntime : IAsyncDisposable
{
    /// <summary>
    /// Before execution only preconditions are observed, and no approval is present yet.
    /// </summary>
    private ValueTask<IReadOnlyDictionary<string, JsonElement>> ObservePlanConditionsAsync(
        EngineeringPlan plan,
        string? projectFingerprint,
        int contextVersion,
        IReadOnlySet<string> capabilities,
        CancellationToken cancellationToken) =>
        CollectConditionEvidenceAsync(plan, false, projectFingerprint, contextVersion, capabilities, false, cancellationToken);

    /// <summary>
    /// Evidence is keyed by ConditionId. When IDs repeat, a later condition overwrites an earlier
    /// entry. A condition with no matching observation gets no entry at all.
    /// </summary>
    private async ValueTask<IReadOnlyDictionary<string, JsonElement>> CollectConditionEvidenceAsync(
        EngineeringPlan plan,
        bool includePostconditions,
        string? projectFingerprint,
        int contextVersion,
        IReadOnlySet<string> capabilities,
        bool approvalPresent,
        CancellationToken cancellationToken)
    {
        Dictionary<string, JsonElement> evidence = new(StringComparer.Ordinal);
        // The order is plan preconditions, then step preconditions, then, if requested, plan and
        // step postconditions. ToArray fixes this sequence so the several passes below reuse it
        // instead of rebuilding the query.
        IEnumerable<Condition> conditions = plan.Preconditions
            .Concat(plan.Steps.SelectMany(step => step.Preconditions))
            .Concat(includePostconditions
                ? plan.Postconditions.Concat(plan.Steps.SelectMany(step => step.Postconditions))
                : Array.Empty<Condition>())
            .ToArray();
        foreach (Condition condition in conditions)
        {
            switch (condition.ConditionType)
            {
                case ConditionType.ProjectFingerprint:
                    evidence[condition.ConditionId] = JsonSerializer.SerializeToElement(projectFingerprint);
                    break;
                case ConditionType.ContextVersion:
                    evidence[condition.ConditionId] = JsonSerializer.SerializeToElement(contextVersion);
                    break;
                case ConditionType.CapabilitySupported:
                    // The capability name comes from the subject's ObjectId, falling back to
                    // Expected when it is a JSON string. If neither yields a name, the evidence is
                    // false.
                    string? capability = condition.Subject?.ObjectId
                        ?? (condition.Expected.ValueKind == JsonValueKind.String
                            ? condition.Expected.GetString()
                            : null);
                    evidence[condition.ConditionId] = JsonSerializer.SerializeToElement(
                        capability != null && capabilities.Contains(capability));
                    break;
                case ConditionType.ArtifactHash:
                    // The artifact ID is resolved the same way as a capability name and matched
                    // exactly (ordinal) against the plan's own artifacts. No worker call is
                    // involved.
                    string? artifactId = condition.Subject?.ObjectId
                        ?? (condition.Expected.ValueKind == JsonValueKind.String
                            ? condition.Expected.GetString()
                            : null);
                    ArtifactReference? artifact = plan.Artifacts.FirstOrDefault(item =>
                        string.Equals(item.ArtifactId, artifactId, StringComparison.Ordinal));
                    // When no artifact matches, an empty string is recorded, so the condition
                    // still gets an entry.
                    evidence[condition.ConditionId] = JsonSerializer.SerializeToElement(artifact?.ContentHash ?? string.Empty);
                    break;
                case ConditionType.ApprovalActive:
                    evidence[condition.ConditionId] = JsonSerializer.SerializeToElement(approvalPresent);
                    break;
            }
        }

        // ArtifactHash and the worker-backed types are not in this list, so any such condition
        // falls through to the worker path. An empty condition list also returns here, giving an
        // empty map.
        if (conditions.All(condition =>
                condition.ConditionType is ConditionType.ProjectFingerprint or ConditionType.ContextVersion or ConditionType.CapabilitySupported or ConditionType.ApprovalActive))
        {
            return evidence;
        }

        HashSet<string> existingObjects = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, JsonElement> observedProperties = new(StringComparer.OrdinalIgnoreCase);
        // Only subject-bearing existence, property and count conditions decide which listings are
        // fetched. A condition of these types with a null Subject is ignored.
        ConditionSubject[] subjects = conditions
            .Where(condition => condition.Subject is not null &&
                condition.ConditionType is ConditionType.ObjectExists or ConditionType.OBJECT_NOT_EXISTS or ConditionType.PropertyEquals or ConditionType.CountEquals)
            .Select(condition => condition.Subject!)
            .ToArray();
        bool needsTags = subjects.Any(subject =>
            IsObjectType(subject.ObjectType, EngineeringObjectType.Tag)
            || IsObjectType(subject.ObjectType, EngineeringObjectType.TagTable));
        bool needsBlocks = subjects.Any(subject =>
            IsObjectType(subject.ObjectType, EngineeringObjectType.ProgramBlock)
            || IsObjectType(subject.ObjectType, EngineeringObjectType.BlockInterface));
        if (needsTags)
        {
            // Tags are fetched once, with no arguments, and shared by every tag and tag-table
            // condition.
            WorkerResult result = await ExecuteWorkerCommandAsync(
                plan.TaskId,
                "condition_tags",
                "tia.tag.list",
                new Dictionary<string, JsonElement>(),
                projectFingerprint,
                timeoutSeconds: 120,
                cancellationToken);
            // If the command fails, has no output, or lacks a "tags" array, nothing is recorded.
            // ObjectExists then reports false and OBJECT_NOT_EXISTS reports true for tags. Entries
            // without a string "name" are skipped.
            if (result.Success && result.Output is not null
                && result.Output.TryGetValue("tags", out JsonElement tags)
                && tags.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement tag in tags.EnumerateArray())
                {
                    if (tag.TryGetProperty("name", out JsonElement name) && name.ValueKind == JsonValueKind.String)
                    {
                        string tagName = name.GetString()!;
                        existingObjects.Add(ObjectKey(EngineeringObjectType.Tag, tagName));
                        AddObservedProperties(observedProperties, ObjectKey(EngineeringObjectType.Tag, tagName), tag);
                        if (tag.TryGetProperty("table", out JsonElement table) && table.ValueKind == JsonValueKind.String)
                        {
                            string tableName = table.GetString()!;
                            // Tag tables are known only through the "table" field of listed tags.
                            // A table with no tags is never marked as existing.
                            existingObjects.Add(ObjectKey(EngineeringObjectType.TagTable, tableName));
                        }
                    }
                }
            }
        }

        if (needsBlocks)
        {
            WorkerResult result = await ExecuteWorkerCommandAsync(
                plan.TaskId,
                "condition_blocks",
                "tia.block.list",
                new Dictionary<string, JsonElement>(),
                projectFingerprint,
                timeoutSeconds: 120,
                cancellationToken);
            if (result.Success && result.Output is not null
                && result.Output.TryGetValue("blocks", out JsonElement blocks)
                && blocks.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement block in blocks.EnumerateArray())
                {
                    if (block.TryGetProperty("name", out JsonElement name) && name.ValueKind == JsonValueKind.String)
                    {
                        string blockName = name.GetString()!;
                        // Each block name marks both a ProgramBlock and a BlockInterface as
                        // existing. Its properties are stored only under the ProgramBlock key.
                        existingObjects.Add(ObjectKey(EngineeringObjectType.ProgramBlock, blockName));
                        existingObjects.Add(ObjectKey(EngineeringObjectType.BlockInterface, blockName));
                        AddObservedProperties(observedProperties, ObjectKey(EngineeringObjectType.ProgramBlock, blockName), block);
                    }
                }
            }
        }

        // The compile result is read only when at least one CompileClean condition is present;
        // otherwise it stays null.
        WorkerResult? compileResult = conditions.Any(condition => condition.ConditionType == ConditionType.CompileClean)
            ? await ExecuteWorkerCommandAsync(
                plan.TaskId,
                "condition_compile",
                "tia.compile.read_result",
                new Dictionary<string, JsonElement>(),
                projectFingerprint,
                timeoutSeconds: 120,
                cancellationToken)
            : null;
        // The raw "error_count" element is copied unchanged to every CompileClean condition. A
        // failed read or a missing field leaves those conditions without evidence.
        if (compileResult?.Success == true
            && compileResult.Output is not null
            && compileResult.Output.TryGetValue("error_count", out JsonElement errorCount))
        {
            foreach (Condition condition in conditions.Where(item => item.ConditionType == ConditionType.CompileClean))
            {
                evidence[condition.ConditionId] = errorCount;
            }
        }

        foreach (Condition condition in conditions)
        {
            if (condition.Subject is null || condition.ConditionType is not (ConditionType.ObjectExists or ConditionType.OBJECT_NOT_EXISTS or ConditionType.PropertyEquals or ConditionType.CountEquals))
            {
                continue;
            }

            // The same ObjectKey helper builds the keys on both the recording and lookup sides.
            // Because the sets use OrdinalIgnoreCase, names differing only in case match.
            string key = ObjectKey(condition.Subject.ObjectType, condition.Subject.ObjectId);
            bool exists = existingObjects.Contains(key);
            if (condition.ConditionType == ConditionType.PropertyEquals)
            {
                // Property lookups use the object key plus ":" and the subject's PropertyName. If
                // no such value was recorded, the condition gets no entry, which differs from
                // existence checks that always produce a boolean.
                if (observedProperties.TryGetValue($"{key}:{condition.Subject.PropertyName}", out JsonElement propertyValue))
                {
                    evidence[condition.ConditionId] = propertyValue;
                }
                continue;
            }

            // CountEquals also receives only the existence boolean here. For example, if tag
            // "Motor1" was listed, an ObjectExists condition on it gets true, an OBJECT_NOT_EXISTS
            // condition gets false, and a CountEquals condition gets true.
            evidence[condition.ConditionId] = condition.ConditionType == ConditionType.OBJECT_NOT_EXISTS
                ? JsonSerializer.SerializeToElement(!exists)
                : JsonSerializer.SerializeToElement(exists);
        }

        return evidence;
    }
}
