/*
 * Builds a one-page PDF in memory with PdfPig and runs the extractor assembly through the dotnet
 * host, checking the output file, the exit code and the standard error text. Run starts a child
 * process with the given arguments and returns its exit code and raw standard error. The test
 * calls Run four times in sequence, and the second call depends on the output file the first call
 * left behind.
 */
using System.Diagnostics;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Zenrerio.Foundation.Tests;

/// <summary>Runs the built Zenrerio.PdfExtractor program as the client runs it: input and output paths.</summary>
public sealed class PdfExtractorProgramTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zenrerio-pdf-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ExtractsTextAndReportsFailureCodes()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(595, 842).AddText("Hello PLC", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700), font);
        var pdf = Path.Combine(_dir, "manual.pdf");
        File.WriteAllBytes(pdf, builder.Build());
        var output = Path.Combine(_dir, "manual.txt");

        // A valid PDF and a fresh output path exit with 0 and write each page under a "[Page n]"
        // header followed by a \n line break.
        var (exit, stderr) = Run(pdf, output);
        Assert.Equal(0, exit);
        Assert.Equal("[Page 1]\nHello PLC", File.ReadAllText(output));

        (exit, stderr) = Run(pdf, output);
        // This call repeats the first with the same output path, which now exists, and the test
        // expects exit 2 with invalid_request on standard error.
        Assert.Equal((2, "invalid_request"), (exit, stderr.Trim()));

        var notPdf = Path.Combine(_dir, "notes.pdf");
        File.WriteAllText(notPdf, "not a pdf");
        (exit, stderr) = Run(notPdf, Path.Combine(_dir, "notes.txt"));
        // A file named .pdf whose contents are not a PDF yields exit 2 with invalid_pdf.
        Assert.Equal((2, "invalid_pdf"), (exit, stderr.Trim()));

        (exit, _) = Run(pdf);
        // With only an input path the expected exit code is 64, not the 2 used for request and
        // input errors.
        Assert.Equal(64, exit);
    }

    private static (int Exit, string Stderr) Run(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Zenrerio.PdfExtractor.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard error is read to its end before WaitForExit, so the exit code is taken only
        // after the child has closed that stream.
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stderr);
    }
}
