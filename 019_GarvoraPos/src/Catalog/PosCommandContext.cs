using System;
using System.Collections.Generic;

namespace Garvora.Pos.Catalog;

/// <summary>The situation a command is asked about — everything the screen knows right now, and nothing it doesn't: no widgets, no services, no clock.</summary>
/// <remarks>
/// Immutable on purpose. The caller builds one from live plant and passes it in; the catalogue decides, it never reaches back out. A rule keyed to something this record cannot honestly say belongs in <see cref="Facts"/> or <see cref="Counts"/>, with the screen behind it.
/// </remarks>
public sealed record PosCommandContext
{
    public bool Taking { get; init; }
    public bool Checkout { get; init; }
    public bool ShiftOpen { get; init; }
    public bool ShiftBusy { get; init; }
    public bool CanHallAdmin { get; init; }
    public bool Online { get; init; }
    public bool CanSubmit { get; init; }
    public bool HasLines { get; init; }
    public bool MoveLinesOption { get; init; }
    /// <summary>A resolved, payable order is in hand.</summary>
    public bool LiveOrder { get; init; }
    public bool HasOrder { get; init; }
    public bool NewTicket { get; init; }
    public bool DiscardOption { get; init; }
    public int HandoffCount { get; init; }
    public bool CanDiscount { get; init; }
    public bool HasDiscount { get; init; }
    public bool Retail { get; init; }
    public bool TableMode { get; init; }
    public bool UnsentLines { get; init; }
    /// <summary>A ticket is already open.</summary>
    public bool TicketBusy { get; init; }
    /// <summary>The open ticket is a delivery.</summary>
    public bool DeliveryTicket { get; init; }
    /// <summary>Some order has been resolved.</summary>
    public bool HasOrderAny { get; init; }
    /// <summary>Open at a table.</summary>
    public bool HasLocation { get; init; }
    /// <summary>The bill has gone to the printer.</summary>
    public bool SavedBill { get; init; }
    /// <summary>Bills held against the shift.</summary>
    public int OpenBillsCount { get; init; }
    /// <summary>What the order puts next.</summary>
    public PosNextCourse NextCourse { get; init; }
    /// <summary>Kitchen messages fetched and not yet dismissed.</summary>
    public bool KitchenMsg { get; init; }
    /// <summary>Tipping happens after the order is opened.</summary>
    public bool TipAfterOpen { get; init; }
    /// <summary>Checkout closes in one step.</summary>
    public bool FastCheckout { get; init; }
    /// <summary>The ticket is ready to close.</summary>
    public bool PayReady { get; init; }
    /// <summary>Named situations — one place rather than a record property apiece.</summary>
    public IReadOnlySet<string> Facts { get; init; } = NoFacts;

    /// <summary>True when <paramref name="fact"/> is on.</summary>
    public bool Has(string fact) => Facts.Contains(fact);

    /// <summary>The same context with <paramref name="fact"/> <paramref name="on"/> or off — the screen asks what its state becomes, it does not write it back.</summary>
    public PosCommandContext With(string fact, bool on = true) =>
        Facts.Contains(fact) == on ? this : this with { Facts = CopyOf(Facts, fact, on) };

    /// <summary>Things worth a number beside them.</summary>
    public IReadOnlyDictionary<string, int> Counts { get; init; } = NoCounts;

    /// <summary>The number recorded against <paramref name="key"/> — zero when nothing is, so a wiring says only what it knows.</summary>
    public int Count(string key) => Counts.TryGetValue(key, out var value) ? value : 0;

    /// <summary>The same context with <paramref name="key"/>'s number set to <paramref name="value"/> — zero takes it out, like everything else a wiring did not send.</summary>
    public PosCommandContext WithCount(string key, int value) =>
        Count(key) == value ? this : this with { Counts = CopyOf(Counts, key, value) };

    /// <summary>
    /// Builds a new set rather than editing the old one, so the context this came from keeps its
    /// facts. Records compare this property by reference, so two contexts with equal facts from
    /// separate copies are not equal.
    /// </summary>
    private static IReadOnlySet<string> CopyOf(IReadOnlySet<string> set, string fact, bool on)
    {
        // The copy is always ordinal, whatever comparer the incoming set used, so a caller's
        // case-insensitive set becomes case-sensitive after one change.
        var copy = new HashSet<string>(set, StringComparer.Ordinal);
        if (on)
        {
            copy.Add(fact);
        }
        else
        {
            copy.Remove(fact);
        }
        return copy;
    }

    private static IReadOnlyDictionary<string, int> CopyOf(IReadOnlyDictionary<string, int> counts, string key, int value)
    {
        var copy = new Dictionary<string, int>(counts, StringComparer.Ordinal);
        // Removing on zero gives one shape for "nothing": an absent key and a zero both read back
        // as 0 through Count, and the dictionary never stores a zero.
        if (value == 0)
        {
            copy.Remove(key);
        }
        else
        {
            // Negative numbers are stored as given; only zero counts as absent.
            copy[key] = value;
        }
        return copy;
    }

    /// <summary>
    /// Shared by every context that sets no facts. CopyOf always copies before changing anything,
    /// so nothing in this record writes to it.
    /// </summary>
    private static readonly IReadOnlySet<string> NoFacts = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Shared the same way as NoFacts; counts change only in a copy.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> NoCounts = new Dictionary<string, int>(StringComparer.Ordinal);
}
