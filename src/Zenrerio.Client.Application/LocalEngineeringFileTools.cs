using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Zenrerio.Client.Application;

/// <summary>
/// Read-only access to the approved files below one engineering folder. Every call scans the
/// folder again; paths are project relative with '/' separators. The inventory hash covers each
/// file's path, size and modification time, and content hashes cover the file bytes, so a caller
/// that passes either hash is refused once the file has changed.
/// </summary>
public sealed class LocalEngineeringFileTools
{
    private const int MaxInventoryFiles = 10_000;
    private const long MaxWholeReadTextBytes = 256 * 1024;
    private const long MaxFileBytes = 16 * 1024 * 1024;
    private const int MaxReadCharacters = 262_144;
    private const int MaxDirectoryDepth = 16;
    private const int MaxSearchLineCharacters = 512;
    private const int MaxQueryCharacters = 256;

    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".scl", ".awl", ".stl", ".st", ".src", ".udt", ".db", ".xml", ".json", ".csv",
        ".txt", ".md", ".log", ".ini", ".cfg", ".yaml", ".yml"
    };

    /// <summary>
    /// Follows the file system's usual case rule when matching requested paths to inventory paths.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private readonly string _root;
    private readonly ILegacyEngineeringDocumentTextExtractor _legacyDocumentTextExtractor;
    private readonly ILegacyEngineeringSpreadsheetTextExtractor _legacySpreadsheetTextExtractor;
    private readonly IPdfEngineeringDocumentTextExtractor _pdfDocumentTextExtractor;

    public LocalEngineeringFileTools(
        string root,
        ILegacyEngineeringDocumentTextExtractor legacyDocumentTextExtractor,
        ILegacyEngineeringSpreadsheetTextExtractor legacySpreadsheetTextExtractor,
        IPdfEngineeringDocumentTextExtractor pdfDocumentTextExtractor)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // A full path without a trailing separator lets GetRelativePath produce paths with no
        // leading separator.
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!Directory.Exists(_root))
        {
            throw new DirectoryNotFoundException("Engineering files directory does not exist.");
        }
        _legacyDocumentTextExtractor = legacyDocumentTextExtractor ?? throw new ArgumentNullException(nameof(legacyDocumentTextExtractor));
        _legacySpreadsheetTextExtractor = legacySpreadsheetTextExtractor ?? throw new ArgumentNullException(nameof(legacySpreadsheetTextExtractor));
        _pdfDocumentTextExtractor = pdfDocumentTextExtractor ?? throw new ArgumentNullException(nameof(pdfDocumentTextExtractor));
    }

    /// <summary>Lists one page of the approved inventory, sorted by path.</summary>
    public Task<LocalEngineeringFilePage> ListFilesPageAsync(
        int offset = 0,
        int limit = 100,
        CancellationToken cancellationToken = default,
        string? expectedInventoryHash = null)
    {
        var inventory = ScanInventory(expectedInventoryHash, cancellationToken);
        // The scan runs synchronously before the task is returned.
        return Task.FromResult(Page(inventory.Files, offset, limit, inventory.Truncated, inventory.Hash));
    }

    /// <summary>Lists one page of the selected files, each with its content hash.</summary>
    public async Task<LocalEngineeringFilePage> ListSelectedFilesPageAsync(
        IReadOnlyList<string> relativePaths,
        int offset,
        int limit,
        CancellationToken cancellationToken,
        string? expectedInventoryHash,
        IReadOnlyDictionary<string, string>? expectedContentHashes)
    {
        var selection = await SelectFilesAsync(relativePaths, cancellationToken, expectedInventoryHash, expectedContentHashes);
        return Page(selection.Files, offset, limit, false, selection.InventoryHash);
    }

    /// <summary>
    /// Selects files of the inventory and hashes their content. An expected content hash that no
    /// longer matches, or a missing one when hashes are given, refuses the selection.
    /// </summary>
    public async Task<LocalEngineeringFileSelection> SelectFilesAsync(
        IReadOnlyList<string> relativePaths,
        CancellationToken cancellationToken,
        string? expectedInventoryHash = null,
        IReadOnlyDictionary<string, string>? expectedContentHashes = null)
    {
        ArgumentNullException.ThrowIfNull(relativePaths);
        var inventory = ScanInventory(expectedInventoryHash, cancellationToken);
        // Duplicates collapse under the platform comparer, so on Windows "A.scl" and "a.scl" are
        // one request.
        var requested = relativePaths.Select(NormalizeRelativePath).Distinct(PathComparer).ToHashSet(PathComparer);
        var files = new List<LocalEngineeringFile>();
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Files come back in inventory order, not request order. Each one is read and hashed in
        // full.
        foreach (var file in inventory.Files.Where(file => requested.Contains(file.RelativePath)))
        {
            var (bytes, hash) = await ReadBytesAsync(file, cancellationToken);
            // A hash is required for every file once any hashes are given. A null or empty
            // dictionary checks nothing.
            CheckContentHash(hash, FindHash(expectedContentHashes, file.RelativePath, required: expectedContentHashes is { Count: > 0 }));
            files.Add(file with { ContentHash = hash, SizeBytes = bytes.Length });
            hashes[file.RelativePath] = hash;
        }
        // Reported only after the other files were read. An empty path list yields an empty
        // selection with the current inventory hash.
        var missing = requested.FirstOrDefault(path => !hashes.ContainsKey(path));
        if (missing is not null)
        {
            throw new FileNotFoundException("Engineering file is not in the approved inventory.", missing);
        }
        return new LocalEngineeringFileSelection(files, inventory.Hash, hashes);
    }

    /// <summary>
    /// Paths of inventory files named in a message, by relative path or by a file name that only
    /// one file carries, in inventory order.
    /// </summary>
    public IReadOnlyList<string> FindMentionedPaths(string text, int maximumCount)
    {
        if (string.IsNullOrWhiteSpace(text) || maximumCount <= 0)
        {
            return [];
        }
        // Backslashes in the message become '/' so Windows-style mentions match inventory paths.
        var message = text.Replace('\\', '/');
        var files = ScanInventory(null, CancellationToken.None).Files;
        // Names are counted case-insensitively. A bare file name shared by two or more files is
        // ambiguous, so such files match only by their relative path.
        var nameCounts = files
            .GroupBy(file => Path.GetFileName(file.RelativePath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        return files
            .Where(file => IsMentioned(message, file.RelativePath)
                || (nameCounts[Path.GetFileName(file.RelativePath)] == 1
                    && IsMentioned(message, Path.GetFileName(file.RelativePath))))
            .Select(file => file.RelativePath)
            .Take(maximumCount)
            .ToArray();
    }

    /// <summary>Reads one file's whole text, up to 262,144 characters.</summary>
    public async Task<LocalEngineeringFileContent> ReadFileAsync(
        string relativePath,
        CancellationToken cancellationToken = default,
        string? expectedInventoryHash = null,
        string? expectedContentHash = null)
    {
        var file = Locate(relativePath, expectedInventoryHash, cancellationToken);
        if (!file.Readable)
        {
            throw new InvalidDataException($"Engineering file cannot be read whole: {file.UnavailableReason}.");
        }
        var (text, hash, size) = await ReadTextAsync(file, expectedContentHash, cancellationToken);
        // Extracted PDF and Office text is not bounded by the 256 KiB byte check, so the character
        // limit applies here as well.
        if (text.Length > MaxReadCharacters)
        {
            throw new InvalidDataException("Engineering file text exceeds the single read limit; read it in chunks.");
        }
        return new LocalEngineeringFileContent(file.RelativePath, text, hash, size);
    }

    /// <summary>Reads up to maxCharacters of a file's text from a character offset.</summary>
    public async Task<LocalEngineeringFileChunk> ReadFileChunkAsync(
        string relativePath,
        int offset,
        int maxCharacters,
        string? expectedContentHash,
        CancellationToken cancellationToken,
        string? expectedInventoryHash = null,
        string? boundContentHash = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxCharacters, 1);
        var file = Locate(relativePath, expectedInventoryHash, cancellationToken);
        if (!file.ChunkReadable)
        {
            throw new InvalidDataException($"Engineering file cannot be read: {file.UnavailableReason}.");
        }
        // boundContentHash is checked before extraction and expectedContentHash after; both must
        // equal the same hash.
        var (text, hash, size) = await ReadTextAsync(file, boundContentHash, cancellationToken);
        CheckContentHash(hash, expectedContentHash);
        if (offset > text.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), "Chunk offset is past the end of the file text.");
        }
        // Computed in long because offset plus maxCharacters can pass int.MaxValue. With text of
        // 250 characters, offset 100 and maxCharacters 300, end is 250.
        var end = (int)Math.Min(text.Length, (long)offset + maxCharacters);
        // A chunk never ends between the two halves of a surrogate pair.
        if (end < text.Length && end > offset + 1 && char.IsHighSurrogate(text[end - 1]))
        {
            // Backing off happens only when the chunk would hold two or more characters, so every
            // chunk keeps at least one character and a caller that continues from the returned end
            // always moves forward.
            end--;
        }
        var startLine = 1 + text.AsSpan(0, offset).Count('\n');
        // Line numbers are 1-based, and endLine counts newlines before the chunk's last character.
        // For "a\nb", offset 0 and end 2 give the chunk "a\n" with startLine 1 and endLine 1. An
        // empty chunk at the end of the text reports endLine equal to startLine.
        var endLine = end > offset ? 1 + text.AsSpan(0, end - 1).Count('\n') : startLine;
        return new LocalEngineeringFileChunk(
            file.RelativePath, text[offset..end], hash, size, offset, end, text.Length,
            startLine, endLine, end < text.Length);
    }

    /// <summary>
    /// Finds lines holding the query, case-insensitively, across the inventory or the given
    /// files; matches are numbered in path then line order and paged by offset.
    /// </summary>
    public async Task<LocalEngineeringSearchPage> SearchTextPageAsync(
        string query,
        int offset,
        int limit,
        CancellationToken cancellationToken,
        string? expectedInventoryHash = null,
        IReadOnlyList<string>? relativePaths = null,
        IReadOnlyDictionary<string, string>? expectedContentHashes = null)
    {
        if (string.IsNullOrWhiteSpace(query) || query.Length > MaxQueryCharacters)
        {
            throw new ArgumentException("Search query must be 1 to 256 characters.", nameof(query));
        }
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        IReadOnlyList<LocalEngineeringFile> files;
        string inventoryHash;
        var truncated = false;
        if (relativePaths is { Count: > 0 })
        {
            var selection = await SelectFilesAsync(relativePaths, cancellationToken, expectedInventoryHash, expectedContentHashes);
            (files, inventoryHash) = (selection.Files, selection.InventoryHash);
        }
        else
        {
            var inventory = ScanInventory(expectedInventoryHash, cancellationToken);
            (files, inventoryHash, truncated) = (inventory.Files, inventory.Hash, inventory.Truncated);
        }

        var matches = new List<LocalEngineeringSearchMatch>();
        var seen = 0;
        var scanned = 0;
        foreach (var file in files.Where(file => file.ChunkReadable))
        {
            string text;
            string hash;
            // For selected files, ContentHash is the hash just taken during selection, so a change
            // in between refuses the whole search. Only extraction and decoding failures are
            // caught below.
            try
            {
                (text, hash, _) = await ReadTextAsync(file, file.ContentHash, cancellationToken);
            }
            catch (Exception exception) when (exception is InvalidDataException or DecoderFallbackException)
            {
                // A file whose text cannot be extracted is left out of the search.
                continue;
            }
            // Counts only files whose text was extracted, not every file considered.
            scanned++;
            var lineNumber = 0;
            foreach (var line in text.Split('\n'))
            {
                lineNumber++;
                var index = line.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    continue;
                }
                // Every match counts toward offset, so earlier matches are skipped but their files
                // are still read. The early return happens only when a match beyond the page
                // exists. With limit 2 and exactly two remaining matches, the loop ends and
                // hasMore is false.
                if (seen++ >= offset)
                {
                    if (matches.Count == limit)
                    {
                        return new LocalEngineeringSearchPage(matches, offset, offset + matches.Count, true, scanned, truncated, inventoryHash);
                    }
                    matches.Add(new LocalEngineeringSearchMatch(file.RelativePath, lineNumber, Snippet(line.TrimEnd('\r'), index), hash));
                }
            }
        }
        return new LocalEngineeringSearchPage(matches, offset, offset + matches.Count, false, scanned, truncated, inventoryHash);
    }

    /// <summary>
    /// Reads lines startLine through endLine (1-based) of a file for the legacy read_file tool.
    /// When allowed hashes are given, the file must be among them with its current content.
    /// </summary>
    public object Read(
        string relativePath,
        int startLine,
        int endLine,
        IReadOnlyDictionary<string, string>? allowedContentHashes)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(startLine, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(endLine, startLine);
        var path = NormalizeRelativePath(relativePath);
        // The path is normalized first so the hash lookup and the read use the same spelling.
        var expectedHash = FindHash(allowedContentHashes, path, required: allowedContentHashes is { Count: > 0 });
        var content = ReadFileAsync(path, CancellationToken.None, null, expectedHash).GetAwaiter().GetResult();
        // '\r' stays on each line. A trailing newline adds an empty last line, so "a\nb\n" has 3
        // lines.
        var lines = content.Content.Split('\n');
        var lastLine = Math.Min(endLine, lines.Length);
        var selected = startLine <= lastLine ? lines[(startLine - 1)..lastLine] : [];
        return new
        {
            path = content.RelativePath,
            startLine,
            endLine = Math.Max(startLine - 1, lastLine),
            totalLines = lines.Length,
            content = string.Join('\n', selected),
            contentHash = content.ContentHash
        };
    }

    private sealed record Inventory(IReadOnlyList<LocalEngineeringFile> Files, bool Truncated, string Hash);

    private Inventory ScanInventory(string? expectedInventoryHash, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Hidden and system entries and links are skipped, so nothing outside the root is reached.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MaxRecursionDepth = MaxDirectoryDepth,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
        };
        var all = new DirectoryInfo(_root).EnumerateFiles("*", options)
            .Select(info => (Info: info, Kind: Describe(Path.GetExtension(info.Name))))
            .Where(item => item.Kind is not null)
            .Select(item => (Path: Path.GetRelativePath(_root, item.Info.FullName).Replace('\\', '/'), item.Info, Kind: item.Kind!.Value))
            .OrderBy(item => item.Path, StringComparer.Ordinal)
            .ToList();
        // Sorting happens before the cap, so the same 10,000 paths are kept on every scan. The
        // whole tree is still enumerated to learn whether more exist.
        var files = all.Take(MaxInventoryFiles).Select(item => CreateFile(item.Path, item.Info, item.Kind)).ToArray();
        var truncated = all.Count > MaxInventoryFiles;
        // The hash covers a version tag, each kept file's path, size and UTC ticks, then the
        // truncation marker. Files beyond the cap change the hash only through that marker.
        var builder = new StringBuilder("zenrerio.engineering-files/v1\n");
        foreach (var file in files)
        {
            builder.Append(file.RelativePath).Append('\n')
                .Append(file.SizeBytes).Append('\n')
                .Append(file.ModifiedAt.UtcTicks).Append('\n');
        }
        builder.Append(truncated ? "truncated" : "complete");
        var hash = Sha256(Encoding.UTF8.GetBytes(builder.ToString()));
        // A null expected hash skips the check; any other value must match exactly.
        if (expectedInventoryHash is not null && !string.Equals(expectedInventoryHash, hash, StringComparison.Ordinal))
        {
            throw new EngineeringFileInventoryChangedException("Engineering file inventory has changed since it was listed.");
        }
        return new Inventory(files, truncated, hash);
    }

    private static LocalEngineeringFile CreateFile(string relativePath, FileInfo info, (string Format, string Strategy, bool Available) kind)
    {
        var (format, strategy, available) = kind;
        var tooLarge = info.Length > MaxFileBytes;
        var wholeTooLarge = format == "text" && info.Length > MaxWholeReadTextBytes;
        // Reasons rank unavailable extractor, then the 16 MiB file limit, then the 256 KiB
        // whole-read limit. Readable needs all three clear; ChunkReadable ignores the last.
        var reason = !available ? "extractor_unavailable"
            : tooLarge ? "file_too_large"
            : wholeTooLarge ? "too_large_for_single_read"
            : string.Empty;
        return new LocalEngineeringFile(
            relativePath,
            info.Length,
            new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
            available && !tooLarge && !wholeTooLarge,
            available && !tooLarge,
            format,
            strategy,
            reason);
    }

    private (string Format, string Strategy, bool Available)? Describe(string extension)
    {
        if (TextExtensions.Contains(extension))
        {
            return ("text", "utf8_text", true);
        }
        return extension.ToLowerInvariant() switch
        {
            ".pdf" => ("pdf", _pdfDocumentTextExtractor.Strategy, _pdfDocumentTextExtractor.IsAvailable),
            ".doc" => ("doc", _legacyDocumentTextExtractor.Strategy, _legacyDocumentTextExtractor.IsAvailable),
            ".xls" => ("xls", _legacySpreadsheetTextExtractor.Strategy, _legacySpreadsheetTextExtractor.IsAvailable),
            ".docx" => ("docx", "openxml_document", true),
            ".xlsx" => ("xlsx", "openxml_workbook", true),
            _ => null
        };
    }

    private LocalEngineeringFile Locate(string relativePath, string? expectedInventoryHash, CancellationToken cancellationToken)
    {
        var path = NormalizeRelativePath(relativePath);
        return ScanInventory(expectedInventoryHash, cancellationToken).Files
                .FirstOrDefault(file => PathComparer.Equals(file.RelativePath, path))
            ?? throw new FileNotFoundException("Engineering file is not in the approved inventory.", path);
    }

    private async Task<(string Text, string Hash, long Size)> ReadTextAsync(
        LocalEngineeringFile file,
        string? expectedContentHash,
        CancellationToken cancellationToken)
    {
        var (bytes, hash) = await ReadBytesAsync(file, cancellationToken);
        CheckContentHash(hash, expectedContentHash);
        // The default branch is xlsx, because Describe yields no other format.
        var text = file.Format switch
        {
            "text" => DecodeText(bytes),
            "pdf" => await _pdfDocumentTextExtractor.ExtractTextAsync(new MemoryStream(bytes, false), cancellationToken),
            "doc" => await _legacyDocumentTextExtractor.ExtractTextAsync(new MemoryStream(bytes, false), cancellationToken),
            "xls" => await _legacySpreadsheetTextExtractor.ExtractTextAsync(new MemoryStream(bytes, false), cancellationToken),
            "docx" => ExtractDocx(bytes),
            _ => ExtractXlsx(bytes)
        };
        return (text, hash, bytes.Length);
    }

    private async Task<(byte[] Bytes, string Hash)> ReadBytesAsync(LocalEngineeringFile file, CancellationToken cancellationToken)
    {
        var fullPath = Path.Combine(_root, file.RelativePath);
        if (file.SizeBytes > MaxFileBytes)
        {
            throw new InvalidDataException("Engineering file exceeds the 16 MiB read limit.");
        }
        var bytes = await File.ReadAllBytesAsync(fullPath, cancellationToken);
        // The file must still be the one the inventory described; an edit after the listing
        // refuses the read instead of returning content under the older inventory.
        var info = new FileInfo(fullPath);
        // Both the bytes read and the file's current length and write time must equal the
        // inventory values. A same-size edit is caught by the write time.
        if (bytes.Length != file.SizeBytes || info.Length != file.SizeBytes
            || new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero) != file.ModifiedAt)
        {
            throw new EngineeringFileInventoryChangedException("Engineering file changed while it was read.");
        }
        return (bytes, Sha256(bytes));
    }

    private static void CheckContentHash(string actual, string? expected)
    {
        if (expected is not null && !string.Equals(actual, expected, StringComparison.Ordinal))
        {
            throw new EngineeringFileInventoryChangedException("Engineering file content has changed since it was selected.");
        }
    }

    private static string? FindHash(IReadOnlyDictionary<string, string>? hashes, string path, bool required)
    {
        // When no key matches, the default pair has a null Key. Keys are compared
        // case-insensitively. An absent entry returns null, which disables the content check
        // unless it is required.
        var match = (hashes ?? new Dictionary<string, string>())
            .FirstOrDefault(item => string.Equals(item.Key, path, StringComparison.OrdinalIgnoreCase));
        if (required && match.Key is null)
        {
            throw new InvalidDataException("Engineering file is not among the selected files.");
        }
        return match.Value;
    }

    private static LocalEngineeringFilePage Page(
        IReadOnlyList<LocalEngineeringFile> files, int offset, int limit, bool truncated, string hash)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        var page = files.Skip(offset).Take(limit).ToArray();
        // Past the end the page is empty and next equals the count. With 250 files, offset 200 and
        // limit 100, the page holds 50 and next is 250.
        var next = Math.Min(files.Count, offset + page.Length);
        return new LocalEngineeringFilePage(page, offset, next, files.Count, next < files.Count, truncated, hash);
    }

    private static string NormalizeRelativePath(string path)
    {
        // Length and control characters are checked before trimming. Both separators are accepted.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 1024 || path.Any(char.IsControl))
        {
            throw new ArgumentException("Engineering file path is invalid.", nameof(path));
        }
        var normalized = path.Trim().Replace('\\', '/');
        if (Path.IsPathRooted(normalized) || normalized.StartsWith('/') || normalized.Contains(':'))
        {
            throw new ArgumentException("Engineering file path must be relative to the engineering folder.", nameof(path));
        }
        // Empty segments collapse, so "a//b/" becomes "a/b". A ':' anywhere is refused above,
        // which rules out drive letters.
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || segments.Any(segment => segment is "." or ".."))
        {
            throw new ArgumentException("Engineering file path is outside the engineering folder.", nameof(path));
        }
        return string.Join('/', segments);
    }

    private static bool IsMentioned(string message, string candidate)
    {
        // The next search starts one past the last hit, so a later occurrence with proper
        // boundaries is still found after an earlier one embedded in a longer name.
        for (var index = message.IndexOf(candidate, StringComparison.OrdinalIgnoreCase);
             index >= 0;
             index = message.IndexOf(candidate, index + 1, StringComparison.OrdinalIgnoreCase))
        {
            var end = index + candidate.Length;
            // && binds tighter than ||. A match must not follow a path character or a dot, and
            // must not be followed by a path character. "old.main.scl" therefore does not mention
            // "main.scl", while a trailing full stop in "see main.scl." still does.
            if ((index == 0 || !IsPathCharacter(message[index - 1]) && message[index - 1] != '.')
                && (end == message.Length || !IsPathCharacter(message[end])))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsPathCharacter(char character) =>
        char.IsLetterOrDigit(character) || character is '_' or '-' or '/';

    private static string Snippet(string line, int index)
    {
        if (line.Length <= MaxSearchLineCharacters)
        {
            return line;
        }
        // The window begins 128 characters before the match, clamped so 512 characters fit. For a
        // 2,000-character line with the match at 1,900, start is 1,488.
        var start = Math.Clamp(index - MaxSearchLineCharacters / 4, 0, line.Length - MaxSearchLineCharacters);
        return line.Substring(start, MaxSearchLineCharacters);
    }

    private static string DecodeText(byte[] bytes)
    {
        // Invalid UTF-8 throws DecoderFallbackException; a byte order mark selects UTF-16 or UTF-32.
        using var reader = new StreamReader(new MemoryStream(bytes, false), new UTF8Encoding(false, true), true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Hashes are compared ordinally, so a caller must pass back this exact lowercase form.
    /// </summary>
    private static string Sha256(byte[] bytes) =>
        "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static string ExtractDocx(byte[] bytes)
    {
        using var archive = OpenPackage(bytes);
        var builder = new StringBuilder();
        using var reader = OpenPart(archive, "word/document.xml")
            ?? throw new InvalidDataException("DOCX document has no main document part.");
        var inText = false;
        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    // The w:t element holds run text. Any other element start ends collection, and
                    // namespaces are ignored.
                    inText = reader.LocalName == "t" && !reader.IsEmptyElement;
                    if (reader.LocalName == "tab") Append(builder, "\t");
                    else if (reader.LocalName is "br" or "cr") Append(builder, "\n");
                    break;
                case XmlNodeType.EndElement:
                    inText = false;
                    // Paragraph ends become newlines and table cell ends become tabs.
                    if (reader.LocalName == "p") Append(builder, "\n");
                    else if (reader.LocalName == "tc") Append(builder, "\t");
                    break;
                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace when inText:
                    Append(builder, reader.Value);
                    break;
            }
        }
        return builder.ToString().Trim();
    }

    /// <summary>Writes cells as the Excel extractor does: "[Sheet: name]", "A1=value", "A1==formula => value".</summary>
    private static string ExtractXlsx(byte[] bytes)
    {
        using var archive = OpenPackage(bytes);
        var sharedStrings = new List<string>();
        using (var reader = OpenPart(archive, "xl/sharedStrings.xml"))
        {
            StringBuilder? item = null;
            var inText = false;
            // The shared strings part is optional; a null reader skips the loop.
            while (reader?.Read() == true)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.LocalName == "si") item = new StringBuilder();
                    // Only non-empty t elements inside an si collect text. Every rich-text run of
                    // an item is concatenated.
                    inText = item is not null && reader.LocalName == "t" && !reader.IsEmptyElement;
                    // An empty <si/> still takes a slot, so shared string indexes in cells stay
                    // aligned.
                    if (reader.LocalName == "si" && reader.IsEmptyElement) { sharedStrings.Add(string.Empty); item = null; }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    inText = false;
                    if (reader.LocalName == "si" && item is not null) { sharedStrings.Add(item.ToString()); item = null; }
                }
                else if (inText && reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace)
                {
                    item!.Append(reader.Value);
                }
            }
        }
        var targets = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var reader = OpenPart(archive, "xl/_rels/workbook.xml.rels"))
        {
            while (reader?.Read() == true)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Relationship"
                    && reader.GetAttribute("Id") is { } id && reader.GetAttribute("Target") is { } target)
                {
                    // Absolute targets lose the leading '/', and relative ones resolve under
                    // "xl/". So "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
                    targets[id] = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
                }
            }
        }
        var sheets = new List<(string Name, string Part)>();
        using (var reader = OpenPart(archive, "xl/workbook.xml")
            ?? throw new InvalidDataException("XLSX workbook has no workbook part."))
        {
            while (reader.Read())
            {
                // Sheets follow workbook order. A sheet whose relationship id has no target is
                // left out.
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "sheet"
                    && reader.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships") is { } id
                    && targets.TryGetValue(id, out var part))
                {
                    sheets.Add(((reader.GetAttribute("name") ?? string.Empty).ReplaceLineEndings(" "), part));
                }
            }
        }
        var builder = new StringBuilder();
        foreach (var (name, part) in sheets)
        {
            Append(builder, $"[Sheet: {name}]\n");
            using var reader = OpenPart(archive, part);
            string address = string.Empty;
            string? type = null;
            StringBuilder? formula = null, value = null, current = null;
            while (reader?.Read() == true)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.LocalName)
                    {
                        // An empty cell element carries no value and is skipped. Each new cell
                        // clears the previous address, type, formula and value.
                        case "c" when !reader.IsEmptyElement:
                            (address, type, formula, value) = (reader.GetAttribute("r") ?? string.Empty, reader.GetAttribute("t"), null, null);
                            break;
                        case "f": current = formula = new StringBuilder(); break;
                        case "v": current = value = new StringBuilder(); break;
                        // Inline string runs append to the same value, so several runs form one
                        // text.
                        case "t": current = value ??= new StringBuilder(); break;
                    }
                    // An empty element raises no EndElement, so collection must stop here.
                    if (reader.IsEmptyElement) current = null;
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    current = null;
                    if (reader.LocalName == "c" && (value is not null || formula is { Length: > 0 }))
                    {
                        var text = value?.ToString();
                        // An unparsable or out-of-range shared string index leaves the raw value.
                        // For booleans, only "1" is TRUE; anything else, including no value, is
                        // FALSE.
                        if (type == "s" && int.TryParse(text, out var index) && index >= 0 && index < sharedStrings.Count) text = sharedStrings[index];
                        else if (type == "b") text = text == "1" ? "TRUE" : "FALSE";
                        text = (text ?? string.Empty).ReplaceLineEndings(" ");
                        Append(builder, formula is { Length: > 0 }
                            ? $"{address}=={formula.ToString().ReplaceLineEndings(" ")} => {text}\n"
                            : $"{address}={text}\n");
                    }
                }
                else if (current is not null && reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace)
                {
                    current.Append(reader.Value);
                }
            }
        }
        return builder.ToString().Trim();
    }

    private static ZipArchive OpenPackage(byte[] bytes)
    {
        try
        {
            return new ZipArchive(new MemoryStream(bytes, false), ZipArchiveMode.Read);
        }
        catch (InvalidDataException)
        {
            throw new InvalidDataException("Office Open XML package is not a valid ZIP archive.");
        }
    }

    private static XmlReader? OpenPart(ZipArchive archive, string name)
    {
        var entry = archive.GetEntry(name);
        if (entry is null)
        {
            return null;
        }
        // Parts are bounded before decompression so a small archive cannot expand without limit.
        if (entry.Length > 64L * 1024 * 1024)
        {
            throw new InvalidDataException("Office Open XML part exceeds the extraction limit.");
        }
        // DTDs are prohibited and there is no resolver, so a part cannot pull in external
        // entities.
        return XmlReader.Create(entry.Open(), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreWhitespace = false,
            CloseInput = true
        });
    }

    private static void Append(StringBuilder builder, string value)
    {
        // Throws rather than truncates, so OOXML text over 262,144 characters cannot be read at
        // all, and search leaves such a file out.
        if (builder.Length + value.Length > MaxReadCharacters)
        {
            throw new InvalidDataException("Office Open XML text exceeds the extraction limit.");
        }
        builder.Append(value);
    }
}
