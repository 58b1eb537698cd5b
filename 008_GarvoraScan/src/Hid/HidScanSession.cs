using Garvora.Scan.Classify;

namespace Garvora.Scan.Hid;

/// <summary>
/// High-level HID scan session: filters modifiers, decides whether a key starts a burst,
/// and tells the host whether to swallow the key (so spurious cell clicks/typing don't
/// reach the UI). Detection semantics live in <see cref="HidScanDetector"/>.
/// </summary>
/// <remarks>
/// Logical <see cref="HidKey"/>s are supplied by the host — WPF via its virtual-key map, or a
/// Termux input service via the Android key-event names mapped in C#.
/// </remarks>
public sealed class HidScanSession
{
    /// <summary>
    /// A GS chord only counts as part of a scan after at least this many fast keys in the current
    /// burst.
    /// </summary>
    public const int GsMinBurst = 3;

    private static readonly string GsChar = '\u001D'.ToString();

    public HidScanDetector Detector { get; }
    public HidScanConfig Config
    {
        get => Detector.Config;
        // Replacing the config drops any pending surge so it is never judged under mixed settings.
        set { Detector.Config = value; Detector.Reset(); }
    }

    /// <summary>Toggles capture in the detector's config without resetting a pending surge.</summary>
    public bool Capture
    {
        get => Detector.Config.Capture;
        set
        {
            // Replaced only on change, and without Reset, so flipping capture mid-surge keeps the
            // buffered keys.
            if (Detector.Config.Capture != value)
                Detector.Config = Detector.Config with { Capture = value };
        }
    }

    /// <summary>Keys currently buffered in a pending surge (0 = idle). The host uses this to
    /// recognise a surge already in progress (e.g. continuing after a GS key).</summary>
    public int Pending => Detector.Pending;

    public HidScanSession(HidScanConfig? config = null)
    {
        Detector = new HidScanDetector(config);
    }

    public void Reset() => Detector.Reset();

    public HidSessionStep OnKey(HidKey key, long at)
    {
        var isTerm = key.Key == "Enter"; // host may map terminator names
        var isGs = ScanClassifier.IsHidGsKey(key, Detector.Config.Assemble);
        // Any single character (printable, spaces, accented, astral) extends OR starts a
        // surge (the detector filters idle stray keystrokes and times things out).
        var isBufferable = !key.Ctrl && !key.Alt && ScanClassifier.IsSingleCodePoint(key.Key);
        // Modifiers still reach the detector so it can track chord state, but are never swallowed.
        if (HidScanDetector.IsModifier(key))
        {
            Detector.OnKey(key, at);
            return HidSessionStep.Pass;
        }
        // Only scan-relevant keys are swallowed; ordinary typing passes through untouched.
        if (!isTerm && !isGs && !isBufferable)
            return HidSessionStep.Pass;
        // With nothing buffered, Enter, GS and Space belong to the UI, not to a scan, so they
        // pass.
        if (Detector.Pending == 0 && (isTerm || isGs || key.Key == " "))
            return HidSessionStep.Pass; // plain Enter/GS/Space over other UI
        // A literal 0x1D character is always accepted; a chord mapped as GS must extend a live
        // fast burst.
        if (isGs && key.Key != GsChar && !GsContinuesScan(at))
            return HidSessionStep.Pass;
        // Eat swallows a key buffered into a surge; a completed scan is also swallowed and
        // returned.
        var r = Detector.OnKey(key, at);
        return r.Kind switch
        {
            HidKind.Consumed => HidSessionStep.Eat,
            HidKind.Scan => new HidSessionStep(Handled: true, Scan: r.Scan),
            _ => HidSessionStep.Pass
        };
    }

    /// <summary>
    /// Ends the pending surge as its Enter would, for an Enter that a foreign field took;
    /// null when nothing was pending or the surge is not a scan.
    /// </summary>
    public HidScan? CompleteOnForeignEnter() =>
        Detector.LastKeyAt is { } at ? Detector.OnKey(new HidKey("Enter"), at).Scan : null;

    /// <summary>
    /// Lets the host emit a surge that ended without a terminator once the idle gap has passed.
    /// </summary>
    public HidScan? FlushIfIdle(long now) => Detector.FlushIfIdle(now);

    /// <summary>True when an active surge's tail continues into a GS key (e.g. QSS TAB pool
    /// scanner): a fast burst of at least <see cref="GsMinBurst"/> chars, with the GS arriving
    /// within the current gap window — not a tab press after typing stopped.</summary>
    private bool GsContinuesScan(long at)
    {
        if (!Detector.IsFastBurst(GsMinBurst))
            return false;
        // The wider of the two windows is used, so a GS tolerance below the key interval never
        // shortens the gap.
        var gsGap = Math.Max(Detector.Config.GsGapToleranceMs, Detector.Config.MaxIntervalMs);
        // With no previous key time there is no burst to continue, so the GS passes.
        return Detector.LastKeyAt is { } lastAt && at - lastAt <= gsGap;
    }
}

/// <summary>Outcome of a high-level scan-session step (see <see cref="HidScanSession.OnKey"/>).</summary>
/// <param name="Handled">True → swallow the key.</param>
/// <param name="Scan">The scan, when this key completed one.</param>
public sealed record HidSessionStep(bool Handled, HidScan? Scan)
{
    public static readonly HidSessionStep Pass = new(false, null);
    public static readonly HidSessionStep Eat = new(true, null);
}
