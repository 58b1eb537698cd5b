namespace Garvora.Orders.Logic;

/// <summary>
/// Display formatting for order-line quantities and weights.
/// </summary>
public static class QtyFormat
{
    /// <summary>
    /// Unit quantity: the server canon is a FLOAT,
    /// so fractional-unit services must not truncate to long. Integral
    /// → plain "2"; fractional → shortest decimal (up to three places).
    /// </summary>
    public static string FormatQty(double q)
    {
        // NaN and infinities render as "0" rather than as symbol text.
        if (!double.IsFinite(q)) return "0";
        // The 1e15 bound keeps the long cast exact; larger whole values take the decimal path
        // below.
        if (q == Math.Floor(q) && Math.Abs(q) < 1e15)
            return ((long)q).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Three places and then trailing zeros trimmed: 1.25 gives "1.25", 0.5 gives "0.5";
        // anything finer is rounded at the third place.
        return q.ToString("F3", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
    }

    /// <summary>
    /// A decimal kg quantity with three places and the <c>" kg"</c>
    /// suffix — the single surface every weight read goes through.
    /// </summary>
    public static string FormatWeightQty(double kg)
    {
        // A non-finite weight keeps the fixed three-place shape, so weight columns stay aligned.
        if (!double.IsFinite(kg)) return "0.000 kg";
        // Unlike unit quantities, zeros are kept: 0.5 gives "0.500 kg".
        return kg.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " kg";
    }

    /// <summary>
    /// A line's quantity WITH the line's own unit contract: a weight in kg when
    /// sold by weight, else the prefixed "×N".
    /// </summary>
    public static string FormatLineQty(double q, bool soldByWeight) =>
        soldByWeight ? FormatWeightQty(q) : "×" + FormatQty(q);

    /// <summary>
    /// The suffixed rendering <c>"N×"</c> for readouts that put the sign after the
    /// quantity; weights render as in <see cref="FormatLineQty"/>.
    /// </summary>
    public static string FormatLineQtySuffixed(double q, bool soldByWeight) =>
        soldByWeight ? FormatWeightQty(q) : FormatQty(q) + "×";
}
