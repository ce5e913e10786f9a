/*
 * Checks generated PLC code drafts and their export packages. Validate runs a control-character
 * scan, then one language-specific check (SCL, AWL, XML or JSON), and returns findings sorted by
 * severity, line and code; Status turns any finding list into BLOCKED, WARNINGS or PASSED.
 * VerifyManifest checks that a manifest is consistent with itself, down to its recomputed hash.
 * VerifyRecordBinding and VerifyExport build on it: the first compares the manifest with a stored
 * record, the second with a directory on disk. Path normalization and the reparse-point walk are
 * shared by the manifest and export checks.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Application;

public static partial class EngineeringCodeDraftValidator
{
    /// <summary>
    /// Returns findings for one draft file; every finding carries relativePath exactly as given. A
    /// language other than the four handled cases gets only the control-character check.
    /// </summary>
    public static IReadOnlyList<EngineeringCodeDraftFinding> Validate(
        string relativePath,
        string language,
        string content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        ArgumentNullException.ThrowIfNull(content);
        var findings = new List<EngineeringCodeDraftFinding>();
        // Carriage return, line feed and tab are the only control characters allowed; any other
        // one adds a single BLOCKING finding, however many occur.
        if (content.Any(character => character == '\0' || (char.IsControl(character) && character is not ('\r' or '\n' or '\t'))))
        {
            findings.Add(new EngineeringCodeDraftFinding(relativePath, "CONTROL_CHARACTER", "BLOCKING", "Draft contains unsupported control characters."));
        }

        switch (language)
        {
            case "scl": ValidateScl(relativePath, content, findings); break;
            case "awl": ValidateAwl(relativePath, content, findings); break;
            case "xml": ValidateXml(relativePath, content, findings); break;
            case "json": ValidateJson(relativePath, content, findings); break;
        }

        // Sorts BLOCKING before WARNING, then by line with line-less findings last (null maps to
        // int.MaxValue), then by code in ordinal order. This gives a stable order, which matters
        // because VerifyManifest compares findings position by position.
        return findings
            .OrderBy(finding => SeverityRank(finding.Severity))
            .ThenBy(finding => finding.Line ?? int.MaxValue)
            .ThenBy(finding => finding.Code, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Any BLOCKING finding gives BLOCKED; otherwise any WARNING gives WARNINGS; an empty list
    /// gives PASSED. The sequence is materialized once so it is enumerated only once.
    /// </summary>
    public static string Status(IEnumerable<EngineeringCodeDraftFinding> findings)
    {
        var findingArray = findings.ToArray();
        if (findingArray.Any(finding => finding.Severity == "BLOCKING")) return "BLOCKED";
        return findingArray.Any(finding => finding.Severity == "WARNING") ? "WARNINGS" : "PASSED";
    }

    /// <summary>
    /// Checks in order: the manifest must be valid, its four identity ids must equal the record's,
    /// and its hash, status and finding count must equal the record's stored values. Only the first
    /// failing group sets error.
    /// </summary>
    public static bool VerifyRecordBinding(
        LocalEngineeringCodeDraftRecord record,
        EngineeringCodeDraftManifest manifest,
        out string? error)
    {
        error = null;
        if (!VerifyManifest(manifest))
        {
            error = "Draft Manifest structure or Hash is invalid.";
            return false;
        }

        if (!string.Equals(record.DraftId, manifest.DraftId, StringComparison.Ordinal) ||
            !string.Equals(record.ProjectId, manifest.ProjectId, StringComparison.Ordinal) ||
            !string.Equals(record.ConversationId, manifest.ConversationId, StringComparison.Ordinal) ||
            !string.Equals(record.MessageId, manifest.MessageId, StringComparison.Ordinal))
        {
            error = "Draft Manifest identity is not bound to its persisted record.";
            return false;
        }

        if (!string.Equals(record.ManifestHash, manifest.ManifestHash, StringComparison.Ordinal) ||
            !string.Equals(record.ValidationStatus, manifest.ValidationStatus, StringComparison.Ordinal) ||
            record.FindingCount != manifest.Findings.Count)
        {
            error = "Draft Manifest validation metadata is not bound to its persisted record.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Succeeds only when the directory holds exactly manifest.json plus the manifest's listed
    /// files, with no links anywhere, and every file matches its listed size and SHA-256. Expected
    /// failures are caught and their message becomes error.
    /// </summary>
    public static bool VerifyExport(
        string directoryPath,
        EngineeringCodeDraftManifest expectedManifest,
        out string? error)
    {
        error = null;
        try
        {
            // The caller's manifest is checked before the disk is touched, so its file list can be
            // trusted for the later comparisons.
            if (!VerifyManifest(expectedManifest)) throw new InvalidDataException("Draft Manifest Hash does not match its payload.");
            // Trailing separators are trimmed so that Path.GetRelativePath and Path.Combine below
            // work from one consistent root string.
            var root = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(root)) throw new FileNotFoundException("Draft directory does not exist.", root);
            var rootInfo = new DirectoryInfo(root);
            if ((rootInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Draft directory is a symbolic link or reparse point.");
            }

            // The whole tree is scanned for links before any file is read or hashed, so no read
            // below can follow a link out of the directory.
            EnsureNoReparsePoints(root);
            var manifestPath = Path.Combine(root, "manifest.json");
            if (!File.Exists(manifestPath) || (File.GetAttributes(manifestPath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Draft manifest file is missing or is a reparse point.");
            }

            // A JSON literal null gives a null result, which is turned into an error. Malformed
            // JSON raises JsonException, which is caught below.
            var actualManifest = JsonSerializer.Deserialize<EngineeringCodeDraftManifest>(
                File.ReadAllText(manifestPath),
                ZenrerioJson.SerializerOptions) ?? throw new InvalidDataException("Draft manifest file is empty.");
            // The file on disk must be valid by itself and carry the same manifest hash as the
            // expected manifest. Because the hash covers the listed files, the two file lists then
            // agree.
            if (!VerifyManifest(actualManifest) || !string.Equals(actualManifest.ManifestHash, expectedManifest.ManifestHash, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Draft manifest on disk does not match the persisted Manifest Hash.");
            }

            // Both sides are normalized to forward slashes. On Windows, GetRelativePath returns
            // backslashes, and "src\a.scl" would otherwise not equal "src/a.scl".
            var expectedFiles = expectedManifest.Files.Select(file => NormalizeDraftRelativePath(file.RelativePath)).ToHashSet(StringComparer.Ordinal);
            var actualFiles = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(path => NormalizeDraftRelativePath(Path.GetRelativePath(root, path)))
                .ToHashSet(StringComparer.Ordinal);
            // manifest.json is added so that it counts as expected. A draft file with that name is
            // already rejected in VerifyManifest.
            expectedFiles.Add("manifest.json");
            // Set equality catches both files that are missing and extra files on disk. Size and
            // hash are checked only after the set of names is known to match.
            if (!expectedFiles.SetEquals(actualFiles))
            {
                throw new InvalidDataException("Draft directory contains missing or untracked files.");
            }

            foreach (var file in expectedManifest.Files)
            {
                var normalizedPath = NormalizeDraftRelativePath(file.RelativePath);
                var filePath = Path.Combine(root, normalizedPath.Replace('/', Path.DirectorySeparatorChar));
                if ((File.GetAttributes(filePath) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException($"Draft file {normalizedPath} is a reparse point.");
                }

                var fileInfo = new FileInfo(filePath);
                // The length is compared before hashing, so a wrong-sized file fails without being
                // read.
                if (fileInfo.Length != file.SizeBytes)
                {
                    throw new InvalidDataException($"Draft file {normalizedPath} size does not match its Manifest.");
                }

                using var stream = File.OpenRead(filePath);
                var actualHash = SHA256.HashData(stream);
                // Builds the same format that IsSha256 accepts: "sha256:" followed by 64 lowercase
                // hex digits.
                var actualHashText = "sha256:" + Convert.ToHexString(actualHash).ToLowerInvariant();
                if (!string.Equals(actualHashText, file.ContentHash, StringComparison.Ordinal))
                {
                    throw new InvalidDataException($"Draft file {normalizedPath} hash does not match its Manifest.");
                }
            }

            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Requires the first code line to declare a block and the last code line to close that same
    /// kind of block, then compares the count of VAR openers with END_VAR lines. Blank lines and
    /// lines starting with // are not code lines.
    /// </summary>
    private static void ValidateScl(string path, string content, ICollection<EngineeringCodeDraftFinding> findings)
    {
        var lines = Lines(content);
        var firstExecutable = lines.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line.Text) && !line.Text.TrimStart().StartsWith("//", StringComparison.Ordinal));
        // When there is no code line, FirstOrDefault returns a default tuple whose Text is null.
        // Match.Empty then forces the missing-declaration finding.
        var declaration = firstExecutable.Text is null ? Match.Empty : SclDeclarationRegex().Match(firstExecutable.Text);
        if (!declaration.Success)
        {
            findings.Add(new EngineeringCodeDraftFinding(path, "SCL_TOP_LEVEL_MISSING", "BLOCKING", "SCL draft must contain one complete FUNCTION, FUNCTION_BLOCK, ORGANIZATION_BLOCK, DATA_BLOCK, or TYPE declaration.", firstExecutable.Line == 0 ? null : firstExecutable.Line));
            // Returns early, so a draft without a declaration gets no termination or VAR findings.
            return;
        }
        else
        {
            // Group 1 holds the matched keyword in whatever case was written. For example,
            // "function_block FB1" maps to END_FUNCTION_BLOCK.
            var expectedFinal = declaration.Groups[1].Value.ToUpperInvariant() switch
            {
                "FUNCTION" => "END_FUNCTION",
                "FUNCTION_BLOCK" => "END_FUNCTION_BLOCK",
                "ORGANIZATION_BLOCK" => "END_ORGANIZATION_BLOCK",
                "DATA_BLOCK" => "END_DATA_BLOCK",
                "TYPE" => "END_TYPE",
                _ => string.Empty
            };
            var lastExecutable = lines.LastOrDefault(line => !string.IsNullOrWhiteSpace(line.Text) && !line.Text.TrimStart().StartsWith("//", StringComparison.Ordinal));
            // Because TokenAtLineStart treats an underscore after the token as part of the word, a
            // FUNCTION declaration is not satisfied by a final END_FUNCTION_BLOCK line.
            if (lastExecutable.Text is null || !TokenAtLineStart(lastExecutable.Text, expectedFinal))
            {
                findings.Add(new EngineeringCodeDraftFinding(path, "SCL_TOP_LEVEL_UNTERMINATED", "BLOCKING", $"SCL draft must end with {expectedFinal}.", lastExecutable.Line == 0 ? null : lastExecutable.Line));
            }
        }

        // Counts every line in the draft, comments included. VAR_INPUT, VAR_OUTPUT and plain VAR
        // each count as one opener. END_VAR lines don't count as openers, because the pattern
        // needs VAR at the start of the line.
        var varSections = lines.Count(line => SclVarRegex().IsMatch(line.Text));
        var varEnds = lines.Count(line => TokenAtLineStart(line.Text, "END_VAR"));
        if (varSections != varEnds)
        {
            findings.Add(new EngineeringCodeDraftFinding(path, "SCL_VAR_SECTION_UNBALANCED", "BLOCKING", $"SCL VAR sections are unbalanced ({varSections} opening, {varEnds} closing)."));
        }
    }

    /// <summary>
    /// Lines that are blank or start with // or ; are ignored. With nothing left the draft is
    /// BLOCKING. Without a block declaration line it only gets a WARNING.
    /// </summary>
    private static void ValidateAwl(string path, string content, ICollection<EngineeringCodeDraftFinding> findings)
    {
        var meaningful = Lines(content).Where(line => !string.IsNullOrWhiteSpace(line.Text) && !line.Text.TrimStart().StartsWith("//", StringComparison.Ordinal) && !line.Text.TrimStart().StartsWith(";", StringComparison.Ordinal)).ToArray();
        if (meaningful.Length == 0)
        {
            findings.Add(new EngineeringCodeDraftFinding(path, "AWL_EMPTY", "BLOCKING", "AWL draft contains no executable or declaration lines."));
            return;
        }

        // FirstOrDefault on the tuple array yields null Text when no line matches the SCL
        // declaration pattern.
        if (meaningful.FirstOrDefault(line => SclDeclarationRegex().IsMatch(line.Text)).Text is null)
        {
            findings.Add(new EngineeringCodeDraftFinding(path, "AWL_SOURCE_WRAPPER_MISSING", "WARNING", "AWL draft has no complete source wrapper; TIA import may require a block declaration."));
        }
    }

    /// <summary>
    /// Reads the whole document through a reader that refuses DTDs, resolves no external resources
    /// and stops at the exporter's character limit. Any XmlException becomes one BLOCKING finding;
    /// a reported line number of zero or less becomes null.
    /// </summary>
    private static void ValidateXml(string path, string content, ICollection<EngineeringCodeDraftFinding> findings)
    {
        try
        {
            using var textReader = new StringReader(content);
            using var reader = XmlReader.Create(textReader, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = EngineeringCodeDraftExporter.MaxCodeBlockCharacters,
                IgnoreComments = false,
                IgnoreWhitespace = false
            });
            var hasRoot = false;
            // Reading to the end is needed because well-formedness errors can appear anywhere in
            // the text, not just near the root.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element) hasRoot = true;
            }

            if (!hasRoot) findings.Add(new EngineeringCodeDraftFinding(path, "XML_ROOT_MISSING", "BLOCKING", "XML draft does not contain a document element."));
        }
        catch (XmlException exception)
        {
            findings.Add(new EngineeringCodeDraftFinding(path, "XML_INVALID", "BLOCKING", "XML draft is not a safe, well-formed document: " + exception.Message, exception.LineNumber <= 0 ? null : exception.LineNumber));
        }
    }

    /// <summary>
    /// Parses only to check the syntax; the document is disposed at once. Trailing commas, comments
    /// and nesting deeper than 64 levels all count as invalid.
    /// </summary>
    private static void ValidateJson(string path, string content, ICollection<EngineeringCodeDraftFinding> findings)
    {
        try
        {
            using var document = JsonDocument.Parse(content, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64
            });
        }
        catch (JsonException exception)
        {
            // JsonException.LineNumber is zero-based, so 1 is added to match the one-based lines
            // used elsewhere. The checked cast throws instead of wrapping if the value overflows
            // int.
            findings.Add(new EngineeringCodeDraftFinding(path, "JSON_INVALID", "BLOCKING", "JSON draft is not valid: " + exception.Message, exception.LineNumber is null ? null : checked((int)exception.LineNumber.Value + 1)));
        }
    }

    /// <summary>
    /// Turns CRLF and then lone CR into LF before splitting, so "a\r\nb\rc" gives three lines
    /// numbered 1, 2 and 3. A trailing newline gives a final empty line.
    /// </summary>
    private static IReadOnlyList<(int? Line, string Text)> Lines(string content) => content
        .Replace("\r\n", "\n", StringComparison.Ordinal)
        .Replace('\r', '\n')
        .Split('\n')
        .Select((text, index) => ((int?)(index + 1), text))
        .ToArray();

    /// <summary>
    /// The token must start the trimmed line, ignoring case, and be followed by the end of the line
    /// or by a character that is not a letter, digit or underscore. For example, "END_VAR;" matches
    /// END_VAR but "END_VARS" does not.
    /// </summary>
    private static bool TokenAtLineStart(string line, string token) =>
        line.TrimStart().StartsWith(token, StringComparison.OrdinalIgnoreCase)
        && (line.TrimStart().Length == token.Length || (!char.IsLetterOrDigit(line.TrimStart()[token.Length]) && line.TrimStart()[token.Length] != '_'));

    /// <summary>
    /// Any severity other than the two known values sorts after WARNING.
    /// </summary>
    private static int SeverityRank(string severity) => severity switch
    {
        "BLOCKING" => 0,
        "WARNING" => 1,
        _ => 2
    };

    /// <summary>
    /// Depth-first walk using an explicit stack. It throws on the first entry with the ReparsePoint
    /// attribute, so it never descends into a linked directory.
    /// </summary>
    private static void EnsureNoReparsePoints(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.TryPop(out var directory))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.TopDirectoryOnly))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Draft directory contains a symbolic link or reparse point.");
                if ((attributes & FileAttributes.Directory) != 0) pending.Push(entry);
            }
        }
    }

    /// <summary>
    /// Checks a manifest on its own: schema and apply policy, ids, each file's path, hash, findings
    /// and status, the manifest findings as the files' findings in file order, the overall status,
    /// and the hash recomputed over the manifest without manifest_hash.
    /// </summary>
    private static bool VerifyManifest(EngineeringCodeDraftManifest manifest)
    {
        try
        {
            if (manifest is null
                || manifest.SchemaVersion != EngineeringCodeDraftPackager.SchemaVersion
                || manifest.ApplyPolicy != EngineeringCodeDraftPackager.ApplyPolicyEngineeringPlanRequired
                || !IsExportedDraftId(manifest.DraftId)
                || string.IsNullOrWhiteSpace(manifest.ProjectId)
                || string.IsNullOrWhiteSpace(manifest.ConversationId)
                || string.IsNullOrWhiteSpace(manifest.MessageId)
                || manifest.Files is not { Count: > 0 }
                || manifest.Findings is null
                || !IsSha256(manifest.ManifestHash))
            {
                return false;
            }

            // Seeding the set with manifest.json makes a listed file of that name count as a
            // duplicate. Paths are compared after normalization, so "a\b" and "a/b" also collide.
            var paths = new HashSet<string>(StringComparer.Ordinal) { "manifest.json" };
            var fileFindings = new List<EngineeringCodeDraftFinding>();
            foreach (var file in manifest.Files)
            {
                if (file is null || !paths.Add(NormalizeDraftRelativePath(file.RelativePath))
                    || file.SizeBytes < 0 || !IsSha256(file.ContentHash) || file.Findings is null
                    || file.Findings.Any(finding => !ValidFinding(finding, file.RelativePath))
                    || file.ValidationStatus != Status(file.Findings))
                {
                    return false;
                }
                fileFindings.AddRange(file.Findings);
            }

            // The manifest's findings must be exactly the files' findings joined in file order,
            // compared field by field, and the overall status must follow from them.
            if (manifest.Findings.Count != fileFindings.Count
                || manifest.Findings.Zip(fileFindings).Any(pair => pair.First is null || !SameFinding(pair.First, pair.Second))
                || manifest.ValidationStatus != Status(manifest.Findings))
            {
                return false;
            }

            // The expected hash comes from the manifest serialized with the shared options, with
            // manifest_hash passed as the name to leave out.
            var expectedHash = ZenrerioJson.CanonicalSha256(JsonSerializer.SerializeToElement(manifest, ZenrerioJson.SerializerOptions), "manifest_hash");
            return string.Equals(expectedHash, manifest.ManifestHash, StringComparison.Ordinal);
        }
        catch (InvalidDataException)
        {
            // Raised by NormalizeDraftRelativePath for a rooted path or a path with "." or ".."
            // segments; such a manifest is reported as invalid.
            return false;
        }
    }

    /// <summary>
    /// Findings stored in a manifest may only be BLOCKING or WARNING, and a line, when present,
    /// must be at least 1.
    /// </summary>
    private static bool ValidFinding(EngineeringCodeDraftFinding finding, string expectedPath) =>
        finding is not null
        && string.Equals(finding.Path, expectedPath, StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(finding.Code)
        && finding.Severity is "BLOCKING" or "WARNING"
        && !string.IsNullOrWhiteSpace(finding.Message)
        && finding.Line is null or > 0;

    private static bool SameFinding(EngineeringCodeDraftFinding left, EngineeringCodeDraftFinding right) =>
        string.Equals(left.Path, right.Path, StringComparison.Ordinal)
        && string.Equals(left.Code, right.Code, StringComparison.Ordinal)
        && string.Equals(left.Severity, right.Severity, StringComparison.Ordinal)
        && string.Equals(left.Message, right.Message, StringComparison.Ordinal)
        && left.Line == right.Line;

    /// <summary>
    /// 71 characters is the 7-character "sha256:" prefix plus 64 hex digits. Only lowercase hex is
    /// accepted.
    /// </summary>
    private static bool IsSha256(string? value) => value is not null
        && value.Length == 71
        && value.StartsWith("sha256:", StringComparison.Ordinal)
        && value.AsSpan(7).IndexOfAnyExcept("0123456789abcdef") < 0;

    /// <summary>
    /// Accepts "draft_", then exactly 14 decimal digits, an underscore and 32 lowercase hex digits,
    /// with nothing before or after.
    /// </summary>
    public static bool IsExportedDraftId(string? value) => value is not null && DraftIdRegex().IsMatch(value);

    /// <summary>
    /// Rejects blank and rooted paths, turns backslashes into forward slashes, and rejects any "."
    /// or ".." segment. Empty segments from doubled slashes are ignored by the split and kept in
    /// the returned string.
    /// </summary>
    private static string NormalizeDraftRelativePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value))
        {
            throw new InvalidDataException("Draft file path must be relative.");
        }

        var normalized = value.Replace('\\', '/');
        if (normalized.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(part => part is "." or ".."))
        {
            throw new InvalidDataException("Draft file path cannot contain traversal segments.");
        }

        return normalized;
    }

    /// <summary>
    /// Group 1 captures the keyword. The trailing \b stops FUNCTION from matching the start of
    /// words such as FUNCTIONS.
    /// </summary>
    [GeneratedRegex(@"^\s*(FUNCTION_BLOCK|FUNCTION|ORGANIZATION_BLOCK|DATA_BLOCK|TYPE)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SclDeclarationRegex();

    /// <summary>
    /// Matches VAR followed by a word boundary or an underscore, so VAR, VAR_INPUT and VAR_TEMP all
    /// match, but VARIABLE does not.
    /// </summary>
    [GeneratedRegex(@"^\s*VAR(?:\b|_)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SclVarRegex();

    [GeneratedRegex("^draft_[0-9]{14}_[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex DraftIdRegex();
}
