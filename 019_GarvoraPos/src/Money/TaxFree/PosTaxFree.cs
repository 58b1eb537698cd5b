/*
 * Decides whether a finished sale qualifies for a tax-free refund, and builds what the counter
 * sends and prints for it. Settings JSON goes through Parse and Sanitize on the way in and through
 * Encode on the way out. Check turns a sale plus all receipts into refundable lines with VAT,
 * through RemainingByLine and Lines, and then applies the floor from Threshold. Validate checks
 * the tourist's data for the chosen kind, OpId gives a repeatable operation id, and IssueBody or
 * VoidBody build the request. ErrorOf and ParseMark read the replies, and BuildDocHtml renders the
 * document with an optional barcode from BarcodeDataUrl.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Pos.Catalog;
using Garvora.Print.Label;
using Garvora.Print.Render;

namespace Garvora.Pos.Money.TaxFree;

/// <summary>
/// Tax-free refund after a sale. Nothing here moves money, so there is no
/// tender, no drawer, no money record. The whole exchange is: settings, a
/// check of the sale, the call to the operator, the mark on the receipt,
/// and the document the tourist carries out.
///
/// Per-country thresholds and documents live in CountryRules below.
///
/// Deterministic by rule: no clock, no IO, no fiscal hardware; the caller
/// passes the time and does the printing. Documents are plain HTML.
/// </summary>
public static partial class PosTaxFree
{
    /// <summary>
    /// Serves as the command id in Rules and as the "action" field of every request body built
    /// below.
    /// </summary>
    public const string CommandId = "taxFree";

    public static class Facts
    {
        /// <summary>
        /// Fact key: while a sale is being taken, the command is enabled exactly when the context
        /// has this fact.
        /// </summary>
        public const string Available = "taxFree.available";
    }

    /// <summary>
    /// The command is offered only while c.Taking is true, and its state follows the Available
    /// fact; at any other time the rule yields null.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new PosCommandRule(CommandId, c => c.Taking
            ? new PosCommandState(CommandId, c.Has(Facts.Available), 0)
            : null),
    ];

    /// <summary>
    /// The whitelist of operator values; Sanitize replaces anything outside it with "globalBlue".
    /// </summary>
    public static readonly IReadOnlyList<string> Operators =
        new[] { "globalBlue", "planet", "other", "self" };

    /// <summary>
    /// Used as the RU rule's list of refused passport countries, which Validate checks only for the
    /// seller's document.
    /// </summary>
    public static readonly IReadOnlyList<string> EaeuCountries =
        new[] { "RU", "AM", "BY", "KZ", "KG" };

    /// <summary>
    /// Per-country rules, for now a closed table: every rule says which
    /// kind of paper is issued (the seller's document or the operator's
    /// form), the purchase threshold and whether it counts with VAT,
    /// whether excise goods are left out, which passport countries are
    /// refused, and whether the name must be in Latin letters. A rule's
    /// own threshold is applied only where it is <see cref="Verified"/>.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, TaxFreeCountryRule> CountryRules =
        new Dictionary<string, TaxFreeCountryRule>
        {
            ["RU"] = new(Country: "RU", DocKind: "document", MinTotal: 10000m,
                MinIncludesVat: true,
                ExcludeExcise: true, PassportExcluded: EaeuCountries,
                LatinName: true, AcceptsRefundDoc: true,
                Source: "НК РФ ст. 169.1 пп. 1, 2, 6, 7 (ред. 04.08.2026, consultant.ru)",
                Verified: true),
            // GE and TR start with DocKind "operator": no document of the
            // seller and no latin requirement.
            // GE: refund from GEL 200 in one receipt.
            ["GE"] = new(Country: "GE", DocKind: "operator", MinTotal: 200m,
                MinIncludesVat: true,
                ExcludeExcise: false, PassportExcluded: Array.Empty<string>(),
                LatinName: false, AcceptsRefundDoc: false,
                Source: "rs.ge (архивная страница) / visitbatumi.com",
                Verified: false),
            // TR: no floor amount.
            ["TR"] = new(Country: "TR", DocKind: "operator", MinTotal: null,
                MinIncludesVat: true,
                ExcludeExcise: false, PassportExcluded: Array.Empty<string>(),
                LatinName: false, AcceptsRefundDoc: false,
                Source: "law/e-invoicing/countries/tr.md (сценарий YOLCU)",
                Verified: false),
        };

    /// <summary>
    /// Settings are stored per owner and location, so each shop location keeps its own tax-free
    /// configuration.
    /// </summary>
    public static string SettingsPath(string ownerId, string locationId) =>
        $"users/{ownerId}/locations/{locationId}/tax-free.json";

    /// <summary>
    /// Lookup is trimmed and case-insensitive, so " ru " finds the RU rule. Blank or unknown
    /// countries give null, and callers then apply no country-specific rule.
    /// </summary>
    public static TaxFreeCountryRule? RuleOf(string? country) =>
        string.IsNullOrWhiteSpace(country)
            ? null
            : CountryRules.GetValueOrDefault(country.Trim().ToUpperInvariant());

    /// <summary>
    /// Accepts only JSON strings. A number or bool yields null, and so does a string that is empty
    /// after trimming. Longer text is cut to max characters, for example 70 characters of
    /// operatorName become 60.
    /// </summary>
    static string? Trim(JsonNode? n, int max)
    {
        var s = n is JsonValue v && v.TryGetValue<string>(out var t) ? t.Trim() : "";
        if (s.Length > max) s = s[..max];
        return s.Length > 0 ? s : null;
    }

    /// <summary>
    /// Only an https URL with no whitespace anywhere passes; Sanitize drops any other portal
    /// address.
    /// </summary>
    [GeneratedRegex("^https://[^\\s]+$", RegexOptions.IgnoreCase)]
    private static partial Regex HttpsUrl();

    /// <summary>
    /// Turns any stored or edited object into valid settings, field by field, with defaults. A null
    /// object yields disabled settings with operator "globalBlue" and VAT-inclusive counting.
    /// </summary>
    public static TaxFreeSettings Sanitize(JsonObject? r, string country)
    {
        var rule = RuleOf(country);
        var op = r?["operator"] is JsonValue ov && ov.TryGetValue<string>(out var os) && Operators.Contains(os)
            ? os
            : "globalBlue";
        // "self" is only possible where the country's rule issues the seller's document, so GE, TR
        // or an unknown country turn "self" into "other".
        if (op == "self" && rule?.DocKind != "document") op = "other";
        // A missing, non-numeric, zero or negative minTotal becomes null. Other values are rounded
        // to cents, for example 199.999 becomes 200.00.
        var minTotal = Num(r?["minTotal"]) is { } m && m > 0 ? R2(m) : (decimal?)null;
        var portal = Trim(r?["portalUrl"], 300);
        return new TaxFreeSettings
        {
            Enabled = r?["enabled"] is JsonValue ev && ev.TryGetValue<bool>(out var e) && e,
            Operator = op,
            OperatorName = Trim(r?["operatorName"], 60),
            MerchantId = Trim(r?["merchantId"], 60),
            PortalUrl = portal != null && HttpsUrl().IsMatch(portal) ? portal : null,
            MinTotal = minTotal,
            MinIncludesVat = r?["minIncludesVat"] is JsonValue bv && bv.TryGetValue<bool>(out var bb) ? bb : true,
            UpdatedAt = r?["updatedAt"] is JsonValue uv && uv.TryGetValue<string>(out var us) ? us : null,
        };
    }

    /// <summary>
    /// Blank text, malformed JSON and JSON that is not an object all fall back to the default
    /// settings, so reading stored settings does not throw on a JsonException.
    /// </summary>
    public static TaxFreeSettings Parse(string? text, string country)
    {
        if (string.IsNullOrWhiteSpace(text)) return Sanitize(null, country);
        try
        {
            return Sanitize(JsonNode.Parse(text!) as JsonObject, country);
        }
        catch (JsonException)
        {
            return Sanitize(null, country);
        }
    }

    /// <summary>
    /// Passes the settings through ToJson and Sanitize first, so written data obeys the same rules
    /// as read data. It starts from a deep copy of the previous document, so keys this code does
    /// not know survive and the caller's object is left untouched.
    /// </summary>
    public static string Encode(JsonObject? previous, TaxFreeSettings s, DateTimeOffset now, string country)
    {
        var clean = Sanitize(ToJson(s), country);
        var doc = previous?.DeepClone() as JsonObject ?? new JsonObject();
        doc["v"] = 1;
        doc["enabled"] = clean.Enabled;
        doc["operator"] = clean.Operator;
        Set(doc, "operatorName", clean.OperatorName);
        Set(doc, "merchantId", clean.MerchantId);
        Set(doc, "portalUrl", clean.PortalUrl);
        // Optional fields that came out null are removed from the document rather than written as
        // JSON null.
        Set(doc, "minTotal", clean.MinTotal is { } mt ? JsonValue.Create(mt) : null);
        doc["minIncludesVat"] = clean.MinIncludesVat;
        // Always stamps the write time as UTC with milliseconds in the fixed form
        // yyyy-MM-ddTHH:mm:ss.fffZ, so the stamp does not depend on the server's culture or zone.
        doc["updatedAt"] = now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        return doc.ToJsonString();
    }

    static void Set(JsonObject o, string k, JsonNode? v)
    {
        if (v == null) o.Remove(k);
        else o[k] = v;
    }

    /// <summary>
    /// Builds the raw object that Sanitize expects, so Encode can reuse the read-side rules. Absent
    /// optional values are left out instead of written as null.
    /// </summary>
    static JsonObject ToJson(TaxFreeSettings s)
    {
        var o = new JsonObject
        {
            ["enabled"] = s.Enabled,
            ["operator"] = s.Operator,
            ["minIncludesVat"] = s.MinIncludesVat,
        };
        if (s.OperatorName != null) o["operatorName"] = s.OperatorName;
        if (s.MerchantId != null) o["merchantId"] = s.MerchantId;
        if (s.PortalUrl != null) o["portalUrl"] = s.PortalUrl;
        // Written as a double; Num on the read side accepts both doubles and decimals.
        if (s.MinTotal is { } m) o["minTotal"] = (double)m;
        return o;
    }

    /// <summary>
    /// What the counter commits to printing: the seller's own document
    /// when the operator is "self" and the country's rule issues
    /// documents, otherwise the operator's form.
    /// </summary>
    public static string KindOf(TaxFreeSettings s, string country) =>
        s.Operator == "self" && RuleOf(country)?.DocKind == "document" ? "document" : "operator";

    /// <summary>
    /// The minimum purchase and whether it is counted with VAT (rules above).
    /// </summary>
    public static (decimal Amount, bool IncludesVat)? Threshold(TaxFreeSettings s, string country)
    {
        var rule = RuleOf(country);
        // A positive amount in the settings overrides the country rule entirely, including whether
        // VAT is counted.
        if (s.MinTotal is { } m && m > 0) return (m, s.MinIncludesVat);
        // Without a setting, only a verified rule's own floor applies.
        if (rule is { Verified: true, MinTotal: { } t }) return (t, rule.MinIncludesVat);
        return null;
    }

    /// <summary>
    /// Operators offered for a specific country: "self" only where the
    /// country's rule issues the seller's document.
    /// </summary>
    public static IReadOnlyList<string> OperatorsFor(string? country) =>
        Operators.Where(o => o != "self" || RuleOf(country)?.DocKind == "document").ToList();

    // ==== Check of the sale ===========================================

    public static decimal R2(decimal n) => Math.Floor(n * 100m + 0.5m) / 100m;

    /// <summary>
    /// Maps a line's VAT token to a percentage. The tokens in each row that share a number map to
    /// the same rate. "none" is a known token with no rate, so its lines get zero VAT and later
    /// count as noVat; a token not in this table falls through to the receipt's tax data.
    /// </summary>
    static readonly IReadOnlyDictionary<string, int?> VatTokenRate =
        new Dictionary<string, int?>(StringComparer.Ordinal)
        {
            ["vat22"] = 22, ["vat20"] = 20, ["vat10"] = 10, ["vat7"] = 7, ["vat5"] = 5, ["vat0"] = 0, ["none"] = null,
            ["vat122"] = 22, ["vat120"] = 20, ["vat110"] = 10, ["vat107"] = 7, ["vat105"] = 5,
        };

    /// <summary>
    /// Quantity of each line of the sale not yet refunded, counted from
    /// the refunds among all receipts.
    /// </summary>
    public static IReadOnlyDictionary<int, double> RemainingByLine(
        TaxFreeReceipt sale, IReadOnlyList<TaxFreeReceipt> all)
    {
        // Accumulates, per sale line index, the quantity already returned by refund receipts.
        var refunded = new Dictionary<int, double>();
        foreach (var x in all)
        {
            // A refund counts only if it points to this sale. When it names an origin location,
            // that location must also match the sale's, so a same-id sale elsewhere is not
            // affected.
            if (x.Type != "refund" || x.OriginalReceiptId != sale.Id || x.OriginLocationId is { } olocX && olocX != sale.LocationId) continue;
            foreach (var it in x.Items)
                if (it.RefIdx is { } r)
                    refunded[r] = refunded.GetValueOrDefault(r) + -it.Qty;
        }

        var byIdx = new Dictionary<int, double>();
        foreach (var it in sale.Items)
            byIdx[it.Idx] = sale.Voided
                ? 0
                : Math.Max(0, Math.Round(it.Qty - refunded.GetValueOrDefault(it.Idx), 3,
                    MidpointRounding.AwayFromZero));
        return byIdx;
    }

    /// <summary>
    /// Lines of the sale with the quantity left to refund, its amount and
    /// the VAT in it, and whether the VAT had to be spread from the
    /// receipt's tax total because the lines carry no rate.
    /// </summary>
    public static (IReadOnlyList<TaxFreeLine> Lines, bool Approx) Lines(
        TaxFreeReceipt sale, IReadOnlyList<TaxFreeReceipt> all, string country)
    {
        var rule = RuleOf(country);
        var remaining = RemainingByLine(sale, all);
        // A single tax rate on the receipt can be applied to lines that carry no VAT token.
        var single = sale.Tax?.RatesPct is { Count: 1 } r ? r[0] : (decimal?)null;
        var itemsSum = sale.Items.Sum(it => it.LineTotal);
        var approx = false;
        var lines = sale.Items.Select(it =>
        {
            // Scales the line's amount by the share still refundable. With qty 3, LineTotal 300
            // and 2 remaining, shareQty is 2/3 and total is R2(200.00) = 200.00.
            var qty = Math.Max(0, remaining.TryGetValue(it.Idx, out var q) ? q : it.Qty);
            // A zero or negative quantity gets a zero share, which avoids dividing by zero.
            var shareQty = it.Qty > 0 ? (decimal)qty / (decimal)it.Qty : 0;
            var total = R2(it.LineTotal * shareQty);

            int? vatRate = null;
            decimal vat = 0;
            if (it.VatToken is { } tok && VatTokenRate.TryGetValue(tok, out var tokRate))
            {
                vatRate = tokRate;
                // The line total is treated as VAT-inclusive, so the VAT is extracted: 200 at 20%
                // gives R2(200 * 20 / 120) = 33.33.
                vat = tokRate is { } rr && rr != 0
                    ? R2(total * rr / (100 + rr))
                    : 0;
            }
            else if (single is { } rate && sale.Tax is { } tax)
            {
                vatRate = (int)rate;
                // For an inclusive receipt the VAT is taken out of the amount; for an exclusive
                // one it is added on top, so total always ends up gross.
                if (tax.Inclusive) vat = R2(total * rate / (100m + rate));
                else
                {
                    vat = R2(total * rate / 100m);
                    total = R2(total + vat);
                }
            }
            else if (sale.Tax is { } t2 && t2.Total > 0 && itemsSum > 0)
            {
                approx = true;
                vat = R2(t2.Total * (it.LineTotal / itemsSum) * shareQty);
                if (!t2.Inclusive) total = R2(total + vat);
            }

            var l = new TaxFreeLine(it.Idx, it.Name, it.ItemId, qty, total, vatRate, vat, null);
            // The first matching reason wins, in a fixed order: service, then excise where the
            // rule excludes it, then fully refunded, then no VAT. Excluded lines stay in the list
            // for display but never count toward the totals.
            return it.ItemType == "service"
                ? l with { Excluded = "service" }
                : rule?.ExcludeExcise == true && it.Excise ? l with { Excluded = "excise" }
                : qty <= 1e-9 ? l with { Excluded = "refunded" }
                : vat <= 0 ? l with { Excluded = "noVat" }
                : l;
        }).ToList();
        return (lines, approx);
    }

    public static TaxFreeCheck Check(
        TaxFreeReceipt sale, IReadOnlyList<TaxFreeReceipt> all, TaxFreeSettings s, string country)
    {
        // Totals cover only the lines that are not excluded, and each sum is rounded to cents
        // again.
        var (lines, approx) = Lines(sale, all, country);
        var goods = lines.Where(l => l.Excluded == null).ToList();
        var goodsTotal = R2(goods.Sum(l => l.Total));
        var vatTotal = R2(goods.Sum(l => l.Vat));
        var threshold = Threshold(s, country);
        // Every blocked result still carries the lines and totals, so the caller can show why the
        // sale is refused.
        TaxFreeCheck Block(string code) => new(false, code, lines, goods, goodsTotal, vatTotal, approx, threshold);

        // The checks run in a fixed order, and the first failure becomes the code. An already
        // issued mark is reported before the line checks, and the threshold check comes last.
        if (sale.Type != "sale") return Block("not_sale");
        if (sale.Pending) return Block("pending");
        if (sale.Mark is { Issued: true }) return Block("issued");
        if (goods.Count == 0) return Block("no_lines");
        if (threshold is { } th)
        {
            // When the threshold excludes VAT, the net amount is compared: goods 12000 with VAT
            // 2000 gives 10000, which meets a 10000 floor, while 9999.99 gives below_min.
            var computed = th.IncludesVat ? goodsTotal : goodsTotal - vatTotal;
            if (computed < th.Amount) return Block("below_min");
        }
        return new TaxFreeCheck(true, null, lines, goods, goodsTotal, vatTotal, approx, threshold);
    }

    // ==== Validation of visitor data ==================================

    [GeneratedRegex("^[A-Za-z][A-Za-z' .-]{1,79}$")]
    private static partial Regex LatinName();

    /// <summary>
    /// After normalization a passport must be 5 to 20 Latin letters or digits.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9]{5,20}$")]
    private static partial Regex PassportRe();

    [GeneratedRegex("^[A-Z]{2}$")]
    private static partial Regex Cc();

    [GeneratedRegex("[\\s-]+")]
    private static partial Regex Spaces();

    /// <summary>
    /// A form number is 3 to 40 characters: it starts with a letter or digit, then letters, digits,
    /// spaces, dots, slashes or hyphens.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9 ./-]{2,39}$")]
    private static partial Regex FormNumberRe();

    /// <summary>
    /// Drops all whitespace and hyphens and upper-cases the rest: "ab 12-34 56" becomes "AB123456".
    /// Null gives an empty string.
    /// </summary>
    public static string NormalizePassport(string? v) =>
        Spaces().Replace(v ?? "", "").ToUpperInvariant();

    /// <summary>
    /// Only the last four characters of the passport go into the mark.
    /// </summary>
    public static string PassportLast4(string passport)
    {
        var p = NormalizePassport(passport);
        // "AB123456" gives "3456". A normalized passport of four characters or fewer is returned
        // whole.
        return p.Length > 4 ? p[^4..] : p;
    }

    public static bool FormNumberOk(string? s) =>
        FormNumberRe().IsMatch((s ?? "").Trim());

    /// <summary>
    /// Field name → error code ("name" | "nameLatin" | "passport" |
    /// "country" | "eaeu"), empty when all is valid. A seller's document
    /// requires the name and passport, a latin name where the rule asks
    /// for it, and a passport country the rule does not exclude.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Validate(
        TaxFreeTourist t, string kind, string country)
    {
        // The result is keyed "name", "passport" and "passportCountry"; the values are the error
        // codes.
        var rule = RuleOf(country);
        var e = new Dictionary<string, string>();
        var name = t.Name.Trim();
        var passport = NormalizePassport(t.Passport);
        var cc = t.PassportCountry.Trim().ToUpperInvariant();
        // A name is required only for the seller's document. For an operator form it is optional,
        // but a name that is given must still meet the rule's Latin requirement.
        if (kind == "document" || name.Length > 0)
        {
            if (name.Length == 0) e["name"] = "name";
            else if (rule?.LatinName == true && !LatinName().IsMatch(name)) e["name"] = "nameLatin";
        }
        // The passport follows the same rule: required for a document, and checked only when
        // present for an operator form.
        if (kind == "document" || passport.Length > 0)
        {
            if (!PassportRe().IsMatch(passport)) e["passport"] = "passport";
        }
        // The passport country is required for both kinds, after trimming and upper-casing.
        // Refused countries matter only for a document: under RU, "kz" becomes "KZ" and gets code
        // "eaeu".
        if (!Cc().IsMatch(cc)) e["passportCountry"] = "country";
        else if (kind == "document" && rule != null && rule.PassportExcluded.Contains(cc))
            e["passportCountry"] = "eaeu";
        return e;
    }

    // ==== opId and bodies ==============================================

    /// <summary>
    /// Idempotency of the operation: a retry with the same opId is the
    /// same call. FNV-1a over the runes does not depend on the platform,
    /// so the same triple always gives the same id.
    /// </summary>
    public static string OpId(string receiptId, string op, int attempt)
    {
        // 32-bit FNV-1a offset basis; each rune is XORed in and then multiplied by the FNV prime,
        // with uint overflow wrapping as intended.
        uint h = 0x811C9DC5;
        // The attempt number is formatted invariantly and joined with "|": receipt "r1", op
        // "issue" and attempt 0 hash the string "r1|issue|0". A new attempt gives a new id, and a
        // retry of the same attempt gives the same one.
        foreach (var ch in $"{receiptId}|{op}|{attempt.ToString(CultureInfo.InvariantCulture)}".EnumerateRunes())
        {
            h ^= (uint)ch.Value;
            h *= 0x01000193;
        }

        // Only the last 24 characters of the receipt id appear in the readable part, which keeps
        // the id bounded while the hash still covers the full id.
        var tail = receiptId.Length > 24 ? receiptId[^24..] : receiptId;
        return $"tf_{tail}_{op}_{Base36(h)}";
    }

    /// <summary>
    /// Lowercase base-36, most significant digit first: 71 gives 71 % 36 = 35 → 'z', then 1 → '1',
    /// so "1z". Zero is handled up front because the loop would otherwise return an empty string.
    /// </summary>
    static string Base36(uint v)
    {
        if (v == 0) return "0";
        const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        var sb = new System.Text.StringBuilder();
        while (v > 0)
        {
            sb.Insert(0, digits[(int)(v % 36)]);
            v /= 36;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Amounts are sent as JSON numbers of type double.
    /// </summary>
    static double D(decimal v) => (double)v;

    /// <summary>
    /// Builds the issue request from a check that has already passed and tourist data that has
    /// already been validated; it does not call Check or Validate itself.
    /// </summary>
    public static JsonObject IssueBody(
        string locationId, string receiptId, string opId, string kind, string op,
        string? formNumber, TaxFreeTourist t, TaxFreeCheck check)
    {
        var o = new JsonObject
        {
            ["action"] = CommandId,
            ["op"] = "issue",
            ["locationId"] = locationId,
            ["receiptId"] = receiptId,
            ["opId"] = opId,
            ["kind"] = kind,
            ["operator"] = op,
        };
        // The form number is sent only for operator forms, trimmed and possibly empty. A
        // document's number is not part of this request.
        if (kind == "operator") o["formNumber"] = (formNumber ?? "").Trim();
        o["passportCountry"] = t.PassportCountry.Trim().ToUpperInvariant();
        // Only the last four passport characters are sent, and only when a passport was entered.
        if (t.Passport.Trim().Length > 0) o["passportLast4"] = PassportLast4(t.Passport);
        if (!string.IsNullOrWhiteSpace(t.ResidenceCountry))
            o["residenceCountry"] = t.ResidenceCountry.Trim().ToUpperInvariant();
        o["goodsTotal"] = D(check.GoodsTotal);
        o["vatTotal"] = D(check.VatTotal);
        // Lists the sale line indexes of the counted goods, so the receiver knows which lines the
        // refund covers.
        o["lines"] = new JsonArray(check.Goods.Select(l => (JsonNode)l.Idx).ToArray());
        return o;
    }

    public static JsonObject VoidBody(string locationId, string receiptId, string opId, string? reason)
    {
        var o = new JsonObject
        {
            ["action"] = CommandId,
            ["op"] = "void",
            ["locationId"] = locationId,
            ["receiptId"] = receiptId,
            ["opId"] = opId,
        };
        var reason2 = reason?.Trim();
        // A blank reason is left out; a longer one is cut to 200 characters after trimming.
        if (reason2 is { Length: > 0 }) o["reason"] = reason2.Length > 200 ? reason2[..200] : reason2;
        return o;
    }

    /// <summary>
    /// A known server code passes through whatever the status. Otherwise the status decides: 404
    /// with code "boom" gives "receipt_not_found", 403 gives "forbidden", and 500 gives "failed".
    /// </summary>
    public static string ErrorOf(int status, string? code) => code switch
    {
        not null when KnownErrors.Contains(code) => code,
        _ => status switch
        {
            404 => "receipt_not_found",
            403 => "forbidden",
            _ => "failed",
        },
    };

    /// <summary>
    /// The codes ErrorOf lets through unchanged; any other code is mapped from the HTTP status.
    /// </summary>
    static readonly IReadOnlyList<string> KnownErrors = new[]
    {
        "already_issued", "not_issued", "not_a_sale", "eaeu_passport", "line_refunded",
        "goods_total_exceeds_receipt", "receipt_not_found",
    };

    /// <summary>
    /// Returns null when a string is not valid JSON, when the value is not an object, or when it
    /// has no non-empty status. Missing fields get defaults: kind "operator", operator "other",
    /// amounts 0, and an empty form number and issue time.
    /// </summary>
    public static TaxFreeMark? ParseMark(JsonNode? n)
    {
        // The mark may come as a serialized string: we parse it.
        if (n is JsonValue sv && sv.TryGetValue<string>(out var text))
        {
            try { n = JsonNode.Parse(text); }
            catch (JsonException) { return null; }
        }
        if (n is not JsonObject o || S(o, "status") is not { } status) return null;
        var kind = S(o, "kind") ?? "operator";
        var op = S(o, "operator") ?? "other";
        var form = S(o, "formNumber") ?? "";
        var cc = S(o, "passportCountry") ?? "";
        var passportLast4 = S(o, "passportLast4");
        var residence = S(o, "residenceCountry");
        var gt = M(o["goodsTotal"]);
        var vt = M(o["vatTotal"]);
        var lines = o["lines"] as JsonArray ?? new JsonArray();
        return new TaxFreeMark(
            status, kind, op, form, cc, passportLast4, residence, gt, vt,
            lines.Select(x => x is JsonValue v && v.TryGetValue<int>(out var i) ? i : -1)
                .Where(i => i >= 0).ToList(),
            S(o, "issuedAt") ?? "", S(o, "voidedAt"), S(o, "voidReason"));
    }

    /// <summary>
    /// An empty string counts as missing, so the ?? defaults in ParseMark apply to it as well.
    /// </summary>
    internal static string? S(JsonObject? o, string k) =>
        o?[k] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    internal static decimal M(JsonNode? n) => Num(n) ?? 0;

    /// <summary>
    /// Reads a number that may arrive as decimal, double, integer or text. Non-finite doubles and
    /// unparsable text give null. Text is parsed with the invariant culture and no thousands
    /// separators: " 12.5 " gives 12.5, while "12,5" gives null.
    /// </summary>
    internal static decimal? Num(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<decimal>(out var d)) return d;
        if (v.TryGetValue<double>(out var x)) return double.IsFinite(x) ? (decimal)x : null;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<string>(out var s) &&
            decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p))
            return p;
        return null;
    }

    // ==== Documents ==================================================

    public sealed record DocLabels(
        string TitleDocument, string TitleOperator, string DocNumber, string FormNumber,
        string Receipt, string Seller, string SellerTaxId, string SellerAddress,
        string MerchantId, string Operator, string Tourist, string Passport,
        string PassportCountry, string ResidenceCountry,
        string ColNo, string ColName, string ColArticle, string ColUnit,
        string ColQty, string ColVat, string ColTotal, string UnitPcs, string Total,
        string ApproxNote, string CustomsMark, string SellerSign, string TouristSign);

    public sealed record DocInput(
        string Kind, DocLabels Labels, string Locale, string? Number, string IssuedAt,
        TaxFreeReceipt Receipt, string SellerName, string? SellerTaxId, string SellerAddress,
        string? OperatorName, string? MerchantId, TaxFreeTourist Tourist,
        IReadOnlyList<TaxFreeLine> Goods, decimal GoodsTotal, decimal VatTotal,
        bool Approx, string? BarcodeUrl, Func<decimal, string> FormatMoney);

    /// <summary>
    /// The ampersand is replaced first, so the entities added by the later replacements are not
    /// escaped a second time.
    /// </summary>
    static string Esc(string s) =>
        s.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("'", "&#39;", StringComparison.Ordinal);

    /// <summary>
    /// An empty value produces no row at all, so optional fields simply vanish from the document.
    /// </summary>
    internal static string Row(string k, string v) =>
        string.IsNullOrEmpty(v) ? "" : $"<tr><th>{Esc(k)}</th><td>{Esc(v)}</td></tr>";

    static string Dt(string iso, string locale)
    {
        // An ISO string without an offset is read as UTC; unparsable input is shown exactly as it
        // came.
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d))
            return iso;
        try
        {
            // Shown in the server's local time zone, using the locale's short date and time
            // pattern.
            var local = d.ToLocalTime();
            return local.ToString("g", CultureInfo.GetCultureInfo(locale));
        }
        catch (CultureNotFoundException)
        {
            // An unknown locale name falls back to the invariant round-trip format instead of
            // failing the document.
            return d.ToString("o", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The English name of the country by its ISO-2 code, so the document
    /// shows a readable country name in Latin letters; an unknown code is
    /// returned as it is.
    /// </summary>
    public static string CountryNameLatin(string cc)
    {
        var code = cc.Trim().ToUpperInvariant();
        try
        {
            // Two-letter codes that .NET cannot resolve throw ArgumentException, and the
            // upper-cased code is shown instead.
            return new RegionInfo(code).EnglishName;
        }
        catch (ArgumentException)
        {
            return code;
        }
    }

    /// <summary>
    /// Takes already computed goods and totals from the caller, renders one self-contained page,
    /// and asks the browser to print it.
    /// </summary>
    public static string BuildDocHtml(DocInput d)
    {
        var l = d.Labels;
        var title = d.Kind == "document" ? l.TitleDocument : l.TitleOperator;
        var goodsRows = string.Join("\n", d.Goods.Select((g, i) =>
        {
            // The pieces unit label is shown only for whole quantities; 2.5 kg of something gets
            // an empty unit cell.
            var unit = Math.Abs(g.Qty % 1) < 1e-9 ? l.UnitPcs : "";
            // Item ids are cut to 24 characters, and a missing or empty id shows a dash.
            var article = g.ItemId is { Length: > 0 } a ? a.Length > 24 ? a[..24] : a : "—";
            var vatNote = g.VatRatePct is { } pp ? $" ({pp}%)" : "";
            return $"<tr><td class=\"num\">{i + 1}</td><td>{Esc(g.Name)}</td>" +
                   $"<td>{Esc(article)}</td><td>{Esc(unit)}</td>" +
                   $"<td class=\"num\">{Esc(g.Qty.ToString(CultureInfo.InvariantCulture))}</td>" +
                   $"<td class=\"num\">{Esc(d.FormatMoney(g.Vat))}{vatNote}</td>" +
                   $"<td class=\"num\">{Esc(d.FormatMoney(g.Total))}</td></tr>";
        }));

        var cc = d.Tourist.PassportCountry.Trim().ToUpperInvariant();
        var sb = new System.Text.StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(Esc(title)).Append("</title>\n")
            .Append("<style>\n")
            .Append("body{font:13px/1.4 system-ui,sans-serif;margin:24px;color:#111}\n")
            .Append("h1{font-size:18px;margin:0 0 12px}\n")
            .Append("table{border-collapse:collapse;width:100%;margin:8px 0}\n")
            .Append("th,td{border:1px solid #999;padding:4px 6px;text-align:left;vertical-align:top}\n")
            .Append(".meta th{width:38%;background:#f5f5f5;font-weight:600}\n")
            .Append(".num{text-align:right;white-space:nowrap}\n")
            .Append("tfoot td{font-weight:700}\n")
            .Append(".note{font-size:11px;color:#555}\n")
            .Append(".boxes{display:flex;gap:16px;margin-top:20px}\n")
            .Append(".box{flex:1;border:1px dashed #999;min-height:90px;padding:6px;font-size:11px;color:#555}\n")
            .Append(".sign{margin-top:28px;display:flex;gap:24px}\n")
            .Append(".sign div{flex:1;border-top:1px solid #333;padding-top:4px;font-size:11px;color:#555}\n")
            .Append(".bc{margin:8px 0}\n")
            .Append("</style></head><body>\n")
            .Append("<h1>").Append(Esc(title)).Append("</h1>\n");

        // The barcode image is added only when a URL is given; its alt text is the document
        // number.
        if (!string.IsNullOrEmpty(d.BarcodeUrl))
            sb.Append("<div class=\"bc\"><img src=\"").Append(Esc(d.BarcodeUrl!))
                .Append("\" alt=\"").Append(Esc(d.Number ?? "")).Append("\"></div>\n");

        sb.Append("<table class=\"meta\">\n")
            .Append(Row(d.Kind == "document" ? l.DocNumber : l.FormNumber,
                d.Number is { Length: > 0 } num ? $"{num} · {Dt(d.IssuedAt, d.Locale)}" : Dt(d.IssuedAt, d.Locale))).Append('\n')
            .Append(Row(l.Receipt, $"{(d.Receipt.Number > 0 ? d.Receipt.Number.ToString(CultureInfo.InvariantCulture) : "—")} · {Dt(d.Receipt.IssuedAt, d.Locale)}")).Append('\n')
            .Append(Row(l.Seller, d.SellerName)).Append('\n')
            .Append(Row(l.SellerTaxId, d.SellerTaxId ?? "")).Append('\n')
            .Append(Row(l.SellerAddress, d.SellerAddress)).Append('\n')
            .Append(d.Kind == "operator" ? Row(l.Operator, d.OperatorName ?? "") : "").Append('\n')
            .Append(Row(l.MerchantId, d.MerchantId ?? "")).Append('\n')
            .Append(Row(l.Tourist, d.Tourist.Name.Trim())).Append('\n')
            .Append(Row(l.Passport, NormalizePassport(d.Tourist.Passport))).Append('\n')
            .Append(Row(l.PassportCountry, cc.Length > 0 ? $"{CountryNameLatin(cc)} ({cc})" : "")).Append('\n')
            .Append(Row(l.ResidenceCountry, string.IsNullOrWhiteSpace(d.Tourist.ResidenceCountry)
                ? "" : CountryNameLatin(d.Tourist.ResidenceCountry!))).Append('\n')
            .Append("</table>\n")
            .Append("<table>\n<thead><tr><th class=\"num\">").Append(Esc(l.ColNo)).Append("</th><th>").Append(Esc(l.ColName)).Append("</th><th>")
            .Append(Esc(l.ColArticle)).Append("</th><th>").Append(Esc(l.ColUnit)).Append("</th><th class=\"num\">").Append(Esc(l.ColQty))
            .Append("</th><th class=\"num\">").Append(Esc(l.ColVat)).Append("</th><th class=\"num\">").Append(Esc(l.ColTotal)).Append("</th></tr></thead>\n<tbody>\n")
            .Append(goodsRows).Append("\n</tbody>\n")
            .Append("<tfoot><tr><td colspan=\"5\">").Append(Esc(l.Total))
            .Append("</td><td class=\"num\">").Append(Esc(d.FormatMoney(d.VatTotal)))
            .Append("</td><td class=\"num\">").Append(Esc(d.FormatMoney(d.GoodsTotal)))
            .Append("</td></tr></tfoot>\n</table>\n");

        // Only spread VAT produces the approximation note, because exact rates need no caveat.
        if (d.Approx)
            sb.Append("<p class=\"note\">").Append(Esc(l.ApproxNote)).Append("</p>\n");

        // Only the seller's own document gets the box for the customs mark.
        if (d.Kind == "document")
            sb.Append("<div class=\"boxes\"><div class=\"box\">").Append(Esc(l.CustomsMark)).Append("</div></div>\n");

        sb.Append("<div class=\"sign\"><div>").Append(Esc(l.SellerSign)).Append("</div><div>")
            .Append(Esc(l.TouristSign)).Append("</div></div>\n")
            .Append("<script>window.onload=function(){setTimeout(function(){window.print();},200);};</script>\n")
            .Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Code 128 as an SVG data URL for the document's <c>img</c>; each run
    /// of dark modules becomes one <c>rect</c>. <c>null</c>: the value
    /// cannot be encoded.
    /// </summary>
    public static string? BarcodeDataUrl(string value, int height = 40)
    {
        // Code 128 encoding of the value; a value the encoder rejects ends here with null.
        var bc = Barcodes.Linear(value, Symbology.Code128);
        if (bc == null) return null;
        // A quiet zone of 10 blank modules on each side. Every module is drawn 2 pixels wide, so
        // the SVG is (Width + 20) * 2 pixels across.
        const int quiet = 10;
        var w = bc.Width + quiet * 2;
        var svg = new System.Text.StringBuilder();
        svg.Append(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{w * 2}\" height=\"{height}\" shape-rendering=\"crispEdges\">")
            .Append(CultureInfo.InvariantCulture,
                $"<rect width=\"{w * 2}\" height=\"{height}\" fill=\"#fff\"/>");
        // Consecutive dark modules are merged into one rect. For the modules 1,1,0,1 this gives a
        // rect at x=20 of width 4 and one at x=26 of width 2.
        for (var i = 0; i < bc.Width; i++)
        {
            if (!bc.Modules[i]) continue;
            var run = 1;
            while (i + run < bc.Width && bc.Modules[i + run]) run++;
            svg.Append(CultureInfo.InvariantCulture,
                $"<rect x=\"{(quiet + i) * 2}\" width=\"{run * 2}\" height=\"{height}\"/>");
            // Skips past the run just drawn; together with the loop's own i++, the next check
            // starts at the first module after it.
            i += run - 1;
        }
        svg.Append("</svg>");
        // Base64 of the UTF-8 SVG, so the URL can go straight into an img src without further
        // escaping.
        return "data:image/svg+xml;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(svg.ToString()));
    }
}
