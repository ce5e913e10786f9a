/*
 * Same shape as the document extractor: availability, a strategy string, and stream-to-text
 * extraction.
 */
namespace Zenrerio.Client.Application;

public interface ILegacyEngineeringSpreadsheetTextExtractor
{
    bool IsAvailable { get; }

    string Strategy { get; }

    Task<string> ExtractTextAsync(Stream source, CancellationToken cancellationToken = default);
}
