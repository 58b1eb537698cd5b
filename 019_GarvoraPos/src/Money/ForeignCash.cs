using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Money;

/// <summary>A settled tender that counts toward the charge in a currency
/// other than the local one. `rate` is local-per-unit, snapshotted at the
/// moment the cash was accepted; `local` is `amount * rate` on that same
/// snapshot — not recomputable later, so never store only one side.</summary>
public sealed record ForeignCashLine(string Currency, double Amount, double Rate, double Local)
{
    public JsonObject ToJson() => new()
    {
        ["currency"] = Currency, ["amount"] = Amount, ["rate"] = Rate, ["local"] = Local,
    };
}

/// <summary>Foreign-cash tender math — kept apart from the screens so every
/// rounding rule has one owner. All amounts here are local till currency:
/// `rate` is how much of this till's currency one unit of the foreign one buys.</summary>
public static class ForeignCash
{
    public const string SettingsKey = "foreignCash";
    public const int Max = 4;
    public const double RateMax = 1_000_000;

    private static readonly Regex CodeRe = new(@"^[A-Z]{3}$");
    private static readonly Regex DateRe = new(@"^\d{4}-\d{2}-\d{2}$");

    /// <summary>Whether foreign notes may be taken at all in a country.
    /// Anything not recognised — free text, an empty country — is "check".</summary>
    public static string CountryRule(string country) => (country ?? "").Trim().ToUpperInvariant() switch
    {
        "RU" or "GE" => "forbidden",
        _ => "check",
    };

    /// <summary>JavaScript-style rounding: halves round up.</summary>
    internal static double JsRound(double v) => Math.Floor(v + 0.5);
    /// <summary>
    /// The tiny nudge lifts a value stored just below a half onto it, so 1.005 gives 1.01 rather
    /// than 1.00.
    /// </summary>
    public static double Round2(double v) => JsRound(v * 100 + (v >= 0 ? 1e-9 : -1e-9)) / 100;
    public static bool ValidRate(double v) => double.IsFinite(v) && v > 0 && v <= RateMax;

    /// <summary>Snaps a rate onto the nearest millionth, so a hand-typed
    /// 0.00045 stored as 0.00045000000000000004 still compares equal to a
    /// clean one.</summary>
    public static double NormalizeRate(double v) => JsRound(v * RateMax) / RateMax;

    /// <summary>Malformed, duplicate or local-currency entries are dropped
    /// rather than failing the whole settings read; at most <see cref="Max"/>
    /// currencies are kept.</summary>
    public static ForeignCashSettings Normalize(JsonNode? raw, string? localCurrency = null)
    {
        if (raw is not JsonObject o) return ForeignCashSettings.Empty;
        var local = (localCurrency ?? "").ToUpperInvariant();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<ForeignCashCurrency>();
        foreach (var n in o["currencies"] as JsonArray ?? new JsonArray())
        {
            if (n is not JsonObject e) continue;
            var code = (PosCustomTenders.Str(e["code"]) ?? "").Trim().ToUpperInvariant();
            // Codes are trimmed and upper-cased before the duplicate check, so " usd" and "USD"
            // count as one and the first occurrence wins.
            if (!CodeRe.IsMatch(code) || code == local || seen.Contains(code)) continue;
            // A rate is accepted as a JSON number or a numeric string, and must be finite,
            // positive and at most RateMax.
            if (Num(e["rate"]) is not { } r || !ValidRate(r)) continue;
            seen.Add(code);
            var rateDate = PosCustomTenders.Str(e["rateDate"]);
            // A date not shaped yyyy-MM-dd is stored as "", which RateStale treats as stale. Any
            // source other than "cb" becomes "manual".
            list.Add(new ForeignCashCurrency(code, NormalizeRate(r),
                rateDate is not null && DateRe.IsMatch(rateDate) ? rateDate : "",
                PosCustomTenders.Str(e["source"]) == "cb" ? "cb" : "manual"));
            // Max counts kept currencies, not scanned entries, so rejected ones don't use up a
            // slot.
            if (list.Count >= Max) break;
        }
        var ack = o["ack"] as JsonObject;
        // Only a JSON true enables the tender; the string "true" does not. The acknowledgement
        // counts only when ack.at is a non-empty string.
        return new(o["enabled"] is JsonValue ej && ej.GetValueKind() == JsonValueKind.True, list,
            ack != null && (PosCustomTenders.Str(ack["at"]) ?? "").Length > 0);
    }

    /// <summary>What the till actually offers — empty until the operator has
    /// switched it on and the country rule isn't a flat no; a "restricted"
    /// country also needs the operator's acknowledgement. The till's own
    /// currency and invalid rates are left out.</summary>
    public static IReadOnlyList<ForeignCashCurrency> Usable(
        ForeignCashSettings s, string country, string localCurrency)
    {
        if (!s.Enabled) return Array.Empty<ForeignCashCurrency>();
        var rule = CountryRule(country);
        if (rule == "forbidden") return Array.Empty<ForeignCashCurrency>();
        if (rule == "restricted" && !s.Acked) return Array.Empty<ForeignCashCurrency>();
        var local = (localCurrency ?? "").ToUpperInvariant();
        var copy = new List<ForeignCashCurrency>();
        // Filtered again here because the stored list may have been normalized without knowing the
        // local currency.
        copy.AddRange(s.Currencies.Where(c => c.Code != local && ValidRate(c.Rate)));
        return copy.AsReadOnly();
    }

    /// <summary>What the customer owes in foreign cash: the local due divided
    /// by the rate, taken to six decimals and then rounded up to the cent, so
    /// the till is never short. Returns 0 when the rate is invalid or nothing
    /// is due.</summary>
    public static double Due(double dueLocal, double rate)
    {
        if (!ValidRate(rate) || !(dueLocal > 0)) return 0;
        // Worked example: due 100 at rate 3 gives 33.333333, which becomes 3333.3333 cents and is
        // raised to 33.34. Rounding to millionths first keeps float noise such as 10.0000001 from
        // adding a cent. The -1e-9 keeps an exact 3334.0000000001 from becoming 3335.
        return Math.Ceiling((JsRound(dueLocal / rate * RateMax) / 10_000.0) - 1e-9) / 100;
    }

    public static double ToLocal(double amount, double rate) => Round2(amount * rate);

    /// <summary>Due, received, its local value, change and shortfall for one
    /// foreign-cash payment, computed together.</summary>
    public static ForeignCashQuote Quote(double dueLocal, double rate, double received)
    {
        var due = Due(dueLocal, rate);
        var amt = double.IsFinite(received) && received > 0 ? Round2(received) : 0;
        var loc = ToLocal(amt, rate);
        // Both sides must cover: the foreign amount against its due, and its local value against
        // the local due.
        var ok = amt + 1e-9 >= due && loc + 1e-9 >= dueLocal;
        // Change is in local currency and shortfall in foreign, never below 0.01. At due 100 and
        // rate 3, 33.34 received leaves 0.02 change and 33 received leaves 0.34 short.
        return new(due, amt, loc, ok ? Math.Max(0, Round2(loc - dueLocal)) : 0, ok ? 0 : Math.Max(0.01, Round2(due - amt)));
    }

    /// <summary>Tap-to-fill amounts: the due rounded up to the next multiple of
    /// a few round denominations, each above the due itself, at most three and
    /// none over five times the due (or 20).</summary>
    public static IReadOnlyList<double> QuickAmounts(double dueForeign)
    {
        if (!(dueForeign > 0)) return Array.Empty<double>();
        var outList = new List<double>();
        // Example: a due of 37 gives a cap of 185 and offers 40, 50 and 100. A due of 3 offers 5,
        // 10 and 20.
        var capLoc = Math.Max(dueForeign * 5, 20);
        foreach (var m in new double[] { 5, 10, 20, 50, 100, 500, 1000 })
        {
            var h = Math.Ceiling(dueForeign / m - 1e-9) * m;
            // The first denomination whose round-up passes the cap ends the scan.
            if (h > capLoc) break;
            if (h > dueForeign + 1e-9 && !outList.Contains(h)) outList.Add(h);
            if (outList.Count >= 3) break;
        }
        return outList;
    }

    /// <summary>A settled foreign-cash line: the amount received, the rate, and
    /// its value in till currency. The rate stays separate so it can be
    /// displayed beside the amount.</summary>
    public static ForeignCashLine Line(string code, double received, double rate)
    {
        // The amount is rounded to the cent before conversion, so the local value matches what
        // Quote showed.
        var amt = Round2(received);
        return new(code, amt, NormalizeRate(rate), ToLocal(amt, rate));
    }

    /// <summary>True when the rate has no date or is dated before today.
    /// `today` is expected in the till's own local clock, not UTC.</summary>
    public static bool RateStale(string? rateDate, string today)
        => string.IsNullOrEmpty(rateDate) || string.CompareOrdinal(rateDate, today) < 0;

    /// <summary>Short date for a rate note on the bill: "DD.MM", or
    /// "DD.MM.YYYY" for another year. `today` is expected in the till's own
    /// local clock, not UTC.</summary>
    public static string ShortDate(string? iso, string today)
    {
        if (string.IsNullOrEmpty(iso)) return "—";
        var p = iso.Split('-');
        if (p.Length != 3) return iso;
        // Only the year prefix is compared. Input that doesn't split into three parts is returned
        // unchanged.
        var same = today.Length >= 4 && p[0] == today[..4];
        return same ? $"{p[2]}.{p[1]}" : $"{p[2]}.{p[1]}.{p[0]}";
    }

    public static string Format(double v, string code)
        => v.ToString("0.00", CultureInfo.InvariantCulture) + " " + code;

    /// <summary>Local-time "yyyy-MM-dd".</summary>
    public static string TodayLocal(DateTime? now = null)
        => (now ?? DateTime.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Reads a JSON number or a numeric-looking string ("0.00045");
    /// anything else is null.</summary>
    internal static double? Num(JsonNode? n) => n is not JsonValue v ? null
        : v.GetValueKind() == JsonValueKind.Number ? v.GetValue<double>()
        : v.GetValueKind() == JsonValueKind.String && double.TryParse(v.GetValue<string>(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
}

/// <summary>Round-up donation math: how much to add to a bill so it reaches
/// the next step, and whether the country allows it.</summary>
public static class PosDonation
{
    public const string SettingsKey = "donationRoundUp";
    public const int FundNameMax = 80;

    /// <summary>Donations are offered everywhere but Russia.</summary>
    public static bool AllowedIn(string country) => (country ?? "").Trim().ToUpperInvariant() != "RU";

    /// <summary>
    /// A step must be a whole number from 2 to 100000; 1 would never add anything.
    /// </summary>
    private static bool ValidStep(double v) => v == Math.Floor(v) && v > 1 && v <= 100000;

    public static DonationSettings Normalize(JsonNode? raw)
    {
        if (raw is not JsonObject o) return DonationSettings.Empty;
        var step = ForeignCash.Num(o["step"]);
        var name = PosCustomTenders.Cut(AsString(o["fundName"]).Trim(), FundNameMax);
        var id = PosCustomTenders.Cut(AsString(o["fundId"]).Trim(), 40);
        // An unnamed fund can never be enabled.
        var enabled = o["enabled"] is JsonValue ej && ej.GetValueKind() == JsonValueKind.True
            && name.Length > 0;
        return new(enabled, id, name,
            step is { } st && ValidStep(st) ? (int)st : DonationSettings.Empty.Step);
    }
    /// <summary>
    /// Non-string values are kept as their JSON text, so a numeric fund id 12 becomes "12".
    /// </summary>
    private static string AsString(JsonNode? n) => n is not JsonValue v ? ""
        : v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>()
        : v.ToJsonString();

    /// <summary>How much to round the bill up: the smallest amount that makes
    /// <paramref name="dueMinor"/> a multiple of <paramref name="step"/>,
    /// zero when it already is or the step is invalid.</summary>
    public static long RoundUpMinor(long dueMinor, int step)
    {
        if (!ValidStep(step) || dueMinor <= 0) return 0;
        long rem = dueMinor % step;
        // Example: 1234 minor units with step 100 leave remainder 34, so 66 is added.
        return rem == 0 ? 0 : step - rem;
    }

    /// <summary>What to charge on top of <paramref name="due"/> to round it up
    /// to the next step: 0 when donations are off, this country doesn't allow
    /// them, or the bill is already an exact multiple.</summary>
    public static double For(double due, DonationSettings s, string country)
    {
        if (!s.Enabled || !AllowedIn(country)) return 0;
        // The bill is converted to minor units first: 12.34 with step 100 adds 0.66.
        return RoundUpMinor((long)ForeignCash.JsRound(due * 100), s.Step) / 100.0;
    }

    public static DonationLine Line(double amount, DonationSettings s)
        => new(ForeignCash.JsRound(amount * 100) / 100,
            string.IsNullOrEmpty(s.FundId) ? null : s.FundId, s.FundName);
}
