using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money.NetworkReturn;

/// <summary>The receipts imported out of one origin location.</summary>
public sealed record NetworkRefundOrigin(string LocationId, string Name, IReadOnlyList<Receipt> Receipts);

/// <summary>Cross-location refund helpers: the switch, the lookup body and reply, the refund blocks
/// and their texts, and the command rule.</summary>
public static class PosNetworkReturn
{
    // ---- catalog ----

    /// <summary>The command's id.</summary>
    public const string CommandId = "returnNetwork";

    /// <summary>The profile.json settings key.</summary>
    public const string SettingsKey = "networkReturns";

    /// <summary>The switch and the seller identity, read from a profile.json's `settings`; off when the
    /// text is empty or not JSON.</summary>
    public static NetworkReturnPolicy ParsePolicy(string? profileJson)
    {
        // A blank or whitespace-only profile gives the shared Off policy without trying to parse.
        if (string.IsNullOrWhiteSpace(profileJson)) return NetworkReturnPolicy.Off;
        JsonNode? settings;
        // Malformed JSON throws and counts as off. A missing `settings` yields null, which
        // PolicyOf also treats as off with no seller.
        try { settings = JsonNode.Parse(profileJson)?["settings"]; }
        catch (JsonException) { return NetworkReturnPolicy.Off; }
        return PolicyOf(settings);
    }

    /// <summary>
    /// Only a JSON boolean true turns the switch on. A missing key, null, a string or a number
    /// leaves it off. The seller is read regardless of the switch.
    /// </summary>
    public static NetworkReturnPolicy PolicyOf(JsonNode? settings)
    {
        var on = settings?[SettingsKey] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        // A `taxIdentity` that is not a JSON object gives no seller.
        return new NetworkReturnPolicy(on, Seller(settings?["taxIdentity"] as JsonObject));
    }

    /// <summary>{taxIdKind?, taxIdValue, legalName?, legalAddress?} — null till the tax id arrives.</summary>
    public static JsonObject? Seller(JsonObject? identity)
    {
        // Without a non-blank tax id value there is no seller at all, even if a legal name or
        // address is present.
        var tax = Str(identity?["taxIdValue"]);
        if (tax is null) return null;
        var s = new JsonObject();
        // Safe to dereference, since tax came from identity. Blank optional fields are left out
        // and the rest are stored trimmed.
        if (Str(identity!["legalName"]) is { } n) s["legalName"] = n;
        if (Str(identity["legalAddress"]) is { } a) s["legalAddress"] = a;
        if (Str(identity["taxIdKind"]) is { } k) s["taxIdKind"] = k;
        s["taxIdValue"] = tax;
        return s;
    }

    // ---- search locations ----

    /// <summary>The ids this pos searches on the server: every OTHER location with an id, in the given
    /// order.</summary>
    public static IReadOnlyList<(string Id, string Name)> SearchLocations(IEnumerable<(string Id, string Name)> all, string here)
    {
        var o = new List<(string, string)>();
        // Blank ids and this location's id are dropped. Duplicates and order are kept, and the id
        // comparison is ordinal and case-sensitive.
        o.AddRange(all.Where(l => !string.IsNullOrEmpty(l.Id) && l.Id != here));
        return o;
    }

    // ---- the lookup contract ----

    /// <summary>The lookup POST body: action, location, query (trimmed), search set.</summary>
    public static JsonObject LookupBody(string locationId, string query, IEnumerable<string> searchLocationIds) => new()
    {
        ["action"] = "networkLookup",
        ["locationId"] = locationId,
        ["query"] = query.Trim(),
        ["searchLocationIds"] = new JsonArray(searchLocationIds.Select(id => (JsonNode)JsonValue.Create(id)!).ToArray()),
    };

    /// <summary>Parse the lookup reply: the matches, the searched count, the failed locations and the
    /// truncated flag.</summary>
    public static NetworkLookupResult ParseLookup(JsonObject? o)
    {
        var matches = new List<NetworkMatch>();
        // A missing or non-array `matches` gives no matches. Entries without a `locationId` or a
        // `receipt` object are skipped.
        foreach (var mn in o?["matches"] as JsonArray ?? new JsonArray())
            if (mn is JsonObject m && Str(m["locationId"]) is { } mLoc
                && m["receipt"] is JsonObject orig)
            {
                // A clone, so filling in `locationId` below never changes the reply's own node.
                var receiptObj = (JsonObject)orig.DeepClone();
                // The receipt's own `locationId` wins, and the match's value only fills a gap.
                if (Str(receiptObj["locationId"]) is null) receiptObj["locationId"] = mLoc;
                Receipt? receipt = null;
                try { receipt = MoneyApi.Decode<Receipt>(receiptObj); }
                catch (JsonException) { receipt = null; }
                // A receipt that fails to decode drops the whole match.
                if (receipt is null) continue;
                // Keys are line indexes as strings. Non-integer keys and non-finite quantities are
                // skipped, so {"0": 2, "x": 1} gives {0: 2}.
                var local = new Dictionary<int, double>();
                if (m["remaining"] is JsonObject rem)
                    foreach (var (idxS, qn) in rem)
                        if (int.TryParse(idxS, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx)
                            && Num(qn) is { } q) local[idx] = q;
                var refunds = new List<Receipt>();
                // Each refund that fails to decode is skipped alone, and the rest of the match
                // stays.
                foreach (var rn in m["refunds"] as JsonArray ?? new JsonArray())
                    try { if (MoneyApi.Decode<Receipt>(rn) is { } rr) refunds.Add(rr); }
                    catch (JsonException) { }
                matches.Add(new NetworkMatch(mLoc, receipt, local, Num(m["refunded"]) ?? 0, refunds,
                    Claims(receipt, m["networkRefunds"] as JsonArray)));
            }
        // `searched` is truncated by the cast (3.7 becomes 3). Blank `failed` entries are dropped,
        // and only a JSON true sets truncated.
        return new NetworkLookupResult(
            matches,
            (int)(Num(o?["searched"]) ?? 0),
            (o?["failed"] as JsonArray ?? new JsonArray()).Select(Str).OfType<string>().ToList(),
            o?["truncated"] is JsonValue tv && tv.TryGetValue<bool>(out var tb) && tb);
    }

    /// <summary>Refunds of this sale made at other locations, rebuilt as refund receipts: each claimed
    /// line carries the negated quantity and the sale line's name and price.</summary>
    public static IReadOnlyList<Receipt> Claims(Receipt sale, JsonArray? claims)
    {
        var rows = new List<Receipt>();
        foreach (var cn in claims ?? new JsonArray())
        {
            if (cn is not JsonObject c) continue;
            var opId = Str(c["opId"]);
            // Only claims from other locations become rows. The origin's own refunds reach
            // OriginReceipts through the match's refunds list.
            if (opId is null || Str(c["refundLocationId"]) == sale.LocationId) continue;
            var items = new List<ReceiptItem>();
            foreach (var pn in c["items"] as JsonArray ?? new JsonArray())
            {
                if (pn is not JsonObject p) continue;
                if (Num(p["idx"]) is not { } idx || Num(p["qty"]) is not { } raw || raw <= 0) continue;
                // A claimed index with no sale line still yields an item, with an empty name and
                // price 0.
                var line = sale.Items.FirstOrDefault(x => x.Idx == (int)idx);
                items.Add(new ReceiptItem
                    { Idx = (int)idx, Name = line?.Name ?? "", Qty = -raw, UnitPrice = line?.UnitPrice ?? 0, RefIdx = (int)idx });
            }
            // A claim with no usable item produces no receipt.
            if (items.Count == 0) continue;
            // Without `createdAt`, the sale's issue time is used. Date keeps the first ten
            // characters, or the whole string when it is shorter.
            var at = Str(c["createdAt"]) ?? sale.IssuedAt;
            // The id is derived from opId, so repeated lookups rebuild the same id. Total is
            // forced non-positive, so 12.5 and -12.5 both give -12.5.
            rows.Add(new Receipt
            {
                Id = $"netclaim-{opId}",
                Type = "refund",
                LocationId = Str(c["refundLocationId"]) ?? "",
                Cashier = new CashierRef(Str(c["cashierSub"]) ?? "", null),
                IssuedAt = at,
                Date = at.Length >= 10 ? at[..10] : at,
                Currency = sale.Currency,
                Total = -Math.Abs(Num(c["total"]) ?? 0),
                OriginalReceiptId = sale.Id,
                Items = items,
            });
        }
        return rows;
    }

    /// <summary>Every receipt imported out of one match's origin: the sale, the refunds it knows of, and
    /// the outbound claims.</summary>
    public static IReadOnlyList<Receipt> OriginReceipts(NetworkMatch m)
    {
        var r = m.Receipt;
        var refs = m.Refunds;
        var claims = m.Claims;
        // Sized exactly. The order is always the sale first, then the refunds, then the claims.
        var rows = new Receipt[1 + refs.Count + claims.Count];
        var n = 0;
        rows[n++] = r;
        foreach (var rr in refs) rows[n++] = rr;
        foreach (var c in claims) rows[n++] = c;
        return rows;
    }

    /// <summary>A match's total remaining across its lines (display units).</summary>
    public static double RemainingQty(NetworkMatch m) => m.Remaining.Values.Sum();

    /// <summary>Any quantity still remaining on this match's origin.</summary>
    public static bool HasRemaining(NetworkMatch m) => RemainingQty(m) > 1e-9;

    // ---- block ----

    /// <summary>Why a refund of THIS sale can't go through the network from this pos: offline, not a
    /// sale, a method other than cash or card, a card paid on a terminal, or a currency mismatch; null
    /// when it can.</summary>
    public static NetworkRefundBlock? Block(bool online, Receipt sale, ReceiptPayMethod method, string? currency) =>
        !online ? NetworkRefundBlock.Offline
        : sale.Type != "sale" ? NetworkRefundBlock.SaleOnly
        : method is not (ReceiptPayMethod.Card or ReceiptPayMethod.Cash) ? NetworkRefundBlock.Method
        : method == ReceiptPayMethod.Card && !string.IsNullOrEmpty(sale.TerminalTransactionId) ? NetworkRefundBlock.Terminal
        : !string.IsNullOrWhiteSpace(currency) && !string.IsNullOrWhiteSpace(sale.Currency)
          && !string.Equals(currency.Trim(), sale.Currency.Trim(), StringComparison.OrdinalIgnoreCase) ? NetworkRefundBlock.Currency
        : null;

    /// <summary>Does origin import run through the authorize dialog: only when the cashier is known not
    /// to be able to approve.</summary>
    public static bool NeedsApproval(bool? canApprove) => canApprove == false;

    /// <summary>The parent's stable error grammar on a refusal — `network_refund_[a-z_]+`.</summary>
    private static readonly Regex ServerCode = new("network_refund_[a-z_]+", RegexOptions.CultureInvariant);

    /// <summary>The stable code found in a server error, or null.</summary>
    public static string? ServerError(string? code) => ServerCode.Match(code ?? "") is { Success: true } m ? m.Value : null;

    /// <summary>The human text of one stable server code; null when there is none.</summary>
    public static string? ErrorText(PosNetworkReturnTexts t, string? code) => ServerError(code) switch
    {
        "network_refund_entity_mismatch" => t.ErrEntity,
        "network_refund_currency_mismatch" => t.ErrCurrency,
        "network_refund_sale_only" => t.ErrSaleOnly,
        "network_refund_method" => t.ErrMethod,
        null => null,
        _ => t.ErrReplay,
    };

    /// <summary>Why the refund of one SALE is blocked, as words.</summary>
    public static string BlockText(PosNetworkReturnTexts t, NetworkRefundBlock block) => block switch
    {
        NetworkRefundBlock.Offline => t.BlockOffline,
        NetworkRefundBlock.Method => t.BlockMethod,
        NetworkRefundBlock.Terminal => t.BlockTerminal,
        NetworkRefundBlock.Currency => t.BlockCurrency,
        _ => t.BlockSaleOnly,
    };

    /// <summary>The lookup failure, as words.</summary>
    public static string LookupErrorText(PosNetworkReturnTexts t, NetworkLookupError e) => e switch
    {
        NetworkLookupError.Offline => t.Offline,
        NetworkLookupError.Forbidden => t.Forbidden,
        _ => t.Failed,
    };

    /// <summary>
    /// Gives no state unless taking and the location is Available. The Enabled fact is passed into
    /// the state.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } = new[]
    {
        new PosCommandRule(CommandId, c =>
            c.Taking && c.Has(Facts.Available) ? new PosCommandState(CommandId, c.Has(Facts.Enabled), 0) : null),
    };

    /// <summary>The offer's two facts.</summary>
    public static class Facts
    {
        /// <summary>The location has a cloud id to search.</summary>
        public const string Available = "netret.available";
        /// <summary>The switch is on (settings.networkReturns).</summary>
        public const string Enabled = "netret.enabled";
    }

    /// <summary>A non-empty trimmed string, or null.</summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    /// <summary>A finite double, or null.</summary>
    private static double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : null;
}
