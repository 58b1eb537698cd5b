using System.Text.Json.Nodes;
using Garvora.Print.Bridge;
using Garvora.Print.Driver;
using Garvora.Print.Label;

namespace Garvora.Print;

/// <summary>
/// The printer setup of an app, as a small immutable value. <see cref="Printers"/> is the saved
/// list; <see cref="SelectedId"/> picks one (falling back to the first). The scalars are the fields
/// of the flat legacy slot (`customIp9100`, `printerLanguage`, …) and exist so a JSON blob written
/// by the deferred Garvora.Print TS `printerSetup` imports without renaming — they describe the
/// selected printer's defaults, with <see cref="Printers"/> as the attached "quickly use" list.
/// </summary>
public sealed record PrintSetup
{
    /// <summary>Saved printer profiles, in user order.</summary>
    public IReadOnlyList<PrinterProfile> Printers { get; init; } = Array.Empty<PrinterProfile>();

    /// <summary>Id of the selected profile, or null for the first.</summary>
    public string? SelectedId { get; init; }

    /// <summary>Last-used destination, or null for the app default.</summary>
    public PrintDestination? Destination { get; init; }

    /// <summary>The paired bridge (null when none — [A1]).</summary>
    public BridgeLink? Bridge { get; init; }

    public PrinterLanguage PcLanguage { get; init; } = PrinterLanguage.Tspl;

    /// <summary>Printer resolution: 203 (most) or 300 (Focus/XP-77 class).</summary>
    public int PcDpi { get; init; } = 203;

    public LabelTemplate Template { get; init; } = LabelTemplate.Price;

    /// <summary>Named label sizes, e.g. "58x40" — the flat field's word for the dimensions below.</summary>
    public string SizePreset { get; init; } = "58x40";

    /// <summary>Label width in mm (10–210, clamped on read).</summary>
    public double WidthMm { get; init; } = 58;

    /// <summary>Label height in mm (10–297, clamped on read).</summary>
    public double HeightMm { get; init; } = 40;

    /// <summary>Label font scale (0.7–1.5, typography only — never a printable-area scale).</summary>
    public double FontScale { get; init; } = 1.0;

    /// <summary>The effective profile: the one <see cref="SelectedId"/> names, else the first; null if the list is empty.</summary>
    public PrinterProfile? Selected =>
        Printers.FirstOrDefault(p => p.Id == SelectedId) ?? Printers.FirstOrDefault();

    /// <summary>The persisted form — the flat slot the TS package already reads and writes.</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["printers"] = new JsonArray(Printers.Select(p => (JsonNode?)p.ToJson()).ToArray()),
        };
        // Null fields are omitted rather than written as JSON null, which Parse reads back as
        // null.
        if (SelectedId != null) o["selectedId"] = SelectedId;
        if (Destination is { } d) o["destination"] = PrintDestinationWire.Wire(d);
        if (Bridge is { } b)
        {
            var link = new JsonObject { ["host"] = b.Host, ["port"] = b.Port, ["token"] = b.Token };
            if (b.Fingerprint != null) link["fingerprint"] = b.Fingerprint;
            o["bridge"] = link;
        }
        o["pcLanguage"] = PrinterLanguageWire.Wire(PcLanguage);
        o["pcDpi"] = PcDpi;
        o["template"] = LabelWire.Wire(Template);
        o["sizePreset"] = SizePreset;
        o["widthMm"] = WidthMm;
        o["heightMm"] = HeightMm;
        o["fontScale"] = FontScale;
        return o;
    }

    /// <summary>
    /// Tolerant of everything [ADR-012] says a persisted blob can be: a corrupt blob yields the
    /// empty default, a missing field its default, an unknown enum its default, a non-finite or
    /// out-of-range number a clamp. Never throws.
    /// </summary>
    public static PrintSetup Parse(string? text)
    {
        if (text == null) return new PrintSetup();
        JsonObject? obj;
        try { obj = JsonNode.Parse(text) as JsonObject; }
        catch (System.Text.Json.JsonException) { return new PrintSetup(); }
        // Valid JSON that is not an object, such as an array, a number or the literal null, also
        // yields the default.
        if (obj == null) return new PrintSetup();

        // Fallback source for each field, so the defaults live in one place, the property
        // initialisers.
        var defaults = new PrintSetup();
        BridgeLink? bridge = null;
        if (obj["bridge"] is JsonObject bo)
        {
            var host = Json.Str(bo, "host");
            var token = Json.Str(bo, "token");
            // A bridge without both a non-blank host and token is dropped entirely; a missing port
            // becomes 9101, while a missing fingerprint stays null.
            if (!string.IsNullOrWhiteSpace(host) && !string.IsNullOrWhiteSpace(token))
                bridge = new BridgeLink(host!, Json.Int(bo, "port") ?? 9101, token!, Json.Str(bo, "fingerprint"));
        }

        // Entries that are not objects or that PrinterProfile.Parse rejects are dropped rather
        // than failing the whole blob, so one bad profile keeps the rest.
        var printers = obj["printers"] is JsonArray arr
            ? arr.Select(n => PrinterProfile.Parse(n as JsonObject)).Where(p => p != null).Select(p => p!).ToList()
            : new List<PrinterProfile>();

        return new PrintSetup
        {
            Printers = printers,
            SelectedId = Json.Str(obj, "selectedId"),
            Destination = PrintDestinationWire.FromWire(Json.Str(obj, "destination")),
            Bridge = bridge,
            PcLanguage = PrinterLanguageWire.FromWire(Json.Str(obj, "pcLanguage")) ?? defaults.PcLanguage,
            PcDpi = Json.Int(obj, "pcDpi") is 203 or 300 ? Json.Int(obj, "pcDpi")!.Value : defaults.PcDpi,
            Template = LabelWire.TemplateFromWire(Json.Str(obj, "template")) ?? defaults.Template,
            SizePreset = Json.Str(obj, "sizePreset") ?? defaults.SizePreset,
            WidthMm = Json.Num(obj, "widthMm") is { } w ? Math.Clamp(w, 10, 210) : defaults.WidthMm,
            HeightMm = Json.Num(obj, "heightMm") is { } h ? Math.Clamp(h, 10, 297) : defaults.HeightMm,
            FontScale = Json.Num(obj, "fontScale") is { } f ? Math.Clamp(f, 0.7, 1.5) : defaults.FontScale,
        };
    }

    /// <summary>Value equality that compares the printer list element by element.</summary>
    public bool Equals(PrintSetup? other) =>
        other != null
        && Printers.SequenceEqual(other.Printers)
        && SelectedId == other.SelectedId
        && Destination == other.Destination
        && Bridge == other.Bridge
        && PcLanguage == other.PcLanguage
        && PcDpi == other.PcDpi
        && Template == other.Template
        && SizePreset == other.SizePreset
        && WidthMm.Equals(other.WidthMm)
        && HeightMm.Equals(other.HeightMm)
        && FontScale.Equals(other.FontScale);

    /// <summary>
    /// Hashes only the list length, not its elements, so setups equal under the element-wise Equals
    /// always hash alike; the three doubles and PcDpi are left out too, which only costs
    /// collisions.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Printers.Count, SelectedId, Destination, Bridge, PcLanguage, Template, SizePreset);
}

/// <summary>
/// The default <see cref="IPrintSetupStore"/>: one JSON file. An app that already persists through
/// its own store implements the same interface over that store instead ([G2]).
/// </summary>
public sealed class PrintSetupStore : IPrintSetupStore
{
    private readonly string? _path;
    private readonly object _gate = new();
    private PrintSetup _state;

    /// <summary><paramref name="path"/> null keeps it in memory; <paramref name="initial"/> otherwise seeds (and skips the file read).</summary>
    public PrintSetupStore(string? path = null, PrintSetup? initial = null)
    {
        _path = path;
        // An explicit initial wins over the file even when the file exists; a null path or absent
        // file starts from the defaults.
        _state = initial ?? (path is { } p && File.Exists(p) ? PrintSetup.Parse(SafeRead(p)) : new PrintSetup());
    }

    public PrintSetup State { get { lock (_gate) return _state; } }

    public event Action<PrintSetup>? Changed;

    public void Update(Func<PrintSetup, PrintSetup> fn)
    {
        PrintSetup next;
        lock (_gate)
        {
            // fn runs under the lock, so it must not call Update on this store or wait on another
            // thread that does.
            next = fn(_state);
            _state = next;
            if (_path != null)   // a failed save still updates in memory, so the session stays coherent (ADR-005)
            {
                // Resolved to a full path first because a bare file name has no directory part to
                // create.
                var dir = Path.GetDirectoryName(Path.GetFullPath(_path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var tmp = _path + ".tmp";
                // Written to a sibling temp file first, so a crash mid-write leaves the previous
                // file whole; any IO exception here escapes Update after the in-memory state has
                // already changed.
                File.WriteAllText(tmp, next.ToJson().ToJsonString());
                File.Move(tmp, _path, overwrite: true);      // atomic replace — no torn read for a watcher
            }
        }
        // Raised outside the lock so a handler that reads State or calls Update does not block on
        // or re-enter the gate while it is held; handlers can therefore see a later state than the
        // one passed.
        Changed?.Invoke(next);
    }

    private static string? SafeRead(string path)
    {
        try { return File.ReadAllText(path); }
        // A file that changed between File.Exists and the read is simply a fresh slot; a file we
        // cannot read means this store could never persist. Every other failure is a real fault
        // and `Parse(null)` would turn it into an empty default that a later save overwrites.
        catch (IOException e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }
}
