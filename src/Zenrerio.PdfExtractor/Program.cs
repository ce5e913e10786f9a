/*
 * Runs Extract on the two command-line paths and maps the outcome to exit codes: 0 on success, 64
 * for a wrong argument count, 2 with the error code on stderr, and 1 otherwise.
 */
using Zenrerio.PdfExtractor;

internal class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.Write("invalid_request");
            return 64;
        }
        try
        {
            PdfTextExtraction.Extract(args[0], args[1]);
            return 0;
        }
        catch (PdfExtractionException exception)
        {
            Console.Error.Write(exception.Code);
            return 2;
        }
        catch
        {
            Console.Error.Write("invalid_pdf");
            return 1;
        }
    }
}
