/*
 * Turns a verified code-draft Manifest into Cloud planning inputs, then checks what the Cloud
 * returns against those inputs. Build first checks the draft. It then maps each file's language to
 * an import contract and reads the file to find its single TIA target. For each file it emits one
 * artifact and one import step, placed between a discover step and a compile step.
 * ValidatePlanEcho compares the returned Plan with the artifact references from Build, and
 * ValidateDeliveredArtifact compares each stored copy with one of those artifacts and with the
 * request identity, Plan and runtime. The class keeps no state, so both validators depend only on
 * the preparation or artifacts that Build produced.
 */
using System.CodeDom.Compiler;
using System.Xml;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Converts one byte-verified code-draft Manifest into explicit import and compile Plan intents.
/// </summary>
public static partial class EngineeringCodeDraftPlanBuilder
{
    /// <summary>
    /// Creates the typed Cloud planning inputs for a verified Agent code draft.
    /// </summary>
    public static EngineeringCodeDraftPlanPreparation Build(string taskId, string tiaMajorVersion, LocalEngineeringCodeDraftRecord draft, EngineeringCodeDraftManifest manifest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        ArgumentException.ThrowIfNullOrWhiteSpace(tiaMajorVersion);
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(manifest);
        // The match is exact and case-sensitive: "V18" passes, while "v18", "V16" and "V21" throw.
        if (!RuntimeVersionRegex().IsMatch(tiaMajorVersion))
        {
            throw new InvalidDataException("Code draft planning requires an explicit TIA V17-V20 runtime.");
        }
        // Binding is checked before file integrity, and both checks run before any file is opened.
        // If a validator gives no failure text, a fixed message is used instead.
        if (!EngineeringCodeDraftValidator.VerifyRecordBinding(draft, manifest, out var bindingFailure))
        {
            throw new InvalidDataException(bindingFailure ?? "Code draft Manifest binding verification failed.");
        }
        if (!EngineeringCodeDraftValidator.VerifyExport(draft.DirectoryPath, manifest, out var exportFailure))
        {
            throw new InvalidDataException(exportFailure ?? "Code draft file integrity verification failed.");
        }
        // Both the local record and the Manifest must report exactly "PASSED" under ordinal
        // comparison. Any other casing or status stops planning.
        if (!string.Equals(draft.ValidationStatus, "PASSED", StringComparison.Ordinal) ||
            !string.Equals(manifest.ValidationStatus, "PASSED", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Only a code draft with PASSED structural preflight can enter an Engineering Plan.");
        }

        var artifacts = new List<EngineeringCodeDraftPlanArtifact>(manifest.Files.Count);
        // The discover step is always first. Every import step added below depends on it.
        var steps = new List<PlanStepIntent>
        {
            new()
            {
                StepId = "step_discover",
                CapabilityName = "tia.project.read_summary"
            }
        };
        // Keys look like "SclSource:Motor_FB". Because awl files also map to the SclSource type,
        // an scl file and an awl file declaring the same name collide here.
        var targets = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < manifest.Files.Count; index++)
        {
            var file = manifest.Files[index];
            // The language is mapped before the file is read, so an unsupported language throws
            // before any disk access.
            var source = PrepareSource(file, tiaMajorVersion);
            // Forward slashes in the Manifest path are converted to the platform separator and
            // joined to the fully qualified draft directory. ExtractTargetId reads the file from
            // this path.
            var absolutePath = Path.Combine(Path.GetFullPath(draft.DirectoryPath), file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            var targetId = ExtractTargetId(absolutePath, file.Language);
            var target = $"{source.TargetType}:{targetId}";
            if (!targets.Add(target))
            {
                throw new InvalidDataException($"Code draft contains duplicate TIA target {target}.");
            }
            // The slice drops the first six characters of the draft id whatever they are. For
            // example, "draft_ab12" at index 0 gives "artifact_ab12_01". An id shorter than six
            // characters throws ArgumentOutOfRangeException.
            var artifactId = $"artifact_{draft.DraftId[("draft_".Length)..]}_{index + 1:D2}";
            var reference = new ArtifactReference
            {
                ArtifactId = artifactId,
                ArtifactType = source.ArtifactType,
                SchemaVersion = source.SchemaVersion,
                ContentHash = file.ContentHash,
                StorageScope = ArtifactStorageScope.Ephemeral,
                Uri = $"object://ephemeral/{taskId}/{artifactId}",
                Target = new ArtifactTarget(source.TargetType, targetId),
                GeneratedBy = new GenerationTrace("zenrerio-cloud-agent", "undisclosed", "engineering-agent-v1", "client-policy-v1")
            };
            artifacts.Add(new EngineeringCodeDraftPlanArtifact(reference, source.DeliveryType, absolutePath, file.SizeBytes, source.ContentType));
            var arguments = new Dictionary<string, object?>(StringComparer.Ordinal);
            // Only SclSource targets get a source_name argument, and this covers awl files too.
            // Block XML imports get an empty argument map.
            if (source.TargetType == EngineeringObjectType.SclSource)
            {
                arguments["source_name"] = targetId;
            }
            // Each import step depends only on discover, not on earlier imports. The dependencies
            // therefore set no order among imports, and each import gets one attempt within 600
            // seconds.
            steps.Add(new PlanStepIntent
            {
                StepId = $"step_import_{index + 1:D2}",
                CapabilityName = source.CapabilityName,
                Arguments = arguments,
                DependsOn = ["step_discover"],
                InputArtifactIds = [artifactId],
                TimeoutSeconds = 600,
                MaxAttempts = 1
            });
        }
        // PrepareSource throws for any unsupported language, so this check fails only when the
        // Manifest lists no files at all.
        if (artifacts.Count == 0)
        {
            throw new InvalidDataException("Code draft contains no TIA-importable engineering files.");
        }
        // Compile waits for every import step, which it finds by the "step_import_" prefix. The
        // discover step is not listed directly and is reached through the imports.
        steps.Add(new PlanStepIntent
        {
            StepId = "step_compile",
            CapabilityName = "tia.compile.blocks",
            DependsOn = [.. steps.Where(static intent => intent.StepId.StartsWith("step_import_", StringComparison.Ordinal)).Select(static intent => intent.StepId)],
            TimeoutSeconds = 900,
            MaxAttempts = 1
        });
        // The single acceptance condition is blocking and requires the compile error count to
        // equal zero.
        var acceptance = new[]
        {
            new Condition(
                "condition_compile_error_count",
                ConditionType.CompileClean,
                null,
                nameof(ConditionOperator.EQ),
                JsonSerializer.SerializeToElement(0),
                nameof(ConditionSeverity.blocking),
                "The imported Agent code draft must compile with zero errors.")
        };
        // Object ids are listed in Manifest order, for example "Motor_FB, Valve_DB".
        var objectList = string.Join(", ", artifacts.Select(static item => item.Reference.Target.ObjectId));
        var goal = $"Import verified Agent code draft {draft.DraftId} for {objectList} and compile the TIA project.";
        // The capability list is distinct and keeps first-seen order. For example, two scl files
        // and one xml file give read_summary, source.import, block.import and compile.blocks: four
        // entries for five steps.
        return new EngineeringCodeDraftPlanPreparation(
            goal,
            new CloudPlanningIntentSet(
                steps,
                [.. steps.Select(static intent => intent.CapabilityName).Distinct(StringComparer.Ordinal)]),
            artifacts,
            [],
            acceptance);
    }

    /// <summary>
    /// Verifies that the Cloud validator did not change a code-draft Artifact contract.
    /// </summary>
    public static void ValidatePlanEcho(EngineeringCodeDraftPlanPreparation preparation, EngineeringPlan plan)
    {
        ArgumentNullException.ThrowIfNull(preparation);
        ArgumentNullException.ThrowIfNull(plan);
        // Both sides are sorted by ordinal artifact id, so the order of artifacts in the Plan does
        // not matter.
        var expected = preparation.Artifacts.Select(static item => item.Reference).OrderBy(static item => item.ArtifactId, StringComparer.Ordinal).ToArray();
        var actual = plan.Artifacts.OrderBy(static item => item.ArtifactId, StringComparer.Ordinal).ToArray();
        if (expected.Length != actual.Length)
        {
            throw new InvalidDataException("Cloud Plan changed the code draft Artifact set.");
        }
        // With equal lengths, a Plan that swapped one artifact for another id shows up as a
        // pairwise mismatch here.
        for (var index = 0; index < expected.Length; index++)
        {
            if (!SameReference(expected[index], actual[index]))
            {
                throw new InvalidDataException($"Cloud Plan changed Artifact {expected[index].ArtifactId} metadata.");
            }
        }
        // Every expected artifact must be an input of at least one step. This check does not
        // restrict what else the steps reference.
        var referenced = plan.Steps.SelectMany(static step => step.InputArtifactIds).ToHashSet(StringComparer.Ordinal);
        if (expected.Any(item => !referenced.Contains(item.ArtifactId)))
        {
            throw new InvalidDataException("Cloud Plan did not bind every code draft Artifact to an execution Step.");
        }
    }

    /// <summary>
    /// Verifies that cloud storage copied, not mutated, one approved code-draft file.
    /// </summary>
    public static void ValidateDeliveredArtifact(
        EngineeringCodeDraftPlanArtifact source,
        DeliveredArtifactRecord delivered,
        ZenrerioRequestIdentity identity,
        EngineeringPlan plan,
        string projectFingerprint,
        TiaRuntimeDescriptor runtime)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(delivered);
        // The expiry is checked against the current UTC time. The type is compared with the
        // DeliveryType, not with the reference's ArtifactType. The target object type is compared
        // by name as a string, and schema-support lists in the runtime are compared as sorted
        // sequences, so order is ignored but duplicate entries still count.
        if (delivered.Status != ArtifactDeliveryStatus.Finalized ||
            delivered.FinalizedAt is null ||
            delivered.ExpiresAt <= DateTimeOffset.UtcNow ||
            delivered.ArtifactId != source.Reference.ArtifactId ||
            delivered.ArtifactType != source.DeliveryType ||
            delivered.SchemaVersion != source.Reference.SchemaVersion ||
            delivered.ContentHash != source.Reference.ContentHash ||
            delivered.SizeBytes != source.SizeBytes ||
            delivered.StorageScope != CloudArtifactStorageScope.TaskEphemeral ||
            delivered.TenantId != identity.TenantId ||
            delivered.ProjectId != identity.ProjectId ||
            delivered.TaskId != identity.TaskId ||
            delivered.DeviceId != identity.DeviceId ||
            delivered.Binding.PlanId != plan.PlanId ||
            delivered.Binding.PlanVersion != plan.PlanVersion ||
            delivered.Binding.PlanHash != plan.PlanHash ||
            delivered.Binding.ContextRef != plan.ContextRef ||
            delivered.Binding.ProjectFingerprint != projectFingerprint ||
            delivered.Binding.Target.ObjectType.ToString() != source.Reference.Target.ObjectType.ToString() ||
            !string.Equals(delivered.Binding.Target.ObjectId, source.Reference.Target.ObjectId, StringComparison.Ordinal) ||
            !SameRuntime(delivered.Binding.TiaRuntime, runtime))
        {
            throw new InvalidDataException($"Delivered Artifact {source.Reference.ArtifactId} is not bound to the generated Plan.");
        }
    }

    /// <summary>
    /// Maps a supported local export language into its cloud schema, delivery type, writer, and target kind.
    /// </summary>
    private static DraftSourceContract PrepareSource(EngineeringCodeDraftFile file, string tiaMajorVersion)
    {
        // Block XML takes the runtime version (for example "V18") as its schema version, while
        // both text languages use "source-v1". The awl mapping keeps SclSource as its target kind.
        return file.Language switch
        {
            "scl" => new(ArtifactType.TiaSclSource, DeliveredArtifactType.SclSource, "source-v1", "tia.source.import", EngineeringObjectType.SclSource, "text/plain; charset=utf-8"),
            "awl" => new(ArtifactType.TiaStlSource, DeliveredArtifactType.StlSource, "source-v1", "tia.source.import_awl", EngineeringObjectType.SclSource, "text/plain; charset=utf-8"),
            "xml" => new(ArtifactType.TiaBlockExportXml, DeliveredArtifactType.TiaBlockExportXml, tiaMajorVersion, "tia.block.import", EngineeringObjectType.ProgramBlock, "application/xml"),
            _ => throw new InvalidDataException($"Code draft file {file.RelativePath} uses {file.Language}, which cannot be imported into TIA by a governed Plan.")
        };
    }

    /// <summary>
    /// Extracts the one TIA-visible block or source target from an already byte-verified local export member.
    /// </summary>
    private static string ExtractTargetId(string path, string language)
    {
        // The whole file is read as text. The call throws if the file is missing or unreadable.
        var content = File.ReadAllText(path);
        string? targetId;
        if (string.Equals(language, "scl", StringComparison.Ordinal) ||
            string.Equals(language, "awl", StringComparison.Ordinal))
        {
            // Matching is multiline and case-insensitive, and a declaration must start a line.
            // END_FUNCTION_BLOCK is not counted, but a file that declares both a block and a data
            // block gives two matches and is rejected.
            var matches = SourceDeclarationRegex().Matches(content);
            if (matches.Count != 1)
            {
                throw new InvalidDataException($"Code draft file {Path.GetFileName(path)} must declare exactly one TIA target.");
            }
            // Group 2 holds a quoted name and group 3 a bare identifier. A quoted name such as
            // "Motor Ctrl" is taken as is and later fails the identifier check because it contains
            // a space.
            targetId = matches[0].Groups[2].Success ? matches[0].Groups[2].Value : matches[0].Groups[3].Value;
        }
        else
        {
            using var reader = new StringReader(content);
            // DTD processing is prohibited, so a document with a DOCTYPE fails to load. The
            // character cap limits how much text is accepted.
            using var xmlReader = XmlReader.Create(reader, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = EngineeringCodeDraftExporter.MaxCodeBlockCharacters
            });
            var document = System.Xml.Linq.XDocument.Load(xmlReader, System.Xml.Linq.LoadOptions.None);
            // Namespaces are ignored and any depth is searched. Exactly one element whose local
            // name starts with "SW.Blocks." may exist outside another such element, so the block's
            // own networks (SW.Blocks.CompileUnit) are not counted as targets.
            var roots = document.Descendants()
                .Where(static element => element.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal) &&
                    !element.Ancestors().Any(static parent => parent.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal)))
                .ToArray();
            if (roots.Length != 1)
            {
                throw new InvalidDataException($"Code draft file {Path.GetFileName(path)} must contain exactly one SimaticML block target.");
            }
            // The first element named "Name" in document order below the root is used, at any
            // depth. If none exists the id stays null and is rejected below.
            targetId = roots[0].Descendants().FirstOrDefault(static element => element.Name.LocalName == "Name")?.Value;
        }
        // Whitespace is trimmed before validation, so " Motor_FB " is accepted as "Motor_FB".
        targetId = targetId?.Trim();
        if (string.IsNullOrWhiteSpace(targetId) || !TargetIdentifierRegex().IsMatch(targetId))
        {
            throw new InvalidDataException($"Code draft file {Path.GetFileName(path)} does not declare one unambiguous ASCII TIA target name.");
        }
        return targetId;
    }

    /// <summary>
    /// Compares protocol metadata needed to detect client/server contract drift.
    /// </summary>
    private static bool SameReference(ArtifactReference left, ArtifactReference right) =>
        left.ArtifactId == right.ArtifactId &&
        left.ArtifactType == right.ArtifactType &&
        left.SchemaVersion == right.SchemaVersion &&
        left.ContentHash == right.ContentHash &&
        left.StorageScope == right.StorageScope &&
        left.Uri == right.Uri &&
        left.Target == right.Target &&
        left.GeneratedBy == right.GeneratedBy;

    /// <summary>
    /// Compares every controlled TIA runtime field without depending on caller-owned dictionary identity.
    /// </summary>
    private static bool SameRuntime(TiaRuntimeDescriptor left, TiaRuntimeDescriptor right) =>
        left.OpennessGeneration == right.OpennessGeneration &&
        left.MajorVersion == right.MajorVersion &&
        left.UpdateVersion == right.UpdateVersion &&
        left.EngineeringDllVersion == right.EngineeringDllVersion &&
        left.RuntimeFingerprint == right.RuntimeFingerprint &&
        left.ArtifactSchemaSupport.Count == right.ArtifactSchemaSupport.Count &&
        left.ArtifactSchemaSupport.All(item =>
            right.ArtifactSchemaSupport.TryGetValue(item.Key, out var values) &&
            item.Value.OrderBy(static value => value, StringComparer.Ordinal)
                .SequenceEqual(values.OrderBy(static value => value, StringComparer.Ordinal), StringComparer.Ordinal));

    /// <summary>
    /// Quoted names may hold up to 128 characters other than quotes. A bare name must be followed
    /// by whitespace, a colon or the end of a line.
    /// </summary>
    [GeneratedRegex("(?im)^\\s*(FUNCTION_BLOCK|FUNCTION|ORGANIZATION_BLOCK|DATA_BLOCK|TYPE)\\s+(?:\"([^\"]{1,128})\"|([A-Za-z_][A-Za-z0-9_.-]{0,127}))(?=\\s|:|$)", RegexOptions.CultureInvariant)]
    private static partial Regex SourceDeclarationRegex();
    /// <summary>
    /// Names are ASCII only: a letter or underscore first, then up to 127 letters, digits,
    /// underscores, dots or hyphens, for 128 characters at most.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_.-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex TargetIdentifierRegex();
    [GeneratedRegex("^V(?:17|18|19|20)$", RegexOptions.CultureInvariant)]
    private static partial Regex RuntimeVersionRegex();

    /// <summary>
    /// Keeps schema/capability corrections in one immutable import mapping.
    /// </summary>
    private sealed record DraftSourceContract(
        ArtifactType ArtifactType,
        DeliveredArtifactType DeliveryType,
        string SchemaVersion,
        string CapabilityName,
        EngineeringObjectType TargetType,
        string ContentType);
}
