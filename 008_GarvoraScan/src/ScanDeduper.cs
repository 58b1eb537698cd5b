using Garvora.Scan.Classify;

namespace Garvora.Scan;

/// <summary>
/// Drops repeats within <see cref="WindowMs"/> on the same (source, raw) key on
/// one hub. Disabled while WindowMs = 0. Manual entry is never deduped.
/// </summary>
public sealed class ScanDeduper
{
    private readonly Dictionary<string, long> _last = new(StringComparer.Ordinal);

    public ScanDeduper(long windowMs) { WindowMs = windowMs; }

    public long WindowMs { get; set; }

    public bool Accept(ScanEvent e, long? now = null)
    {
        var t = now ?? e.At;
        if (WindowMs <= 0 || e.Source == ScanSource.Manual) return true;

        var key = ScanWire.Wire(e.Source) + "|" + e.Raw;
        var seen = _last.TryGetValue(key, out var last);
        // The time is stored even for a dropped repeat, so repeats arriving closer together than
        // WindowMs stay suppressed indefinitely.
        _last[key] = t;

        if (_last.Count > 512)
        {
            foreach (var k in _last.Where(kv => t - kv.Value > WindowMs).Select(kv => kv.Key).ToList())
                _last.Remove(k);
        }
        // A gap equal to WindowMs still drops. With a window of 500, scans at 1000 and 1500 keep
        // only the first.
        return !seen || t - last > WindowMs;
    }

    public void Reset() => _last.Clear();
}
