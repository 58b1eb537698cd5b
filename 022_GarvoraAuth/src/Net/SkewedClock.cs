namespace Garvora.Auth.Net;

using System;
using System.Threading;

// Смещение серверного времени: из заголовка Date ответов и из серверных ISO-меток времени.
public sealed class SkewedClock
{
    private readonly TimeProvider _time;
    private long _offsetMs;   // server - local

    public SkewedClock(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    // Смещение пишется и читается из разных потоков — через Interlocked.
    public long OffsetMs => Interlocked.Read(ref _offsetMs);
    public DateTimeOffset Now => _time.GetUtcNow().AddMilliseconds(OffsetMs);   // источник времени внедряется (TimeProvider)
    public long NowMs => Now.ToUnixTimeMilliseconds();
    public long NowSec => Now.ToUnixTimeSeconds();

    public static readonly TimeSpan Threshold = TimeSpan.FromSeconds(60);

    public void LearnFromDateHeader(string? date)
    {
        if (string.IsNullOrWhiteSpace(date)) return;
        // Format "r" accepts only the RFC 1123 form, such as "Sun, 12 Jul 2026 00:09:51 GMT";
        // anything else is silently ignored.
        if (DateTimeOffset.TryParseExact(date.Trim(), "r", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var server)) Apply(server);
    }

    // Серверное время в ISO-формате: "2026-07-12T03:09:51.730+03:00".
    public void SetFromServerTimeIso(string iso)
    {
        // An offset in the text is honoured; a string without one is taken as UTC.
        if (DateTimeOffset.TryParse(iso.Trim(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var server)) Apply(server);
    }

    private void Apply(DateTimeOffset server)
    {
        // The offset is server minus local: a server 90 s ahead gives +90000 ms, added to local
        // time in Now.
        var raw = (long)(server - _time.GetUtcNow()).TotalMilliseconds;
        // Расхождение в пределах Threshold не учитываем.
        if (Math.Abs(raw) <= Threshold.TotalMilliseconds) return;
        Interlocked.Exchange(ref _offsetMs, raw);
    }
}
