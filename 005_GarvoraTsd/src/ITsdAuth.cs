/*
 * Declares how the tsd reads its API base, id token and owner id, and a journal port that submits
 * commands and reads their records.
 */
using Garvora.Sync;

namespace Garvora.Tsd;

public interface ITsdAuth
{
    ValueTask<string> ApiBaseAsync();

    ValueTask<string> IdTokenAsync();

    ValueTask<string> OwnerIdAsync();
}

public interface ITsdJournalPort
{
    Task<CommandRecord> SubmitAsync(CommandRequest request);

    CommandRecord Record(string operationId);

    Task<IReadOnlyList<CommandRecord>> PendingAsync(string entity);
}
