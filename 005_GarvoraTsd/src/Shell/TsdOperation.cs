namespace Garvora.Tsd.Shell;

/// <summary>
/// What an <see cref="OperationRegistry"/> entry factory receives — everything other than
/// the package's own screen class and its constructor arguments.
/// </summary>
/// <remarks>
/// A property bag with init-only members, so adding a member never breaks an exported
/// factory no matter which package wrote it.
/// </remarks>
public sealed class TsdOperationContext
{
    public required TsdOperationKind Kind { get; init; }
    /// <summary>
    /// Not required, so a context built without it leaves it null.
    /// </summary>
    public string SessionId { get; init; }
    public required TsdSessionClient.Who Who { get; init; }
    public required TsdRuntime Runtime { get; init; }

    public required OperationRegistry Registry { get; init; }

    /// <summary>The session transport.</summary>
    public TsdSessionClient Client => Runtime.Client;

    /// <summary>Local reference data.</summary>
    public ISnapshotStore Snapshot => Runtime.Snapshot;

    /// <summary>The server endpoints.</summary>
    public TsdApi Api => Runtime.Api;

    /// <summary>The active parameters, read fresh per call; null reads as the all-defaults
    /// settings.</summary>
    public TsdSettings Settings => Meta()?.Settings ?? new();

    /// <summary>How incoming codes are classified, read off the ACTIVE snapshot's settings.</summary>
    public Garvora.Scan.Classify.ScanClassifyOptions ClassifyOptions => CodeResolver.OptionsFor(Meta()?.Settings);

    /// <summary>Scan resolution against the active snapshot, with this context's classify
    /// options — <see cref="CodeResolver.Resolve"/> over the runtime's store.</summary>
    public CodeMatch Resolve(Garvora.Scan.ScanEvent e) => CodeResolver.Resolve(Snapshot, Scope, e.Classify(ClassifyOptions));

    public required TsdWarehouse Warehouse { get; init; }
    public required string Scope { get; init; }
    /// <summary>Live shell metadata, RE-READ per access rather than stored, so a snapshot
    /// reload is seen without recreating an operation.</summary>
    public required Func<SnapshotMeta?> Meta { get; init; }
    public required Garvora.Scan.ScanHub Hub { get; init; }
    public required Func<bool> Online { get; init; }
    /// <summary>
    /// Optional callbacks default to no-ops so factories may call them unconditionally.
    /// </summary>
    public Action<TsdScanEventClass> Feedback { get; init; } = _ => { };
    public required string Locale { get; init; }
    public Action<bool> SetTextInputActive { get; init; } = _ => { };
    public Action<TsdOperationKind, string> OpenSession { get; init; } = (_, _) => { };
    /// <summary>
    /// Unlike the callbacks around it, this and OpenPanel have no default and are null unless set.
    /// </summary>
    public Action<TsdOperationKind> OpenOperation { get; init; }
    public Action<string> OpenPanel { get; init; }
    public Action Close { get; init; } = () => { };

    public Task<Garvora.Sync.AwaitOutcome> PostAsync(TsdLocalSession session, bool withBase = true) =>
        Runtime.PostAsync(Who, session, withBase: withBase);
}

/// <summary>
/// Screens are keyed by kind; registering the same kind again replaces the previous entry.
/// </summary>
public sealed record TsdOperationEntry(TsdOperationKind Kind, string Owner,
    Func<TsdOperationContext, object> Create);

public sealed record TsdSlotEntry(string Owner, Func<TsdOperationContext, string, object> Create);

/// <summary>Exported product factories, keyed by the kind their screen serves.</summary>
public sealed class OperationRegistry
{
    /// <summary>
    /// One lock guards all three maps so registration and lookup can run from different threads.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<TsdOperationKind, TsdOperationEntry> _entries = new();
    private readonly Dictionary<string, TsdOperationEntry> _panels = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<TsdSlotEntry>> _slots = new(StringComparer.Ordinal);

    /// <summary>Screens that push a sidebar page back by id, never by type.</summary>
    public const string PanelTasks = "tasks";
    public const string PanelExpiry = "expiry";
    public const string PanelPrinter = "printer";

    /// <summary>The count-cells flow's result sheet — pushed by id, never by type.</summary>
    public const string PanelCellsCount = "cells-count";

    /// <summary>The marking relabel panel.</summary>
    public const string PanelMarkingRelabel = "marking.relabel";

    /// <summary>Slot — after a receipt is posted, for subscriber follow-ups.</summary>
    public const string SlotReceiptPosted = "receipt.posted";

    /// <summary>Slot — marking actions on a receipt.</summary>
    public const string SlotReceiptMarking = "receipt.marking";

    /// <summary>Slot — a new stocktake begins.</summary>
    public const string SlotStocktakeStart = "stocktake.start";

    /// <summary>Register or replace the entry for <paramref name="entry"/>.Kind.</summary>
    public void Register(TsdOperationEntry entry)
    {
        lock (_lock) _entries[entry.Kind] = entry;
    }

    /// <summary>Convenience form of
    /// <see cref="Register(TsdOperationEntry)"/>.</summary>
    public void Register(TsdOperationKind kind, string owner, Func<TsdOperationContext, object> create) =>
        Register(new(kind, owner, create));

    public TsdOperationEntry? this[TsdOperationKind kind]
    { get { lock (_lock) return _entries.GetValueOrDefault(kind); } }

    public IReadOnlySet<TsdOperationKind> Installed
    { get { lock (_lock) return _entries.Keys.ToHashSet(); } }

    /// <summary>Panels by id — a second, smaller registry for the Shell's own pages (tasks,
    /// expiry, printer), which are not product (<see cref="TsdOperationKind"/>) screens.</summary>
    public void RegisterPanel(string id, string owner, Func<TsdOperationContext, object> create)
    {
        // Panels reuse the entry record; the kind is a fixed placeholder and lookup is by id only.
        lock (_lock) _panels[id] = new(TsdOperationKind.PriceCheck, owner, create); // Kind is unused for panels
    }

    public TsdOperationEntry? Panel(string id)
    { lock (_lock) return _panels.GetValueOrDefault(id); }

    /// <summary>Open slots — several owners may contribute to one named slot.</summary>
    public void RegisterSlot(string slot, string owner, Func<TsdOperationContext, string, object> create)
    {
        lock (_lock)
        {
            if (!_slots.TryGetValue(slot, out var list)) _slots[slot] = list = new();
            // Each owner keeps at most one entry per slot, and a re-registered owner moves to the
            // end of the list.
            list.RemoveAll(e => e.Owner == owner); // re-registering replaces
            list.Add(new(owner, create));
        }
    }

    public IReadOnlyList<TsdSlotEntry> Slot(string slot)
    {
        // A copy is returned so callers never see later registrations mid-iteration; an unknown
        // slot gives an empty list.
        lock (_lock) return _slots.TryGetValue(slot, out var l) ? l.ToList() : [];
    }
}
