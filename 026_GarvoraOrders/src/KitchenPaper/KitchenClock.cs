using System.Globalization;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// How the ticket's print time is rendered: <c>HH:mm</c> in the runtime's local time.
/// <para>
/// Two seams: <see cref="Format"/> is the runtime's local time zone and a locale; <see cref="Now"/> is the
/// process's own clock. Both default to this machine's local time and the system clock, so nothing that
/// does not replace them sees any difference.
/// </para>
/// </summary>
public static class KitchenClock
{
    /// <summary>This instant as <c>HH:mm</c>; the current time when blank, a blank string when it does not parse.</summary>
    public static string HhMm(string iso)
    {
        // Blank input stamps the current time through the Now hook rather than failing.
        if (string.IsNullOrEmpty(iso))
            return Format(Now());
        // Unparseable input gives an empty string, not the current time, so a bad stamp prints
        // blank rather than a wrong time.
        return KitchenTime.TryParseIso(iso, out var t) ? Format(t) : "";
    }
    // Function hooks rather than interfaces: this repo's style for a port nobody wraps a service around.
    public static Func<DateTimeOffset, string> Format { get; set; } = t => t.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
    /// <summary>
    /// Returning UTC is enough because the default Format converts with ToLocalTime. A replaced
    /// Format must do its own zone conversion.
    /// </summary>
    public static Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;
}
