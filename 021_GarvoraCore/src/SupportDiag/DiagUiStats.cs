/*
 * Accumulates UI lag samples into a fixed histogram with threshold counters, and per-operation
 * timings for a bounded set of names. Drain copies them as flat metrics into the caller's
 * dictionary and resets everything. Lag also decides which samples count as stalls worth
 * journaling, capped per drain period. One lock guards all counters, so recording and Drain may
 * run on different threads.
 */
using System.Threading;

namespace Garvora.Core.SupportDiag;

/// <summary>UI iş parçacığı ölçerleri: gecikme dağılımı ve işlem başına süre; <see cref="Drain"/> ile okunup sıfırlanır.</summary>
public sealed class DiagUiStats
{
    public static readonly IReadOnlyList<double> Buckets = new[] { 4.0, 8.0, 16.0, 33.0, 50.0, 100.0, 250.0, 500.0, 1000.0, 2000.0 };
    public const int MaxOps = 8;
    public const double StallJournalMs = 1000.0;
    public const int MaxStallEntries = 10;

    private readonly Lock _lock = new();
    /// <summary>
    /// One extra slot holds samples above the last bucket edge of 2000 ms.
    /// </summary>
    private readonly long[] _hist = new long[Buckets.Count + 1];
    private readonly Dictionary<string, (int Count, double Max, double Total)> _ops = new(StringComparer.Ordinal);
    private long _n;
    private long _over50;
    private long _over250;
    private long _over1000;
    private double _max;
    private int _stallEntries;
    private int _opDrop;

    /// <summary>Bir gecikme örneğini kaydeder; örnek günlüğe yazılacak bir takılmaysa <c>true</c> döner.</summary>
    public bool Lag(double ms)
    {
        if (!double.IsFinite(ms)) return false;
        ms = Math.Max(0, ms);
        using (_lock.EnterScope())
        {
            _n++;
            if (ms > _max) _max = ms;
            if (ms >= 50) _over50++;
            if (ms >= 250) _over250++;
            if (ms >= StallJournalMs) _over1000++;
            var b = 0;
            while (b < Buckets.Count && ms > Buckets[b]) b++;
            _hist[b]++;
            // Only the first ten samples of at least 1000 ms in each drain period return true;
            // later ones are still counted but not flagged.
            if (ms < StallJournalMs || _stallEntries >= MaxStallEntries) return false;
            _stallEntries++;
            return true;
        }
    }

    /// <summary>Adlandırılmış bir işlemin süresini kaydeder; en fazla <see cref="MaxOps"/> ad tutulur, fazlası sayılıp atılır.</summary>
    public void Op(string name, double ms)
    {
        if (!double.IsFinite(ms) || string.IsNullOrWhiteSpace(name)) return;
        var key = OpName(name);
        using (_lock.EnterScope())
        {
            if (_ops.TryGetValue(key, out var s))
                _ops[key] = (s.Count + 1, Math.Max(s.Max, ms), s.Total + Math.Max(0, ms));
            else if (_ops.Count < MaxOps)
                _ops[key] = (1, Math.Max(0, ms), Math.Max(0, ms));
            else
                _opDrop++;
        }
    }

    public static string OpName(string name)
    {
        // Example: "  Load Page!  " becomes "load-page-". Names are cut to 24 characters, so
        // distinct long names can merge into one entry.
        var s = name.Trim().ToLowerInvariant();
        var cs = s.Length > 24 ? s[..24].ToCharArray() : s.ToCharArray();
        for (var i = 0; i < cs.Length; i++)
            cs[i] = cs[i] is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.' ? cs[i] : '-';
        return new string(cs);
    }

    private double PercentileLocked(double p)
    {
        if (_n == 0) return 0;
        // The result is the upper edge of the bucket holding the target-th sample, capped by the
        // true max. Example: with 10 samples, p95 targets the 10th; if it lies in the 33 ms bucket
        // and the max is 20, the result is 20. The overflow bucket returns the max itself.
        var target = (long)Math.Ceiling(p / 100 * _n);
        long seen = 0;
        for (var i = 0; i < _hist.Length; i++)
        {
            seen += _hist[i];
            if (seen >= target) return Math.Round(i < Buckets.Count ? Math.Min(Buckets[i], _max) : _max, 1);
        }
        return _max;
    }

    public void Drain(IDictionary<string, double> m)
    {
        using (_lock.EnterScope())
        {
            // Lag keys are written only when there were samples, so an idle period adds no ui
            // metrics.
            if (_n > 0)
            {
                m["uiN"] = _n;
                m["uiMax"] = Math.Round(_max, 1);
                m["uiP50"] = PercentileLocked(50);
                m["uiP95"] = PercentileLocked(95);
                m["ui50"] = _over50;
                m["ui250"] = _over250;
                m["ui1000"] = _over1000;
            }
            foreach (var (name, s) in _ops)
            {
                m["op." + name + ".n"] = s.Count;
                m["op." + name + ".max"] = Math.Round(s.Max, 1);
                // Every stored entry has a count of at least 1, so the average never divides by
                // zero.
                m["op." + name + ".avg"] = Math.Round(s.Total / s.Count, 1);
            }
            if (_opDrop > 0) m["opDrop"] = _opDrop;
            // Reset happens under the same lock as the read, so each sample lands in exactly one
            // drain.
            Array.Clear(_hist);
            _n = _over50 = _over250 = _over1000 = 0;
            _max = 0;
            _stallEntries = 0;
            _ops.Clear();
            _opDrop = 0;
        }
    }
}
