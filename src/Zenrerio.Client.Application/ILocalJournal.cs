/*
 * Async contract for appending one journal event to a local journal.
 */
using Zenrerio.Client.Domain;

namespace Zenrerio.Client.Application;

public interface ILocalJournal
{
    Task AppendAsync(JournalEvent entry, CancellationToken cancellationToken);
}
