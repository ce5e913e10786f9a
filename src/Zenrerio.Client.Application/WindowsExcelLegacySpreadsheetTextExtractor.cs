/*
 * Extracts the formulas and values of an old-format Excel workbook by running a PowerShell script
 * that drives Excel through COM, then normalises the text that the script produces.
 * ExtractTextAsync checks availability and the stream, passes the size limits as environment
 * variables, and hands the stream and the script to the shared
 * WindowsOfficeLegacyTextExtractorProcess helper. The script reads its limits and its input, PID,
 * output and error paths from the environment. It opens the input read-only and walks each
 * worksheet's used range, writing a header line per sheet and one line per non-empty cell. On
 * failure it writes a message of at most 2048 characters to the error path and exits with code 1.
 */
using System.Globalization;

namespace Zenrerio.Client.Application;

/// <summary>Extracts bounded workbook formulas and values through Microsoft Excel on Windows. The workbook is opened read-only, macros are disabled, automatic recalculation is switched off and the automation process is isolated.</summary>
public sealed class WindowsExcelLegacySpreadsheetTextExtractor : ILegacyEngineeringSpreadsheetTextExtractor
{
    /// <summary>
    /// The Excel process id comes from the window handle or, when that yields zero, from the single
    /// EXCEL process missing from the comma-separated existing list; zero or several candidates
    /// abort the script. The id is written to the PID path before the isolation check, and Quit
    /// runs only after that check passes. Limits apply while reading: three sheets of 500 by 150
    /// cells total 225,000 cells, so the third sheet exceeds 200,000. Column 28 becomes AB. A
    /// formula at D5 gives "D5==SUM(A1:A2) =&gt; 3", and a plain value gives "D5=3". Line breaks
    /// inside cells and sheet names become single spaces.
    /// </summary>
    private const string ExtractionScript = """
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$excel = $null
$workbooks = $null
$workbook = $null
$worksheets = $null
$ownsExcel = $false
$failure = $null

function Convert-ColumnName([int]$column) {
    $name = ''
    while ($column -gt 0) {
        $column--
        $name = [char](65 + ($column % 26)) + $name
        $column = [Math]::Floor($column / 26)
    }
    return $name
}

function Convert-CellText($value, [int]$maximumLength) {
    if ($null -eq $value) { return '' }
    if ($value -is [DateTime]) {
        $text = $value.ToString('O', [Globalization.CultureInfo]::InvariantCulture)
    }
    elseif ($value -is [double] -or $value -is [single] -or
            $value -is [decimal]) {
        $text = $value.ToString('G17', [Globalization.CultureInfo]::InvariantCulture)
    }
    elseif ($value -is [bool]) {
        $text = if ($value) { 'TRUE' } else { 'FALSE' }
    }
    else {
        $text = [Convert]::ToString($value, [Globalization.CultureInfo]::InvariantCulture)
    }
    $text = $text -replace '[\r\n]+', ' '
    if ($text.Length -gt $maximumLength) {
        throw 'Legacy Excel cell text exceeds the extraction limit.'
    }
    return $text
}

function Read-RangeItem($data, [int]$row, [int]$column) {
    if ($data -is [Array] -and $data.Rank -eq 2) {
        return $data.GetValue(
            $data.GetLowerBound(0) + $row - 1,
            $data.GetLowerBound(1) + $column - 1)
    }
    if ($row -eq 1 -and $column -eq 1) { return $data }
    return $null
}

function Append-BoundedLine(
    [Text.StringBuilder]$builder,
    [string]$line,
    [int]$maximumLength) {
    if ($builder.Length + $line.Length + 1 -gt $maximumLength) {
        throw 'Legacy Excel workbook text exceeds the extraction limit.'
    }
    [void]$builder.AppendLine($line)
}

try {
    Add-Type @'
using System;
using System.Runtime.InteropServices;
public static class ZenrerioExcelNativeMethods
{
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
}
'@
    $maximumSheets = [int]$env:ZENRERIO_LEGACY_XLS_MAX_SHEETS
    $maximumCells = [int]$env:ZENRERIO_LEGACY_XLS_MAX_CELLS
    $maximumColumn = [int]$env:ZENRERIO_LEGACY_XLS_MAX_COLUMN
    $maximumCellCharacters = [int]$env:ZENRERIO_LEGACY_XLS_MAX_CELL_CHARACTERS
    $maximumTextCharacters = [int]$env:ZENRERIO_LEGACY_XLS_MAX_TEXT_CHARACTERS

    $excel = New-Object -ComObject Excel.Application
    $existing = @($env:ZENRERIO_LEGACY_OFFICE_EXISTING_PIDS -split ',' | Where-Object { $_ })
    [uint32]$excelPid = 0
    try {
        [ZenrerioExcelNativeMethods]::GetWindowThreadProcessId([IntPtr]$excel.Hwnd, [ref]$excelPid) | Out-Null
    }
    catch { }
    if ($excelPid -eq 0) {
        $candidates = @(Get-Process -Name EXCEL -ErrorAction SilentlyContinue |
            Where-Object { $existing -notcontains $_.Id.ToString() })
        if ($candidates.Count -ne 1) {
            throw 'Microsoft Excel process identity could not be isolated.'
        }
        $excelPid = [uint32]$candidates[0].Id
    }
    [IO.File]::WriteAllText($env:ZENRERIO_LEGACY_OFFICE_PID, $excelPid.ToString(), [Text.Encoding]::ASCII)
    if ($existing -contains $excelPid.ToString()) {
        throw 'Microsoft Excel did not create an isolated automation process.'
    }
    $ownsExcel = $true

    $excel.Visible = $false
    $excel.DisplayAlerts = $false
    try { $excel.AutomationSecurity = 3 } catch { }
    try { $excel.AskToUpdateLinks = $false } catch { }
    try { $excel.EnableEvents = $false } catch { }
    try { $excel.Calculation = -4135 } catch { }
    try { $excel.IgnoreRemoteRequests = $true } catch { }

    $workbooks = $excel.Workbooks
    $workbook = $workbooks.Open($env:ZENRERIO_LEGACY_OFFICE_INPUT, 0, $true)
    $worksheets = $workbook.Worksheets
    $sheetCount = [int]$worksheets.Count
    if ($sheetCount -gt $maximumSheets) {
        throw 'Legacy Excel workbook contains too many worksheets.'
    }

    $builder = New-Object Text.StringBuilder
    [long]$totalCells = 0
    for ($sheetIndex = 1; $sheetIndex -le $sheetCount; $sheetIndex++) {
        $worksheet = $null
        $range = $null
        try {
            $worksheet = $worksheets.Item($sheetIndex)
            $sheetName = ([string]$worksheet.Name) -replace '[\r\n]+', ' '
            Append-BoundedLine $builder "[Sheet: $sheetName]" $maximumTextCharacters
            $range = $worksheet.UsedRange
            $rowCount = [int]$range.Rows.Count
            $columnCount = [int]$range.Columns.Count
            $firstRow = [int]$range.Row
            $firstColumn = [int]$range.Column
            if ($columnCount -lt 0 -or
                $firstColumn -lt 1 -or
                $firstColumn + $columnCount - 1 -gt $maximumColumn) {
                throw 'Legacy Excel workbook exceeds the approved column limit.'
            }
            $totalCells += [long]$rowCount * [long]$columnCount
            if ($totalCells -gt $maximumCells) {
                throw 'Legacy Excel workbook contains too many cells.'
            }

            $values = $range.Value2
            $formulas = $range.Formula
            for ($row = 1; $row -le $rowCount; $row++) {
                for ($column = 1; $column -le $columnCount; $column++) {
                    $value = Read-RangeItem $values $row $column
                    $formula = Read-RangeItem $formulas $row $column
                    if ($null -eq $value -and [string]::IsNullOrEmpty([string]$formula)) { continue }
                    $valueText = Convert-CellText $value $maximumCellCharacters
                    $formulaText = Convert-CellText $formula $maximumCellCharacters
                    $address = "$(Convert-ColumnName ($firstColumn + $column - 1))$($firstRow + $row - 1)"
                    $line = if ($formulaText.StartsWith('=')) {
                        "$address=$formulaText => $valueText"
                    }
                    else {
                        "$address=$valueText"
                    }
                    Append-BoundedLine $builder $line $maximumTextCharacters
                }
            }
        }
        finally {
            if ($null -ne $range) {
                try { [void][Runtime.InteropServices.Marshal]::FinalReleaseComObject($range) } catch { }
            }
            if ($null -ne $worksheet) {
                try { [void][Runtime.InteropServices.Marshal]::FinalReleaseComObject($worksheet) } catch { }
            }
        }
    }

    [IO.File]::WriteAllText(
        $env:ZENRERIO_LEGACY_OFFICE_OUTPUT,
        $builder.ToString(),
        (New-Object Text.UTF8Encoding($false)))
}
catch {
    $failure = $_
}
finally {
    if ($null -ne $worksheets) {
        try { [void][Runtime.InteropServices.Marshal]::FinalReleaseComObject($worksheets) } catch { }
    }
    if ($null -ne $workbook) {
        try { $workbook.Close($false) } catch { }
        try { [void][Runtime.InteropServices.Marshal]::FinalReleaseComObject($workbook) } catch { }
    }
    if ($null -ne $workbooks) {
        try { [void][Runtime.InteropServices.Marshal]::FinalReleaseComObject($workbooks) } catch { }
    }
    if ($null -ne $excel) {
        if ($ownsExcel) { try { $excel.Quit() } catch { } }
        try { [void][Runtime.InteropServices.Marshal]::FinalReleaseComObject($excel) } catch { }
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

    /// <summary>Gets a value indicating whether Microsoft Excel automation is locally available.</summary>
    public bool IsAvailable =>
        WindowsOfficeLegacyTextExtractorProcess.IsApplicationAvailable(
            "Excel.Application");

    /// <summary>Gets the stable text-profile identifier.</summary>
    public string Strategy => "microsoft_excel";

    /// <summary>Extracts bounded workbook text.</summary>
    public async Task<string> ExtractTextAsync(
        Stream source,
        CancellationToken cancellationToken = default)
    {
        // A null source is rejected before any other check, including the availability test.
        ArgumentNullException.ThrowIfNull(source);
        // When Excel automation is not available, the method fails with InvalidDataException
        // before the stream's capabilities are examined.
        if (!IsAvailable)
        {
            throw new InvalidDataException(
                "Microsoft Excel is not available for legacy engineering spreadsheet extraction.");
        }

        // Both capabilities are required, so a forward-only stream is rejected here with
        // ArgumentException before any extraction starts.
        if (!source.CanRead || !source.CanSeek)
        {
            throw new ArgumentException(
                "Legacy engineering spreadsheet source must be readable and seekable.",
                nameof(source));
        }

        // These entries set the script's limits: at most 256 worksheets, 200000 cells summed over
        // all used ranges, used ranges ending no further right than column 512, 16384 characters
        // per converted cell and 262144 characters of output text. The values are formatted with
        // the invariant culture so the script's [int] casts read plain digits. A workbook that
        // breaks any one limit makes the script throw; it then writes the message to the error
        // path and exits with code 1, and no output text is written.
        Dictionary<string, string> environment = new(StringComparer.Ordinal)
        {
            ["ZENRERIO_LEGACY_XLS_MAX_SHEETS"] =
                256.ToString(CultureInfo.InvariantCulture),
            ["ZENRERIO_LEGACY_XLS_MAX_CELLS"] =
                200000.ToString(CultureInfo.InvariantCulture),
            ["ZENRERIO_LEGACY_XLS_MAX_COLUMN"] =
                512.ToString(CultureInfo.InvariantCulture),
            ["ZENRERIO_LEGACY_XLS_MAX_CELL_CHARACTERS"] =
                16384.ToString(CultureInfo.InvariantCulture),
            ["ZENRERIO_LEGACY_XLS_MAX_TEXT_CHARACTERS"] =
                262144.ToString(CultureInfo.InvariantCulture)
        };
        // The script, the limits and the caller's cancellation token are passed to the shared
        // Office helper together with fixed names. The "EXCEL" argument is the same process name
        // the script searches for with Get-Process when the window handle gives no id. The script
        // reads its input, output, error and PID paths from its environment.
        string text = await WindowsOfficeLegacyTextExtractorProcess.ExtractTextAsync(
            source,
            ExtractionScript,
            "source.xls",
            "zenrerio-legacy-xls",
            "EXCEL",
            "Microsoft Excel",
            "legacy engineering workbook",
            environment,
            cancellationToken);
        // The raw lines are passed through the shared normaliser before they are returned. Each
        // raw line is either a "[Sheet: name]" header or a cell line such as "A1=5" or "B2==A1*2
        // => 10".
        return WindowsOfficeLegacyTextExtractorProcess.NormalizeText(text);
    }
}
