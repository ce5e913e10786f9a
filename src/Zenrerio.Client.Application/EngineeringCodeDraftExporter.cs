/*
 * Pulls fenced code blocks out of an assistant message and writes each to its own file in a new
 * draft folder under a fixed root, alongside a hashed JSON manifest. ParseCodeBlocks splits the
 * message into language-tagged blocks under size and count limits. ExportAsync writes those blocks
 * into a dot-prefixed staging folder and runs EngineeringCodeDraftValidator on each file and then
 * on all findings together. It hashes every file and the manifest, then renames staging to the
 * final draft name, so the draft folder only appears once everything is written. ContainsCodeBlock
 * reuses the same parser as a non-throwing yes/no check.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenrerio.Client.Contracts;
using Zenrerio.Client.Domain;

namespace Zenrerio.Client.Application;

public sealed class EngineeringCodeDraftExporter
{
    /// <summary>
    /// Limits enforced by ParseCodeBlocks: the message limit applies to the raw length before line
    /// endings are normalized, and the block limit counts body characters including the newline
    /// appended after each line.
    /// </summary>
    public const int MaxMessageCharacters = 524288;
    public const int MaxCodeBlocks = 20;
    public const int MaxCodeBlockCharacters = 262144;
    private readonly string _root;

    /// <summary>
    /// The root is made absolute and created if missing. Only the root directory itself is checked
    /// for being a reparse point, not its parents.
    /// </summary>
    public EngineeringCodeDraftExporter(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = Path.GetFullPath(root);
        Directory.CreateDirectory(_root);
        if (new DirectoryInfo(_root).Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidDataException("Engineering draft root cannot be a symbolic link or reparse point.");
        }
    }

    /// <summary>
    /// Returns false instead of throwing for null or whitespace input, oversized messages,
    /// unterminated fences or too many blocks. Blocks holding only whitespace do not count.
    /// </summary>
    public static bool ContainsCodeBlock(string content)
    {
        try
        {
            return ParseCodeBlocks(content, false).Count > 0;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Throws InvalidDataException when the message has no non-empty code block. If any write fails
    /// or cancellation is requested, the partial staging folder is deleted.
    /// </summary>
    public async Task<EngineeringCodeDraftExport> ExportAsync(string projectId, string conversationId, string messageId, string assistantContent, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        var blocks = ParseCodeBlocks(assistantContent, true);
        // A UTC timestamp to the second plus a hyphen-free GUID, so two exports within the same
        // second still get distinct names.
        var draftId = $"draft_{DateTimeOffset.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}";
        var staging = Path.Combine(_root, $".{draftId}.staging");
        var destination = Path.Combine(_root, draftId);
        Directory.CreateDirectory(staging);
        try
        {
            var exported = new List<EngineeringCodeDraftFile>(blocks.Count);
            for (var index = 0; index < blocks.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var block = blocks[index];
                // Files are numbered by block order from 01; for example, the third block tagged
                // py becomes draft-03.py. D2 padding covers the 20-block cap.
                var fileName = $"draft-{index + 1:D2}{ExtensionFor(block.Language)}";
                // UTF-8 without a byte order mark, so the recorded length and SHA-256 describe
                // exactly the bytes on disk.
                var bytes = new UTF8Encoding(false).GetBytes(block.Content);
                await File.WriteAllBytesAsync(Path.Combine(staging, fileName), bytes, cancellationToken);
                var findings = EngineeringCodeDraftValidator.Validate(fileName, block.Language, block.Content);
                exported.Add(new EngineeringCodeDraftFile(fileName, block.Language, bytes.LongLength, "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), EngineeringCodeDraftValidator.Status(findings), findings));
            }
            var createdAt = DateTimeOffset.UtcNow;
            var draftFindings = exported.SelectMany(f => f.Findings).ToArray();
            var status = EngineeringCodeDraftValidator.Status(draftFindings);
            // ManifestHash starts empty. The hash is then taken over the serialized manifest with
            // "manifest_hash" passed as the field to leave out, so a reader can recompute it from
            // the saved file.
            var manifest = new EngineeringCodeDraftManifest { DraftId = draftId, ProjectId = projectId, ConversationId = conversationId, MessageId = messageId, CreatedAt = createdAt, Files = exported, ValidationStatus = status, Findings = draftFindings, ManifestHash = string.Empty };
            var element = JsonSerializer.SerializeToElement(manifest, ZenrerioJson.SerializerOptions);
            manifest = manifest with { ManifestHash = ZenrerioJson.CanonicalSha256(element, new[] { "manifest_hash" }) };
            await File.WriteAllTextAsync(Path.Combine(staging, "manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions(ZenrerioJson.SerializerOptions) { WriteIndented = true }), new UTF8Encoding(false), cancellationToken);
            // The rename comes last so a draft folder under its final name never exists without
            // its manifest.
            Directory.Move(staging, destination);
            return new EngineeringCodeDraftExport(draftId, destination, Path.Combine(destination, "manifest.json"), manifest.ManifestHash, exported, manifest.ValidationStatus, manifest.Findings, manifest);
        }
        catch
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            throw;
        }
    }

    private static IReadOnlyList<CodeBlock> ParseCodeBlocks(string content, bool throwIfEmpty)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(content);
        if (content.Length > MaxMessageCharacters)
        {
            throw new InvalidDataException($"Agent message exceeds the {MaxMessageCharacters}-character draft limit.");
        }
        // CRLF and lone CR both become LF before splitting, so old Mac line endings still separate
        // lines.
        var normalized = content.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var lines = normalized.Split('\n');
        var blocks = new List<CodeBlock>();
        string? language = null;
        StringBuilder? body = null;
        foreach (var line in lines)
        {
            var trimmedStart = line.TrimStart();
            // Fences may be indented. Whatever follows the backticks is the info string used for
            // the language.
            if (body is null && trimmedStart.StartsWith("```", StringComparison.Ordinal))
            {
                language = NormalizeLanguage(trimmedStart[3..]);
                body = new StringBuilder();
                continue;
            }
            // Inside a block, any line whose trimmed start is three backticks closes it, whatever
            // text follows.
            if (body is not null && trimmedStart.StartsWith("```", StringComparison.Ordinal))
            {
                // Trailing newlines are dropped and exactly one is added back. A whitespace-only
                // block is closed but not kept.
                var code = body.ToString().TrimEnd('\n');
                if (!string.IsNullOrWhiteSpace(code))
                {
                    blocks.Add(new CodeBlock(language!, code + '\n'));
                }
                // Checked after adding, so twenty blocks pass and the twenty-first throws.
                if (blocks.Count > MaxCodeBlocks)
                {
                    throw new InvalidDataException($"Agent message contains more than {MaxCodeBlocks} code blocks.");
                }
                language = null;
                body = null;
                continue;
            }
            if (body is not null)
            {
                // The +1 accounts for the newline appended below; a body at 262140 characters
                // cannot take a 4-character line.
                if (body.Length + line.Length + 1 > MaxCodeBlockCharacters)
                {
                    throw new InvalidDataException($"Agent code block exceeds the {MaxCodeBlockCharacters}-character limit.");
                }
                body.Append(line).Append('\n');
            }
        }
        if (body is not null)
        {
            throw new InvalidDataException("Agent message contains an unterminated code block.");
        }
        if (throwIfEmpty && blocks.Count == 0)
        {
            throw new InvalidDataException("Agent message does not contain an exportable code block.");
        }
        return blocks;
    }

    private static string NormalizeLanguage(string value)
    {
        // Only the first word is used, lowercased: "Python title" gives "python", "ST" maps to
        // "scl", and an empty info string or an unknown tag gives "text".
        var lang = (value.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "text").ToLowerInvariant();
        return lang switch
        {
            "structured-text" or "st" or "scl" => "scl",
            "stl" or "awl" => "awl",
            "lad" or "xml" or "ladder" or "simaticml" => "xml",
            "c#" or "cs" or "csharp" => "csharp",
            "ps1" or "powershell" => "powershell",
            "py" or "python" => "python",
            "json" => "json",
            _ => "text"
        };
    }

    /// <summary>
    /// Covers each value NormalizeLanguage can return; "text" falls through to .txt.
    /// </summary>
    private static string ExtensionFor(string language) => language switch { "scl" => ".scl", "awl" => ".awl", "xml" => ".xml", "csharp" => ".cs", "powershell" => ".ps1", "python" => ".py", "json" => ".json", _ => ".txt" };

    private sealed record CodeBlock(string Language, string Content);
}
