/*
 * Builds the local-copy stack. Open puts a store and an optional pinned store into a LocalCopy,
 * Port wraps that copy for the current session, and Storage puts a CopyingStorage over an inner
 * store through that port. Open falls back instead of throwing: if the SQLite store does not open,
 * an in-memory store is used, and if the pinned store throws, it is left null after a warning.
 */
using System;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Sync;

/// <summary>Сборка локальной копии, её порта для сессии и копирующего хранилища.</summary>
public static class LocalCopyRuntime
{
    public static LocalCopy Open(AppDataLayout layout, Func<long> clock = null, ICoreLog log = null)
    {
        ILocalCopyStore store;
        try { store = SqliteLocalCopyStore.Open(layout); }
        catch (Exception ex)
        {
            (log ?? NullCoreLog.Instance).Warn("local-copy", "local copy database did not open, using memory", ex);
            store = new MemoryLocalCopyStore();
        }

        PinnedCopyStore pinned = null;
        try { pinned = new PinnedCopyStore(PinnedPathIn(layout), null, 32L * 1024 * 1024, null); }
        catch (Exception ex)
        {
            (log ?? NullCoreLog.Instance).Warn("local-copy", "working set store did not open", ex);
        }

        // 14L * 24 * 60 * 60 * 1000 is 1,209,600,000 ms, which is fourteen days.
        return new LocalCopy(store, clock, null, 14L * 24 * 60 * 60 * 1000, 2000, pinned, null);
    }

    public static string PinnedPathIn(AppDataLayout layout) => Path.Combine(layout.Root, "local-copy-pinned");

    public static SessionLocalCopy Port(LocalCopy copy, ISessionProviding sessions, ICoreLog log = null) =>
        new(copy, sessions, log);

    public static CopyingStorage Storage(IS3Storing inner, LocalCopy copy, ISessionProviding sessions) =>
        new(inner, Port(copy, sessions));
}
