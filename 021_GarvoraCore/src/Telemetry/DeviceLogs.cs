/*
 * Reads the lines appended to a device log file since a saved byte offset, scrubs secrets and
 * phone numbers from each line, and hands them to ErrorTelemetry.EnqueueDeviceLog. A timer from
 * the TimeProvider calls Tick at a fixed interval, but Tick only ships once the configured period
 * has passed, or when forced. All reads and writes of the state go through one lock. The period,
 * offset and last ship time are saved as JSON, so shipping continues after a restart once Resume
 * is called. DeviceLogsLogic holds the file-free steps: joining lines, filtering by time,
 * scrubbing, and sizing lines into crumbs and event parts.
 */
namespace Garvora.Core.Telemetry;

using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garvora.Core.Support;

/// <summary>
/// 기기 로그 파일에서 새 줄을 읽어 정제한 뒤 ErrorTelemetry.EnqueueDeviceLog 로 보낸다.
/// 주기·오프셋·마지막 전송 시각은 device-logs.json 에 남긴다.
/// </summary>
public sealed class DeviceLogs : IDisposable
{
    /// <summary>
    /// The timer wakes every 5 minutes, and Due decides whether the chosen period has passed.
    /// Shipping can therefore lag the period by up to one interval.
    /// </summary>
    public static readonly TimeSpan CollectInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(1);
    /// <summary>
    /// This caps the bytes read per tick at 2 MiB. Any older unread bytes beyond it are skipped,
    /// and the caller is told through cut.
    /// </summary>
    internal const int MaxReadBytes = 2 * 1024 * 1024;

    private readonly ErrorTelemetry _telemetry;
    private readonly string _logPath;
    private readonly string _statePath;
    private readonly TimeProvider _time;
    private readonly Support.ICoreLog _log;
    private ITimer? _timer;
    /// <summary>
    /// The state is an immutable record that is replaced as a whole under _lock and saved after
    /// each change.
    /// </summary>
    private State _state;
    private readonly object _lock = new();

    public DeviceLogs(
        ErrorTelemetry telemetry,
        string logPath, string stateDirectory, TimeProvider? time = null,
        Support.ICoreLog? log = null)
    {
        _telemetry = telemetry;
        _logPath = logPath;
        _statePath = Path.Combine(stateDirectory, "device-logs.json");
        _time = time ?? TimeProvider.System;
        _log = log ?? Support.NullCoreLog.Instance;
        _state = LoadState();
    }

    public int Minutes { get { lock (_lock) return _state.Minutes; } }
    public long LastShipMs { get { lock (_lock) return _state.LastShip; } }

    /// <summary>앱 시작 시 저장된 주기로 타이머를 다시 켠다.</summary>
    public void Resume()
    {
        // StartLocked keeps an existing timer, so calling this twice creates only one timer.
        lock (_lock) { if (_state.Minutes > 0) StartLocked(); }
    }

    /// <summary>화면 스위치 변경. 0 은 끈다.</summary>
    public void Configure(int? minutes)
    {
        try
        {
            // Any value outside the allowed list becomes 0, so an unlisted value such as 30 turns
            // collection off.
            var m = DeviceLogsLogic.SanitizeMinutes(minutes);
            lock (_lock)
            {
                // This returns early only if nothing would change: the period is the same and it
                // is either off or its timer already runs.
                if (_state.Minutes == m && (m == 0 || _timer != null)) return;
                // Turning off resets the whole state, so the next enable reads from the start with
                // the Floor time window. Changing the period keeps the offset.
                _state = m == 0 ? new State() : _state with { Minutes = m };
                SaveState();
                if (m == 0) StopLocked();
                else StartLocked();
            }
        }
        catch (Exception ex) { _log.Debug("device-logs", "configure: " + ex.GetType().Name); }
    }

    /// <summary>주기 작업. force 면 간격을 무시한다.</summary>
    public int Tick(bool force = false)
    {
        try
        {
            lock (_lock)
            {
                var minutes = _state.Minutes;
                if (minutes == 0) return 0;

                var now = _time.GetUtcNow();
                var nowMs = now.ToUnixTimeMilliseconds();
                if (!force && !DeviceLogsLogic.Due(_state.LastShip, nowMs, minutes)) return 0;

                // The length returned is the end of the last complete line that was read, not the
                // file size.
                var text = ReadNew(_state.Offset, out var length, out var cut);
                var lines = DeviceLogsLogic.Lines(text);
                // An offset of zero or beyond the read end means ReadNew started at byte 0, either
                // on a first run or after the file shrank. In that case only recent lines are
                // kept: with a 60-minute period, the last 2 hours.
                if (_state.Offset <= 0 || _state.Offset > length)
                    lines = DeviceLogsLogic.Since(lines, DeviceLogsLogic.Floor(nowMs, minutes));

                // 큐잉하기 전에 정제한다.
                var scrubbed = lines.Select(DeviceLogsLogic.ScrubLine).ToList();

                // 큐에 넣지 못했으면 오프셋을 옮기지 않는다.
                var queued = scrubbed.Count == 0 ? 0 : _telemetry.EnqueueDeviceLog(scrubbed, minutes, cut);
                // The offset and LastShip stay unchanged here, so Due stays true and the same
                // lines are retried on the next wake.
                if (scrubbed.Count > 0 && queued == 0) return 0;

                // An empty read still advances LastShip, so an idle log waits a full period before
                // the next check.
                _state = _state with { Offset = length, LastShip = nowMs };
                SaveState();
                return queued;
            }
        }
        catch (Exception ex) { _log.Debug("device-logs", "tick: " + ex.GetType().Name); return 0; }
    }

    /// <summary>간격을 무시하고 곧바로 보낸다.</summary>
    public int ShipNow() => Tick(force: true);

    public void Dispose()
    {
        lock (_lock) StopLocked();
    }

    /// <summary>
    /// The timer callback calls Tick without force, so the Due check applies to it.
    /// </summary>
    private void StartLocked() =>
        _timer ??= _time.CreateTimer(_ => Tick(), null, FirstDelay, CollectInterval);

    private void StopLocked()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>보낸 오프셋 이후의 새 바이트. 상한을 넘겨 잘라 읽으면 줄 중간에서 시작하므로 첫 줄을 버린다.</summary>
    private string ReadNew(long offset, out long length, out int cut)
    {
        cut = 0;
        length = 0;
        // A missing file gives length 0, which Tick stores as offset 0.
        if (!File.Exists(_logPath)) return "";
        // The sharing flags let the writer keep appending, and let the file be deleted or renamed,
        // while it is being read.
        using var fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        length = fs.Length;
        // An offset past the end means the file was replaced or truncated, so reading starts over
        // at 0.
        var start = offset > 0 && offset <= length ? offset : 0L;
        // For example, with offset 1 MiB and a 4 MiB file, the 3 MiB of new data exceeds the cap,
        // so start becomes 2 MiB and cut becomes 1.
        if (length - start > MaxReadBytes) { start = length - MaxReadBytes; cut = 1; }
        fs.Seek(start, SeekOrigin.Begin);
        var buf = new byte[length - start];
        var got = 0;
        // A read may return fewer bytes than asked for, so this loops until the buffer is full or
        // the stream ends.
        while (got < buf.Length)
        {
            var n = fs.Read(buf, got, buf.Length - got);
            if (n <= 0) break;
            got += n;
        }
        // The offset becomes the end of the last complete line read, so a short read or a line
        // still being written leaves the rest for the next tick.
        var end = got > 0 ? Array.LastIndexOf(buf, (byte)'\n', got - 1) : -1;
        // If there is no newline, end is -1 and got becomes 0. Nothing is consumed, and length
        // stays at start.
        got = end + 1;
        length = start + got;
        var text = Encoding.UTF8.GetString(buf, 0, got);
        // After a cut, start is an arbitrary byte, so the partial first line is dropped.
        if (cut > 0)
        {
            var nl = text.IndexOf('\n');
            if (nl >= 0) text = text[(nl + 1)..];
        }
        return text;
    }

    /// <summary>
    /// Any failure to read or parse the file yields the default state, which has period 0 and so
    /// means off.
    /// </summary>
    private State LoadState()
    {
        try
        {
            if (File.Exists(_statePath))
                return JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath)) ?? new State();
        }
        catch (Exception) { }
        return new State();
    }

    /// <summary>
    /// Failures are only logged, and the in-memory state goes on. After a restart, the older saved
    /// offset may cause lines to be shipped again.
    /// </summary>
    private void SaveState()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            File.WriteAllText(_statePath, JsonSerializer.Serialize(_state));
        }
        catch (Exception ex) { _log.Debug("device-logs", "state: " + ex.GetType().Name); }
    }

    /// <summary>
    /// The default zero values mean off, no offset and never shipped.
    /// </summary>
    internal sealed record State
    {
        [JsonPropertyName("minutes")] public int Minutes { get; init; }
        [JsonPropertyName("offset")] public long Offset { get; init; }
        [JsonPropertyName("last_ship")] public long LastShip { get; init; }
    }
}

/// <summary>기기 로그 수집/전송의 순수 로직 — 파일을 읽지 않는 부분만.</summary>
public static class DeviceLogsLogic
{
    public const string Source = "device-log";
    public const string ErrorName = "DeviceLog";
    public const int MaxShipChars = 256 * 1024;
    public const int MaxParts = 7;
    /// <summary>허용되는 주기(분).</summary>
    public static readonly IReadOnlyList<int> Minutes = [15, 60, 240, 1440];
    private const int MaxLine = 500;
    private const int MaxCrumbs = 40;
    private const int MaxCrumbChars = 900;
    /// <summary>
    /// Each event gets 44 KiB minus the 6 KiB EventOverhead, leaving 38 KiB for crumbs. Each crumb
    /// costs its UTF-8 bytes plus 60.
    /// </summary>
    private const int MaxEventBytes = 44 * 1024;
    private const int CrumbOverhead = 60;
    private const int EventOverhead = 6 * 1024;
    private const long MaxBackMs = 24L * 3600_000;

    public static int SanitizeMinutes(int? v) => v is { } x && Minutes.Contains(x) ? x : 0;

    /// <summary>아직 보낸 적이 없거나, 주기가 지났거나, 시계가 뒤로 갔으면 보낼 때다.</summary>
    public static bool Due(long lastShipMs, long nowMs, int minutes) =>
        minutes > 0 && (lastShipMs <= 0 || nowMs - lastShipMs >= minutes * 60000L || nowMs < lastShipMs);

    /// <summary>오프셋 없이 읽을 때 볼 가장 이른 시각 — 주기의 두 배 전, 많아야 하루 전.</summary>
    public static long Floor(long nowMs, int minutes) => nowMs - Math.Min(MaxBackMs, 2L * minutes * 60000);

    /// <summary>
    /// This matches an ISO-style timestamp, with an optional fraction and zone, followed by a space
    /// at the start of a line. Such a line starts a new entry.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TimePrefix = new(
        @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|[+-]\d{2}:\d{2})? ",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static List<string> Lines(string text)
    {
        var result = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            var l = raw.TrimEnd('\r');
            if (l.Length == 0) continue;
            // A line without the prefix, such as a stack-trace line, is appended to the previous
            // entry with a space. The first line is kept even without a prefix.
            if (result.Count > 0 && !TimePrefix.IsMatch(l)) result[^1] += " " + l.Trim();
            else result.Add(l);
        }
        return result;
    }

    /// <summary>시각이 floor 이전인 줄을 뺀다. 시각이 없는 줄은 남긴다.</summary>
    public static List<string> Since(List<string> lines, long floorMs) =>
        lines.Where(l => TimeOf(l) is not { } t || t >= floorMs).ToList();

    /// <summary>
    /// This returns null when there is no prefix or parsing fails, and Since keeps such lines.
    /// </summary>
    public static long? TimeOf(string line)
    {
        var m = TimePrefix.Match(line);
        return m.Success && DateTimeOffset.TryParse(m.Value.Trim(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t.ToUnixTimeMilliseconds() : null;
    }

    /// <summary>
    /// The header name and separator are kept, and everything to the end of the line is replaced.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Header = new(
        @"\b(proxy-authorization|authorization|www-authenticate|proxy-authenticate|cookie|set-cookie)(\s*:\s*)[^\r\n]*",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// The key, quotes and separator are kept, so "password":"abc" becomes "password":"[redacted]".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex KeyValue = new(
        @"\b(password|passwd|pwd|ha1b?|secret|token|id_?token|refresh_?token|access_?token|api_?key|pin)(""?\s*[=:]\s*""?)([^\s""',;&}<>]+)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex SipUri = new(
        @"\b(sips?|tel):[^\s;>,""']+",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex DeviceNumber = new(
        @"\+?\d[\d\s().-]{5,}\d",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>한 줄에서 시각 접두를 떼고, 나머지의 비밀값·전화번호를 가린 뒤 길이를 자른다.</summary>
    public static string ScrubLine(string raw)
    {
        // The timestamp prefix is split off before scrubbing, because its digits would otherwise
        // be matched by DeviceNumber and lost.
        var m = TimePrefix.Match(raw);
        var pre = m.Success ? m.Value : "";
        var s = m.Success ? raw[m.Length..] : raw;
        s = Header.Replace(s, "$1$2[redacted]");
        s = KeyValue.Replace(s, "$1$2[redacted]");
        s = TelemetryScrub.ScrubString(s);
        s = SipUri.Replace(s, "[phone]");
        s = DeviceNumber.Replace(s, m2 => m2.Value.Count(char.IsAsciiDigit) >= 7 ? "[phone]" : m2.Value);
        // The prefix is put back before the length cut of 500 chars.
        return TelemetryScrub.Cut(pre + s, MaxLine);
    }

    /// <summary>뒤에서부터 MaxShipChars 안에 드는 줄만 남긴다.</summary>
    public static List<string> Tail(IReadOnlyList<string> lines)
    {
        // Each line counts its length plus one for a newline. The walk goes from the newest line
        // back and stops at the first line that overflows, so all older lines are dropped.
        int size = 0;
        var keep = new LinkedList<string>();
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            size += lines[i].Length + 1;
            if (size > MaxShipChars) break;
            keep.AddFirst(lines[i]);
        }
        return [.. keep];
    }

    /// <summary>줄들을 MaxCrumbChars 이하의 조각으로 묶는다. 그보다 긴 줄은 잘라 나눈다.</summary>
    public static List<string> PackCrumbs(IReadOnlyList<string> lines)
    {
        var crumbs = new List<string>();
        var cur = new System.Text.StringBuilder();
        foreach (var raw in lines)
        {
            var l = raw;
            // A 2000-char line becomes crumbs of 900 and 900. The last 200 chars are then packed
            // like a normal line.
            while (l.Length > MaxCrumbChars)
            {
                if (cur.Length > 0) { crumbs.Add(cur.ToString()); cur.Clear(); }
                crumbs.Add(l[..MaxCrumbChars]);
                l = l[MaxCrumbChars..];
            }
            // The +1 accounts for the newline that joins this line to the current crumb.
            if (cur.Length > 0 && cur.Length + 1 + l.Length > MaxCrumbChars) { crumbs.Add(cur.ToString()); cur.Clear(); }
            if (cur.Length > 0) cur.Append('\n');
            cur.Append(l);
        }
        if (cur.Length > 0) crumbs.Add(cur.ToString());
        return crumbs;
    }

    /// <summary>조각을 이벤트 하나의 개수·바이트 상한에 맞게 나누고, 마지막 MaxParts 개만 남긴다.</summary>
    public static List<List<string>> Parts(IReadOnlyList<string> crumbs)
    {
        var parts = new List<List<string>>();
        var cur = new List<string>();
        var bytes = 0;
        foreach (var c in crumbs)
        {
            var cost = Encoding.UTF8.GetByteCount(c) + CrumbOverhead;
            // A new part starts at 40 crumbs or when the byte budget would be exceeded. An empty
            // part always takes the next crumb, even an oversized one.
            if (cur.Count > 0 && (cur.Count >= MaxCrumbs || bytes + cost > MaxEventBytes - EventOverhead))
            { parts.Add(cur); cur = []; bytes = 0; }
            cur.Add(c);
            bytes += cost;
        }
        if (cur.Count > 0) parts.Add(cur);
        // Only the last 7 parts, which hold the newest lines, are kept.
        return parts.Count <= MaxParts ? parts : parts.GetRange(parts.Count - MaxParts, MaxParts);
    }
}
