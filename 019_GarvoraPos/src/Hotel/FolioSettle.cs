using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Hotel;

/// <summary>
/// Folio payment helpers: stay detection, tender splitting, payment rows, the
/// settle/pay signal and the settle/pay plan with its idempotency id bases.
/// Settle and pay share one plan; only <c>op</c> and the id bases differ.
/// </summary>
public static partial class FolioSettle
{
    public const string OpSettle = "settle";
    public const string OpPay = "pay";
    public const string Cash = "cash";
    public const string Card = "card";

    /// <summary>Upper-cased ids of the folios currently occupying a room at the location.</summary>
    public static IReadOnlySet<string> Occupants(JsonNode? roomsState, string locationId)
    {
        HashSet<string> o = new(StringComparer.Ordinal);
        // A missing location yields an empty set, not null, so StayGate answers Free rather than
        // Unknown.
        if (roomsState?["locations"]?[locationId] is not JsonObject locs) return o;
        foreach ((_, JsonNode? node) in locs)
        {
            if (node is not JsonObject r) continue;
            JsonValue? fv = r["currentFolioId"] as JsonValue;
            string f = fv is not null && fv.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? (fv.GetValue<string>() ?? "").Trim()
                : "";
            JsonValue? sv = r["status"] as JsonValue;
            if (sv is not null && sv.GetValueKind() == System.Text.Json.JsonValueKind.String
                && sv.GetValue<string>() == "occupied" && f.Length > 0)
            {
                o.Add(f.ToUpperInvariant());
            }
        }
        return o;
    }

    /// <summary>
    /// The Stay gate. The Stay's folio set is the folio itself (when it carries a
    /// roomId/reservationId) PLUS its open extensions. Free when that set is empty
    /// or none of it occupies a room; Unknown when there is no occupancy feed.
    /// </summary>
    public static FolioStay StayGate(PosFolio folio, IEnumerable<PosFolio> openFolios, IReadOnlySet<string>? occupants)
    {
        List<string> ids = new();
        if (!string.IsNullOrEmpty(folio.RoomId) || !string.IsNullOrEmpty(folio.ReservationId)) ids.Add(folio.Id);
        foreach (PosFolio o in openFolios)
        {
            // Only open folios whose master is this one count as extensions; the folio itself is
            // excluded here.
            if (o.Id != folio.Id && o.Status == "open" && o.MasterFolioId == folio.Id) ids.Add(o.Id);
        }
        // This check runs before the feed check, so a folio with no room, no reservation and no
        // extensions is never Unknown.
        if (ids.Count == 0) return FolioStay.Free;
        if (occupants is null) return FolioStay.Unknown;
        return ids.Any(id => occupants.Contains(id.ToUpperInvariant())) ? FolioStay.Stay : FolioStay.Free;
    }

    /// <summary>JS <c>Math.round(v*100)</c> — half-up, so a CRDT-summed float like
    /// 184.65000000000003 settles as 18465, never 18464.</summary>
    public static long Minor(double v) => double.IsFinite(v) ? (long)Math.Floor(v * 100d + 0.5) : 0L;

    /// <summary>JS <c>parseFloat</c>'s value on its leading numeric literal
    /// (0 when absent; Infinity is not a syntax).</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?")]
    private static partial System.Text.RegularExpressions.Regex JsFloat();

    /// <summary>
    /// The POS cash entry's parse: only a numeric literal at the start counts
    /// (JS <c>parseFloat</c>); an unreadable or non-finite value reads as 0.
    /// </summary>
    public static double ParseAmount(string? input)
    {
        System.Text.RegularExpressions.Match m =
            JsFloat().Match((input ?? "").Replace(',', '.')); // the cash box takes a comma too
        return m.Success
            && double.TryParse(m.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
            && double.IsFinite(d)
                ? d
                : 0d;
    }

    /// <summary>
    /// Splits a due amount across tenders (JS <c>splitTenders</c>): an absent cash
    /// part settles wholly to the given method; a cash part of 0 or less folds
    /// everything to card; cash ≥ due collapses to all-cash; otherwise the cash
    /// part plus the remainder to card.
    /// </summary>
    public static IReadOnlyList<FolioTender> SplitTenders(long dueMinor, string method, long? cashPartMinor = null)
    {
        long due = Math.Max(0L, dueMinor);
        if (due <= 0L) return Array.Empty<FolioTender>();
        // With no cash part given, the whole due goes to the given method.
        if (cashPartMinor is not { } cast) return new[] { new FolioTender(method, due) };
        if (cast <= 0L) return new[] { new FolioTender(Card, due) };
        if (cast >= due) return new[] { new FolioTender(Cash, due) };
        // For example, a due of 5000 with a cash part of 2000 gives cash 2000 and card 3000.
        return new[] { new FolioTender(Cash, cast), new FolioTender(Card, due - cast) };
    }

    /// <summary>The <c>folio_payment</c> rows in insert order (JS
    /// <c>tenderPayments</c>): a single tender keeps <paramref name="baseId"/>, a
    /// split tags <c>base-method</c>; amounts carry <paramref name="sign"/>.
    /// paidAt is injected and the shiftId/receiptId keys exist only when present.</summary>
    public static IReadOnlyList<JsonObject> TenderPayments(
        string baseId,
        IReadOnlyList<FolioTender> tenders,
        string currency,
        string paidAt,
        string? shiftId = null,
        string? receiptId = null,
        int sign = 1)
    {
        // The suffix depends on the incoming tender count, taken before zero-amount tenders are
        // dropped below.
        bool many = tenders.Count > 1;
        return tenders.Where(t => t.AmountMinor > 0)
            .Select(t =>
            {
                JsonObject p = new()
                {
                    ["id"] = many ? baseId + "-" + t.Method : baseId,
                    ["amount"] = sign * (double)t.AmountMinor / 100d,
                    ["currency"] = currency,
                    ["method"] = t.Method,
                };
                // The keys go in the order receiptId, paidAt, shiftId, and serialization keeps
                // that order.
                if (!string.IsNullOrEmpty(receiptId)) p["receiptId"] = receiptId;
                p["paidAt"] = paidAt;
                if (!string.IsNullOrEmpty(shiftId)) p["shiftId"] = shiftId;
                return p;
            })
            .ToList();
    }

    /// <summary>
    /// The settle/pay bridge signal (JS <c>writePosSignal(folioId, op, payload)</c>):
    /// keys in insert order <c>folioId, op, payment</c> — or
    /// <c>folioId, op, payments[]</c> when there are several rows. No amount guard
    /// runs inside this pure builder.
    /// </summary>
    public static JsonObject Signal(string folioId, string op, IReadOnlyList<JsonObject> payments)
    {
        JsonObject sig = new()
        {
            ["folioId"] = folioId,
            ["op"] = op,
        };
        // Rows are cloned because a JsonNode can belong to only one parent; attaching the caller's
        // row directly would throw if it already sits in another tree.
        if (payments.Count > 1) sig["payments"] = new JsonArray(payments.Select(p => (JsonNode?)p.DeepClone()).ToArray());
        else if (payments.Count == 1) sig["payment"] = payments[0].DeepClone();
        return sig;
    }

    /// <summary>Java <c>Long.toString(m, 36)</c> — lowercase, '-' for negative.</summary>
    private static string Base36(long v)
    {
        if (v == 0) return "0";
        bool neg = v < 0;
        ulong m = (ulong)(neg ? -v : v);
        StringBuilder sb = new();
        while (m > 0)
        {
            // For example, 35 gives "z" and 36 gives "10".
            sb.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(m % 36)]);
            m /= 36;
        }
        return (neg ? "-" : "") + sb;
    }

    /// <summary>The retry suffix minted when the stale tag blocks the bridge
    /// (JS <c>retryTag</c>): the base-36 of the prior block's epoch milliseconds;
    /// "" when the stamp is absent or unparseable.</summary>
    public static string RetryTag(string? settleBlockedAt)
    {
        // AssumeUniversal reads offset-less stamps as UTC, so every device derives the same tag
        // from the same stamp.
        return DateTimeOffset.TryParse(settleBlockedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset d)
            ? Base36(d.ToUnixTimeMilliseconds())
            : "";
    }

    /// <summary>The pay tag's open-content fingerprint (JS <c>payContentTag</c>):
    /// two FNV-1a passes with different seeds over the canonical
    /// <c>c:id=minor|…;p:id=minor|…</c> (each part sorted ordinally), each as
    /// unsigned 32-bit base-36 zero-padded to 7 chars.</summary>
    public static string PayContentTag(PosFolio f)
    {
        string Part(string prefix, IEnumerable<PosFolioLine> xs)
        {
            return string.Join(
                "|",
                xs.Select(x => $"{prefix}{x.Id}={(double.IsFinite(x.Amount) ? Minor(x.Amount) : 0L)}")
                    .OrderBy(x => x, StringComparer.Ordinal));
        }

        string canon = Part("c:", f.Charges) + ";" + Part("p:", f.Payments);
        uint Fnv(uint seed)
        {
            uint hash = seed;
            foreach (char ch in canon)
            {
                // The hash runs over UTF-16 code units, not UTF-8 bytes.
                hash ^= ch;
                // Unchecked uint arithmetic wraps modulo 2^32, as FNV-1a requires.
                hash *= 16777619;
            }
            return hash;
        }

        // A uint never exceeds seven base-36 digits, so padding each half to 7 keeps the tag a
        // fixed 14 characters.
        return Base36(Fnv(2166136261u)).PadLeft(7, '0') + Base36(Fnv(789527067u)).PadLeft(7, '0');
    }

    /// <summary>Whether the settle/pay action is blocked: busy, a pay with no
    /// balance, cash short of the balance, or a split cash part that is not
    /// greater than 0 and less than the balance.</summary>
    public static bool Blocked(
        bool busy,
        bool payOnly,
        double balance,
        string? method,
        string cashReceived,
        bool split,
        string splitCash)
    {
        if (busy) return true;
        // 0.005 is half a minor unit, so anything that would round to zero cents counts as no
        // balance.
        if (payOnly && balance < 0.005) return true;
        // The 1e-9 slack keeps a cash entry that equals the balance, up to float noise, from being
        // blocked.
        if (balance > 0 && !split && method == Cash && ParseAmount(cashReceived) + 1e-9 < balance) return true;
        // A split needs a cash part strictly between 0 and the balance.
        return balance > 0 && split && !(ParseAmount(splitCash) > 0 && ParseAmount(splitCash) < balance);
    }

    /// <summary>The one settle/pay plan behind both modes (JS <c>planFolioSettlement</c>):
    /// derives the tenders, the id bases and the payment rows' tenders.
    /// Pay earns an id distinct from settle's in every case; its tag carries the
    /// open-content fingerprint, so an unchanged retap dedups while any amount
    /// change re-requests.</summary>
    public static FolioSettlePlan Plan(
        PosFolio f,
        FolioStay stay,
        string? method,
        string cashReceived,
        bool split,
        string splitCash,
        long nowMs = 0)
    {
        double bal = FolioMoney.Balance(f);
        // Unknown occupancy takes the pay path, the same as a live stay.
        bool pay = stay != FolioStay.Free;
        long balMinor = Minor(bal);
        long truncated = balMinor;
        var tenders = SplitTenders(truncated, method, split && bal > 0 ? Minor(ParseAmount(splitCash)) : null);
        bool multi = tenders.Count > 1;
        double cashPart = multi ? tenders[0].AmountMinor / 100d : 0d;
        // For a single non-cash tender, cash mirrors the balance, even when it is negative.
        double cash = multi ? cashPart : method == Cash ? ParseAmount(cashReceived) : bal;
        double change = bal > 0 && !multi && method == Cash ? Math.Max(0d, cash - bal) : 0d;
        // Cash is recorded for a split or a cash payment of a positive balance.
        bool recordCash = multi || method == Cash && bal > 0;
        // The settle tag's retry suffix, only after a blocked settle.
        string tok;
        if (!pay && !string.IsNullOrEmpty(f.SettleBlockedAt))
        {
            string retry = FolioSettle.RetryTag(f.SettleBlockedAt);
            // When the stamp cannot be parsed, the token comes from the clock, so each call
            // without nowMs mints a new id.
            tok = retry is { Length: > 0 } ? retry : Base36(nowMs > 0 ? nowMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        else
        {
            tok = "";
        }
        string payTag = pay ? FolioSettle.PayContentTag(f) : "";
        string confirmBase = pay
            ? "folio-pay-" + f.Id + "-" + payTag
            : tok.Length > 0 ? "folio-settle-" + f.Id + "-" + tok : "folio-settle-" + f.Id;
        string payBase = pay ? "pos-pay-" + f.Id + "-" + payTag : tok.Length > 0 ? "pos-" + f.Id + "-" + tok : "pos-" + f.Id;
        return new FolioSettlePlan(
            pay ? OpPay : OpSettle,
            confirmBase,
            payBase,
            tenders,
            balMinor,
            Math.Max(0L, balMinor),
            cash,
            change,
            recordCash,
            truncated > 0
                ? tenders
                : truncated < 0 && !pay
                    ? new[] { new FolioTender(method, -truncated) }
                    : Array.Empty<FolioTender>(),
            truncated < 0 ? -1 : 1);
    }

    /// <summary>Whether the folio carries a credit (balance below −0.005).</summary>
    public static bool Overpaid(PosFolio f) => FolioMoney.Balance(f) < -0.005;

    /// <summary>The card portion of a tender plan, in minor units.</summary>
    public static long CardMinor(IReadOnlyList<FolioTender> tenders) =>
        tenders.Where(t => t.Method == Card).Sum(t => t.AmountMinor);

    /// <summary>Up to four quick-cash amounts (JS <c>quickCash</c>): the exact
    /// balance, then the balance rounded up to each larger note when not already
    /// picked. Empty on no balance.</summary>
    public static IReadOnlyList<double> QuickCash(double balance)
    {
        // The negated test also rejects NaN.
        if (!(balance > 0)) return Array.Empty<double>();
        List<double> o = new() { balance };
        foreach (double d in new[] { 5d, 10d, 20d, 50d, 100d, 500d, 1000d })
        {
            // For example, 37.20 gives 40, then 40 again (skipped), then 50 and 100, for [37.2,
            // 40, 50, 100]. A balance that is already a multiple of a note is not repeated.
            double v = Math.Ceiling(balance / d) * d;
            if (v > balance && !o.Contains(v)) o.Add(v);
            if (o.Count >= 4) break;
        }
        return o;
    }
}
