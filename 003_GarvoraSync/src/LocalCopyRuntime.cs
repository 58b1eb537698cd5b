using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Sync;

/// <summary>The composition root for the copy — the one place that knows which concrete store, clock, and
/// path are in play. Config-opaque: the host owns the layout and passes it in.</summary>
public static class LocalCopyRuntime
{
    /// <summary>Open the real copy in <paramref name="layout"/>. A SQLite store that cannot open is
    /// survivable — the copy is a cache, so it degrades to a memory store rather than taking the host
    /// down.</summary>
    public static LocalCopy Open(AppDataLayout layout, Func<long>? clock = null, ICoreLog? log = null)
    {
        // A failed open is logged, to the no-op logger when none is given, and the copy falls back
        // to a memory store.
        ILocalCopyStore store;
        try { store = SqliteLocalCopyStore.Open(layout); }
        catch (Exception e) { (log ?? NullCoreLog.Instance).Warn("local-copy", "local copy database did not open, using memory", e); store = new MemoryLocalCopyStore(); }
        // The warm set is optional: if it does not open, the copy goes on without it.
        var pinned = default(PinnedCopyStore);
        // If the warm set fails to open, pinned stays null and LocalCopy is built without one.
        try { pinned = new PinnedCopyStore(PinnedPathIn(layout)); }
        catch (Exception e) { (log ?? NullCoreLog.Instance).Warn("local-copy", "working set store did not open", e); }
        // A null clock is passed through unchanged.
        return new LocalCopy(store, clock, pinned: pinned);
    }

    /// <summary>Where the warm set lives — under the layout's root.</summary>
    public static string PinnedPathIn(AppDataLayout layout) => Path.Combine(layout.Root, "local-copy-pinned");

    /// <summary>A session's port. Never throws: no account, and every store fault inside the copy, read as
    /// a miss and logged.</summary>
    public static SessionLocalCopy Port(LocalCopy copy, ISessionProviding sessions, ICoreLog? log = null)
        => new(copy, sessions, log);

    /// <summary>Decorate a storage tier with the copy, so every consumer of the result routes through the
    /// copy. Build one decorator per tier: two decorators over one tier would duplicate every write.</summary>
    public static CopyingStorage Storage(IS3Storing inner, LocalCopy copy, ISessionProviding sessions) => new(inner, Port(copy, sessions));
}
