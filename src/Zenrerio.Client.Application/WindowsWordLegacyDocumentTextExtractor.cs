using System.Globalization;

namespace Zenrerio.Client.Application;

/// <summary>Extracts bounded document text through Microsoft Word on Windows. The document is opened read-only without conversion prompts, macros are disabled and the automation process is isolated.</summary>
public sealed class WindowsWordLegacyDocumentTextExtractor : ILegacyEngineeringDocumentTextExtractor
{
    /// <summary>
    /// The script reads every limit and path from environment variables. It runs in its own
    /// process, records the Word process identifier before opening the document, and writes either
    /// the text output or a truncated error message, exiting with 1 on failure. A fixed password is
    /// passed so a protected document fails instead of prompting.
    /// </summary>
    private const string ExtractionScript = """
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$word = $null
$documents = $null
$document = $null
$ownsWord = $false
$failure = $null

try {
    $maximumTextCharacters = [int]$env:ZENRERIO_LEGACY_DOC_MAX_TEXT_CHARACTERS
    $maximumPages = [int]$env:ZENRERIO_LEGACY_DOC_MAX_PAGES

    $existing = @($env:ZENRERIO_LEGACY_OFFICE_EXISTING_PIDS -split ',' | Where-Object { $_ })
    $word = New-Object -ComObject Word.Application
    $candidates = @(Get-Process -Name WINWORD -ErrorAction SilentlyContinue |
        Where-Object { $existing -notcontains $_.Id.ToString() })
    if ($candidates.Count -ne 1) {
        throw 'Microsoft Word process identity could not be isolated.'
    }
    $wordPid = [uint32]$candidates[0].Id
    [IO.File]::WriteAllText($env:ZENRERIO_LEGACY_OFFICE_PID, $wordPid.ToString(), [Text.Encoding]::ASCII)
    $ownsWord = $true

    $word.Visible = $false
    $word.DisplayAlerts = 0
    try { $word.AutomationSecurity = 3 } catch { }
    try { $word.Options.ConfirmConversions = $false } catch { }
    try { $word.Options.UpdateLinksAtOpen = $false } catch { }

    $documents = $word.Documents
    $document = $documents.Open(
        $env:ZENRERIO_LEGACY_OFFICE_INPUT, $false, $true, $false,
        'zenrerio-no-password', 'zenrerio-no-password', $true,
        'zenrerio-no-password', 'zenrerio-no-password')
    $pageCount = [int]$document.ComputeStatistics(2)
    if ($pageCount -gt $maximumPages) {
        throw 'Legacy Word document contains too many pages.'
    }
    $text = [string]$document.Content.Text
    if ($text.Length -gt $maximumTextCharacters) {
        throw 'Legacy Word document text exceeds the extraction limit.'
    }

    [IO.File]::WriteAllText(
        $env:ZENRERIO_LEGACY_OFFICE_OUTPUT,
        $text,
        (New-Object Text.UTF8Encoding($false)))
}
catch {
    $failure = $_
}
finally {
    if ($null -ne $document) {
        try { $document.Close(0) } catch { }
        try { [void][Runtime.InteropServices.Marshal]::FinalReleaseComObject($document) } catch { }
    }
    if ($null -ne $documents) {
        try { [void][Runtime.InteropServices.Marshal]::FinalReleaseComObject($documents) } catch { }
    }
    if ($null -ne $word) {
        if ($ownsWord) { try { $word.Quit(0) } catch { } }
        try { [void][Runtime.InteropServices.Marshal]::FinalReleaseComObject($word) } catch { }
    }
    [GC]::Collect()
    [GC]::WaitForPendingFinalizers()
}
if ($null -ne $failure) {
    try {
        $message = [string]$failure.Exception.Message
        if ($message.Length -gt 2048) { $message = $message.Substring(0, 2048) }
        [IO.File]::WriteAllText(
            $env:ZENRERIO_LEGACY_OFFICE_ERROR,
            $message,
            (New-Object Text.UTF8Encoding($false)))
    }
    catch { }
    exit 1
}
""";

    /// <summary>Gets a value indicating whether Microsoft Word automation is locally available.</summary>
    public bool IsAvailable =>
        WindowsOfficeLegacyTextExtractorProcess.IsApplicationAvailable(
            "Word.Application");

    /// <summary>Gets the stable text-profile identifier.</summary>
    public string Strategy => "microsoft_word";

    /// <summary>Extracts bounded document text.</summary>
    public async Task<string> ExtractTextAsync(
        Stream source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!IsAvailable)
        {
            throw new InvalidDataException(
                "Microsoft Word is not available for legacy engineering document extraction.");
        }

        if (!source.CanRead || !source.CanSeek)
        {
            throw new ArgumentException(
                "Legacy engineering document source must be readable and seekable.",
                nameof(source));
        }

        // At most 4096 pages and 262144 characters of text; going over either fails the whole
        // extraction and returns no partial text.
        Dictionary<string, string> environment = new(StringComparer.Ordinal)
        {
            ["ZENRERIO_LEGACY_DOC_MAX_PAGES"] =
                4096.ToString(CultureInfo.InvariantCulture),
            ["ZENRERIO_LEGACY_DOC_MAX_TEXT_CHARACTERS"] =
                262144.ToString(CultureInfo.InvariantCulture)
        };
        string text = await WindowsOfficeLegacyTextExtractorProcess.ExtractTextAsync(
            source,
            ExtractionScript,
            "source.doc",
            "zenrerio-legacy-doc",
            "WINWORD",
            "Microsoft Word",
            "legacy engineering document",
            environment,
            cancellationToken);
        return NormalizeDocumentText(text);
    }

    private static string NormalizeDocumentText(string text)
    {
        // Word ends paragraphs with a carriage return, manual line breaks with a vertical tab,
        // page breaks with a form feed and table cells with a bell character.
        return WindowsOfficeLegacyTextExtractorProcess.NormalizeText(text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Replace('\v', '\n')
            .Replace('\f', '\n')
            .Replace('\a', '\t'));
    }
}
