using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Pos.Icons;

namespace Garvora.Pos.Catalog;

/// <summary>The pad key's own face, or nothing.</summary>
public sealed record PosPadKeyLook(string? Label, string? Icon)
{
    /// <summary>A usable pad-key label from raw layout JSON. Only a JSON
    /// string counts; control characters turn into spaces, runs of
    /// whitespace collapse to one space, and the result is capped at 16
    /// characters and trimmed. Null when nothing readable is left.</summary>
    public static string? SanitizeLabel(JsonNode? raw)
    {
        // Only a JSON string counts; a number, boolean, object or array gives null rather than
        // being turned into text.
        if (raw is not JsonValue { } v || v.GetValueKind() != JsonValueKind.String)
            return null;
        var clean = new StringBuilder();
        foreach (var ch in v.GetValue<string>())
            clean.Append(ch is < ' ' or (>= '\u007f' and <= '\u009f') ? ' ' : ch);
        // A null separator array splits on any Unicode whitespace, and dropping empty entries
        // collapses runs and removes leading and trailing whitespace.
        var readable = string.Join(' ', clean.ToString().Split(default(char[])!,
            StringSplitOptions.RemoveEmptyEntries));
        if (readable.Length == 0) return null;
        // The cut can end on an inner space, for example when the 16th character is a space, so
        // the result is trimmed again.
        var label = CutCodePoints(readable, 16).Trim();
        return label.Length > 0 ? label : null;
    }

    /// <summary>The cap counts characters, not UTF-16 units, so a surrogate
    /// pair counts as one.</summary>
    private static string CutCodePoints(string s, int max)
    {
        int count = 0;
        for (int i = 0; i < s.Length; i++)
        {
            // A high surrogate followed by a low one is stepped over as one character; a lone
            // surrogate counts as one on its own.
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                i++;
            // Cuts just after the character that reaches the cap, so a pair at that position stays
            // whole; a string of 16 or fewer characters comes back unchanged.
            if (++count == max) return s[..(i + 1)];
        }
        return s;
    }

    /// <summary>One raw pad key: a label string and/or an icon name, present
    /// when usable, null ⇒ the caller reads its defaults. The icon is
    /// validated against the known icon set — an unknown name is ignored
    /// (null), never a crash.</summary>
    public static PosPadKeyLook? Sanitize(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var label = SanitizeLabel(o["label"]);
        // The icon name is kept as given; the parsed value is only used to check it.
        string? iconName = o["icon"] is JsonValue iv
            && iv.GetValueKind() == JsonValueKind.String
            && PosIcons.TryParse(iv.GetValue<string>(), out _)
                ? iv.GetValue<string>()
                : null;
        // A key with neither a usable label nor an icon gives null, so the caller uses its
        // defaults.
        return label != null || iconName != null ? new PosPadKeyLook(label, iconName) : null;
    }
}

/// <summary>One layout part: the named zones with their card ids in order,
/// the hidden pool, and optionally the function pad, per-row ordering, the
/// catalog data and per-size pad overrides. `Pad` null ⇒ the part has no
/// function pad.</summary>
public sealed record PosScreenLayoutPart(
    IReadOnlyList<KeyValuePair<string, IReadOnlyList<string>>> Zones,
    IReadOnlyList<string> Hidden,
    PosFunctionPad? Pad = null,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? RowOrder = null,
    JsonObject? Catalog = null,
    IReadOnlyDictionary<string, PosSizeVariant>? Sizes = null)
{
    /// <summary>The card ids filling one named zone, in order; null when
    /// the layout doesn't name it.</summary>
    public IReadOnlyList<string> Zone(string id)
        => Zones.FirstOrDefault(z => z.Key == id).Value;

    /// <summary>Equality over the whole shape — records can't compare the
    /// collections structurally on their own. Zone keys compare with
    /// whatever case they carry: "A1" ≠ "a1", on purpose.</summary>
    public bool Equals(PosScreenLayoutPart? other)
        => other is not null
           && Hidden.SequenceEqual(other.Hidden)
           && Zones.Count == other.Zones.Count
           && Equals(Pad, other.Pad)
           && Zones.Zip(other.Zones).All(p => p.First.Key == p.Second.Key
               && p.First.Value.SequenceEqual(p.Second.Value))
           && PosScreenLayouts.SameRowOrder(RowOrder, other.RowOrder)
           // Catalog compares by content, not by node reference.
           && JsonNode.DeepEquals(Catalog, other.Catalog)
           && (Sizes?.Count ?? 0) == (other.Sizes?.Count ?? 0)
           && (Sizes is null || Sizes.All(kv => other.Sizes!.TryGetValue(kv.Key, out var o) && o == kv.Value));

    /// <summary>
    /// Equal parts always share these counts, so this hash agrees with the structural Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Zones.Count, Hidden.Count);
}

/// <summary>Declared per-variant overrides on top of a pad's own values. A
/// value omitted from the override keeps the pad's own value.</summary>
public sealed record PosSizeVariant(int? Cols = null, int? Rows = null, string? ButtonSize = null)
{
    /// <summary>
    /// `with` keeps every other member of the pad.
    /// </summary>
    public PosFunctionPad ApplyTo(PosFunctionPad pad) => pad with
    {
        Cols = Cols ?? pad.Cols,
        Rows = Rows ?? pad.Rows,
        ButtonSize = ButtonSize ?? pad.ButtonSize,
    };
}

/// <summary>The whole screen layout: the base part, a separate part per
/// form factor, and the chosen style.</summary>
public sealed record PosScreenLayout(
    PosScreenLayoutPart Base,
    IReadOnlyDictionary<PosFormFactor, PosScreenLayoutPart> Forms,
    string? StyleId = null)
{
    /// <summary>
    /// Forms are matched by key, so their enumeration order does not affect equality.
    /// </summary>
    public bool Equals(PosScreenLayout? other)
        => other is not null
           && Base.Equals(other.Base)
           && StyleId == other.StyleId
           && Forms.Count == other.Forms.Count
           && Forms.All(kv => other.Forms.TryGetValue(kv.Key, out var o) && o.Equals(kv.Value));

    public override int GetHashCode() => HashCode.Combine(Base, Forms.Count, StyleId);
}

/// <summary>
/// The screen's visibility switches as read from the appearance object.
/// Defaults are applied only when a flag is read, never stored.
/// </summary>
public sealed class PosScreenFlags
{
    private readonly IReadOnlyDictionary<string, JsonValue> _values;

    public PosScreenFlags(IReadOnlyDictionary<string, JsonValue>? values = null)
        => _values = values ?? new Dictionary<string, JsonValue>();

    /// <summary>Whether an element shows: an `optional` element never does,
    /// one without a flag always does; otherwise the flag's value (or its
    /// match with `FlagOn`) decides, falling back to the defaults.</summary>
    public bool On(PosScreenElement el)
    {
        // Optional is checked before the flag, so a set flag never shows an optional element.
        if (el.Optional) return false;
        if (el.Flag is not { } f) return true;
        var v = _values.GetValueOrDefault(f);
        // With FlagOn, a missing or non-string value means off; the defaults are not consulted.
        if (el.FlagOn is { })
            return v is { } j && j.GetValueKind() == JsonValueKind.String
                   && j.GetValue<string>() == el.FlagOn;
        // A non-boolean value counts as unset; a flag missing from Defaults reads as false.
        return v?.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => Defaults.GetValueOrDefault(f),
        };
    }

    /// <summary>Raw explicit boolean value, no defaults merged, or null
    /// when the key was not explicitly set.</summary>
    public bool? Explicit(string flag)
        => _values.GetValueOrDefault(flag)?.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };

    /// <summary>Snapshot of the appearance values whose keys some catalog
    /// element uses as its flag, cloned.</summary>
    public static PosScreenFlags Of(JsonObject? appearance)
    {
        if (appearance is null) return new PosScreenFlags();
        // Keys match ordinally, so a key that differs only in case is ignored.
        var toggles = PosScreenCatalog.Elements.Select(e => e.Flag).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var values = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
        foreach (var (k, node) in appearance)
            if (toggles.Contains(k) && node is JsonValue v) values[k] = (JsonValue)v.DeepClone();
        return new PosScreenFlags(values);
    }

    /// <summary>
    /// Keys are sorted so insertion order does not matter, and values compare by JSON text, so true
    /// and "true" differ.
    /// </summary>
    private string Key() => string.Join(";", _values.OrderBy(kv => kv.Key, StringComparer.Ordinal)
        .Select(kv => kv.Key + "=" + kv.Value.ToJsonString()));
    public override bool Equals(object? obj) => obj is PosScreenFlags o && o.Key() == Key();
    public override int GetHashCode() => Key().GetHashCode(StringComparison.Ordinal);

    /// <summary>What's shown when nothing is explicitly set.</summary>
    public static IReadOnlyDictionary<string, bool> Defaults { get; } = new Dictionary<string, bool>(StringComparer.Ordinal)
    {
        ["showCategoryStrip"] = true,
        ["showSearch"] = true,
        ["showScanButton"] = true,
        ["showKeypadButton"] = true,
        ["showHardwareButton"] = true,
        ["showArrangeButton"] = true,
        ["showOpenOrders"] = true,
        ["showServiceModeToggle"] = true,
        ["showTablePicker"] = true,
        ["showOrderTypeToggle"] = true,
        ["showShiftChip"] = true,
        ["showShiftTasks"] = true,
        ["showTips"] = true,
        ["showDiscounts"] = true,
        ["showOrderNote"] = true,
        ["showClock"] = false,
        ["showHallPanel"] = true,
        ["showQuickMenu"] = false,
        ["showCodeNumpad"] = false,
        ["showRepeatButton"] = false,
        ["showGuestCount"] = false,
        ["showGuestAssign"] = false,
        ["showLineNotes"] = false,
        ["markSentLines"] = false,
        ["showQuickCash"] = false,
        ["upsellHints"] = true,
        ["fastCheckout"] = false,
        ["showCustomerContext"] = false,
        ["showCreditAvailable"] = false,
        ["showBirthdayOffer"] = false,
        ["showReceiptContact"] = false,
        ["showScheduleChip"] = false,
        ["showTableTimer"] = false,
        ["showTenderShortcuts"] = false,
        ["showForeignCash"] = false,
        ["showDonationRoundUp"] = false,
    };
}
