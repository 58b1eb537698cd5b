/*
 * Supports point-of-sale stock reservations. It creates reservation ids and validates a
 * reservation draft against free stock and a date window. It groups reservations by location,
 * plans which holds to hand over when a sale is blocked, formats quantities, dates and guard
 * messages, and turns server JSON replies into records. The helper class is static and keeps no
 * mutable state; days travel as "yyyy-MM-dd" strings and are compared by day number. The parsers
 * feed Group, HandOverPlan, SortLocations and DefaultPlace, while the texts objects supply
 * templates that Fill expands.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.StockReserve;

public static class PosStockReserve
{
    /// <summary>
    /// Command id that Rules reports for the network stock command.
    /// </summary>
    public const string NetworkStockId = "networkStock";
    public const string StockReserveId = "stockReserve";

    public static class Facts
    {
        /// <summary>
        /// Fact keys that Rules checks on the command context; On gates both commands.
        /// </summary>
        public const string On = "stockReserve.on";
        public const string SelectedLine = "stockReserve.selectedLine";
    }

    public const int DefaultDays = 3;
    /// <summary>
    /// Inclusive upper bound in Validate: a day exactly 31 days ahead passes, 32 days ahead gives
    /// UntilTooFar.
    /// </summary>
    public const int MaxDays = 31;

    /// <summary>
    /// Takes 9 bytes, from the injected generator if it is given and returns a value, otherwise
    /// from the cryptographic RNG. Each byte becomes two base-36 characters (255 is "73"), giving
    /// 18 characters after "pr_". Cutting at 17 keeps "pr_" plus the first 7 bytes, while Math.Min
    /// guards against a generator that returns fewer bytes.
    /// </summary>
    public static string NewReservationId(Func<int, byte[]>? random = null)
    {
        var bytes = random?.Invoke(9) ?? RandomNumberGenerator.GetBytes(9);
        var sb = new StringBuilder("pr_");
        foreach (var b in bytes) sb.Append(Base36(b).PadLeft(2, '0'));
        return sb.ToString(0, Math.Min(sb.Length, 17));
    }

    /// <summary>
    /// Repeated division with the remainders prepended, e.g. 200 gives 200%36=20 ('k'), then 5, so
    /// "5k"; zero needs its own branch because the loop would leave it empty.
    /// </summary>
    static string Base36(int v)
    {
        if (v == 0) return "0";
        const string chars = "0123456789abcdefghijklmnopqrstuvwxyz";
        var s = "";
        while (v > 0) { s = chars[v % 36] + s; v /= 36; }
        return s;
    }

    /// <summary>
    /// The length check rejects lenient inputs such as a single-digit month, so only the full
    /// 10-character form counts as a day.
    /// </summary>
    static bool IsDay(string? s) =>
        s != null && s.Length == 10 &&
        DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>
    /// An unparseable day is returned unchanged rather than failing.
    /// </summary>
    public static string AddDaysIso(string day, int n)
    {
        if (!DateOnly.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return day;
        return d.AddDays(n).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Positive when day lies after today, zero on the same day, and null when either string fails
    /// to parse.
    /// </summary>
    public static int? DaysBetween(string today, string day)
    {
        if (!DateOnly.TryParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ||
            !DateOnly.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return null;
        return d.DayNumber - t.DayNumber;
    }

    /// <summary>
    /// Checks run in a fixed order, so the first failing rule is the one reported. A null available
    /// skips the quantity cap, and a null Until fails IsDay before DaysBetween is reached.
    /// </summary>
    public static PosReserveDraftError? Validate(PosReserveDraft d, string today, double? available)
    {
        if (string.IsNullOrEmpty(d.AtLocationId)) return PosReserveDraftError.LocationRequired;
        if (!double.IsFinite(d.Quantity) || d.Quantity <= 0) return PosReserveDraftError.QtyInvalid;
        if (available is { } av && d.Quantity > av) return PosReserveDraftError.QtyTooMuch;
        if (string.IsNullOrWhiteSpace(d.CustomerName)) return PosReserveDraftError.NameRequired;
        if (!IsDay(d.Until)) return PosReserveDraftError.UntilInvalid;
        if (DaysBetween(today, d.Until!) is not { } n) return PosReserveDraftError.UntilInvalid;
        if (n < 0) return PosReserveDraftError.UntilPast;
        if (n > MaxDays) return PosReserveDraftError.UntilTooFar;
        return null;
    }

    /// <summary>
    /// Commas become dots so "1,5" reads as 1.5, but "1,234.5" then fails and yields NaN. Empty or
    /// null input is also NaN, which Validate rejects as QtyInvalid.
    /// </summary>
    public static double ParseQty(string? s)
    {
        if (!double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v)) return double.NaN;
        return v;
    }

    /// <summary>
    /// Rounding to three decimals absorbs floating error, e.g. qty 5 and reserved 4.9999 give 0.1
    /// after scaling, which rounds to 0. Over-reserved stock is clamped to 0.
    /// </summary>
    public static double AvailableQty(PosLocationQty loc)
    {
        var free = loc.Qty - loc.Reserved;
        return Math.Max(0, Math.Round(free * 1000, MidpointRounding.AwayFromZero) / 1000);
    }

    /// <summary>
    /// Null or empty never matches, not even another empty value, so reservations with no location
    /// fall into no group.
    /// </summary>
    static bool Same(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A reservation held here goes to ToSend when a requested transfer takes it from here to
    /// another location, otherwise to Here. One held elsewhere goes to Mine when it was made from
    /// here or is being moved here. All others are dropped.
    /// </summary>
    public static PosReserveGroups Group(IEnumerable<PosReservation> list, string locationId)
    {
        var here = new List<PosReservation>();
        var toSend = new List<PosReservation>();
        var mine = new List<PosReservation>();
        foreach (var r in list)
        {
            if (Same(r.AtLocationId, locationId))
            {
                var tr = r.Transfer;
                if (tr is { Requested: true } &&
                    Same(tr.SourceLocationId, locationId) &&
                    !Same(tr.ToLocationId, locationId))
                    toSend.Add(r);
                else
                    here.Add(r);
            }
            else if (Same(r.FromLocationId, locationId) || Same(r.Transfer?.ToLocationId, locationId))
            {
                mine.Add(r);
            }
        }
        return new PosReserveGroups(here, toSend, mine);
    }

    /// <summary>
    /// Only the Here bucket is searched, and the SKU must match exactly, case included.
    /// </summary>
    public static IReadOnlyList<PosReservation> ForSku(IEnumerable<PosReservation> list, string sku, string locationId) =>
        Group(list, locationId).Here.Where(r => r.Sku == sku).ToList();

    /// <summary>
    /// The order id is appended after the link ids, so after ordinal de-duplication and the cap of
    /// 50 it is the entry dropped once 50 distinct links exist.
    /// </summary>
    public static IReadOnlyList<string> CheckExceptIds(IEnumerable<PosReserveLink> links, string orderId)
    {
        var ids = links.Select(l => l.ReservationId).ToList();
        if (!string.IsNullOrEmpty(orderId)) ids.Add(orderId);
        var list = new List<string>();
        list.AddRange(ids.Distinct(StringComparer.Ordinal).Take(50));
        return list;
    }

    /// <summary>
    /// A variant id, when present, takes the place of the item id as the SKU.
    /// </summary>
    public static string LineSku(string itemId, string? variantId) => string.IsNullOrEmpty(variantId) ? itemId : variantId;

    /// <summary>
    /// For each blocked item the shortfall is requested minus available, rounded to three decimals.
    /// POS holds are taken whole, earliest Until first, since ISO days sort as strings and missing
    /// days sort first. For example, requested 5 and available 2 need 3, so holds of 2 and 2 are
    /// both linked. Other hold kinds are ignored, and any remaining shortfall marks the plan
    /// incomplete.
    /// </summary>
    public static (bool Complete, IReadOnlyList<PosReserveLink> Links) HandOverPlan(IEnumerable<PosReserveBlocked> blocked, string atLocationId)
    {
        var links = new List<PosReserveLink>();
        var complete = true;
        foreach (var b in blocked)
        {
            var need = Math.Round((b.Requested - b.Available) * 1000, MidpointRounding.AwayFromZero) / 1000;
            foreach (var h in b.Holds.Where(h => h.Kind == "pos")
                                     .OrderBy(h => h.Until ?? "", StringComparer.Ordinal))
            {
                if (need <= 0) break;
                links.Add(new PosReserveLink(h.Id, atLocationId, b.Sku, h.CustomerName ?? ""));
                need -= h.Qty;
            }
            if (need > 0) complete = false;
        }
        return (complete, links);
    }

    /// <summary>
    /// A blank locale means "en", and an unknown one falls back to the invariant culture. Group
    /// separators are added with up to three decimals, so 1234.5 in "en" reads "1,234.5". Known
    /// units map to texts, a missing unit counts as pieces, and any other unit is printed as is.
    /// </summary>
    public static string FormatQty(double qty, string unit, string locale, PosStockUnitTexts t)
    {
        CultureInfo culture;
        try { culture = CultureInfo.GetCultureInfo(string.IsNullOrWhiteSpace(locale) ? "en" : locale); }
        catch (CultureNotFoundException) { culture = CultureInfo.InvariantCulture; }
        var num = qty.ToString("#,0.###", culture);
        var suffix = unit switch
        {
            "pcs" => t.UnitPcs,
            "kg" => t.UnitKg,
            "g" => t.UnitG,
            "l" => t.UnitL,
            "ml" => t.UnitMl,
            null or "" => t.UnitPcs,
            var other => other
        };
        return num + " " + suffix;
    }

    /// <summary>
    /// Each blocked item gets a header with its available quantity, followed by one bullet per
    /// hold. POS holds show the customer (a dash when empty) and the date, layaway has its own
    /// template, and every other kind uses the checkout template.
    /// </summary>
    public static string GuardMessage(
        PosStockReserveTexts t,
        IEnumerable<PosReserveBlocked> blocked,
        Func<string, string> nameOf,    // Cikk
        Func<double, string> formatQty,
        Func<string, string> formatDate) // (dátum) → formázott
    {
        var lines = new List<string>();
        foreach (var b in blocked)
        {
            lines.Add(Fill(t.GuardLine, ("item", nameOf(b.Sku)), ("qty", formatQty(b.Available))));
            foreach (var h in b.Holds)
            {
                var qty = formatQty(h.Qty);
                if (h.Kind == "pos")
                    lines.Add("• " + Fill(t.GuardHoldPos,
                        ("qty", qty),
                        ("name", string.IsNullOrEmpty(h.CustomerName) ? "—" : h.CustomerName),
                        ("date", string.IsNullOrEmpty(h.Until) ? "" : formatDate(h.Until!))));
                else if (h.Kind == "layaway")
                    lines.Add("• " + Fill(t.GuardHoldLayaway, ("qty", qty)));
                else
                    lines.Add("• " + Fill(t.GuardHoldCheckout, ("qty", qty)));
            }
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Placeholders are "{key}", replaced in argument order. Values are converted with the
    /// invariant culture, so numbers such as 1.5 keep a dot whatever the UI locale.
    /// </summary>
    public static string Fill(string s, params (string Key, object Value)[] vars)
    {
        foreach (var (k, v) in vars)
            s = s.Replace("{" + k + "}", Convert.ToString(v, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        return s;
    }

    /// <summary>
    /// Unlike FormatQty, an unknown locale returns the raw day instead of an invariant rendering.
    /// </summary>
    public static string FormatDay(string day, string locale)
    {
        if (!DateOnly.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return day;
        CultureInfo culture;
        try { culture = CultureInfo.GetCultureInfo(string.IsNullOrWhiteSpace(locale) ? "en" : locale); }
        catch (CultureNotFoundException) { return day; }
        // Megtartja a helyi sorrendet, hónapot, de mindig 2 számjegy.
        var p = Regex.Replace(culture.DateTimeFormat.ShortDatePattern, @"(?<![dMy])(d|M)(?![dMy])", "$1$1");
        // For example, the pattern "M/d/yy" becomes "MM/dd/yy" and then "MM/dd/yyyy"; a lone y or
        // an existing yyyy is left untouched.
        p = Regex.Replace(p, "(?<!y)yy(?!y)", "yyyy");
        return d.ToString(p, culture);
    }

    /// <summary>
    /// LocationRequired has no arm of its own and, like any unlisted value, maps to ErrPlace.
    /// </summary>
    public static string ErrorText(PosStockReserveTexts t, PosReserveDraftError e) => e switch
    {
        PosReserveDraftError.NameRequired => t.ErrName,
        PosReserveDraftError.QtyInvalid => t.ErrQty,
        PosReserveDraftError.QtyTooMuch => t.ErrQtyTooMuch,
        PosReserveDraftError.UntilInvalid => t.ErrUntil,
        PosReserveDraftError.UntilPast => t.ErrUntilPast,
        PosReserveDraftError.UntilTooFar => t.ErrUntilFar,
        _ => t.ErrPlace
    };

    /// <summary>
    /// The current location sorts first, then the rest by descending free quantity; OrderBy is
    /// stable, so equal ones keep their input order.
    /// </summary>
    public static IReadOnlyList<PosLocationQty> SortLocations(IEnumerable<PosLocationQty> locs, string locationId) =>
        locs.OrderBy(l => Same(l.LocationId, locationId) ? 0 : 1)
            .ThenByDescending(AvailableQty)
            .ToList();

    /// <summary>
    /// The current location wins if it has free stock; otherwise the first location with free stock
    /// in the given order, which is the largest when the list comes from SortLocations. Returns
    /// null when nothing is free.
    /// </summary>
    public static string? DefaultPlace(IReadOnlyList<PosLocationQty> sorted, string locationId)
    {
        var here = sorted.FirstOrDefault(l => Same(l.LocationId, locationId) && AvailableQty(l) > 0);
        var best = here ?? sorted.FirstOrDefault(l => AvailableQty(l) > 0);
        return best?.LocationId;
    }

    /// <summary>
    /// Unparseable dates count as zero days and so show as due today.
    /// </summary>
    public static (string Label, string Kind) Due(PosStockReserveTexts t, string today, string until)
    {
        var n = DaysBetween(today, until) ?? 0;
        if (n < 0) return (t.Overdue, "danger");
        if (n == 0) return (t.DueToday, "warning");
        return (Fill(t.DaysLeft, ("n", n)), "info");
    }

    /// <summary>
    /// S turns a missing or non-string node into ""; SN also turns an empty string into null, so
    /// optional fields stay null rather than blank.
    /// </summary>
    static string S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    static string? SN(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    /// <summary>
    /// Double is tried first, and non-finite values give null. The integer and decimal attempts
    /// cover values that do not convert to double.
    /// </summary>
    public static double? Num(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d)) return double.IsFinite(d) ? d : null;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<decimal>(out var dec)) return (double)dec;
        return null;
    }

    /// <summary>
    /// Missing or non-numeric amounts read as 0.
    /// </summary>
    static double D(JsonNode? n) => Num(n) ?? 0;

    public static PosReservation ParseReservation(JsonObject o)
    {
        PosReserveTransfer? tr = null;
        // A transfer is built only when "transfer" is a JSON object; any other value leaves it
        // null.
        if (o["transfer"] is JsonObject t)
            tr = new PosReserveTransfer(
                S(t["sourceLocationId"]), S(t["sourceLocationName"]),
                S(t["toLocationId"]), S(t["toLocationName"]),
                S(t["status"]), S(t["requestedAt"]), SN(t["sentAt"]));

        return new PosReservation
        {
            Id = S(o["id"]), AtLocationId = S(o["atLocationId"]), AtLocationName = S(o["atLocationName"]),
            Sku = S(o["sku"]), ItemId = S(o["itemId"]), VariantId = SN(o["variantId"]), ItemName = S(o["itemName"]),
            Qty = D(o["qty"]), CustomerName = S(o["customerName"]),
            CustomerPhone = SN(o["customerPhone"]), Note = SN(o["note"]), Until = S(o["until"]), ExpiresAt = S(o["expiresAt"]),
            FromLocationId = S(o["fromLocationId"]), FromLocationName = S(o["fromLocationName"]),
            ByName = SN(o["byName"]), CreatedAt = S(o["createdAt"]), Transfer = tr
        };
    }

    /// <summary>
    /// Non-object array entries are skipped, and a missing reply or array yields an empty list.
    /// </summary>
    public static IReadOnlyList<PosReservation> ParseList(JsonObject? reply) =>
        reply?["reservations"] is JsonArray a ? a.OfType<JsonObject>().Select(ParseReservation).ToList() : Array.Empty<PosReservation>();

    public static IReadOnlyList<PosReserveBlocked> ParseBlocked(JsonObject? reply) =>
        reply?["blocked"] is JsonArray a
            ? a.OfType<JsonObject>().Select(b => new PosReserveBlocked(
                    S(b["sku"]), S(b["itemId"]), SN(b["variantId"]),
                    D(b["requested"]), D(b["stock"]), D(b["reserved"]), D(b["available"]),
                    b["holds"] is JsonArray ha
                        ? ha.OfType<JsonObject>().Select(h => new PosReserveHold(
                                S(h["id"]), S(h["kind"]), D(h["qty"]), SN(h["customerName"]), SN(h["until"]), S(h["expiresAt"]))).ToList()
                        : (IReadOnlyList<PosReserveHold>)Array.Empty<PosReserveHold>()))
                .ToList()
            : Array.Empty<PosReserveBlocked>();

    /// <summary>
    /// The product id from the reply wins over the argument. Tracked is true only for a JSON
    /// boolean true, and a missing locations array gives an empty list.
    /// </summary>
    public static PosProductAvailability ParseAvailability(JsonObject reply, string productId) =>
        new(
            SN(reply["productId"]) ?? productId,
            S(reply["name"]),
            SN(reply["unit"]),
            reply["tracked"] is JsonValue tv && tv.TryGetValue<bool>(out var tr) && tr,
            reply["locations"] is JsonArray la
                ? la.OfType<JsonObject>().Select(l => new PosLocationQty(S(l["locationId"]), S(l["locationName"]), D(l["qty"]), D(l["reserved"]))).ToList()
                : (IReadOnlyList<PosLocationQty>)Array.Empty<PosLocationQty>());

    /// <summary>
    /// Both commands appear only while taking with the On fact set. Network stock is enabled when a
    /// line is selected, and stock reserve when the ticket is not busy; otherwise the rule yields
    /// null.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new(NetworkStockId, c => c is { Taking: true } && c.Has(Facts.On)
            ? new PosCommandState(NetworkStockId, c.Has(Facts.SelectedLine), 0)
            : null),
        new(StockReserveId, c => c is { Taking: true } && c.Has(Facts.On)
            ? new PosCommandState(StockReserveId, !c.TicketBusy, 0)
            : null)
    ];
}

/// <summary>
/// The three buckets produced by Group, relative to one location.
/// </summary>
public sealed record PosReserveGroups(
    IReadOnlyList<PosReservation> Here,
    IReadOnlyList<PosReservation> ToSend,
    IReadOnlyList<PosReservation> Mine);

public sealed class PosReserveUnavailableException(int status) : Exception("stock reserve unavailable: " + status)
{
    /// <summary>
    /// The status code passed to the constructor, which is also appended to the message.
    /// </summary>
    public int Status { get; } = status;
}
