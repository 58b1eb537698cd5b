/*
 * Formats numbers and bytes as printer command text using the invariant culture, so no culture's
 * decimal comma or digits reach a command.
 */
using System.Globalization;

namespace Garvora.Print.Driver;

internal static class DriverText
{
    /// <summary>
    /// Whole values print without a decimal point and others with one decimal, so 2.0 gives "2" and
    /// 50.4 gives "50.4".
    /// </summary>
    public static string Mm(double mm) => mm == Math.Floor(mm)
        ? ((long)mm).ToString(CultureInfo.InvariantCulture)
        : mm.ToString("0.0", CultureInfo.InvariantCulture);

    public static string Hex(byte[] bytes) => Convert.ToHexString(bytes);

    public static string I(int v) => v.ToString(CultureInfo.InvariantCulture);
}
