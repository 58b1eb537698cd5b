/*
 * Holds the platform-side rules behind PC palette commands and header chips: per-command accept
 * rules, menu price lookup, cash drawer outcomes and journal text, lock-screen captions, the
 * dine-in/pickup toggle, screen visibility, clock display and the customer credit chip. Chips and
 * LineNotesOn both defer to Shown, so a saved layout outranks explicit flags and legacy defaults
 * for each element. Drawer replies flow through DrawerFrom into DrawerFromHttp, and
 * DrawerJournalDetail turns the resulting DrawerKick into journal text. Credit data passes through
 * CreditChipOf into a CreditChip, which CreditChipText renders.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Taking;

/// PC palette actions whose accept rules travel with the platform instead of each shell.
public static class PosPcCommands
{
    /// <summary>
    /// Input for Chips; Delivery defaults to false, so callers that omit it get the credit and
    /// birthday chips whenever a customer is present.
    /// </summary>
    public record ChipFacts(bool CanHallAdmin, bool HasCustomer, bool Scheduled, bool Delivery = false);

    public enum CreditChipKind { Loading, Unavailable, Blocked, Limit, None }

    public record CreditChip(
        CreditChipKind Kind,
        long DebtMinor = 0,
        long LimitMinor = 0,
        long AvailableMinor = 0,
        bool FromCustomer = false,
        bool Low = false);

    /// <summary>
    /// Each rule returns null for contexts it does not cover, otherwise the command id paired with
    /// a flag computed from the context. For example, corporateTender is null outside checkout and
    /// false while offline. The cashDrawerOpen and lockScreen rules never return null.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } = [
        new("corporateTender", c => !c.Taking || !c.Checkout ? null
            : new("corporateTender", c.CanSubmit && c.Online)),
        new("itemInfo", c => !c.Taking || !c.Has(Facts.DishCard) ? null
            : new("itemInfo", true)),
        new("dineInToGo", c => !c.Taking || !c.Has(Facts.OrderType) ? null
            : new("dineInToGo", !c.TicketBusy && !c.Has(Facts.OrderTypeLocked))),
        new("cashDrawerOpen", c => new("cashDrawerOpen", c.Has(Facts.DrawerReady) && !c.ShiftBusy)),
        new("priceCheck", c => !c.Taking ? null : new("priceCheck", true)),
        new("designMode", c => !c.CanHallAdmin ? null : new("designMode", true)),
        new("lockScreen", _ => new("lockScreen", true)),
    ];

    /// Header chips that may gain visibility from the screen layout.
    public static IReadOnlyList<string> HeaderChips { get; } = [
        "serviceMode", "customerContext", "creditAvailable",
        "birthdayOffer", "scheduleChip", "hallPanel", "shiftChip",
    ];

    /// <summary>
    /// Default cap on PriceLookup results.
    /// </summary>
    public const int PriceCheckLimit = 8;

    public record PriceHits(IReadOnlyList<CdnMenuItem> Items, bool More);

    /// Visible menu items matching the query, exact POS code hits first, then name matches.
    public static PriceHits PriceLookup(IEnumerable<CdnCategory> categories, string query, int limit = PriceCheckLimit)
    {
        // A null query counts as empty, and a whitespace-only query returns no items with More
        // false.
        var q = (query ?? "").Trim();
        if (q.Length == 0) return new([], false);
        // Hidden items are dropped, and an item listed in several categories is kept once by Id,
        // taking its first occurrence.
        var items = categories.SelectMany(c => c.Items).Where(i => i.Status != "hidden")
            .GroupBy(i => i.Id, StringComparer.Ordinal).Select(g => g.First()).ToList();
        // A code hit compares the trimmed POS code with the trimmed query, ignoring case; items
        // without a code never hit here.
        var byCode = items.Where(i => !string.IsNullOrWhiteSpace(i.PosCode)
            && string.Equals(i.PosCode!.Trim(), q, StringComparison.OrdinalIgnoreCase));
        var byName = items.Where(i => MenuSearch.Matches(i.Name, q));
        // DistinctBy keeps the first copy, so an item matching both code and name stays in the
        // code-hit position. With 10 hits and limit 8, eight items return with More true; with
        // exactly 8, More is false.
        var hits = byCode.Concat(byName).DistinctBy(i => i.Id, StringComparer.Ordinal).ToList();
        return new(hits.Take(limit).ToList(), hits.Count > limit);
    }

    /// Drawer result from the bridge's HTTP reply; a 404 with a JSON object body means no drawer is set up.
    public static DrawerKick DrawerFromHttp(int status, string body)
    {
        // Any 2xx status counts as opened, whatever the body.
        if (status is >= 200 and < 300) return DrawerKick.Opened;
        // Every non-404 failure status maps to Failed.
        if (status != 404) return DrawerKick.Failed;
        try
        {
            // A 404 whose body is a JSON array, scalar or null literal, or that fails to parse,
            // counts as RouteUnsupported rather than NoDrawer.
            return JsonNode.Parse(body ?? "") is JsonObject ? DrawerKick.NoDrawer : DrawerKick.RouteUnsupported;
        }
        catch (System.Text.Json.JsonException)
        {
            return DrawerKick.RouteUnsupported;
        }
    }

    public const int DrawerCommentMax = 200;

    /// <summary>
    /// Trims the comment and cuts it to 200 characters. The "other" reason requires a comment and
    /// returns null without one. Otherwise it joins the non-empty label and comment with ": ", e.g.
    /// "Change" and "float" give "Change: float", and an empty label and comment give an empty
    /// string.
    /// </summary>
    public static string? DrawerDetail(string reason, string? reasonLabel, string? comment)
    {
        var c = (comment ?? "").Trim();
        if (c.Length > DrawerCommentMax) c = c[..DrawerCommentMax];
        if (reason == "other" && c.Length == 0) return null;
        return string.Join(": ", new[] { reasonLabel, c }.Where(x => x is { Length: > 0 }));
    }

    public static string DrawerFailedDetail(string detail) => $"{detail} · bridge: failed";

    /// <summary>
    /// Answered replies go through the HTTP mapping, undelivered ones become Unreachable, and any
    /// other reply variant is Failed.
    /// </summary>
    public static DrawerKick DrawerFrom(BridgeHttpReply reply) => reply switch
    {
        BridgeHttpReply.Answered a => DrawerFromHttp(a.Status, a.Body),
        BridgeHttpReply.NotDelivered => DrawerKick.Unreachable,
        _ => DrawerKick.Failed,
    };

    /// <summary>
    /// Only Opened and Failed produce journal text; NoDrawer, RouteUnsupported, Unreachable and a
    /// null kick give null.
    /// </summary>
    public static string? DrawerJournalDetail(DrawerKick? kick, string detail) => kick switch
    {
        DrawerKick.Opened => detail,
        DrawerKick.Failed => DrawerFailedDetail(detail),
        _ => null,
    };

    public enum DrawerKick { Opened, NoDrawer, RouteUnsupported, Failed, Unreachable }

    /// <summary>
    /// Context fact keys that the rules check with Has.
    /// </summary>
    public static class Facts
    {
        public const string DishCard = "pc.dishCard";
        public const string ItemInfoArmed = "pc.itemInfoArmed";
        public const string OrderType = "pc.orderType";
        public const string Pickup = "pc.pickup";
        public const string OrderTypeLocked = "pc.orderTypeLocked";
        public const string DrawerReady = "pc.drawerReady";
    }
    /// <summary>
    /// Placeholder owner used when neither name is usable; LockedByLine treats it the same as no
    /// name.
    /// </summary>
    public const string LockedAnon = "—";

    /// Operator name wins; the staff display name is the fallback.
    public static string LockOwner(string? operatorName, string? staffName) =>
        string.IsNullOrWhiteSpace(operatorName)
            ? string.IsNullOrWhiteSpace(staffName) ? LockedAnon : staffName!.Trim()
            : operatorName.Trim();

    /// Lock caption text; the blank placeholder stays silent.
    public static string? LockedByLine(PosPcCommandTexts t, string? name)
    {
        // Blank names and the placeholder give null, so no caption is shown.
        var n = name?.Trim();
        return n is { Length: > 0 } && n != LockedAnon ? PosPcCommandTexts.Fill(t.LockedBy, "name", n) : null;
    }

    /// Toggles between dine-in and pickup; other order types have no toggle.
    public static string? DineInNext(string? orderType) => orderType switch
    {
        null or "" or "dine-in" => (string?)"pickup",
        "pickup" => "dine-in",
        _ => null,
    };

    /// A saved screen layout decides; otherwise an explicit flag, else the legacy default.
    public static bool Shown(PosViewSettings v, string id, bool legacy)
    {
        // A saved, non-computed layout decides outright. Otherwise an explicit setting of the
        // element's catalog flag wins, and with no flag or no explicit value the legacy default
        // applies.
        if (v.ScreenLayout is { } && !v.LayoutComputed) return v.Screen.Shows(id);
        var flag = PosScreenCatalog.Element(id)?.Flag;
        return flag is not null && v.ScreenFlags.Explicit(flag) is { } explicit_ ? explicit_ : legacy;
    }

    /// Header chips live in one stack; rules decide contents, saved layout decides display.
    public static IReadOnlyList<string> Chips(PosViewSettings v, ChipFacts f) => HeaderChips.Where(id =>
    {
        // Only serviceMode takes a legacy default from the flag defaults; the other chips show
        // only when the layout or an explicit flag allows them.
        if (!Shown(v, id, id == "serviceMode" && PosScreenFlags.Defaults["showServiceModeToggle"])) return false;
        return id switch
        {
            "hallPanel" => f.CanHallAdmin,
            "customerContext" => f.HasCustomer,
            // Credit belongs to the customer's own debt book and assumes the till collects now. A delivery
            // adds "pay on delivery" and POS does not track that tender yet, so the chip would over-promise.
            "creditAvailable" => f.HasCustomer && !f.Delivery,
            "birthdayOffer" => f.HasCustomer && !f.Delivery,
            "scheduleChip" => f.Scheduled,
            _ => true,
        };
    }).ToList();

    /// Line notes need both the operator's option and a visible screen element.
    public static bool LineNotesOn(PosViewSettings v, bool option) => option && Shown(v, "lineNotes", true);

    /// Display time from the server's ISO timestamp in the given zone.
    public static string? ClockTime(string? iso, TimeZoneInfo zone)
    {
        // An unparseable or blank timestamp yields null; a parsed one is shifted into the zone and
        // shown as 24-hour HH:mm.
        if (string.IsNullOrWhiteSpace(iso) || !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var p)) return null;
        return TimeZoneInfo.ConvertTime(p, zone).ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    public static CreditChip CreditChipOf(bool failed, CustomerCredit? credit)
    {
        // A failed fetch wins over any credit data.
        if (failed) return new(CreditChipKind.Unavailable);
        if (credit is null) return new(CreditChipKind.Loading);
        // A negative balance is clamped so the reported debt is never below zero.
        var debt = Math.Max(0L, credit.BalanceMinor);
        if (credit.State == "blocked") return new(CreditChipKind.Blocked, debt);
        // A limit state without LimitMinor falls through to None.
        if (credit.State == "limit" && credit.LimitMinor is { } limit)
        {
            // The server's available amount is preferred, else limit minus debt, floored at zero.
            // With limit 50000, debt 46000 and no server figure, available is 4000, under 10% of
            // 5000, so Low is true; a zero limit is always Low.
            var available = Math.Max(0L, credit.AvailableMinor ?? limit - debt);
            return new(CreditChipKind.Limit, debt, limit, available, credit.Source == "customer",
                limit == 0 || available < limit * 0.1);
        }
        return new(CreditChipKind.None, debt);
    }

    public static (string Chip, string Title) CreditChipText(CreditChip c, PosPcCommandTexts t, Func<double, string> money)
    {
        // Minor units are divided by 100 before formatting, so 4000 is passed as 40.
        string M(long minor) => money(minor / 100d);
        return c.Kind switch
        {
            CreditChipKind.Loading => (t.CreditLoading, t.CreditLoading),
            CreditChipKind.Unavailable => (t.CreditUnavailable, t.CreditTitleUnavailable),
            CreditChipKind.Blocked => (t.CreditBlocked, PosPcCommandTexts.Fill(t.CreditTitleBlocked, "debt", M(c.DebtMinor))),
            CreditChipKind.None => (t.CreditNone, PosPcCommandTexts.Fill(t.CreditTitleNone, "debt", M(c.DebtMinor))),
            _ => (PosPcCommandTexts.Fill(t.CreditLimit, "left", M(c.AvailableMinor)),
                PosPcCommandTexts.Fill(PosPcCommandTexts.Fill(PosPcCommandTexts.Fill(PosPcCommandTexts.Fill(t.CreditTitle, "debt", M(c.DebtMinor)),
                    "limit", M(c.LimitMinor)), "left", M(c.AvailableMinor)), "source", c.FromCustomer ? t.CreditSourceCustomer : t.CreditSourceLocation)),
        };
    }
}
