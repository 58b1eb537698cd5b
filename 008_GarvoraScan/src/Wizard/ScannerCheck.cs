namespace Garvora.Scan.Wizard;

using System.Globalization;
using Garvora.Scan.Classify;

/// <summary>
/// One human-readable row. <see cref="CheckItem.Text"/> turns kind+data into a display string;
/// <see cref="ToString"/> stays debug-oriented (dbg!/test diffs).
/// </summary>
public sealed record CheckItem(
    CheckKind Kind, CheckLevel Level,
    IReadOnlyDictionary<string, object>? Args = null)
{
    /// <summary>
    /// Returns null both when no args were given and when the key is absent, so callers can fall
    /// back with ??.
    /// </summary>
    public object? Arg(string key) => Args is not null && Args.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Display text for this row via the caller's localizer (any <c>string → string</c> works —
    /// <c>r.Tr</c> from the wizard, or an activation dialog's own).
    /// </summary>
    public string Text(Func<string, string> s) => Kind switch
    {
        CheckKind.Source => ScannerCheck.Fmt(s("CheckSource"), ("name", SourceName(s))),
        CheckKind.LayoutFixed => s("CheckLayoutFixed"),
        CheckKind.NotMarking => s("CheckNotMarking"),
        CheckKind.GsOk => s("CheckGsOk"),
        CheckKind.GsRestored => s("CheckGsRestored"),
        CheckKind.GsMissing => s("CheckGsMissing"),
        CheckKind.SpeedOk => ScannerCheck.Fmt(s("CheckSpeedOk"), ("ms", Arg("ms") ?? 0)),
        CheckKind.SpeedSlow => ScannerCheck.Fmt(s("CheckSpeedSlow"), ("ms", Arg("ms") ?? 0)),
        _ => s("CheckGsHowTo"),
    };

    /// <summary>
    /// A non-empty via that is not one of PlainVias is appended after " · "; the plain ones are
    /// omitted so "hid" is not repeated next to the HID source name.
    /// </summary>
    private string SourceName(Func<string, string> s) =>
        (Arg("source") as string) switch
        {
            "camera" => s("SourceCamera"),
            "broadcast" => s("SourceBroadcast"),
            "hid" => s("SourceHid"),
            _ => s("SourceManual"),
        } + (Arg("via") as string is { Length: > 0 } via && !ScannerCheck.PlainVias.Contains(via)
            ? " · " + via
            : "");
}

/// <param name="passed">Receiver-acceptance verdict: a marking arrived with GS present (or
/// rescued by the Cyrillic→GS swap) and no fatal issue. It says nothing about stray trailing
/// characters — for that read <see cref="CheckItem.Kind"/> directly. See
/// Doc/scanner-test-evaluation.md.</param>
public sealed record CheckReport(
    IReadOnlyList<CheckItem> Items,
    bool Passed)
{
    // A per-code GS instructions link is only meaningful (and only offered) when GS truly disappeared.
    public bool NeedsGsSetup => Items.Any(i => i.Kind == CheckKind.GsHowTo);
}

/// <summary>
/// Turns a captured <see cref="ScanEvent"/> into checklist rows: where the scan came from, whether
/// GS arrived (directly, or via the Cyrillic→GS swap that rescues a keyboard-layout-switch
/// transmitter, or not at all), and how fast the keys came. Pure: knows nothing about WinForms or
/// sockets — UI &amp; native code live in the app; I/O boundaries are elsewhere too. The integrator
/// calls this from its HID capture and renders the rows via <see cref="CheckItem.Text"/>.
/// </summary>
public static class ScannerCheck
{
    /// <summary>vias shown as-is, no lookup — plain diagnostics shared by source and GS rows.</summary>
    internal static readonly HashSet<string> PlainVias = ["hid", "ml-kit", "zxing", "manual"];

    /// <param name="e">The captured scan.</param>
    /// <param name="opts">Pass the same options the scan is then routed/parsed with, so the verdict matches.</param>
    /// <param name="slowGapMs">HID keys arriving coarser than this (ms) cause dropped scans.</param>
    public static CheckReport Evaluate(ScanEvent e, ScanClassifyOptions? opts = null, long slowGapMs = 50)
    {
        // The Source row is always first, so a report is never empty even when classification
        // fails.
        var items = new List<CheckItem>
        {
            new(CheckKind.Source, CheckLevel.Info, new Dictionary<string, object?>
            {
                ["source"] = e.Source.Wire(), ["via"] = e.Via ?? "",
            }),
        };
        // Cyrillic in a HID scan: the keyboard layout was switched while the scanner typed.
        if (e.Source == ScanSource.Hid && e.Raw.HasCyrillic())
            items.Add(new(CheckKind.LayoutFixed, CheckLevel.Info));
        // Classification must use the same options as later routing, otherwise the verdict here
        // can disagree with what the receiver sees.
        var cls = e.Classify(opts);
        var passed = true;
        // The branches are exclusive and ordered: a non-marking never gets a GS row, and a lost GS
        // outranks a restored one.
        if (cls.Kind != ScanKind.Marking)
        {
            // Only the kind reaches the args; the scanned text is not copied into the report.
            items.Add(new(CheckKind.NotMarking, CheckLevel.Fail, new Dictionary<string, object?>
            { ["kind"] = cls.Kind.Wire() }));
            passed = false;
        }
        else if (cls.Incomplete == true)
        {
            // GsHowTo follows the failure row, which makes NeedsGsSetup true for this report.
            items.Add(new(CheckKind.GsMissing, CheckLevel.Fail));
            items.Add(new(CheckKind.GsHowTo, CheckLevel.Info));
            passed = false;
        }
        else if (cls.GsRestored == true)
        {
            // A restored GS is a warning, not a failure: passed stays true, but the how-to row is
            // still offered.
            items.Add(new(CheckKind.GsRestored, CheckLevel.Warn));
            items.Add(new(CheckKind.GsHowTo, CheckLevel.Info));
        }
        else
        {
            items.Add(new(CheckKind.GsOk, CheckLevel.Ok));
        }

        // Speed rows appear only when the event carries HID timing, so camera, broadcast and
        // manual scans get none.
        if (e.HidTiming is { } t)
        {
            // Slow shows the worst gap, fast shows the whole burst time; with slowGapMs 50 a 60 ms
            // gap yields SpeedSlow with 60, while gaps of at most 50 yield SpeedOk with the total.
            items.Add(t.MaxGapMs > slowGapMs
                ? new(CheckKind.SpeedSlow, CheckLevel.Warn, new Dictionary<string, object?> { ["ms"] = t.MaxGapMs })
                : new(CheckKind.SpeedOk, CheckLevel.Ok, new Dictionary<string, object?> { ["ms"] = t.TotalMs }));
        }

        // Speed rows never affect passed; only the marking and GS checks do.
        return new CheckReport(items, passed);
    }

    /// <summary>
    /// Minimal <c>{key}</c> substitution — NOT a .NET format: combined arguments like
    /// <c>{key:0} ms / DPI</c> would come out as a literally wrong string with <c>string.Format</c>,
    /// <c>{key}</c> is safe.
    /// </summary>
    public static string Fmt(string template, params (string Key, object? Value)[] args)
    {
        // Keys are replaced in argument order; a value that itself contains a later "{key}" would
        // be replaced too. Null values become an empty string.
        var text = template;
        foreach (var (key, value) in args)
            text = text.Replace("{" + key + "}", Convert.ToString(value, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        return text;
    }
}
