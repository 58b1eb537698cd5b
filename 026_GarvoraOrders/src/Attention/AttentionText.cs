using System.Globalization;

namespace Garvora.Orders.Attention;

/// <summary>Attention-center labels, resolved through the host's flat catalogue. Pure: no WPF,
/// no state.</summary>
public static class AttentionText
{
    /// <summary>
    /// Only the exact "{key}" token is replaced, ordinally; every occurrence is replaced, and other
    /// placeholders are left as they are.
    /// </summary>
    private static string Fmt(string t, string k, string v) =>
        t.Replace("{" + k + "}", v, StringComparison.Ordinal);

    /// <summary>Where an alert points — the table label, or the order number as a labelled
    /// fallback. The generic order fallback when neither is usable.</summary>
    public static string Place(Func<string, string> s, string? tableLabel, string? orderNumber)
    {
        // Whitespace-only labels count as no label and fall through to the order number.
        var t = tableLabel?.Trim();
        if (!string.IsNullOrEmpty(t)) return Fmt(s("notifTableTitle"), "table", t);
        var o = orderNumber?.Trim();
        // An order number of "0" counts as no number, so it gets the generic fallback instead of a
        // numbered title.
        return string.IsNullOrEmpty(o) || o == "0"
            ? s("notifOrderFallback")
            : Fmt(s("notifOrderNumTitle"), "num", o);
    }

    /// <summary>Dish names for a table line — up to 3 distinct names, the rest "+N".</summary>
    public static string ReadyItems(Func<string, string> s, IReadOnlyList<string> names)
    {
        // Distinct uses default string equality, so names differing only in case both count.
        var distinct = names.Distinct().ToList();
        var head     = string.Join(", ", distinct.Take(3));
        // E.g. five distinct names give the first three and "+2"; three or fewer give no suffix.
        var more     = distinct.Count - 3;
        return Fmt(s("notifReadyItems"), "items", more > 0 ? $"{head} +{more}" : head);
    }

    /// <summary>A whole order is ready — with its number when it has one, prefixed by the
    /// table when there is a table label.</summary>
    public static string OrderReady(Func<string, string> s, string? tableLabel, string? orderNumber)
    {
        var o = orderNumber?.Trim();
        // Same "0"-means-none rule as Place, so the unnumbered ready string is used.
        var num = string.IsNullOrEmpty(o) || o == "0"
            ? s("notifOrderReady") : Fmt(s("notifOrderReadyNum"), "num", o);
        var t = tableLabel?.Trim();
        // The number is passed as null so Place can only yield the table title here, since t is
        // known to be non-empty.
        return string.IsNullOrEmpty(t) ? num : Place(s, t, null) + " · " + num;
    }

    /// <summary>The single title every alert face agrees on. When no dish names resolved, a
    /// ready event falls back to the order-ready line.</summary>
    public static string Title(Func<string, string> s, Func<string, string> reason,
        AttentionKind kind, string? tableLabel, string? orderNumber, string? callReason,
        IReadOnlyList<string> readyNames) => kind switch
    {
        AttentionKind.WaiterCall => Place(s, tableLabel, orderNumber) + " · " + reason(callReason),
        AttentionKind.NewOrder   => s("notifNewOrder") + " · " + Place(s, tableLabel, orderNumber),
        AttentionKind.ItemReady  => readyNames.Count == 0
            ? OrderReady(s, tableLabel, orderNumber)
            : Place(s, tableLabel, orderNumber) + " · " + ReadyItems(s, readyNames),
        AttentionKind.OrderReady => OrderReady(s, tableLabel, orderNumber),
        _                        => s("notifOrderUpdate") + " · " + Place(s, tableLabel, orderNumber),
    };

    /// <summary>How long a waiter call has been waiting — "Waiting Ns" under a minute,
    /// "Waiting Nm" after; <c>null</c> when there is no start time.</summary>
    public static string? WaitingLabel(Func<string, string> s, long? sinceMs, long nowMs)
    {
        // A call without a start time has no label at all rather than "0s".
        if (sinceMs is not { } since) return null;
        // Future start times clamp to 0; integer division floors, e.g. 119 999 ms gives 119 s,
        // then 1 m.
        var secs = Math.Max(0, (nowMs - since) / 1000);
        return secs >= 60
            ? Fmt(s("attentionWaitingMin"), "n", (secs / 60).ToString(CultureInfo.InvariantCulture))
            : Fmt(s("attentionWaitingSec"), "n", secs.ToString(CultureInfo.InvariantCulture));
    }
}
