using Garvora.Orders.Bill;

namespace Garvora.Pos.Catalog;

/// <summary>Additive cash discount (NOT a multiplier), clamped ≥ 0.</summary>
public static class DualPricing
{
    /// <summary>Delegates to <see cref="Garvora.Orders.Bill.PayCalc.CashDiscount"/>.</summary>
    public static double CashDiscount(double @base, double percent) =>
        Garvora.Orders.Bill.PayCalc.CashDiscount(@base, percent);

    /// <summary>Only <c>cash</c> gets the discount; every other method keeps the full base total;
    /// a zero/negative discount leaves it unchanged. A cash discount larger than the base clamps
    /// to 0 (never negative).</summary>
    public static double AmountDueFor(string method, double amountDue, double cashDiscount) =>
        method == "cash" && cashDiscount > 0
            ? Math.Max(0, Round2(amountDue - cashDiscount))
            : amountDue;

    /// <summary>Rounds half-up to two decimals: <c>floor(v × 100 + 0.5) ÷ 100</c>.</summary>
    public static double Round2(double v) => (long)Math.Floor(v * 100 + 0.5) / 100d;
}
