/*
 * Shared money and time formatting for shift slips. Amounts get two invariant-culture decimals and
 * a currency suffix. Times are converted into a named zone, falling back to the machine's local
 * zone.
 */
using System;
using System.Globalization;

namespace Garvora.Pos.Money.Paper;

public static class ShiftPaper
{
    /// <summary>
    /// What a blind shift close prints in place of every amount.
    /// </summary>
    public const string Hidden = "***";

    public static string Money(double n, string currency)
    {
        var rounded = Math.Round(n * 100d, MidpointRounding.AwayFromZero) / 100d;
        // Trim drops the trailing space when the currency is empty, so 1.5 prints as 1.50.
        return $"{rounded.ToString("0.00", CultureInfo.InvariantCulture)} {currency}".Trim();
    }

    public static string Time(DateTimeOffset at, string timeZone)
        => Local(at, timeZone).ToString("HH:mm", CultureInfo.InvariantCulture);

    public static string Day(DateTimeOffset at, string timeZone, CultureInfo culture)
        => Local(at, timeZone).ToString("ddd, d MMMM", culture);

    private static DateTimeOffset Local(DateTimeOffset at, string timeZone)
    {
        TimeZoneInfo zone;
        try
        {
            zone = string.IsNullOrWhiteSpace(timeZone)
                ? TimeZoneInfo.Local
                : TimeZoneInfo.FindSystemTimeZoneById(timeZone);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // A blank id, or one this system cannot find or load, uses the machine's local zone.
            // Any other exception still propagates.
            zone = TimeZoneInfo.Local;
        }
        return TimeZoneInfo.ConvertTime(at, zone);
    }
}
