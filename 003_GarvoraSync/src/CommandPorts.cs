/*
 * Declares the ports the command queue works through. ICommandIndex reads journal rows and records
 * in pages after a cursor, ICommandStore inserts, updates, completes and deletes CommandRecord
 * items by operation id, and ICommandTransport sends commands and reads receipts. The receipt
 * interfaces supply auth values and receipt reads, and the remaining ports provide jitter, wake
 * scheduling and network availability.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Sync;

public interface ICommandIndex
{
    IReadOnlyList<JournalRow> Page(long afterSeq, int limit);
    IReadOnlyList<CommandRecord> RecordsPage(long afterSeq, int limit);
    IReadOnlyList<JournalRow> OfEntity(string entity);
    /// <summary>
    /// Pages rows of one state after a millisecond value and a sequence, so rows sharing the same
    /// millisecond are still ordered by sequence.
    /// </summary>
    IReadOnlyList<JournalRow> ByNextAttempt(CommandState state, long afterMs, long afterSeq, int limit);
    IReadOnlyList<JournalRow> ByAge(CommandState state, long afterMs, long afterSeq, int limit);
    IReadOnlyList<string> Dependents(string operationId);
    IReadOnlySet<string> Present(IReadOnlyCollection<string> operationIds);
    IReadOnlyList<JournalBucket> Buckets();
}

public interface ICommandStore
{
    /// <summary>
    /// The store supplies the sequence number to the builder, so a record is built only once its
    /// sequence is known.
    /// </summary>
    CommandRecord InsertWithSeq(Func<long, CommandRecord> build);
    CommandRecord Get(string operationId);
    IReadOnlyList<CommandRecord> All();
    void Update(CommandRecord record);
    void CompleteApplied(string operationId, IReadOnlyDictionary<string, string> ids);
    void Delete(string operationId);
    IReadOnlyDictionary<string, string> ResolvedIds(IReadOnlyCollection<string> operationIds);
}

public interface ICommandTransport
{
    Task<SendResult> SendAsync(OutgoingCommand command, CancellationToken ct);
    Task<ReceiptRead> ReadReceiptAsync(OutgoingCommand command, CancellationToken ct);
}

public interface IReceiptAuth
{
    ValueTask<string> ApiBaseAsync();
    ValueTask<string> BrandDomainAsync();
    ValueTask<string> IdTokenAsync();
}

public interface IReceiptReading
{
    Task<ReceiptRead> ReadAsync(string operationId, CancellationToken ct = default);
}

public interface IReceiptSource
{
    /// <summary>
    /// Returns an unnamed (int, string) tuple, unlike IReceiptReading, which returns a ReceiptRead.
    /// </summary>
    Task<(int, string)> ReadAsync(string operationId, CancellationToken ct);
}

public interface IJitterSource
{
    long Next(long min, long max);
}

public interface IWakeScheduler
{
    void Kick();
    /// <summary>
    /// Takes an absolute epoch time in milliseconds, while Kick takes no time.
    /// </summary>
    void At(long epochMs);
}

public interface INetworkSignals
{
    bool IsAvailable { get; }
    /// <summary>
    /// Raised on availability changes; handlers read IsAvailable for the current value.
    /// </summary>
    event Action Changed;
}
