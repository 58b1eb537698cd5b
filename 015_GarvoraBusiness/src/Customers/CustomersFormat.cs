using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Business.Customers;

/// <summary>Caption and the last-order line. Operator-facing strings come in by parameter, so the client owns its copy.</summary>
public sealed record CustomersLabels(
    string Orders, string Spent, string Cancelled,
    string LastOrder);

/// <summary>Stateless presentation: counts and spend on one line, a labelled date, the coin. No state, no localizer — the caller passes labels and, optionally, a zone.</summary>
public static partial class CustomersFormat
{
    public static string Stats(CustomerEntry e, CustomersLabels l)
    {
        string line = $"{e.CompletedCount} {l.Orders}";
        // Spend and cancellations are appended only when above zero, so a customer with neither
        // shows just the completed count.
        if (e.LifetimeSpent > 0) line += " · " + l.Spent + " " + Money(e.LifetimeSpent);
        if (e.CancelledCount > 0) line += $" · {e.CancelledCount} {l.Cancelled}";
        return line;
    }

    /// <summary>
    /// A null last-order date gives no line at all rather than an empty label.
    /// </summary>
    public static string? LastOrder(CustomerEntry e, CustomersLabels l, TimeZoneInfo? zone = null) => e.LastOrderAt is { } raw ? l.LastOrder + ": " + ShortDate(raw, zone) : null;

    /// <summary>
    /// Russian grouping and decimal comma, so 12345.5 prints as "12 345,50" with a non-breaking
    /// space between groups.
    /// </summary>
    public static string Money(double v) => v.ToString("#,##0.00", Ru);
    /// <summary>
    /// A string the pattern rejects, or one it accepts but cannot parse, is returned unchanged; a
    /// parsed instant is shifted into the zone, local by default, before its date is taken.
    /// </summary>
    public static string ShortDate(string raw, TimeZoneInfo? zone = null) =>
        IsoInstant().IsMatch(raw)
            ? DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? TimeZoneInfo.ConvertTime(d, zone ?? TimeZoneInfo.Local).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
                : raw
            : raw;

    /// <summary>Zoned or Z only; a bare wall time is skipped before offsets are read.</summary>
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(:\d{2}(\.\d+)?)?(Z|[+-]\d{2}:?\d{2})$")]
    private static partial Regex IsoInstant();

    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
}
