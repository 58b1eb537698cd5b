using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking;

public static class TicketService
{
    public const int MaxGuests = 99;

    /// <summary>
    /// Steps through the courses and wraps, e.g. current 3 of 3 gives 1; a count of 0 or below acts
    /// as 1.
    /// </summary>
    public static int NextCourse(int? current, int count)
    {
        var c = current is > 0 ? current.Value : 1;
        return c < Math.Max(count, 1) ? c + 1 : 1;
    }

    /// <summary>
    /// Only dine-in courses after the first are held; a null course counts as course 1.
    /// </summary>
    public static bool HeldFor(int? course, string orderType = "dine-in") => orderType == "dine-in" && (course ?? 1) > 1;

    // The bar sizes by what the table actually holds, not just the count the waiter
    // asked for — seat a guest on line 5 with 3 guests set and there should be a rail
    // to put them back on. Empty table: the waiter's count stands alone.
    public static int GuestBarCount(int? guests, IEnumerable<TicketLine> lines)
        => Math.Max(guests ?? 0, lines.Select(l => l.GuestNo ?? 0).DefaultIfEmpty(0).Max());

    // Next guest along, wrapping count → everyone (null) → 1.
    public static int? NextGuest(int? current, int barCount)
    {
        if (barCount <= 0) return null;
        // With no current guest (null or 0), the step goes to guest 1.
        var c = current is > 0 ? current.Value : 0;
        // At or past the last guest, 0 stands for everyone, e.g. with 3 guests, 3 goes to null.
        var next = c >= barCount ? 0 : c + 1;
        return next > 0 ? next : null;
    }

    // One guest on the table is a party of one, same as none at all — the bar earns its
    // row once there are two people to tell apart.
    public static bool GuestBarVisible(bool showGuestAssign, int barCount) => showGuestAssign && barCount >= 2;

    // Null at zero-or-below, capped at MaxGuests.
    public static int? ClampGuests(int? n) => n is > 0 ? Math.Min(n.Value, MaxGuests) : null;

    // Tags a fresh line with the active guest — null when assign is off or the chip reads
    // _all_, so a whole-table line never gets a guest on it.
    public static int? GuestForNewLine(bool showGuestAssign, int activeGuestNo, int barCount)
        => showGuestAssign && activeGuestNo >= 1 && activeGuestNo <= barCount ? activeGuestNo : null;
}

public static class VoidDispositions
{
    /// <summary>
    /// Any disposition other than Waste goes out as "return".
    /// </summary>
    public static string Wire(this VoidDisposition d) => d != VoidDisposition.Waste ? "return" : "waste";
}

public sealed record VoidMeta(string? Reason = null, VoidDisposition? Disposition = null,
    ReceiptApproval? Approval = null);

public sealed record VoidAsk(IReadOnlyList<string> Names, PosVoidPolicy Policy, bool NeedPin);

public sealed record VoidEvent(double Amount, string Detail, ReceiptApproval? Approval);

public static class VoidAfterSend
{
    // A line is in work once it's kitchen-locked, fired, or past the "new" status;
    // cancelled and rejected lines never are.
    public static bool LineInWork(TicketLine l)
    {
        // Trimmed and lower-cased so padded or upper-case statuses compare the same.
        var s = l.WorkflowStatus.Trim().ToLowerInvariant();
        if (s is "cancelled" or "rejected") return false;
        if (l.KitchenLocked || !string.IsNullOrWhiteSpace(l.FiredAt)) return true;
        return s != "" && s != "new";
    }

    // Without known permissions no PIN is asked.
    public static bool NeedsPin(PosVoidPolicy policy, RolePermissions? perm)
        => policy.RequirePin && perm is { CanVoid: false };

    // Disposition and reason per voided line; null when there's neither.
    public static JsonObject? PosVoids(string lineId, VoidMeta? meta)
    {
        // Null means nothing is recorded for this line.
        if (meta == null || (meta.Disposition == null && string.IsNullOrWhiteSpace(meta.Reason))) return null;
        var o = new JsonObject();
        if (meta.Disposition is { } d) o["disposition"] = d.Wire();
        if (!string.IsNullOrWhiteSpace(meta.Reason)) o["reason"] = meta.Reason;
        return new JsonObject { [lineId] = o };
    }

    // Detail reads "name · from→to · reason"; the amount is rounded to cents.
    public static VoidEvent? Event(TicketLine line, double fromQty, double toQty, VoidMeta? meta)
    {
        var to = Math.Max(0d, toQty);
        // The tolerance stops rounding noise from counting as a void; an increase or no change
        // gives null.
        if (to >= fromQty - 1e-9) return null;
        // A full void shows only the name; a partial one shows the quantities, e.g. "Soup · 3→1".
        var change = to <= 0d ? line.Name : $"{line.Name} · {FmtQty(fromQty)}→{FmtQty(to)}";
        var reason = string.IsNullOrWhiteSpace(meta?.Reason) ? null : meta!.Reason;
        var detail = reason == null ? change : change + " · " + reason;
        // Rounds half up to cents, e.g. 2.345 × 1 gives 2.35 when the float product lands on or
        // above the half.
        var amount = Math.Floor(line.UnitPrice * (fromQty - to) * 100 + 0.5) / 100;
        return new VoidEvent(amount, detail, meta?.Approval);
    }

    internal static string FmtQty(double q)
    {
        // Quantities are rounded to three places, e.g. 1.5004 gives "1.5" and 2.0001 gives "2".
        var r = Math.Floor(q * 1000 + 0.5) / 1000;
        return r != Math.Floor(r) || double.IsInfinity(r)
            ? r.ToString("R", CultureInfo.InvariantCulture)
            : ((long)r).ToString(CultureInfo.InvariantCulture);
    }
}
