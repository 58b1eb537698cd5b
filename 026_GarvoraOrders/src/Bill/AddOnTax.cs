using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Orders.Bill;

/// <summary>The optional tax add-on on a bill: one flat, non-inclusive rate over the current subtotal.</summary>
public sealed record AddOnTaxAmount(double Amount, double Base, double Rate, string ApplyTo, string Label)
{
    /// <summary>The breakdown row caption: label plus the rate the way it was entered.</summary>
    public string Caption => (string.IsNullOrWhiteSpace(Label) ? AddOnTax.DefaultLabel : Label) + " " + AddOnTax.RateText(Rate) + "%";

    /// <summary>The order-tax stamp body. Flat and non-inclusive always.</summary>
    public JsonObject Stamp() => new()
    {
        ["rate"] = Rate,
        ["applyTo"] = ApplyTo,
        ["inclusive"] = false,
        ["label"] = string.IsNullOrWhiteSpace(Label) ? AddOnTax.DefaultLabel : Label,
        ["amount"] = Amount,
    };

    /// <summary>The receipt's tax block: one flat non-inclusive line when there is a base.</summary>
    public JsonObject ReceiptBlock()
    {
        // Lines stay empty when Base is zero, which is how an amount built from stamped lines
        // comes out, so the receipt then shows the total with no line.
        JsonArray lines = [];
        if (Base > 0) lines.Add(new JsonObject { ["label"] = string.IsNullOrWhiteSpace(Label) ? AddOnTax.DefaultLabel : Label, ["ratePct"] = Rate, ["base"] = Base, ["amount"] = Amount });
        return new JsonObject { ["total"] = Amount, ["inclusive"] = false, ["lines"] = lines };
    }
}

/// <summary>
/// All amounts are rounded to hundredths whatever the currency, while the base follows the
/// currency's minor units.
/// </summary>
public static class AddOnTax
{
    /// <summary>
    /// Used wherever a blank label would otherwise appear: caption, stamp and receipt line.
    /// </summary>
    public const string DefaultLabel = "Sales tax";

    /// <summary>The amount a tax rule puts on a bill of these figures, or null when there is no rule or it yields nothing.</summary>
    public static AddOnTaxAmount? OfRule(AddOnTaxRule? rule, double subtotal, double discounts, double serviceFee, string currency)
        => rule is null ? null : Compute(rule.Rate, rule.ApplyTo, rule.Label, subtotal, discounts, serviceFee, currency);

    /// <summary>The amount a stamped order already carries: the sum of its stamped lines when it has any, otherwise recomputed from the stamped rate over the bill figures. Null when the stamping tax is inclusive or yields no amount.</summary>
    public static AddOnTaxAmount? OfStamp(OrderTaxStamp? stamp, double subtotal, double discounts, double serviceFee, string currency)
    {
        if (stamp is null) return null;
        // Stamped lines take precedence over the stamp's rate and inclusive flag, so a stamp with
        // lines yields an amount even when inclusive; non-finite line amounts count as zero.
        if (stamp.Lines is { Count: > 0 } lines)
        {
            // The per-line amounts the stamp carries, summed and rounded to hundredths.
            var taxAmount = BillMoney.RoundLong(lines.Sum(l => double.IsFinite(l.Amount ?? 0) ? l.Amount ?? 0 : 0) * 100) / 100d;
            // Written as a negated greater-than so that a NaN sum also returns null.
            if (!(taxAmount > 0)) return null;
            return new(taxAmount, 0, stamp.Rate ?? 0, ApplyToOf(stamp.ApplyTo), stamp.Label?.Trim() ?? "");
        }
        // Already contained in the items; a flat add-on over the post-tax total would double-tax.
        if (stamp.Inclusive == true) return null; // already contained in the items; a flat add-on over the post-tax total would double-tax
        // A missing, non-finite, zero or negative rate gives no add-on.
        if (stamp.Rate is not { } rate || !double.IsFinite(rate) || rate <= 0) return null;
        return Compute(rate, ApplyToOf(stamp.ApplyTo), stamp.Label?.Trim() ?? "", subtotal, discounts, serviceFee, currency);
    }

    /// <summary>Computes the add-on amount, or null when there is nothing to add (no rate, or a non-positive base). The base is built on the integer minor units of BillMoney.</summary>
    public static AddOnTaxAmount? Compute(double rate, string applyTo, string label, double subtotal, double discounts, double serviceFee, string currency)
    {
        if (!double.IsFinite(rate) || rate <= 0) return null;
        var gross = BillMoney.ToMinor(subtotal, currency);
        var discount = BillMoney.ToMinor(Math.Max(0, discounts), currency);
        // The discount is capped at the gross, so the net never goes below zero. Example: gross
        // 1000 minor, discount 1500 gives net 0 and the result is null.
        var net = Math.Max(0L, gross - Math.Min(gross, discount));
        applyTo = ApplyToOf(applyTo);
        // Only the exact value "subtotal_plus_service" adds the service fee, and a negative fee
        // counts as zero. Example: net 2000 plus fee 300 gives base 2300 minor, 23.00 in a
        // two-decimal currency.
        var baseMinor = net + (applyTo == "subtotal_plus_service" ? BillMoney.ToMinor(Math.Max(0, serviceFee), currency) : 0);
        if (baseMinor <= 0) return null;
        var @base = BillMoney.FromMinor(baseMinor, currency);
        // Example: base 23.00 at 8.875 percent gives 2.04125, which rounds to 2.04.
        var amount = TaxAmountMajor(@base, rate);
        return amount > 0 ? new(amount, @base, rate, applyTo, label) : null;
    }

    /// <summary>The tax of a base, base x ratePct / 100, rounded to hundredths.</summary>
    internal static double TaxAmountMajor(double @base, double ratePct) => BillMoney.RoundLong(@base * ratePct / 100 * 100) / 100d;

    /// <summary>A rate in its entered form, trimmed (never an exponent or a binary-drift tail) for the breakdown caption.</summary>
    public static string RateText(double rate) => rate.ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any other value, null included, falls back to "subtotal".
    /// </summary>
    private static string ApplyToOf(string? v) => v == "subtotal_plus_service" ? "subtotal_plus_service" : "subtotal";
}
