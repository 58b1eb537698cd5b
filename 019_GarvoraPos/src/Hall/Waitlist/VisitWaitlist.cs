/*
 * Declares the waitlist store contract, which has an async read and a mutate taking a list
 * operation, along with the waitlist error codes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Sync;

namespace Garvora.Pos.Hall.Waitlist;

public interface IWaitlistStore
{
    Task<CopyRead<WaitlistFile>> ReadAsync(string locationId, CancellationToken ct = default);
    /// <summary>
    /// The op takes and returns a read-only list of entries. Awaiting the call yields a
    /// WaitlistFile.
    /// </summary>
    Task<WaitlistFile> MutateAsync(string locationId, Func<IReadOnlyList<WaitlistEntry>, IReadOnlyList<WaitlistEntry>> op, CancellationToken ct = default);
}

public enum WaitlistError { None, SaveFailed, Offline, NameRequired, SeatPartial }
