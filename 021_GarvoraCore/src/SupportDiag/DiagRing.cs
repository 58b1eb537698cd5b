/*
 * Holds three bounded lists behind one lock: journal events, plain log lines and metric samples,
 * each trimmed from its oldest end. Trimming combines count caps with approximate byte sums
 * against one memory budget. Logs may use a quarter of it, and the journal the larger of a quarter
 * or what remains after a quarter for logs and the current metric bytes. Metrics are bounded by
 * count only. Text is scrubbed and cut before the lock is taken, and Snapshot copies all three
 * lists under that same lock.
 */
using System.Collections.Concurrent;
using Garvora.Core.Support;

namespace Garvora.Core.SupportDiag;

/// <summary>
/// Кольцо событий + строки лога + точки метрик, один учёт размера
/// <see cref="ApproxBytes"/> / <see cref="MetricsApproxBytes"/> /
/// <see cref="TotalApproxBytes"/>.
/// </summary>
public sealed class DiagRing
{
    /// <summary>Общий замок: пишущие вызовы приходят с любого потока, а запись
    /// и усечение должны выполняться как один шаг.</summary>
    private readonly Lock _lock = new();
    /// <summary>Кольцо журнала событий.</summary>
    private readonly LinkedList<DiagEntry> _journal = new();
    private readonly LinkedList<string> _logs = new();
    private readonly LinkedList<IReadOnlyDictionary<string, double>> _metrics = new();
    /// <summary>
    /// Running byte sums; every add and remove must apply the same size formula or the sums drift.
    /// </summary>
    private long _journalBytes;
    private long _logBytes;
    private long _metricsBytes;
    /// <summary>
    /// Counts only journal events dropped by trimming, not log lines or metric samples.
    /// </summary>
    private int _evicted;

    /// <summary><paramref name="time"/> — <see cref="TimeProvider.System"/>,
    /// если не задан.</summary>
    public DiagRing(int maxJournal = 2000, int maxLog = 500,
        int maxMetrics = 120, int memoryBudget = 2097152,
        TimeProvider? time = null)
    {
        _maxJournal = maxJournal;
        _maxLog = maxLog;
        _maxMetrics = maxMetrics;
        _memoryBudget = memoryBudget;
        _time = time ?? TimeProvider.System;
    }
    private readonly TimeProvider _time;
    private int _maxJournal;
    private int _maxLog;
    private int _maxMetrics;
    private int _memoryBudget;
    /// <summary>
    /// Unix time in milliseconds from the injected clock.
    /// </summary>
    private long Now() => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>Событие журнала; подряд идущие одинаковые события
    /// склеиваются в одно со счётчиком повторов.</summary>
    public void Log(string cat, string lvl, string msg, IEnumerable<KeyValuePair<string, object?>>? data = null)
    {
        // An unknown category becomes "sys"; "warning" becomes "warn" and any other unknown level
        // "info".
        var category = DiagContract.JournalCategories.Contains(cat) ? cat : "sys";
        var level = DiagContract.Levels.Contains(lvl) ? lvl : lvl == "warning" ? "warn" : "info";
        string message = DiagScrub.Cut(DiagScrub.ScrubString(msg), 300);
        IReadOnlyDictionary<string, object?> payload = DiagScrub.NormalizeData(data);
        long ts = Now();
        using (_lock.EnterScope())
        {
            var last = _journal.Last;
            // Only the newest entry is compared; three identical warnings in a row become one
            // entry with N = 3 and T of the last one.
            if (last is not null && last.Value.SameAs(level, category, message, payload))
            {
                // Byte totals are not changed when merging, since the merged entry keeps its text
                // and payload.
                last.Value = last.Value with { T = ts, N = last.Value.N + 1 };
            }
            else
            {
                var entry = new DiagEntry(ts, level, category, message, payload, 1);
                _journal.AddLast(entry);
                _journalBytes += entry.ApproxBytes();
                TrimJournalLocked();
            }
        }
    }

    private void TrimJournalLocked()
    {
        // With the default budget 2097152, a quarter is 524288; with 100000 metric bytes the cap
        // is 2097152 − 524288 − 100000 = 1472864, and once metrics exceed 1048576 the 524288 floor
        // applies.
        long journalCap = Math.Max(_memoryBudget / 4, _memoryBudget - _memoryBudget / 4 - _metricsBytes);
        // The byte rule keeps at least the newest event even if it alone is over the cap; the
        // count rule does not.
        while (_journal.Count > _maxJournal || (_journalBytes > journalCap && _journal.Count > 1))
        {
            _journalBytes -= _journal.First!.Value.ApproxBytes();
            _journal.RemoveFirst();
            _evicted++;
        }
    }

    public void Line(string text)
    {
        string clean = DiagScrub.Cut(DiagScrub.ScrubString(text), 1000);
        using (_lock.EnterScope())
        {
            _logs.AddLast(clean);
            // Estimated as 2 bytes per char plus 40 overhead; removal uses the same formula.
            _logBytes += clean.Length * 2 + 40;
            while (_logs.Count > _maxLog || (_logBytes > _memoryBudget / 4 && _logs.Count > 1))
            {
                _logBytes -= _logs.First!.Value.Length * 2 + 40;
                _logs.RemoveFirst();
            }
        }
    }

    public void Metric(IReadOnlyDictionary<string, double> values)
    {
        // "t" comes from the ring's clock; an incoming "t" and non-finite values are dropped.
        var sample = new Dictionary<string, double>(values.Count + 1, StringComparer.Ordinal)
        { ["t"] = Now() };
        foreach (var (key, value) in values)
        {
            if (key == "t" || !double.IsFinite(value)) continue;
            sample[key] = value;
        }
        using (_lock.EnterScope())
        {
            _metrics.AddLast(sample);
            _metricsBytes += MetricBytes(sample);
            while (_metrics.Count > _maxMetrics)
            {
                _metricsBytes -= MetricBytes(_metrics.First!.Value);
                _metrics.RemoveFirst();
            }
            // Growing metrics shrink the journal's byte cap, so the journal is trimmed again here.
            TrimJournalLocked();
        }
    }

    internal static long MetricBytes(IReadOnlyDictionary<string, double> sample)
    {
        // Example: a sample with keys "t" and "mem" costs 80 + 52 + 56 = 188.
        long bytes = 80;
        foreach (var (key, _) in sample) bytes += 50 + key.Length * 2;
        return bytes;
    }

    public DiagSnapshot Snapshot()
    {
        using (_lock.EnterScope())
        {
            return new DiagSnapshot(_journal.ToArray(), _logs.ToArray(),
                _metrics.ToArray(), _evicted);
        }
    }

    /// <summary>Число событий в кольце.</summary>
    public int Count
    {
        get { using (_lock.EnterScope()) { return _journal.Count; } }
    }

    public long ApproxBytes
    {
        // Covers journal and log bytes only; TotalApproxBytes adds the metric bytes.
        get { using (_lock.EnterScope()) { return _journalBytes + _logBytes; } }
    }

    public long MetricsApproxBytes
    { get { using (_lock.EnterScope()) { return _metricsBytes; } } }

    public long TotalApproxBytes
    {
        get { using (_lock.EnterScope()) { return _journalBytes + _logBytes + _metricsBytes; } }
    }
}
