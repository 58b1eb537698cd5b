namespace Garvora.Scan.Hid;

using Garvora.Scan.Classify;

/// <summary>
/// Per-key feed for a keyboard-wedge barcode scanner ("HID mode"): assembles a fast burst
/// terminated by Enter (or a gap) into a <see cref="HidScan"/>. One instance per input handler;
/// not thread-safe — call <see cref="OnKey"/> from the UI thread (or a single dispatcher).
/// Does nothing to the windows of the host's keyboard hook itself: the verdict
/// (<see cref="HidResult.Consumed"/> vs <see cref="HidResult.PassThrough"/>) is returned to be
/// applied by the caller.
/// </summary>
public sealed class HidScanDetector
{
    /// <summary>
    /// Non-printable keys that produce
    /// <c>KeyDown</c> yet do NOT end a code: the scanner may send them around the
    /// preamble/postamble (integrator RCD300E readings, 2026-07-06 and -07-07:
    /// <c>[Shift][GS]…[Ω]…[SI]\r</c>). Passed to the host
    /// (<see cref="HidResult.PassThrough"/>), invisibly to the detector.
    /// </summary>
    public static readonly IReadOnlySet<string> Modifiers = new HashSet<string>(StringComparer.Ordinal)
    {
        "Shift", "Control", "Alt", "Meta", "CapsLock", "AltGraph", "Fn", "NumLock",
    };

    public HidScanDetector(HidScanConfig? config = null) => Config = config ?? Config;

    // at = Environment.TickCount64 — Hid.Timing.MaxGapMs is measured on it, scan events on DateTime (Int64.Milliseconds)
    private readonly List<Stroke> _buf = [];

    /// <summary>
    /// Replaceable at runtime; every later key and flush reads the current value, so a change
    /// applies mid-scan.
    /// </summary>
    public HidScanConfig Config { get; set; } = new();

    /// <summary>Keys pending assembly.</summary>
    public int Pending => _buf.Count;

    /// <summary>
    /// Drops the buffered prefix without emitting it (e.g. the scanner library's test mode is about to start — its echoes must not leak into a session
    /// activated earlier).
    /// </summary>
    public void Reset() => _buf.Clear();

    /// <summary>Call for every key-down. <paramref name="at"/> is an ordering key in milliseconds (<c>Environment.TickCount64</c>).</summary>
    public HidResult OnKey(HidKey key, long at)
    {
        // Capture decides the default verdict for every key that is handled; only the GS and
        // Scanned paths override it.
        var passOrEat = Config.Capture ? HidResult.Consumed : HidResult.PassThrough;

        // Enter is checked before modifiers and symbols because it ends a scan rather than adding
        // to it.
        if (key.Key == "Enter")
            return OnEnter(passOrEat);

        if (IsModifier(key))
            return passOrEat; // doesn't break an active scan; the host behaves as if we weren't here

        // A GS key counts even with Ctrl or Alt held, which is how it is usually typed; other keys
        // must be a single plain code point.
        var gsKey = key.IsHidGsKey(Config.Assemble);
        var single = !key.Ctrl && !key.Alt && key.Key.IsSingleCodePoint();
        if (!gsKey && !single)
            return passOrEat; // X / dead keys: not our symbols

        // key outside a scan, detection enabled: don't eat the user's characters — pass them to the app, assemble silently
        if (gsKey && _buf.Count == 0 && !Config.Capture)
            return HidResult.PassThrough;

        // HID-mode scanners sometimes time the GS key far off (HW400Q: 10–30 ms vs 2 ms fast
        // keys): with detection enabled and an active scan, maxIntervalMs alone would drop it
        // (and abort the scan) → the key is tolerated over a GS transition — including its own
        // (the gap BEFORE a slow GS is capped the same way). In capture mode the code doesn't
        // exist yet, the gate doesn't apply.
        if (_buf.Count > 0 && !Config.Capture)
        {
            // Measured against the last buffered key; a gap above the allowed one drops the whole
            // prefix, so this key starts a new burst.
            var gap = at - _buf[^1].At;
            if (gap > AllowedGap(gsKey || _buf[^1].Gs))
                _buf.Clear();
        }

        // the key's gaps slowed the very one that started the scan (HW400Q blinking cursor):
        // the burst's lead defines the code (the cap check has already passed — possibly that
        // very gap as a whole), the rest — clustered → via the GS gap cap into the buffer
        if (gsKey && _buf.Count == 0 && !Config.Capture)
            return HidResult.PassThrough;
        // The key is stored with its GS flag so later gap checks can widen the limit on either
        // side of it.
        _buf.Add(new Stroke(key, at, gsKey));
        // A buffered GS key is always consumed, even when not capturing, so the host never
        // receives the control character.
        return gsKey ? HidResult.Consumed : passOrEat;
    }

    /// <summary>
    /// Call periodically (e.g. every 50–100 ms). A disabled <see cref="HidScanConfig.IdleFlushMs"/>
    /// is a live config change, not a hang: the wedge keeps working without buffer emission.
    /// </summary>
    public HidScan? FlushIfIdle(long now)
    {
        // Keys with a gap exactly equal to IdleFlushMs already flush; with 300 ms, a last key at
        // 1000 flushes at now = 1300.
        if (Config.IdleFlushMs <= 0 || _buf.Count == 0 || now - _buf[^1].At < Config.IdleFlushMs)
            return null;
        // An idle flush never accepts a slow burst as manual; that needs an explicit Enter.
        var scan = Assemble(manualAllowed: false);
        // The buffer is cleared whether or not a scan was built, so a rejected burst is not
        // retried.
        _buf.Clear();
        return scan; // fail → nothing sent
    }

    /// <summary>
    /// Enough fast keys accumulated to judge (scanner-test wizard): burst
    /// without a blinking cursor, but with symbol keys — beep parasites don't count. Non-destructive.
    /// </summary>
    public bool IsFastBurst(int minKeys) => _buf.Count >= minKeys && IsFast();

    /// <summary>
    /// <c>Environment.TickCount64</c> of the most recent buffered key
    /// (<see cref="OnKey"/>); <c>null</c> without a pending code. For an in-app idle flush —
    /// the wizard's, armed specifically at wizard start — <b>without</b> <see cref="FlushIfIdle"/>:
    /// in a manually opened form the HID is otherwise live data,
    /// not an accident when the user left focus elsewhere mid-scan.
    /// </summary>
    public long? LastKeyAt => _buf.Count > 0 ? _buf[^1].At : null;

    /// <summary>
    /// Enter with an empty buffer is an ordinary keystroke and follows the capture setting.
    /// </summary>
    private HidResult OnEnter(HidResult passOrEat)
    {
        if (_buf.Count == 0)
            return passOrEat;

        // Enter OUTSIDE a scan (e.g. the user pressed Esc in the search field) isn't our business.
        var scan = Assemble(manualAllowed: Config.Capture);
        // Cleared before returning so the next key always starts a fresh burst, even when assembly
        // returned null.
        _buf.Clear();
        // A rejected burst hands Enter back to its default verdict instead of swallowing it.
        return scan is not null ? HidResult.Scanned(scan) : passOrEat;
    }

    /// <param name="manualAllowed">
    /// Enter pressed directly (wizard capture): even a burst with no fast/slow verdict passes as
    /// Manual. In live capture mode the Enter key itself is interfered with (consumed) — see OnEnter.
    /// </param>
    private HidScan? Assemble(bool manualAllowed)
    {
        // ReadRaw: HID mode is a physical scan, not images (HidScan.Raw carries the text, not bytes); the preamble/postamble of a scanner-image HID
        // code (integrator) is not passed to the app.
        var raw = ScanClassifier.HidKeysToRaw(_buf.Select(s => s.Key), Config.Assemble);
        // Timing is built from the whole buffer before the length and speed checks, so manual
        // scans carry it too.
        var timing = Timing();
        // A fast scan needs at least MinLength characters of the assembled text, not MinLength
        // keys.
        if (raw.Length >= Config.MinLength && IsFast())
            return new HidScan(raw, timing, Manual: false);
        // Manual scans skip both the length and the speed checks but still need at least one
        // character.
        if (manualAllowed && raw.Length > 0)
            return new HidScan(raw, timing, Manual: true);
        return null;
    }

    // RCD300E/300E takes up to ~100–150 ms between fast keys (normal!), a blinking cursor is slower still:
    // when GS keys come into play (arrival or buffered), the cap is <see cref="HidScanConfig.GsGapToleranceMs"/>
    private long AllowedGap(bool nearGs) =>
        nearGs ? Math.Max(Config.GsGapToleranceMs, Config.MaxIntervalMs) : Config.MaxIntervalMs;

    /// <summary>
    /// Each key-to-key gap involving a GS key is capped by <see cref="AllowedGap"/> —
    /// the very first key included (the gap to the lead), so the blinking cursor can inflate the
    /// lead key of the code (its gap, or the test's first key's gap = scan start): cursor → GS → data is caught the same from either side.
    /// The cap is controlled by the GS keys on BOTH sides of the gap.
    /// </summary>
    private bool IsFast()
    {
        // With zero or one key there are no gaps, so any such buffer counts as fast.
        for (var i = 1; i < _buf.Count; i++)
            if (_buf[i].At - _buf[i - 1].At > AllowedGap(_buf[i].Gs || _buf[i - 1].Gs))
                return false;
        return true;
    }

    /// <summary>
    /// Gaps touching a GS key are left out of MaxGapMs but still count in TotalMs.
    /// </summary>
    private HidTiming Timing()
    {
        // Stays 0 when every gap touches a GS key or there is only one key.
        long maxGap = 0;
        for (var i = 1; i < _buf.Count; i++)
        {
            // a GS key is slowed in-band by the blinking cursor — by design: counted as neither side (symmetric with OnKey's tolerance)
            if (!_buf[i].Gs && !_buf[i - 1].Gs)
                maxGap = Math.Max(maxGap, _buf[i].At - _buf[i - 1].At);
        }
        // With keys at 100, 102 and 105 the total is 5; a single key gives 0.
        var total = _buf.Count > 1 ? _buf[^1].At - _buf[0].At : 0;
        return new HidTiming(total, maxGap, _buf.Count);
    }

    /// <summary>
    /// Recognized ONLY via <see cref="Modifiers"/>: <c>Key.Length &gt; 1</c> is not a reliable
    /// way to tell a modifier from a regular dead-key character (e.g. the grave accent on some layouts).
    /// </summary>
    public static bool IsModifier(HidKey k) => Modifiers.Contains(k.Key);

    /// <summary>
    /// Gs is fixed when the key arrives, so a later config change does not reclassify buffered
    /// keys.
    /// </summary>
    private sealed record Stroke(HidKey Key, long At, bool Gs);
}

/// <summary>
/// Detector settings — no validation: the wizard constructs it with concrete values.
/// </summary>
public sealed record HidScanConfig
{
    /// <summary>Keys arriving later than this (ms) break the series. <c>RCD300E/300E: ~20–40 ms while busy</c></summary>
    public long MaxIntervalMs { get; init; } = 50;

    /// <summary>Symbol count below which the code is never accepted, even if it's entirely fast.</summary>
    public int MinLength { get; init; } = 6;

    /// <summary>The gap cap for key pairs involving a GS key (blinking-cursor anomaly, RCD300E measurements).</summary>
    public long GsGapToleranceMs { get; init; } = 1000;

    /// <summary>Activation dialog active: the detector owns keystrokes, the host doesn't see them while a code is assembling.</summary>
    public bool Capture { get; init; }

    /// <summary>Safety valve: buffer left without Enter after this long is assembled (only a fast burst is emitted). 0 = disabled.</summary>
    public long IdleFlushMs { get; init; }

    /// <summary>Grouping rules (integrator codes end <c>…\u001b\r\0x0e</c>).</summary>
    public HidAssembleOptions? Assemble { get; init; }
}

/// <param name="Raw">The assembled code (GS 0x1d when present).</param>
/// <param name="Manual">
/// Fast burst + Enter (<c>false</c>) or an Enter pressed without the burst passing as fast
/// (<c>true</c> — a manually opened activation dialog, wizard capture).
/// </param>
public sealed record HidScan(string Raw, HidTiming Timing, bool Manual)
{ }
