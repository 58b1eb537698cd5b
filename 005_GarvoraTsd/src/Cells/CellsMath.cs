using System.Globalization;

namespace Garvora.Tsd.Cells;

/// <summary>
/// Количества режимов размещения и перемещения: округление до шести знаков,
/// вывод через <see cref="CellsMath.FmtQty"/> — без хвостовых нулей.
/// </summary>
public static class CellsMath
{
    /// <summary>
    /// Плавающая точка на границах лимита и остатка: добавили выбранное —
    /// total на eps больше остатка/лимита, блок был бы ложным.
    /// </summary>
    public const double Eps = 1e-9;

    /// <summary>
    /// Rounds half up to six decimals, for example 2.0000004 becomes 2 and 1.0000005 becomes
    /// 1.000001.
    /// </summary>
    public static double Round6(double v) => Math.Floor(v * 1_000_000 + 0.5) / 1_000_000;

    /// <summary>Ровное 5 без «5.000»: шесть знаков режет float-хвост, вывод — до трёх знаков без хвостовых нулей.</summary>
    public static string FmtQty(double v)
    {
        var r = Round6(v);
        // A whole number within Eps prints with no decimals: 4.9999999999 prints as "5".
        var n = (long)Math.Floor(r + 0.5);
        if (Math.Abs(r - n) < Eps)
            return n.ToString(CultureInfo.InvariantCulture);
        // Other values use at most three decimals with trailing zeros cut: 1.25 becomes "1.250",
        // which prints as "1.25".
        return r.ToString("0.000", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
    }
}
