/*
 * Exercises LocalEngineeringFileTools over a temporary folder that the helpers fill with text
 * sources, PdfPig-built PDFs and hand-written Office Open XML zips. The tests cover paged listing,
 * whole-file and chunked reads, paged case-insensitive search and mention finding. They also cover
 * refusing paths outside the root and detecting changes through the inventory hash and per-file
 * content hashes.
 */
using System.IO.Compression;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Zenrerio.Client.Application;

namespace Zenrerio.FileTools.Tests;

/// <summary>
/// The file tools as the client builds them: real Word, Excel and PDF extractors, the PDF text
/// coming from the Zenrerio.PdfExtractor program copied beside the tests.
/// </summary>
public sealed class LocalEngineeringFileToolsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own root; Dispose deletes
    /// it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("zenrerio-files-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The root goes through EngineeringFileRootResolver; the path test instead roots the tools
    /// directly at a subfolder.
    /// </summary>
    private LocalEngineeringFileTools CreateTools() => new(
        EngineeringFileRootResolver.Resolve(_root, string.Empty),
        legacyDocumentTextExtractor: new WindowsWordLegacyDocumentTextExtractor(),
        legacySpreadsheetTextExtractor: new WindowsExcelLegacySpreadsheetTextExtractor(),
        pdfDocumentTextExtractor: new IsolatedPdfDocumentTextExtractor());

    private string Write(string relativePath, string text)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private void WritePdf(string relativePath, params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // A4 page size in points.
        var page = builder.AddPage(595, 842);
        for (var index = 0; index < lines.Length; index++)
        {
            // Lines go down the page 20 points apart, because the PDF origin is bottom-left: y is
            // 700, then 680, then 660.
            page.AddText(lines[index], 12, new PdfPoint(50, 700 - 20 * index), font);
        }
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, builder.Build());
    }

    [Fact]
    public async Task ListsReadsChunksAndSearchesSourcesAndPdf()
    {
        Write("src/Main.scl", "FUNCTION_BLOCK \"Main\"\nVAR\n  MotorStart : Bool;\nEND_VAR\nEND_FUNCTION_BLOCK\n");
        Write("src/Legacy.awl", "NETWORK 1\nU E 0.0\n= A 0.0 // Motor\n");
        Write("notes.txt", "line one\nline two\nline three\n");
        WritePdf("docs/manual.pdf", "Motor wiring", "Emergency stop");
        Write("legacy.doc", "binary word document");
        Write("image.bin", "not an engineering file");
        Write(".hidden/secret.scl", "hidden");
        var tools = CreateTools();

        // The first page of three entries is sorted by path, so docs, legacy and notes come before
        // src.
        var page = await tools.ListFilesPageAsync(0, 3);
        Assert.Equal(["docs/manual.pdf", "legacy.doc", "notes.txt"], page.Files.Select(file => file.RelativePath));
        // Five files are indexed: the .bin file and the hidden folder are left out. Next offset 3
        // equals the page size.
        Assert.Equal((5, 3, true), (page.IndexedFileCount, page.NextOffset, page.HasMore));
        Assert.Matches("^sha256:[0-9a-f]{64}$", page.InventoryHash);
        var pdf = page.Files[0];
        Assert.Equal(("pdf", true, "isolated_pdfpig"), (pdf.Format, pdf.Readable, pdf.ReadStrategy));
        // Office COM does not exist here: the Word document is listed but cannot be read.
        var doc = page.Files[1];
        Assert.Equal((false, false, "extractor_unavailable"), (doc.Readable, doc.ChunkReadable, doc.UnavailableReason));
        // Passing the first page's inventory hash makes the second page belong to the same
        // listing.
        var rest = await tools.ListFilesPageAsync(3, 100, default, page.InventoryHash);
        Assert.Equal(["src/Legacy.awl", "src/Main.scl"], rest.Files.Select(file => file.RelativePath));
        Assert.False(rest.HasMore);

        // A backslash path is accepted and reported with forward slashes.
        var scl = await tools.ReadFileAsync("src\\Main.scl", default, page.InventoryHash);
        Assert.Equal("src/Main.scl", scl.RelativePath);
        Assert.Contains("MotorStart : Bool;", scl.Content);
        var manual = await tools.ReadFileAsync("docs/manual.pdf");
        // PDF text starts with a page marker, then one line for each text line.
        Assert.Equal("[Page 1]\nMotor wiring\nEmergency stop", manual.Content.ReplaceLineEndings("\n"));
        await Assert.ThrowsAsync<InvalidDataException>(() => tools.ReadFileAsync("legacy.doc"));

        var chunk = await tools.ReadFileChunkAsync("notes.txt", 9, 8, null, default, page.InventoryHash);
        Assert.Equal(("line two", 2, 2, 17, true), (chunk.Content, chunk.StartLine, chunk.EndLine, chunk.NextOffset, chunk.HasMore));

        var search = await tools.SearchTextPageAsync("motor", 0, 2, default, page.InventoryHash);
        Assert.Equal([("docs/manual.pdf", 2), ("src/Legacy.awl", 3)], search.Matches.Select(match => (match.RelativePath, match.LineNumber)));
        Assert.True(search.HasMore);
        var next = await tools.SearchTextPageAsync("motor", search.NextOffset, 2, default, page.InventoryHash);
        Assert.Equal(("src/Main.scl", 3, "  MotorStart : Bool;"), (next.Matches.Single().RelativePath, next.Matches.Single().LineNumber, next.Matches.Single().Line));
        // A search match carries the same content hash as a full read of that file.
        Assert.Equal(scl.ContentHash, next.Matches.Single().ContentHash);
        Assert.False(next.HasMore);

        // The bare name Main.scl resolves to src/Main.scl, and main.sclx matches nothing. Results
        // come in path order, not mention order.
        Assert.Equal(["docs/manual.pdf", "src/Main.scl"], tools.FindMentionedPaths("Compare Main.scl with docs/manual.pdf, not main.sclx.", 12));
        var legacy = System.Text.Json.JsonSerializer.SerializeToElement(tools.Read("notes.txt", 2, 3, null));
        Assert.Equal("line two\nline three", legacy.GetProperty("content").GetString());
    }

    [Fact]
    public async Task RefusesPathsOutsideTheRootAndChangedFiles()
    {
        // This file sits in the temp root, outside the project folder the tools are rooted at.
        Write("outside.txt", "outside");
        Directory.CreateDirectory(Path.Combine(_root, "project"));
        var main = Path.Combine(_root, "project", "Main.scl");
        File.WriteAllText(main, "A := 1;");
        Write("project/broken.pdf", "not a pdf");
        var tools = new LocalEngineeringFileTools(
            Path.Combine(_root, "project"),
            new WindowsWordLegacyDocumentTextExtractor(),
            new WindowsExcelLegacySpreadsheetTextExtractor(),
            new IsolatedPdfDocumentTextExtractor());

        await Assert.ThrowsAsync<ArgumentException>(() => tools.ReadFileAsync("../outside.txt"));
        await Assert.ThrowsAsync<ArgumentException>(() => tools.ReadFileAsync(Path.Combine(_root, "outside.txt")));
        await Assert.ThrowsAsync<FileNotFoundException>(() => tools.ReadFileAsync("missing.scl"));
        // The extractor program's invalid_pdf becomes InvalidDataException; search passes over it.
        await Assert.ThrowsAsync<InvalidDataException>(() => tools.ReadFileAsync("broken.pdf"));
        // The search skips the broken PDF instead of failing and finds the one line in Main.scl.
        Assert.Single((await tools.SearchTextPageAsync("A :=", 0, 10, default)).Matches);

        var page = await tools.ListFilesPageAsync();
        var selection = await tools.SelectFilesAsync(["Main.scl"], default, page.InventoryHash);
        // Keeps the write time so the rewrite below, of equal length, leaves size and time
        // unchanged.
        var written = File.GetLastWriteTimeUtc(main);
        File.WriteAllText(main, "A := 2;");
        File.SetLastWriteTimeUtc(main, written);
        // Same size and time: the inventory still matches, the content hash does not.
        Assert.Equal(page.InventoryHash, (await tools.ListFilesPageAsync()).InventoryHash);
        // Only the selection's content hashes reveal the change, so passing them makes the check
        // fail.
        await Assert.ThrowsAsync<EngineeringFileInventoryChangedException>(() =>
            tools.SelectFilesAsync(["Main.scl"], default, page.InventoryHash, selection.ContentHashes));
        await Assert.ThrowsAsync<EngineeringFileInventoryChangedException>(() =>
            tools.ReadFileAsync("Main.scl", default, page.InventoryHash, selection.ContentHashes["Main.scl"]));

        // A longer content changes the size, so the old inventory hash no longer matches for reads
        // or searches.
        File.WriteAllText(main, "A := 22;");
        await Assert.ThrowsAsync<EngineeringFileInventoryChangedException>(() =>
            tools.ReadFileAsync("Main.scl", default, page.InventoryHash));
        await Assert.ThrowsAsync<EngineeringFileInventoryChangedException>(() =>
            tools.SearchTextPageAsync("A", 0, 10, default, page.InventoryHash));
    }

    [Fact]
    public async Task ReadsOfficeOpenXmlWithoutOffice()
    {
        // The tab becomes \t, the preserved leading space stays, and the table cell's paragraph
        // goes on its own line.
        WriteZip("spec.docx", new()
        {
            ["word/document.xml"] = """<w:document xmlns:w="w"><w:body><w:p><w:r><w:t>Pump</w:t><w:tab/><w:t xml:space="preserve"> P1</w:t></w:r></w:p><w:tbl><w:tr><w:tc><w:p><w:r><w:t>Cell</w:t></w:r></w:p></w:tc></w:tr></w:tbl></w:body></w:document>"""
        });
        // Shared string index 1 is the second entry, "Valve", joined from two runs. The empty B1
        // is left out, C1 shows the formula and its cached value, and the sheet name comes from
        // the workbook through its relationship.
        WriteZip("io.xlsx", new()
        {
            ["xl/workbook.xml"] = """<workbook xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="IO" sheetId="1" r:id="rId1"/></sheets></workbook>""",
            ["xl/_rels/workbook.xml.rels"] = """<Relationships><Relationship Id="rId1" Target="worksheets/sheet1.xml"/></Relationships>""",
            ["xl/sharedStrings.xml"] = """<sst><si><t>Motor</t></si><si><r><t>Val</t></r><r><t>ve</t></r></si></sst>""",
            ["xl/worksheets/sheet1.xml"] = """<worksheet><sheetData><row><c r="A1" t="s"><v>1</v></c><c r="B1"/><c r="C1"><f>1+1</f><v>2</v></c><c r="D1" t="inlineStr"><is><t>x</t></is></c></row></sheetData></worksheet>"""
        });
        var tools = CreateTools();

        Assert.Equal("Pump\t P1\nCell", (await tools.ReadFileAsync("spec.docx")).Content);
        Assert.Equal("[Sheet: IO]\nA1=Valve\nC1==1+1 => 2\nD1=x", (await tools.ReadFileAsync("io.xlsx")).Content);
    }

    private void WriteZip(string relativePath, Dictionary<string, string> parts)
    {
        using var archive = ZipFile.Open(Path.Combine(_root, relativePath), ZipArchiveMode.Create);
        foreach (var (name, content) in parts)
        {
            // Each entry stream is disposed before the next entry is created; a ZipArchive in
            // Create mode allows only one open entry at a time.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(content);
        }
    }
}
