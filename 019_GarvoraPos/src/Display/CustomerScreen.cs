using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Orders;

namespace Garvora.Pos.Display;

/// <summary>
/// Where the customer display goes, and what is wrong when it isn't a real second screen — the part
/// of the customer screen that is a pure function. A monitor is its own identity: id, offset, size.
///
/// Three facts the state machine depends on:
/// 1. Touch is what tells a second touchscreen from a spare monitor — position alone cannot.
/// 2. Mirroring shows cloned GEOMETRY; <see cref="XrandrMirrored"/> takes its evidence from
///    <c>xrandr</c>'s output positions.
/// 3. Two touchscreens, nothing declared: no position can be preferred — the caller runs the
///    monitor-identification pass (<see cref="Identify"/>).
/// </summary>
public static class CustomerScreen
{
    public const int IdentifySeconds = 3;
    public const int TestReceiptSeconds = 10;

    public const string IdleText = "Garvora";
    public const double IdleSize = 36;
    public const double LineSize = 26;
    public const double TotalSize = 56;

    public const uint Background = 0xFF0B0D12u;
    public const uint Foreground = 0xFFFFFFFFu;
    public const uint Idle = 0xFF8B91A3u;

    public sealed record XrandrOutput(
        string Name,
        bool Connected,
        bool Primary,
        int? X,
        int? Y,
        int? Width,
        int? Height
    )
    {
        /// <summary>
        /// Missing geometry counts as inactive, because null fails the &gt; 0 pattern.
        /// </summary>
        public bool Active => Width is > 0 && Height is > 0;
    }

    /// <summary>Display number 1.. by position — the same stand-in the picker shows.</summary>
    public static int Number(IReadOnlyList<PosMonitor> monitors, PosMonitor m)
    {
        // The primary monitor is always number 1 (false sorts before true), then left to right,
        // then top to bottom. Example: a primary at X=1920 and a secondary at X=0 number 1 and 2.
        var ordered = monitors
            .OrderBy(x => !x.Primary)
            .ThenBy(x => x.X)
            .ThenBy(x => x.Y)
            .ToList();
        // Returns 0 when m is not in the list, so 0 means "not found", never a real display
        // number.
        var i = ordered.FindIndex(x => string.Equals(x.Id, m.Id, StringComparison.OrdinalIgnoreCase));
        return i >= 0 ? i + 1 : 0;
    }

    // ─── the state machine ─────────────────────────────────────────────────────

    public static (PosMonitor? Monitor, CustomerScreenState State) Pick(
        IReadOnlyList<PosMonitor> monitors,
        string? posMonitorId,
        bool enabled,
        string? savedMonitorId,
        bool standaloneAppRunning,
        bool mirrored = false
    )
    {
        if (!enabled)
            return (null, CustomerScreenState.Off);
        var candidates = Candidates(monitors, posMonitorId);
        if (candidates.Count == 0)
            // a mirror is its own state, never "Off": the merchant's switch is on.
            return (null, mirrored || HasMirror(monitors) ? CustomerScreenState.Mirrored : CustomerScreenState.NoSecondMonitor);
        // This is checked only after candidates exist, so a missing or mirrored screen is reported
        // as such even while the standalone app runs.
        if (standaloneAppRunning)
            return (null, CustomerScreenState.StandaloneApp);
        // A saved id that is no longer among the candidates falls back to the first candidate
        // instead of failing.
        var pick =
            (savedMonitorId is null ? null : candidates.FirstOrDefault(m => string.Equals(m.Id, savedMonitorId, StringComparison.OrdinalIgnoreCase)))
            ?? candidates[0];
        return (pick, CustomerScreenState.Shown);
    }

    /// <summary>Candidates = every monitor other than the POS one. Exact same-geometry pairs do not
    /// make two candidates: that's a mirror, reported by <see cref="HasMirror"/>.</summary>
    public static IReadOnlyList<PosMonitor> Candidates(IReadOnlyList<PosMonitor> monitors, string? posMonitorId)
    {
        // A single monitor cannot host both the POS and the customer display.
        if (monitors.Count < 2)
            return Array.Empty<PosMonitor>();
        var pos =
            (posMonitorId is null ? null : monitors.FirstOrDefault(m => string.Equals(m.Id, posMonitorId, StringComparison.OrdinalIgnoreCase)))
            ?? monitors.FirstOrDefault(m => m.Primary)
            ?? monitors[0];
        return monitors
            .Where(m => m != pos && !SameArea(m, pos))
            .OrderBy(m => m.Primary)
            .ThenBy(m => m.X)
            .ThenBy(m => m.Y)
            .ToList();
    }

    /// <summary>Which monitor a physical touch landed on: the one that contains it, else the monitor
    /// whose centre it sits nearest. Null only for no monitors.</summary>
    public static PosMonitor? MonitorAt(IReadOnlyList<PosMonitor> monitors, int x, int y)
    {
        if (monitors.Count == 0)
            return null;
        return monitors.FirstOrDefault(m => m.Contains(x, y))
            ?? monitors.MinBy(m => Math.Pow(m.CenterX - x, 2) + Math.Pow(m.CenterY - y, 2))!;
    }

    private static bool SameArea(PosMonitor a, PosMonitor b) =>
        a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;

    /// <summary>Two displays sharing one identical rect = cloned geometry.</summary>
    public static bool HasMirror(IReadOnlyList<PosMonitor> monitors)
    {
        for (var i = 0; i < monitors.Count; i++)
        {
            for (var j = i + 1; j < monitors.Count; j++)
            {
                // Any identical pair counts, including two clones that are both apart from the POS
                // monitor.
                if (SameArea(monitors[i], monitors[j])) return true;
            }
        }
        return false;
    }

    /// <summary>Names the operator-facing monitor. The saved preference wins, then the single
    /// touchscreen. Null = ambiguous; waits for the explicit choice.</summary>
    public static PosMonitor? PosHome(IReadOnlyList<PosMonitor> monitors, string? savedPosMonitorId)
    {
        if (monitors.Count < 2)
            return null;
        // A saved id whose monitor has gone falls through to the touchscreen rule.
        if (savedPosMonitorId is not null)
        {
            var saved = monitors.FirstOrDefault(m => string.Equals(m.Id, savedPosMonitorId, StringComparison.OrdinalIgnoreCase));
            if (saved is not null)
                return saved;
        }
        // Taking two is enough to tell exactly one touchscreen from several. Zero or two or more
        // touchscreens leave the choice ambiguous.
        var touch = monitors.Where(m => m.Touch).Take(2).ToList();
        if (touch.Count != 1)
            return null;
        return touch[0];
    }

    /// <summary>The POS and customer monitors swapped. Null if either monitor vanished or they no
    /// longer have separate geometry.</summary>
    public static (PosMonitor Pos, PosMonitor Customer)? Swap(IReadOnlyList<PosMonitor> monitors, string? posMonitorId, string? customerMonitorId)
    {
        if (posMonitorId is null || customerMonitorId is null)
            return null;
        var old = monitors.FirstOrDefault(m => string.Equals(m.Id, posMonitorId, StringComparison.OrdinalIgnoreCase));
        var next = monitors.FirstOrDefault(m => string.Equals(m.Id, customerMonitorId, StringComparison.OrdinalIgnoreCase));
        // The customer monitor becomes the POS monitor and the old POS monitor becomes the
        // customer one. A swap onto the same monitor or onto a clone is refused.
        return old is null || next is null || old == next || SameArea(old, next) ? null : (next, old);
    }

    /// <summary>The hint shows when a real second screen is up, until it has been shown once.</summary>
    public static bool ShouldHint(CustomerScreenState state, bool hintShown) =>
        state == CustomerScreenState.Shown && !hintShown;

    /// <summary>The extend offer belongs to the mirrored state only, never re-shown once dismissed.</summary>
    public static bool ShouldOfferExtend(CustomerScreenState state, bool dismissed) =>
        state == CustomerScreenState.Mirrored && !dismissed;

    // ─── monitor identification (the two-touchscreens case) ────────────────────

    /// <summary>Each monitor with its 1-based display number.</summary>
    public static IReadOnlyList<(PosMonitor Monitor, int Number)> Identify(IReadOnlyList<PosMonitor> monitors) =>
        monitors.Select(m => (m, Number(monitors, m))).ToList();

    // ─── display copy + layout ─────────────────────────────────────────────────

    /// <summary>A small test receipt: two lines and their total, shaped like real item lines.</summary>
    public static IReadOnlyList<string> TestReceipt(string itemName, string currency, CustomerDisplay.Labels labels) =>
        CustomerDisplay.Lines(
            new[]
            {
                new CustomerDisplayItem(itemName.Replace("{n}", "1"), 1, false, 3.50, null, null, null),
                new CustomerDisplayItem(itemName.Replace("{n}", "2"), 2, false, 2.50, null, null, null),
            },
            currency,
            labels,
            0,
            0,
            null,
            0,
            ""
        );

    /// <summary>The scale that turns design pixels into screen pixels for displays taller than 600.</summary>
    public static double Scale(double height) => height > 600 ? height / 600 : 1;

    #region xrandr

    /// <summary>Parses <c>xrandr</c> output into per-output records. Only top-level output lines
    /// count; indented lines and the "Screen " header are skipped.</summary>
    public static IReadOnlyList<XrandrOutput> ParseXrandr(string text)
    {
        var outputs = new List<XrandrOutput>();
        foreach (var line in text.Split('\n'))
        {
            // Blank lines, indented mode lines and the "Screen " header carry no output name.
            if (line.Length == 0 || char.IsWhiteSpace(line[0]) || line.StartsWith("Screen ", StringComparison.Ordinal))
                continue;
            var tokens = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2 || (tokens[1] != "connected" && tokens[1] != "disconnected"))
                continue;
            var connected = tokens[1] == "connected";
            var primary = tokens.Contains("primary");
            int? x = null, y = null, w = null, h = null;
            // The first WxH+X+Y token is taken and the loop stops. A connected output that is
            // switched off has no such token and keeps null geometry.
            foreach (var size in tokens.Skip(2))
            {
                // Offsets may be negative, e.g. 1920x1080+-1920+0 for a screen placed left of the
                // origin.
                var m = System.Text.RegularExpressions.Regex.Match(size, @"^(\d+)x(\d+)\+(-?\d+)\+(-?\d+)$");
                if (!m.Success)
                    continue;
                w = int.Parse(m.Groups[1].Value);
                h = int.Parse(m.Groups[2].Value);
                x = int.Parse(m.Groups[3].Value);
                y = int.Parse(m.Groups[4].Value);
                break;
            }
            outputs.Add(new XrandrOutput(tokens[0], connected, primary, x, y, w, h));
        }
        return outputs;
    }

    /// <summary>Physical mm per connected output from xrandr's output lines — `DP-1 connected primary
    /// 1920x1080+32+13 (normal left inverted...) 531mm x 299mm`. No size → no entry.</summary>
    public static IReadOnlyDictionary<string, (double WidthMm, double HeightMm)> ParseXrandrMm(string text)
    {
        var mm = new Dictionary<string, (double, double)>(StringComparer.Ordinal);
        foreach (var line in text.Split('\n'))
        {
            if (line.Length == 0 || char.IsWhiteSpace(line[0]) || line.StartsWith("Screen ", StringComparison.Ordinal))
                continue;
            var tokens = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2 || tokens[1] != "connected")
                continue;
            var g = System.Text.RegularExpressions.Regex.Match(line, @"\b(\d+)mm x (\d+)mm\b");
            if (!g.Success)
                continue;
            var widthMm = double.Parse(g.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            var heightMm = double.Parse(g.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            // A reported 0mm x 0mm size is dropped, like a missing one. If an output name repeats,
            // the later line wins.
            if (widthMm > 0 && heightMm > 0)
                mm[tokens[0]] = (widthMm, heightMm);
        }
        return mm;
    }

    /// <summary>Connected + ACTIVE outputs sharing one identical geometry = cloned topology. Inactive
    /// and disconnected outputs are ignored.</summary>
    public static bool XrandrMirrored(IReadOnlyList<XrandrOutput> outputs) =>
        outputs.Where(o => o.Connected && o.Active)
            .ToList()
            .GroupBy(o => (o.X, o.Y, o.Width, o.Height))
            .Any(g => g.Count() > 1);

    /// <summary>The xrandr arguments that extend the connected outputs: the primary (else the first)
    /// as anchor, each other output right-of the previous one. Null = fewer than two connected
    /// outputs.</summary>
    public static IReadOnlyList<string>? XrandrExtendArgs(IReadOnlyList<XrandrOutput> outputs)
    {
        // Every connected output is included, including ones that are currently off. Each is
        // placed right of the one before it, e.g. A, B, C gives "--output A --auto --output B
        // --auto --right-of A --output C --auto --right-of B".
        var active = outputs.Where(o => o.Connected).ToList();
        if (active.Count < 2)
            return null;
        var anchor = active.FirstOrDefault(o => o.Primary) ?? active[0];
        var a = new List<string> { "--output", anchor.Name, "--auto" };
        var last = anchor;
        foreach (var o in active.Where(o => o != anchor))
        {
            a.AddRange(new[] { "--output", o.Name, "--auto", "--right-of", last.Name });
            last = o;
        }
        return a;
    }

    /// <summary>Whether an xrandr output name is a built-in panel (eDP, LVDS, DSI).</summary>
    public static bool IsInternalPanel(string? outputName) =>
        outputName is not null && (
            outputName.StartsWith("eDP", StringComparison.OrdinalIgnoreCase) ||
            outputName.StartsWith("LVDS", StringComparison.OrdinalIgnoreCase) ||
            outputName.StartsWith("DSI", StringComparison.OrdinalIgnoreCase));

    #endregion
}
