using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money.Membership;

/// <summary>Prodaja članarina na POS-u. Kontrakt: /admin/commerce/memberships.</summary>
public static class PosMembershipSale
{
    /// <summary>Komanda u katalogu.</summary>
    public const string CommandId = "membershipSale";

    /// <summary>Prefiks <c>operationId</c> prodaje članarine.</summary>
    public const string SaleKey = "mbs_";

    /// <summary>Prefiks <c>operationId</c> kretanja blagajne za prodaju članarine.</summary>
    public const string MovementKey = "mv_mbs_";

    public const string OperationPrefix = "mbsale";

    /// <summary>
    /// Example: membership "42" gives "mbs_42", and MovementOpId gives "mv_mbs_42".
    /// </summary>
    public static string OpId(string membershipId) => SaleKey + membershipId;

    public static string MovementOpId(string membershipId) => MovementKey + membershipId;

    /// <summary>Planovi koji se mogu prodati: aktivni, s cijenom, vrste visits/balance, u zadanoj valuti (ili bez valute).</summary>
    public static IReadOnlyList<MembershipPlan> Sellable(IEnumerable<MembershipPlan> plans, string currency)
    {
        // An empty currency turns off the currency filter. Plans with no currency always pass. The
        // comparison trims both sides and ignores case.
        string cur = (currency ?? "").Trim().ToUpperInvariant();
        return (plans ?? [])
            .Where(p => p is { Active: true, PriceMinor: > 0, Kind: "visits" or "balance" }
                        && (cur.Length == 0 || string.IsNullOrWhiteSpace(p.Currency) || p.Currency.Trim().ToUpperInvariant() == cur))
            .ToList();
    }

    /// <summary>Podjela plaćanja. Null = nevažeći iznos ili nevažeća kombinacija.</summary>
    public static MembershipSaleSplit? Split(MembershipSaleTender tender, long totalMinor) => tender.Kind switch
    {
        _ when totalMinor <= 0 => null,
        "cash" => new MembershipSaleSplit(totalMinor, 0),
        "card" => new MembershipSaleSplit(0, totalMinor),
        "split" when tender.CashMinor > 0 && tender.CashMinor < totalMinor => new MembershipSaleSplit(tender.CashMinor, totalMinor - tender.CashMinor),
        _ => null,
    };

    /// <summary>Popust u postotku: (planPrice - cijena)/planPrice*100; 0 ako nema popusta.</summary>
    public static double DiscountPercent(long planPriceMinor, long priceMinor)
    {
        // A non-positive plan price, or a price at or above it, means no discount. A negative
        // price is clamped to 0, so the result is at most 100. Example: plan 1000, price 750 gives
        // 25.
        if (planPriceMinor <= 0 || priceMinor >= planPriceMinor) return 0;
        return (planPriceMinor - Math.Max(0, priceMinor)) / (double)planPriceMinor * 100.0;
    }

    /// <summary>Postotak za crtu: jedna decimala, bez nule iza zareza.</summary>
    public static string PercentLabel(double pct) =>
        (Math.Round(pct * 10, MidpointRounding.AwayFromZero) / 10).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>Iznos u major jedinicama, zaokružen na dvije decimale.</summary>
    public static double Major(long minor) => Math.Round(minor / 100.0, 2, MidpointRounding.AwayFromZero);

    /// <summary>Plaćanja za fiskalni račun: gotovina i/ili kartica.</summary>
    public static IReadOnlyList<(string Method, long Minor)> FiscalPayments(MembershipSaleSplit split)
    {
        // Zero parts are left out, so a valid split yields one or two entries.
        var list = new List<(string, long)>();
        if (split.CashMinor > 0) list.Add(("cash", split.CashMinor));
        if (split.CardMinor > 0) list.Add(("card", split.CardMinor));
        return list;
    }

    /// <summary>Medij i iznosi za <see cref="ReceiptData"/>.</summary>
    public static (double Total, ReceiptPayMethod Method, IReadOnlyList<(string Label, double Amount)> Payments, double? Paid, double? Change)
        ReceiptMoney(MembershipSaleSplit split)
    {
        double total = Major(split.TotalMinor);
        // Cash only reports the total as paid with zero change. Card only reports neither.
        if (split.CardMinor == 0) return (total, ReceiptPayMethod.Cash, [], total, 0d);
        if (split.CashMinor == 0) return (total, ReceiptPayMethod.Card, [], null, null);
        return (total, ReceiptPayMethod.Other, [("cash", Major(split.CashMinor)), ("card", Major(split.CardMinor))], null, null);
    }

    /// <summary>Ime reda u prodaji: "prefiks: ime plana", ili samo prefiks ako plan nema ime.</summary>
    public static string LineName(string prefix, string planName)
    {
        string n = (planName ?? "").Trim();
        return n.Length > 0 ? prefix + ": " + n : prefix;
    }

    /// <summary>Otisak zahtjeva prodaje.</summary>
    public static string Fingerprint(MembershipSaleDraft d)
    {
        // Name and phone are trimmed, so extra whitespace does not change the fingerprint.
        var parts = new[] { "mb", d.PlanId, d.PriceMinor.ToString(CultureInfo.InvariantCulture), d.Tender.Json(), (d.CustomerName ?? "").Trim(), (d.CustomerPhone ?? "").Trim() };
        return string.Join("|", parts);
    }

    public static string PlanMeta(PosMembershipSaleTexts t, MembershipPlan p, Func<double, string> money)
    {
        var bits = new List<string>();
        if (p.Kind == "visits" && p.VisitsTotal is > 0)
            bits.Add(t.Visits.Replace("{n}", p.VisitsTotal.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));
        if (p.Kind == "balance")
            bits.Add(t.Balance.Replace("{amount}", money(Major(p.GrantBalanceMinor is > 0 ? p.GrantBalanceMinor.Value : p.PriceMinor)), StringComparison.Ordinal));
        if (p.ValidityDays is > 0)
            bits.Add(t.Validity.Replace("{n}", p.ValidityDays.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));
        // Empty when no part applies.
        return string.Join(" · ", bits);
    }

    /// <summary>"10,50" → 1050. Zarez i točka su decimalni separator; razmaci se uklanjaju.</summary>
    public static long? ParseMinor(string text)
    {
        // Normal and no-break spaces are removed, and a comma becomes a dot. So "1.234,50" turns
        // into "1.234.50", which fails to parse and gives null. Zero and negative results are
        // returned as they are.
        string s = (text ?? "").Replace(" ", "").Replace("\u00A0", "").Replace(',', '.').Trim();
        return s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && double.IsFinite(v)
            ? (long)Math.Round(v * 100, MidpointRounding.AwayFromZero)
            : null;
    }

    /// <summary>
    /// A guest needs at least a name or a phone.
    /// </summary>
    public static bool GuestOk(string name, string e164) => !string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(e164);

    /// <summary>E.164: "+" + 8–15 znamenki. Broj mora počinjati s "+" ili "00"; ostali znakovi se zanemaruju. Inače null.</summary>
    public static string? PhoneE164(string text)
    {
        string s = (text ?? "").Trim();
        if (s.Length == 0) return null;
        // Digits are collected before the prefix is checked. A leading "00" then drops its two
        // zeros, so "00385 91 123 4567" gives "+385911234567".
        string digits = new(s.Where(char.IsAsciiDigit).ToArray());
        if (s.StartsWith("00", StringComparison.Ordinal)) digits = digits[2..];
        else if (!s.StartsWith('+')) return null;
        // The 8 to 15 digit limit is counted after any "00" is removed.
        int n = digits.Length;
        return n is >= 8 and <= 15 ? "+" + digits : null;
    }
}
