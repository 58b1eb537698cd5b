/*
 * Keeps one process-wide diagnostics journal: while a DiagRing is installed, Log, Line, Api, Op
 * and UiLag feed it, and a one-shot timer pushes a metric sample into it after each period. Enable
 * installs the ring, the process sampler and the timer once, under the lock on Gauges. Reset
 * undoes all of that, so Enable can run again. The ring is copied to a local before use, and
 * exceptions from the ring, the sampler, the UI stats and the gauges are caught, so a disabled or
 * failing journal does not reach the caller. CategoryOf and LevelOf turn CoreLogLevel-style
 * categories and levels into journal strings.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Garvora.Core.Support;

namespace Garvora.Core.SupportDiag;

/// <summary>
/// Глобальный журнал + метрики процесса. Точки входа — <see cref="Op"/>,
/// <see cref="Api"/>, DiagJournalLog и <see cref="UiLag"/>.
/// Доступ к кольцу, таймеру метрик и сэмплеру процесса меняется под
/// замком на <c>Gauges</c>.</summary>
public static class DiagJournal
{
    /// <summary>
    /// Volatile, so readers outside the lock see the ring set by Enable and cleared by Reset; null
    /// means the journal is off.
    /// </summary>
    private static volatile DiagRing? _ring;
    /// <summary>
    /// Created with an infinite period, so it fires once per arming; MetricsTick re-arms it after
    /// each tick.
    /// </summary>
    private static ITimer? _metricsTimer;
    private static DiagProcessSampler? _process;
    /// <summary>
    /// Also serves as the lock object for Enable, Reset and timer re-arming; registering an
    /// existing name replaces its reader.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Func<double?>> Gauges = new(StringComparer.Ordinal);

    /// <summary>Журнал включён, пока есть кольцо.</summary>
    public static bool Enabled => _ring is not null;

    internal static DiagUiStats? Ui => _ui;
    /// <summary>
    /// Starts non-null and Reset swaps in a fresh instance rather than null, which is what the
    /// null-forgiving uses in Op and UiLag rely on.
    /// </summary>
    private static DiagUiStats? _ui = new();
    /// <summary>
    /// Captured at type initialization, so uptimeSec counts from first use of the class, not from
    /// Enable.
    /// </summary>
    private static readonly long StartedAt = Stopwatch.GetTimestamp();

    /// <summary>Включить журнал + тик метрик. Идемпотентно. Диагностика не
    /// валит процесс.</summary>
    public static void Enable(DiagRing? ring = null, bool metrics = true,
        TimeProvider? time = null, IDiagProcessSource? process = null)
    {
        lock (Gauges)
        {
            // A second call returns here and keeps the existing ring, sampler and timer.
            if (_ring is not null) return;
            // The time provider reaches the ring only when no ring is passed in; a supplied ring
            // keeps its own clock.
            _ring = ring ?? new DiagRing(time: time);
            _process = new DiagProcessSampler(process ?? DiagProcessSource.Instance, time, 60);
            // A failing Prime does not abort Enable.
            try { _process.Prime(); } catch (Exception) { /* первый сэмпл запишется позже */ }
            // With metrics false no timer exists, MetricsTick finds none to re-arm, and samples
            // are written only by direct SampleMetrics calls.
            if (metrics) _metricsTimer = (time ?? TimeProvider.System).CreateTimer(
                _ => MetricsTick(), null, MetricsPeriod, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Интервал тика метрик.</summary>
    private static TimeSpan MetricsPeriod => TimeSpan.FromSeconds(60);

    /// <summary>Тик метрик; если с прошлого сэмпла прошло меньше 30 с, он
    /// пропускается. Change — в finally, иначе исключение остановит таймер.</summary>
    internal static void MetricsTick()
    {
        try
        {
            // The pattern is true when the sampler or its result is null, or when the result is 30
            // or more; for example 12 seconds skips the sample, 45 takes one.
            if (_process?.SinceLastSec() is not (< 30)) SampleMetrics();
        }
        finally
        {
            // Re-arming under the lock keeps it from racing Reset; if Reset disposed the timer
            // first, Change throws ObjectDisposedException, which is caught.
            lock (Gauges)
                try { _metricsTimer?.Change(MetricsPeriod, Timeout.InfiniteTimeSpan); }
                catch (ObjectDisposedException) { /* таймер уже остановлен Reset() */ }
        }
    }

    /// <summary>После сна системы — пересчитать базу сэмплера процесса.</summary>
    public static void NotifySleep()
    {
        // Runs without the lock and is a no-op when no sampler exists.
        try { _process?.Rebase(); }
        catch (Exception) { }
    }

    /// <summary>Задержка UI-потока; крупная задержка пишется в журнал как
    /// предупреждение. Исключения не выходят наружу.</summary>
    public static void UiLag(double ms)
    {
        // Returns before touching the UI stats while the journal is off, so lags are not
        // accumulated then.
        if (_ring is null) return;
        try
        {
            // Lag's true result marks the delay as a stall, logged as a "ui" warning with ms
            // rounded to a whole number.
            if (_ui!.Lag(ms))
                Warn("ui", "ui stall", new Dictionary<string, object?>
                { ["ms"] = Math.Round(ms) });
        }
        catch (Exception) { /* диагностика не рушит UI-таймер */ }
    }

    /// <summary>Длительность UI-операции. Диагностика не рушит UI-поток.</summary>
    public static void Op(string name, double ms)
    {
        if (_ring is null) return;
        try { _ui!.Op(name, ms); }
        catch (Exception) { }
    }

    /// <summary>
    /// Disposes the timer, drops the ring and sampler, replaces the UI stats and clears gauges,
    /// leaving the journal disabled and ready for a fresh Enable.
    /// </summary>
    internal static void Reset()
    {
        lock (Gauges)
        {
            _metricsTimer?.Dispose();
            _metricsTimer = null;
            _ring = null;
            _process = null;
            _ui = new();
            Gauges.Clear();
        }
    }

    /// <summary>Событие журнала.</summary>
    public static void Log(string cat, string lvl, string msg,
        IEnumerable<KeyValuePair<string, object?>>? data = null)
    {
        // Reading the field once keeps a concurrent Reset from turning the checked ring into null
        // between check and call.
        var ring = _ring;
        if (ring is null) return;
        try { ring.Log(cat, lvl, msg, data); }
        catch (Exception) { /* диагностика не рушит процесс */ }
    }

    /// <summary>
    /// Info, Warn and Error only fix the level string passed to Log.
    /// </summary>
    public static void Info(string cat, string msg, IEnumerable<KeyValuePair<string, object?>>? data = null)
        => Log(cat, "info", msg, data);

    public static void Warn(string cat, string msg, IEnumerable<KeyValuePair<string, object?>>? data = null)
        => Log(cat, "warn", msg, data);

    public static void Error(string cat, string msg, IEnumerable<KeyValuePair<string, object?>>? data = null)
        => Log(cat, "error", msg, data);

    /// <summary>Строка лога без категории.</summary>
    public static void Line(string text)
    {
        var ring = _ring;
        if (ring is null) return;
        try { ring.Line(text); }
        catch (Exception) { }
    }

    /// <summary>Регистрирует gauge; опрашивается на каждом тике метрик.</summary>
    public static void Gauge(string name, Func<double?> read) => Gauges[name] = read;

    /// <summary>Тик метрик: память, uptime, счётчики процесса, UI и все
    /// gauges.</summary>
    public static void SampleMetrics()
    {
        // Local copy for the same reason as in Log; a null ring means nothing is sampled.
        var ring = _ring;
        if (ring is null) return;
        try
        {
            // GetTotalMemory(false) does not force a collection; uptime is rounded to whole
            // seconds.
            var sample = new Dictionary<string, double>(StringComparer.Ordinal)
            {
                ["mem"] = GC.GetTotalMemory(false),
                ["uptimeSec"] = Math.Round(Stopwatch.GetElapsedTime(StartedAt).TotalSeconds),
            };
            // If Fill throws, the sample still carries mem and uptimeSec.
            try { _process?.Fill(sample); }
            catch (Exception) { /* процесс не дал счётчиков */ }
            // Counted here only when the sampler did not supply threads.
            if (!sample.ContainsKey("threads")) sample["threads"] = ThreadCount();
            try { _ui?.Drain(sample); }
            catch (Exception) { }
            // Each gauge is read in its own try, so a throwing gauge loses only its own value; a
            // gauge named like a built-in key overwrites it.
            foreach (var (key, read) in Gauges)
            {
                double? value;
                try { value = read(); }
                catch (Exception) { value = null; }
                // Null results are left out rather than written as zero.
                if (value is { } numeric) sample[key] = numeric;
            }
            // The ring adds its own "t" timestamp and drops non-finite values.
            ring.Metric(sample);
        }
        catch (Exception) { /* диагностика не рушит процесс */ }
    }

    /// <summary>
    /// Returns 0 when the count cannot be read.
    /// </summary>
    private static double ThreadCount()
    {
        try { return Process.GetCurrentProcess().Threads.Count; }
        catch (Exception) { return 0; }
    }

    /// <summary>Снимок кольца; пустой, если журнал выключен.</summary>
    public static DiagSnapshot Snapshot() => _ring?.Snapshot() ?? DiagSnapshot.Empty;

    /// <summary>Событие API-запроса: метод, путь без query, статус, время и
    /// код ошибки.</summary>
    public static void Api(string method, string url, int status, long? ms = null, string? code = null)
    {
        string path = PathOf(url);
        // Status 0 is a warning, 500 and up an error, 400–499 a warning, anything else info; for
        // example 404 gives "warn", 201 gives "info".
        string lvl = status == 0
            ? "warn"
            : status >= 500 ? "error" : status >= 400 ? "warn" : "info";
        var data = new Dictionary<string, object?>
        {
            ["method"] = method,
            ["path"] = path,
            ["status"] = status,
        };
        // ms and code are added only when given, so absent values do not appear as null entries.
        if (ms is not null) data["ms"] = ms;
        if (code is not null) data["code"] = code;
        Log("api", lvl, $"{method} {path} {status}", data);
    }

    /// <summary>Путь URL без схемы, хоста, query и фрагмента.</summary>
    public static string PathOf(string url)
    {
        string path = url;
        // Query and fragment are cut first, so a "://" inside the query is never taken for the
        // scheme.
        int cut = path.IndexOfAny(['#', '?']);
        if (cut >= 0) path = path[..cut];
        int scheme = path.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            int slash = path.IndexOf('/', scheme + 3);
            path = slash < 0 ? "/" : path[slash..];
        }
        // The path is capped at 200 characters; relative URLs such as "/api?x" keep only the cut
        // at '?'.
        return DiagScrub.Cut(path, 200);
    }

    /// <summary>Категория лога → категория журнала.</summary>
    public static string CategoryOf(string? logCategory,
        global::Garvora.Core.Support.CoreLogLevel level = global::Garvora.Core.Support.CoreLogLevel.Info)
    {
        // Null becomes an empty string; matching below is on the trimmed, lower-cased text.
        string category = (logCategory ?? "").Trim().ToLowerInvariant();
        // Names that are already journal categories pass through unchanged.
        if (DiagContract.JournalCategories.Contains(category)) return category;
        // Arms are tried top to bottom and the first substring hit wins; for example
        // "display-sync" reaches the "sync" arm before "device" and maps to "sync".
        string? mapped = category switch
        {
            _ when category.Contains("bridge", StringComparison.Ordinal) => "bridge",
            _ when category.Contains("lan", StringComparison.Ordinal) || category.Contains("peer", StringComparison.Ordinal) => "lan",
            _ when category.Contains("fiscal", StringComparison.Ordinal) || category.Contains("kkt", StringComparison.Ordinal) => "fiscal",
            _ when category.Contains("print", StringComparison.Ordinal) ||
                   category.Contains("receipt", StringComparison.Ordinal) ||
                   category.Contains("precheck", StringComparison.Ordinal) => "print",
            _ when category.Contains("card", StringComparison.Ordinal) ||
                   category.Contains("pay", StringComparison.Ordinal) ||
                   category.Contains("checkout", StringComparison.Ordinal) ||
                   category.Contains("tender", StringComparison.Ordinal) ||
                   category.Contains("split", StringComparison.Ordinal) ||
                   category.Contains("tip", StringComparison.Ordinal) ||
                   category.Contains("stored-value", StringComparison.Ordinal) ||
                   category.Contains("advance", StringComparison.Ordinal) => "payment",
            _ when category.Contains("shift", StringComparison.Ordinal) ||
                   category.Contains("day-summary", StringComparison.Ordinal) ||
                   category.Contains("staff-meal", StringComparison.Ordinal) => "shift",
            _ when category.Contains("order", StringComparison.Ordinal) ||
                   category.Contains("taking", StringComparison.Ordinal) ||
                   category.Contains("sale", StringComparison.Ordinal) ||
                   category.Contains("kitchen", StringComparison.Ordinal) ||
                   category.Contains("bill", StringComparison.Ordinal) ||
                   category.Contains("hall", StringComparison.Ordinal) ||
                   category.Contains("writeoff", StringComparison.Ordinal) ||
                   category.Contains("item-edit", StringComparison.Ordinal) ||
                   category.Contains("menu", StringComparison.Ordinal) => "order",
            _ when category.Contains("sync", StringComparison.Ordinal) ||
                   category.Contains("journal", StringComparison.Ordinal) ||
                   category.Contains("outbox", StringComparison.Ordinal) ||
                   category.Contains("local-copy", StringComparison.Ordinal) ||
                   category.Contains("cache", StringComparison.Ordinal) ||
                   category.Contains("storage", StringComparison.Ordinal) ||
                   category.Contains("autonomy", StringComparison.Ordinal) => "sync",
            _ when category.Contains("ws", StringComparison.Ordinal) ||
                   category.Contains("socket", StringComparison.Ordinal) => "ws",
            _ when category.Contains("auth", StringComparison.Ordinal) ||
                   category.Contains("sign", StringComparison.Ordinal) ||
                   category.Contains("login", StringComparison.Ordinal) ||
                   category.Contains("session", StringComparison.Ordinal) ||
                   category.Contains("activate", StringComparison.Ordinal) => "auth",
            _ when category.Contains("update", StringComparison.Ordinal) => "update",
            _ when category.Contains("net", StringComparison.Ordinal) ||
                   category.Contains("http", StringComparison.Ordinal) ||
                   category.Contains("wifi", StringComparison.Ordinal) => "net",
            _ when category.Contains("device", StringComparison.Ordinal) ||
                   category.Contains("scan", StringComparison.Ordinal) ||
                   category.Contains("display", StringComparison.Ordinal) ||
                   category.Contains("customer-screen", StringComparison.Ordinal) ||
                   category.Contains("scale", StringComparison.Ordinal) => "device",
            _ when category.Contains("start", StringComparison.Ordinal) ||
                   category.Contains("window", StringComparison.Ordinal) ||
                   category.Contains("life", StringComparison.Ordinal) => "life",
            _ when category.Contains("theme", StringComparison.Ordinal) ||
                   category.Contains("render", StringComparison.Ordinal) ||
                   category.Contains("nav", StringComparison.Ordinal) ||
                   category.Contains("ui", StringComparison.Ordinal) ||
                   category.Contains("photo", StringComparison.Ordinal) ||
                   category.Contains("dispatcher", StringComparison.Ordinal) => "ui",
            _ when category.Contains("cloud", StringComparison.Ordinal) ||
                   category.Contains("qr-pay", StringComparison.Ordinal) ||
                   category.Contains("guest-pay", StringComparison.Ordinal) => "cloud",
            _ => null,
        };
        // Неизвестная категория: ошибки идут в "error", остальное — в "sys".
        return mapped ?? (level == global::Garvora.Core.Support.CoreLogLevel.Error ? "error" : "sys");
    }

    /// <summary><c>CoreLogLevel</c> → уровень кольца.</summary>
    public static string LevelOf(global::Garvora.Core.Support.CoreLogLevel level) => level switch
    {
        global::Garvora.Core.Support.CoreLogLevel.Debug => "debug",
        global::Garvora.Core.Support.CoreLogLevel.Warning => "warn",
        global::Garvora.Core.Support.CoreLogLevel.Error => "error",
        _ => "info",
    };
}
