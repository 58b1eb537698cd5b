using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Print.Label;
using Garvora.Print.Render;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money.GiftReceipt;

/// <summary>Geschenkbon (Umtausch): non-final print of a sale as a
/// goods-only receipt with no prices — just the options needed to
/// exchange. The QR/barcode carries a check over the receipt id that is
/// re-validated on scan via <see cref="Matches"/>.</summary>
public static class PosGiftReceipt
{
    /// <summary>Prefix of the printed exchange code.</summary>
    public const string CodePrefix = "GR";

    /// <summary>Kind marker in the print job and on the paper.</summary>
    public const string DocKind = "pos.gift-receipt";

    /// <summary>Maximum exchange window in days: 10 years. Bounds the
    /// token without limiting any real policy (forever isn't a policy).</summary>
    public const int MaxDays = 3650;

    // 3-char check: 36^3 space over the alphabet 0-9A-Z.
    // Deterministic FNV-1a over the receipt id.
    public static string CheckOf(string id)
    {
        // FNV-1a 32-bit offset basis and prime. Each UTF-16 char is XORed whole, not byte by byte.
        // The uint multiply wraps, which the hash relies on.
        uint h = 2166136261;
        foreach (char c in id)
        {
            h ^= c;
            h *= 16777619;
        }
        // This reduces the hash to 0..46655, so exactly three base-36 digits follow.
        h %= 36 * 36 * 36;
        Span<char> check = stackalloc char[3];
        // Digits are filled from the right, most significant first. For example, h = 100 gives 100
        // % 36 = 28 ('S') with 2 left, then '2', then '0', so the check is "02S".
        for (int i = 2; i >= 0; i--)
        {
            check[i] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[(int)(h % 36)];
            h /= 36;
        }
        return new string(check);
    }

    /// <summary>A receipt that may be printed as a gift coupon.</summary>
    public static bool Allowed(Receipt? rc)
        => rc != null && rc.Type == "sale"
           && rc.Pending != true && rc.Number > 0
           && !string.IsNullOrEmpty(rc.Id);

    /// <summary>The printed token: "GR-&lt;number&gt;-&lt;check&gt;"; null
    /// when the receipt cannot produce one.</summary>
    public static string? Code(Receipt? rc)
        => Allowed(rc) ? $"{CodePrefix}-{rc!.Number.ToString(System.Globalization.CultureInfo.InvariantCulture)}-{CheckOf(rc.Id!)}" : null;

    /// <summary>Normalizes a raw code (upper, whitespace/dash free) and
    /// parses it into number + check. Null on any malformed input.</summary>
    public static (int Number, string Check)? Parse(string? raw)
    {
        var sb = new System.Text.StringBuilder();
        // Dashes and whitespace are dropped, so "gr-0042-7k1" and "GR 00427K1" both become
        // "GR00427K1". The number and check are then told apart only by position.
        foreach (char c in (raw ?? "").Trim().ToUpperInvariant())
            if (!char.IsWhiteSpace(c) && c != '-') sb.Append(c);
        string text = sb.ToString();
        // Six is the shortest valid text: the two-char prefix, at least one digit, and the
        // three-char check.
        if (text.Length < 6 || !text.StartsWith(CodePrefix, StringComparison.Ordinal)) return null;
        // Strip prefix; the last 3 chars are the check (alnum check
        // allowed here so a malformed check reads as wrong, not absent).
        string num = text[2..^3];
        // The last three chars are always taken as the check. Any extra or missing digit therefore
        // lands in the number, not the check.
        string chk = text[^3..];
        // At most 12 digits keeps the long parse below overflow. Leading zeros pass, so "0042"
        // reads as 42 and still matches receipt 42.
        if (num.Length < 1 || num.Length > 12 || num.Any(c => c < '0' || c > '9')) return null;
        if (!chk.All(c => (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9'))) return null;
        // NumberStyles.None rejects signs and separators. Values above int.MaxValue are refused
        // before the cast to int.
        if (!long.TryParse(num, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out long n) || n <= 0 || n > int.MaxValue)
            return null;
        return ((int)n, chk);
    }

    /// <summary>Validates a code against a receipt: number matches and
    /// the check matches the receipt's own id. Null-free cheap gate
    /// before any availability math runs.</summary>
    public static bool Matches(Receipt? rc, string? raw)
    {
        if (Parse(raw) is not { } p) return false;
        // Parse runs first, so a malformed code returns false without hashing the receipt id.
        return Allowed(rc) && rc!.Number == p.Number && CheckOf(rc.Id!) == p.Check;
    }

    /// <summary>The sale's goods-only lines + how many of each remain
    /// available (original qty clamped by the remaining qty on that line
    /// index). Zero-qty lines are skipped.</summary>
    public static IReadOnlyList<GiftReceiptLine> Lines(Receipt sale, IReadOnlyDictionary<int, double>? remaining)
    {
        var list = new List<GiftReceiptLine>();
        foreach (var it in sale.Items)
        {
            if (it.Qty <= 0) continue;
            // An index missing from remaining counts as fully available. A negative remaining
            // value becomes 0 and the line is skipped. Qty 3 with remaining 1 gives 1, and with
            // remaining 5 gives 3.
            double left = remaining == null
                ? it.Qty
                : System.Math.Min(it.Qty, System.Math.Max(0, remaining.TryGetValue(it.Idx, out var r) ? r : it.Qty));
            if (left <= 0) continue;
            list.Add(new GiftReceiptLine(it.Idx, it.Name, string.IsNullOrEmpty(it.Options) ? null : it.Options, left));
        }
        return list;
    }

    /// <summary>The exchange piece: some goods-only lines and how many of
    /// each are going back. Pure clamp — the merchant's hand picking
    /// "2 of these 3" — independent of price and availability.</summary>
    public static IReadOnlyList<GiftReceiptLine> Pick(IReadOnlyList<GiftReceiptLine> lines, IReadOnlyDictionary<int, double> qtyByIdx)
    {
        var list = new List<GiftReceiptLine>();
        // Lines absent from qtyByIdx keep their full quantity. A pick is floored, clamped to the
        // line's qty and dropped at 0. A pick of 2.7 on a line of 3 gives 2, and a negative pick
        // removes the line.
        list.AddRange(lines
            .Select(l => qtyByIdx.TryGetValue(l.Idx, out var q) ? l with { Qty = System.Math.Min(l.Qty, System.Math.Max(0, System.Math.Floor(q))) } : l)
            .Where(l => l.Qty > 0));
        return list;
    }

    /// <summary>Strictly parses a days-input string to a positive,
    /// bounded whole day count; null when absent/invalid/out of range.</summary>
    public static int? DaysOf(string? text)
    {
        string t = (text ?? "").Trim();
        // NumberStyles.None refuses "+5", "-5" and "1,000". "0" and anything above MaxDays also
        // give null.
        return t.Length > 0
            && int.TryParse(t, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n)
            && n > 0 && n <= MaxDays
            ? n
            : null;
    }

    /// <summary>Calendar exchange deadline: the receipt's issue date plus
    /// <paramref name="days"/> days, as a calendar date (no time of day)
    /// in <paramref name="zone"/> (device zone when null); null when the
    /// issue time or days are missing or out of range.</summary>
    public static DateOnly? ExchangeUntil(string? issuedAt, int? days, TimeZoneInfo? zone = null)
    {
        // This repeats the DaysOf range so that a days value from another source cannot push the
        // date past the bound.
        if (string.IsNullOrWhiteSpace(issuedAt) || days is not (> 0 and <= MaxDays)) return null;
        // A timestamp without an offset is read as UTC, not as device time.
        if (!DateTimeOffset.TryParse(issuedAt,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var at)) return null;
        // The zone is converted before the time is cut, so a sale at 23:30 UTC in a UTC+2 zone
        // counts from the next calendar day.
        var d = TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local).Date;
        return DateOnly.FromDateTime(d).AddDays(days.Value);
    }

    static string Ddmmyyyy(DateOnly d)
        => d.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Whole quantities print with no decimals, as "2". Fractions keep up to three, so 1.5 gives
    /// "1.5" and 0.3333 gives "0.333".
    /// </summary>
    static string QtyText(double q)
        => q % 1 == 0 ? ((long)q).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : q.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The string footer block under the code: the validity
    /// line (only when an exchange deadline applies), the hint, the
    /// printed code (always readable), and the fixed notice; empty
    /// entries are dropped. Shared by <see cref="Document"/> and
    /// <see cref="Html"/> so engine and HTML stay textually one.</summary>
    public static IReadOnlyList<string> FooterLines(GiftReceiptPrintData d, string code, TimeZoneInfo? zone = null)
    {
        var until = ExchangeUntil(d.Receipt.IssuedAt, d.ExchangeDays, zone);
        var list = new List<string>();
        // The validity line appears only when both the issue time and the days give a deadline.
        if (until is { } u) list.Add(d.Labels.ExchangeUntil + ": " + Ddmmyyyy(u));
        list.Add(d.Labels.Hint);
        list.Add(d.Labels.Code + ": " + code);
        list.Add(d.Labels.Notice);
        // An empty label such as Hint or Notice drops its line instead of leaving a blank row.
        return list.Where(s => !string.IsNullOrEmpty(s)).ToList();
    }

    /// <summary>Maps the prepared data to an engine-independent print
    /// document: header (title/number), goods-only lines, the footer
    /// block, and a QR with the exchange code. Null when no document
    /// can be produced (no usable lines or no token).</summary>
    public static PrintDocument? Document(GiftReceiptPrintData d, TimeZoneInfo? zone = null)
    {
        string? code = Code(d.Receipt);
        if (code == null || d.Lines.Count == 0) return null;
        string title = d.Kind == GiftReceiptKind.Exchange ? d.Labels.TitleExchange : d.Labels.TitleGift;
        var parts = new List<string> { title, d.Labels.ReceiptNumber + " " + d.Receipt.Number.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        if (!string.IsNullOrWhiteSpace(d.DateText)) parts.Add(d.Labels.Date + ": " + d.DateText);

        var body = new List<PrintLine>();
        if (!string.IsNullOrWhiteSpace(d.LocationName))
            body.Add(new PrintLine(Text: d.LocationName, Align: "center", Bold: true, Size: 2));
        body.Add(new PrintLine(Text: string.Join("\n", parts), Align: "center"));
        body.Add(new PrintLine(Type: "rule"));
        foreach (var l in d.Lines)
        {
            string name = string.IsNullOrEmpty(l.Options) ? l.Name : l.Name + " (" + l.Options + ")";
            body.Add(new PrintLine(Type: "cols", Left: l.Qty != 1 ? QtyText(l.Qty) + "× " + name : name, Right: ""));
        }
        body.Add(new PrintLine(Type: "feed", Count: 1));
        body.Add(new PrintLine("qr", null, "center", false, null, null, null, null, code, 6, null));
        body.Add(new PrintLine(Text: string.Join("\n", FooterLines(d, code, zone)), Align: "center"));

        return new PrintDocument(Width: d.Width, Lines: body, Cut: true, OpenDrawer: false);
    }

    static string Esc(string s) => System.Net.WebUtility.HtmlEncode(s);

    /// <summary>The Geschenkbon HTML — letterhead-free 80mm-style coupon
    /// page. Includes the linear barcode SVG when
    /// <paramref name="barcodeSvg"/> is provided (production:
    /// <see cref="BarcodeSvg"/>); the printed code stays readable when the
    /// scanner can't decode. Null when the data can't be turned into a
    /// coupon.</summary>
    public static string? Html(GiftReceiptPrintData d, string? barcodeSvg, TimeZoneInfo? zone = null)
    {
        string? code = Code(d.Receipt);
        if (code == null || d.Lines.Count == 0) return null;

        string title = d.Kind == GiftReceiptKind.Exchange ? d.Labels.TitleExchange : d.Labels.TitleGift;
        string num, rows, footer, dateLine;
        num = d.Receipt.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        rows = string.Concat(d.Lines.Select(l =>
        {
            string name = string.IsNullOrEmpty(l.Options) ? Esc(l.Name) : Esc(l.Name) + "<br/><small>" + Esc(l.Options!) + "</small>";
            return $"<tr><td>{name}</td><td class=\"num\">× {QtyText(l.Qty)}</td></tr>";
        }));
        footer = string.Concat(FooterLines(d, code, zone).Select(s => "<div class=\"foot\">" + Esc(s) + "</div>"));
        dateLine = string.IsNullOrWhiteSpace(d.DateText) ? "" : "<br/>" + Esc(d.Labels.Date) + ": " + Esc(d.DateText);

        // Every data string goes through Esc. barcodeSvg is inserted as raw markup; BarcodeSvg
        // escapes the code text it embeds. The page opens the print dialog as soon as it loads.
        return $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{Esc(title)} {num}</title>\n" +
               "<style>\n" +
               "  body { font-family: 'Courier New', monospace; font-size: 12px; width: 280px; margin: 0 auto; padding: 8px; }\n" +
               "  h2 { text-align: center; font-size: 14px; margin: 4px 0; }\n" +
               "  h3 { text-align: center; font-size: 13px; margin: 2px 0 6px; }\n" +
               "  .meta { margin: 6px 0; font-size: 11px; }\n" +
               "  table { width: 100%; border-collapse: collapse; border-top: 1px dashed #000; border-bottom: 1px dashed #000; }\n" +
               "  td { padding: 3px 0; vertical-align: top; }\n" +
               "  td.num { text-align: right; white-space: nowrap; padding-left: 6px; }\n" +
               "  .foot { text-align: center; margin-top: 6px; font-size: 11px; }\n" +
               "  .code { text-align: center; margin-top: 10px; }\n" +
               "  .code svg { max-width: 100%; }\n" +
               "</style></head><body>\n" +
               $"<h2>{Esc(d.LocationName)}</h2>\n" +
               $"<h3>{(d.Kind == GiftReceiptKind.Exchange ? "🔁" : "🎁")} {Esc(title)}</h3>\n" +
               $"<div class=\"meta\">{Esc(d.Labels.ReceiptNumber)} {num}{dateLine}</div>\n" +
               $"<table>{rows}</table>\n{footer}\n" +
               (barcodeSvg != null ? "<div class=\"code\">" + barcodeSvg + "</div>" : "") +
               "\n<script>window.onload = function(){ window.print(); }</script>\n" +
               "</body></html>";
    }

    /// <summary>Code-128 barcode of the coupon code as an inline SVG
    /// (<see cref="Garvora.Print.Render.Barcodes"/>). Null for unsupported
    /// codes — the coupon then falls back to the printed code only.</summary>
    public static string? BarcodeSvg(string code)
    {
        // Null is returned when the code cannot be encoded as Code 128, and the coupon then shows
        // only the readable code.
        var b = Barcodes.Linear(code, Symbology.Code128);
        if (b == null) return null;
        const int h = 54;
        // Each module is 2 px wide, with a 10 px margin on each side. A width of 90 gives 200 px.
        int w = b.Width * 2 + 20;
        var sb = new System.Text.StringBuilder();
        sb.Append(System.FormattableString.Invariant($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{w}\" height=\"{h}\" viewBox=\"0 0 {w} {h}\">"));
        sb.Append(System.FormattableString.Invariant($"<rect width=\"{w}\" height=\"{h}\" fill=\"#fff\"/>"));
        // Bars are 40 px tall. The bottom 14 px of the 54 px height hold the code text, whose
        // baseline sits at 52.
        for (int i = 0; i < b.Modules.Length; i++)
            if (b.Modules[i])
                sb.Append(System.FormattableString.Invariant($"<rect x=\"{10 + i * 2}\" y=\"0\" width=\"{2}\" height=\"{40}\"/>"));
        sb.Append(System.FormattableString.Invariant($"<text x=\"{w / 2}\" y=\"{h - 2}\" font-family=\"monospace\" font-size=\"12\" text-anchor=\"middle\">{Esc(code)}</text>"));
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>Sync settings of the Geschenkbon: reads the kind + days window the
    /// settings sheet persists, null/unknown/out-of-range values falling
    /// back to gift + unrestricted. Kind is "exchange" or gift, days are
    /// floored and kept only within [1, MaxDays].</summary>
    public static GiftReceiptPrefs PrefsOf(JsonNode? node)
    {
        const double maxDays = MaxDays;
        if (node is not JsonObject obj) return GiftReceiptPrefs.Default;
        var kindNode = obj["kind"] as JsonValue;
        // Only the exact lowercase word "exchange" selects Exchange. Anything else, including a
        // missing or non-string value, means Gift.
        var kind = kindNode is not null && kindNode.TryGetValue<string>(out var k) && k == "exchange"
            ? GiftReceiptKind.Exchange
            : GiftReceiptKind.Gift;
        static int? DaysOf(JsonNode? v, double max)
        {
            // JSON numbers are read as double, so 7.9 is accepted and floored. Non-finite values
            // are refused before the int cast.
            if (v is not JsonValue jv || !jv.TryGetValue<double>(out var d) || !double.IsFinite(d)) return null;
            var n = System.Math.Floor(d);
            // After flooring, 0.5 becomes 0 and yields null, meaning unrestricted. The cast cannot
            // overflow because n ≤ MaxDays.
            return !(n > 0 && n <= max) ? null : (int)n;
        }
        return new GiftReceiptPrefs(kind, DaysOf(obj["exchangeDays"], maxDays));
    }

    /// <summary>Always-sent shape of the Geschenkbon settings entry: kind
    /// word + days or null (unrestricted), even for gift where days are
    /// unused — so a stale window never survives a kind switch.</summary>
    public static JsonObject PrefsJson(GiftReceiptPrefs p) => new()
    {
        ["kind"] = p.Kind == GiftReceiptKind.Exchange ? "exchange" : "gift",
        ["exchangeDays"] = p.ExchangeDays is int d ? JsonValue.Create(d) : null,
    };

    /// <summary>Op id for the gift-exchange op: "gift_&lt;id&gt;_&lt;ts&gt;".</summary>
    public static string NewOpId(string receiptId, long? nowMs = null)
        => $"gift_{receiptId}_{nowMs ?? System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
}

/// <summary>Command spec for the Geschenkbon (Umtausch): one rule that
/// offers the coupon command when the Geschenkbon command fact is on and a
/// sale is taking; the command is enabled only when a location is
/// selected.</summary>
public static class PosGiftReceiptCommand
{
    /// <summary>Reserved command item id.</summary>
    public const string Id = "giftReceipt";

    /// <summary>Catalog fact: the Geschenkbon command store says on.</summary>
    public static class Facts
    {
        /// <summary>
        /// The rule below reads this fact together with Taking. It returns null, so the command is
        /// not offered, unless both hold.
        /// </summary>
        public const string On = "giftReceipt.on";
    }

    /// <summary>On Take: offer the Geschenkbon command, enabled when a
    /// location is selected.</summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } = new[]
    {
        new PosCommandRule(Id, static c =>
            c.Has(Facts.On) && c.Taking ? new PosCommandState(Id, c.HasLocation) : null),
    };
}
