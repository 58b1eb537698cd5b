/*
 * Turns an amount due into quick cash choices, parses typed cash input, and works out the amount
 * received, the change and whether it covers the bill.
 */
using System.Globalization;
using Garvora.Orders.Bill;


namespace Garvora.Orders.Pay;








public static class CashTender
{

    private static readonly double[] Steps = { 5, 10, 50, 100, 500 };
    private const int MaxRounded = 4;


    public static IReadOnlyList<double> QuickOptions(double due)
    {
        if (!double.IsFinite(due) || due <= 0) return Array.Empty<double>();

        double baseAmt = BillMoney.RoundLong(due * 100.0) / 100.0;
        var options = new List<double> { baseAmt };
        foreach (double s in Steps)
        {
            // Rounds up to the next multiple of the step. The 1e-9 nudge keeps an exact multiple
            // where it is, so a due of 23.40 gives 25, 30, 50, 100 and 500.
            double next = BillMoney.RoundLong(Math.Ceiling((baseAmt - 1e-9) / s) * s * 100.0) / 100.0;
            if (next <= baseAmt + 1e-9) continue;
            if (options.All(o => Math.Abs(o - next) >= 1e-9)) options.Add(next);
        }
        // Keeps the exact amount plus up to four rounded choices, so 500 is dropped in that
        // example.
        return options.Take(MaxRounded + 1).ToList();
    }



    public static double? Parse(string? text)
    {
        // A comma is read as a decimal point, so "12,5" becomes 12.5. Negatives, NaN and
        // infinities give null.
        string trimmed = (text ?? "").Trim().Replace(',', '.');
        if (trimmed.Length == 0) return null;
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
               && double.IsFinite(n) && n >= 0
            ? n
            : null;
    }

    public sealed record Result(double Received, double Change, bool Enough);


    public static Result Resolve(string? text, double due) => Resolve(Parse(text), due);

    public static Result Resolve(double? received, double due)
    {
        due = BillMoney.Round2(Math.Max(0, due));
        // Missing or invalid input counts as an exact payment, giving zero change and Enough true.
        double got = received is { } r && double.IsFinite(r) && r >= 0 ? BillMoney.Round2(r) : due;
        return new Result(got, BillMoney.Round2(Math.Max(0, got - due)), got + 1e-9 >= due);
    }


    public static string PlainAmount(double v)
        => v == Math.Floor(v)
            ? ((long)v).ToString(CultureInfo.InvariantCulture)
            : BillMoney.Round2(v).ToString(CultureInfo.InvariantCulture);
}
