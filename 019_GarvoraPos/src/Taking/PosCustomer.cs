/*
 * Turns raw phone text and the directory, debt and membership lists into ranked lookup candidates,
 * and converts between ticket customers, order customer blocks and JSON payloads. All phone
 * handling goes through Digits, so E164, Mask, PhoneOk and the candidate merge compare the same
 * digit-only key. JSON reading goes through Str, Num and Int, which yield null for absent, blank
 * or unconvertible values. Every member is static and keeps no state between calls.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Pos.Money;

namespace Garvora.Pos.Taking;

/// <summary>Customer lookup helpers: candidates, order fields, history, memberships and storage keys.</summary>
public static class PosCustomer
{
    /// <summary>
    /// Default cap on how many candidates Candidates returns.
    /// </summary>
    public const int MatchLimit = 8;

    /// <summary>
    /// Keeps only ASCII 0-9, so spaces, punctuation and non-ASCII digits are dropped, and null
    /// becomes an empty string.
    /// </summary>
    public static string Digits(string phone) => new((phone ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// The only validity check is a length of at least seven digits after stripping.
    /// </summary>
    public static bool PhoneOk(string phone) => Digits(phone).Length >= 7;

    /// <summary>The ticket's E.164 form: drop every non-digit and prefix a single '+'.</summary>
    public static string E164(string phone)
    {
        var d = Digits(phone);
        return d.Length == 0 ? "" : "+" + d;
    }

    public static string Mask(string phone)
    {
        var d = Digits(phone);
        // Below four digits nothing is revealed: empty input gives an empty string and anything
        // else gives bullets only.
        if (d.Length < 4) return d.Length == 0 ? "" : "•••";
        // Prefix length is the number of digits beyond seven, clamped to 1..3: 11 digits give 3, 9
        // give 2, 5 give 1. For example, "14155550123" renders as "+141 ••• ••23".
        var cc = d[..Math.Max(1, Math.Min(3, d.Length - 7))];
        return $"+{cc} ••• ••{d[^2..]}";
    }

    public static IReadOnlyList<PosCustomerCandidate> Candidates(
        string query, IReadOnlyList<DirectoryGuest> directory, IReadOnlyList<DebtBalance> debts,
        IReadOnlyList<PosMembership> memberships, int limit = MatchLimit)
    {
        var q = (query ?? "").Trim().ToLowerInvariant();
        var qDigits = Digits(q);
        // The typed card shape (uppercase letters/digits, no separators) — never applied to phone/name searches.
        var cardQuery = new string(q.Where(c => char.IsLetterOrDigit(c) && c < 128).ToArray()).ToUpperInvariant();
        var hasLetters = q.Any(char.IsLetter);
        // A query under two characters, or one with no letters and fewer than three digits,
        // returns no candidates.
        if (q.Length < 2 || (!hasLetters && qDigits.Length < 3)) return [];
        var byPhone = new Dictionary<string, PosCustomerCandidate>(StringComparer.Ordinal);
        var order = new List<string>();
        // Merges every source into one candidate per digit string and skips phones under six
        // digits. The first non-blank name and the first card win, visits keep the maximum, and a
        // later non-null debt replaces an earlier one.
        void Put(string? raw, string? name = null, int? visits = null, double? debt = null, string? card = null)
        {
            var d = Digits(raw);
            if (d.Length < 6) return;
            // The order list records first-seen sequence, which is the starting order before
            // sorting.
            if (!byPhone.TryGetValue(d, out var c)) { c = new PosCustomerCandidate(d); order.Add(d); }
            byPhone[d] = c with
            {
                Name = c.Name ?? (string.IsNullOrWhiteSpace(name) ? null : name.Trim()),
                Visits = visits is null ? c.Visits : Math.Max(c.Visits ?? 0, visits.Value),
                Debt = debt ?? c.Debt,
                CardLast4 = c.CardLast4 ?? card
            };
        }
        foreach (var g in directory) Put(g.Phone, g.Name, visits: 0);
        foreach (var d in debts) Put(d.Phone, d.Name, debt: d.Balance);
        var cardHits = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in memberships)
        {
            // Canceled memberships are left out entirely: they neither add a candidate nor count
            // as a card hit.
            if (m.Status == "canceled") continue;
            var l4 = (m.Last4 ?? "").ToUpperInvariant();
            // A card match needs a cleaned query of at least four characters ending with the
            // membership's four-character last4. For example, "ab 1234" becomes "AB1234", which
            // matches last4 "1234".
            var card = cardQuery.Length >= 4 && l4.Length == 4 && cardQuery.EndsWith(l4, StringComparison.Ordinal);
            Put(m.CustomerPhone, m.CustomerName, card: card ? l4 : null);
            if (card)
            {
                var dd = Digits(m.CustomerPhone);
                if (dd.Length > 0) cardHits.Add(dd);
            }
        }
        // Keeps card hits, digit-substring matches for letter-free queries, and name-substring
        // matches for queries with letters. Results rank card hits first, then most visits, then
        // name by ordinal order, and are cut to limit.
        return order.Select(p => byPhone[p])
            .Where(c => cardHits.Contains(c.Phone) || (!hasLetters && qDigits.Length >= 3 && c.Phone.Contains(qDigits, StringComparison.Ordinal))
                        || (hasLetters && (c.Name ?? "").ToLowerInvariant().Contains(q, StringComparison.Ordinal)))
            .OrderByDescending(c => cardHits.Contains(c.Phone))
            .ThenByDescending(c => c.Visits ?? 0)
            .ThenBy(c => c.Name ?? "", StringComparer.Ordinal)
            .Take(limit).ToList();
    }

    /// <summary>Ticket → <c>order.customer</c> PATCH: raw spot order types only; invalid phones skipped (never faked);
    /// clearing is caller's explicit decision (<c>cleared</c> = was a linked customer cleared).</summary>
    public static JsonObject? OrderField(PosTicketCustomer? customer, bool cleared, string orderType)
    {
        // Delivery orders never get a customer patch.
        if (orderType == "delivery") return null;
        if (customer is not null && PhoneOk(customer.Phone))
        {
            var obj = new JsonObject { ["phone"] = E164(customer.Phone) };
            var nm = customer.Name?.Trim();
            if (!string.IsNullOrEmpty(nm)) obj["name"] = nm;
            return obj;
        }
        // Without a valid phone, both fields are blanked only when a linked customer was cleared;
        // otherwise null leaves the order's customer untouched.
        if (!cleared) return null;
        return new JsonObject { ["phone"] = "", ["name"] = "" };
    }

    /// <summary>An order's customer block → linked ticket reference. Pure.</summary>
    public static PosTicketCustomer? FromOrder(OrderCustomer? c)
    {
        var raw = c?.Phone;
        // Phones with fewer than seven digits produce no linked customer.
        if (raw is null || !PhoneOk(raw)) return null;
        return new PosTicketCustomer(E164(raw), string.IsNullOrWhiteSpace(c!.Name) ? null : c.Name!.Trim());
    }

    /// <summary>Phone-history file → scoreboard. Pure.</summary>
    public static PosCustomerHistory? History(JsonObject? file)
    {
        if (file is null) return null;
        var orders = (file["orders"] as JsonArray) ?? new JsonArray();
        // Rows are sorted newest first by their createdAt string in ordinal order, so rows[0]
        // supplies the fallback last-order time and the name comes from the newest row that has
        // one.
        var rows = orders.OfType<JsonObject>().ToList()
            .OrderByDescending(o => Str(o, "createdAt") ?? "", StringComparer.Ordinal).ToList();
        var sum = file["summary"] as JsonObject;
        var name = rows.Select(o => Str(o, "customerName")?.Trim()).FirstOrDefault(n => !string.IsNullOrEmpty(n));
        // The summary's totalOrders wins; otherwise the count covers rows whose status does not
        // start with "cancel", ignoring case.
        var total = Int(sum, "totalOrders") ?? rows.Count(o => !(Str(o, "status") ?? "").ToLowerInvariant().StartsWith("cancel", StringComparison.Ordinal));
        // Returns null only when the count and the rows are both empty; a summary total of 0 with
        // rows present still yields a history.
        if (total == 0 && rows.Count == 0) return null;
        double spent = Num(sum, "lifetimeSpent") ?? 0;
        string? last = sum is not null ? Str(sum, "lastOrderAt") : null;
        if (last is null && rows.Count > 0) last = Str(rows[0], "createdAt");
        return new PosCustomerHistory(name, total, spent, last);
    }

    /// <summary>A phone's ACTIVE memberships (comparing digits).</summary>
    public static IReadOnlyList<PosMembership> MembershipsOf(IReadOnlyList<PosMembership> list, string digits)
        => list.Where(m => Digits(m.CustomerPhone) == digits && m.Status == "active").ToList();

    /// <summary>The <c>memberships</c> body → DTOs; rows without an id are skipped.</summary>
    public static IReadOnlyList<PosMembership> ParseMemberships(JsonObject? r)
    {
        var rows = (r?["memberships"] as JsonArray) ?? new JsonArray();
        return rows.OfType<JsonObject>().Select(o =>
        {
            var id = Str(o, "id");
            if (id is null) return null;
            // balanceMinor is rounded to a long through KotlinMath.RoundToLong; an absent or
            // non-numeric value stays null.
            var bal = Num(o, "balanceMinor");
            // Missing planName, kind, currency or status become empty strings, while customer
            // name, phone and last4 stay null.
            return new PosMembership(id, Str(o, "planName") ?? "", Str(o, "kind") ?? "", Str(o, "currency") ?? "",
                Str(o, "customerName"), Str(o, "customerPhone"), Str(o, "last4"),
                Int(o, "visitsRemaining"), bal is { } m ? KotlinMath.RoundToLong(m) : null, Str(o, "status") ?? "");
        }).OfType<PosMembership>().ToList();
    }

    /// <summary>
    /// Joins location and operator with a pipe.
    /// </summary>
    public static string LastKey(string locationId, string operatorSub) => $"{locationId}|{operatorSub}";

    /// <summary>
    /// The path segment is the digit-only phone, so formatting differences map to the same file.
    /// </summary>
    public static string HistoryKey(string ownerId, string locationId, string digits)
        => $"users/{ownerId}/locations/{locationId}/phones/{digits}/orders.json";

    /// <summary>
    /// Blank or whitespace-only strings count as absent.
    /// </summary>
    private static string? Str(JsonObject? o, string k) =>
        o?[k] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;

    private static double? Num(JsonObject? o, string k)
    {
        if (o?[k] is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d)) return d;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        // Numeric strings are parsed with the invariant culture, so "12.5" reads the same in every
        // locale.
        if (v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p)) return p;
        return null;
    }
    private static int? Int(JsonObject? o, string k)
    {
        if (o?[k] is not JsonValue v) return null;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<long>(out var l)) return (int)l;
        // Whole doubles such as 3.0 become 3, fractional ones such as 2.5 give null, and strings
        // are not parsed.
        if (v.TryGetValue<double>(out var d) && d == Math.Floor(d)) return (int)d;
        return null;
    }

    /// <summary>The shared <c>{key}</c> string renderer; unknown tokens are left as they are.</summary>
    internal static string Fill(string template, IReadOnlyDictionary<string, string> vars)
        => System.Text.RegularExpressions.Regex.Replace(template, @"\{(\w+)\}",
            m => vars.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
}
