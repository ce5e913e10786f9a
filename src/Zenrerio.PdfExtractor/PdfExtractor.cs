/*
 * Extracts text from a PDF file into a new UTF-8 text file with no byte-order mark, under fixed
 * limits on input size, page count and output length. Extract checks the paths and the file
 * header, parses the file with PdfPig, then appends each page's normalized text under a page
 * marker through AppendBounded. Failures surface as PdfExtractionException with a short code, and
 * any other error during parsing becomes invalid_pdf. The output file is opened only after all the
 * text has been gathered.
 */
using System.Buffers;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Zenrerio.PdfExtractor;

/// <summary>Fail-closed PDF text extraction with input, page and output limits.</summary>
public static class PdfTextExtraction
{
    public const int MaxInputBytes = 16 * 1024 * 1024;
    public const int MaxOutputCharacters = 256 * 1024;
    public const int MaxPageCount = 4096;
    private const int MaxParserStackDepth = 128;

    /// <summary>Extracts text from a bounded local PDF into a new output file.</summary>
    public static void Extract(string inputPath, string outputPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        inputPath = Path.GetFullPath(inputPath);
        outputPath = Path.GetFullPath(outputPath);
        // Refuses to write onto the input or onto any existing file, and the path match ignores
        // case.
        if (string.Equals(inputPath, outputPath, StringComparison.OrdinalIgnoreCase) || File.Exists(outputPath))
        {
            throw new PdfExtractionException("invalid_request");
        }
        var source = new FileInfo(inputPath);
        // A zero-byte file or one over 16 MiB fails as invalid_pdf before any parsing.
        if (!source.Exists || source.Length <= 0 || source.Length > MaxInputBytes || !HasPdfHeader(inputPath))
        {
            throw new PdfExtractionException("invalid_pdf");
        }

        var output = new StringBuilder();
        try
        {
            using var stream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess);
            var options = new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true, MaxStackDepth = MaxParserStackDepth };
            using var document = PdfDocument.Open(stream, options);
            int pages = document.NumberOfPages;
            // A file with zero pages or more than 4096 pages fails with page_limit before any text
            // is read.
            if (pages < 1 || pages > MaxPageCount)
            {
                throw new PdfExtractionException("page_limit");
            }
            for (int pageNumber = 1; pageNumber <= document.NumberOfPages; pageNumber++)
            {
                var page = document.GetPage(pageNumber);
                string text = Normalize(ContentOrderTextExtractor.GetText(page, false));
                if (pageNumber > 1)
                {
                    AppendBounded(output, "\n\n");
                }
                // Two pages yield [Page 1]\n<text>\n\n[Page 2]\n<text>.
                AppendBounded(output, $"[Page {pageNumber}]\n");
                AppendBounded(output, text);
            }
        }
        catch (PdfExtractionException)
        {
            // Passes limit codes such as text_limit through unchanged, so the catch-all below does
            // not turn them into invalid_pdf.
            throw;
        }
        catch
        {
            throw new PdfExtractionException("invalid_pdf");
        }
        // CreateNew still fails if the file appeared after the earlier existence check.
        using var outputStream = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var writer = new StreamWriter(outputStream, new UTF8Encoding(false));
        writer.Write(output.ToString().Trim());
    }

    private static bool HasPdfHeader(string path)
    {
        ReadOnlySpan<byte> expected = "%PDF-"u8;
        Span<byte> header = stackalloc byte[1024];
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        int read = stream.Read(header);
        // The marker may sit anywhere in the first 1024 bytes, not only at offset 0.
        return header[..read].IndexOf(expected) >= 0;
    }

    private static string Normalize(string value)
    {
        // CRLF is folded first so that it becomes one newline rather than two.
        value = value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var result = new StringBuilder(value.Length);
        foreach (char character in value)
        {
            // Drop control characters while retaining ordinary line and tab structure.
            if (character == '\0' || (char.IsControl(character) && character != '\n' && character != '\t'))
            {
                continue;
            }
            result.Append(character);
        }
        return result.ToString().Trim();
    }

    private static void AppendBounded(StringBuilder output, string value)
    {
        // The check runs before appending, so the output never exceeds 262,144 characters; with
        // 262,140 characters held, a 5-character value throws text_limit.
        if (output.Length + value.Length > MaxOutputCharacters)
        {
            throw new PdfExtractionException("text_limit");
        }
        output.Append(value);
    }
}

public sealed class PdfExtractionException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
