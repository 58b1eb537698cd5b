using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Catalog;

public sealed record PosResolvedScreenLayout(
    IReadOnlyDictionary<string, IReadOnlyList<string>> Zones,
    IReadOnlyDictionary<string, string> Placement,
    IReadOnlySet<string> Hidden,
    PosFunctionPad? Pad = null,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? RowOrder = null)
{
    /// <summary>Value equality over the resolved zones, placement, hidden set, pad and row order.</summary>
    public bool Equals(PosResolvedScreenLayout? other)
        => other is not null
           && Hidden.SetEquals(other.Hidden)
           && Placement.Count == other.Placement.Count
           && object.Equals(Pad, other.Pad)
           && PosScreenLayouts.SameRowOrder(RowOrder, other.RowOrder)
           && Placement.All(kv => other.Placement.TryGetValue(kv.Key, out var zone) && zone == kv.Value)
           && Zones.All(kv => other.Zones.TryGetValue(kv.Key, out var ids) && ids.SequenceEqual(kv.Value));

    /// <summary>
    /// Equal layouts always have equal counts, so this coarse hash stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Hidden.Count, Placement.Count);
}

/// <summary>Sanitize + normalize the persisted blob (null when no valid base).</summary>
public static partial class PosScreenLayouts
{
    private const int MaxIds = 200;
    private const int MaxZones = 32;

    public const string FunctionPadZone = "functionPad";

    /// <summary>
    /// An id starts with a letter and is at most 48 characters long.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_-]{0,47}$")]
    private static partial Regex IdRe();

    private static List<string> Ids(JsonNode? raw)
    {
        var list = new List<string>();
        if (raw is not JsonArray array) return list;
        foreach (var node in array)
        {
            // Non-string, malformed and duplicate entries are skipped, and first-occurrence order
            // is kept.
            if (node is JsonValue v && v.GetValueKind() == JsonValueKind.String
                                    && IdRe().IsMatch(v.GetValue<string>()) && !list.Contains(v.GetValue<string>()))
                list.Add(v.GetValue<string>());
            // This stops after 200 distinct valid ids and ignores the rest of the array.
            if (list.Count >= MaxIds) break;
        }
        return list;
    }

    private static PosScreenLayoutPart? Part(JsonNode? raw)
    {
        if (raw is not JsonObject obj) return null;
        var zones = new List<KeyValuePair<string, IReadOnlyList<string>>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (obj["zones"] is JsonObject zs)
        {
            var n = 0;
            foreach (var (key, node) in zs)
            {
                // Only valid keys count toward MaxZones. Past 32 zones, later keys are skipped
                // rather than ending the loop.
                if (!IdRe().IsMatch(key) || n >= MaxZones) continue;
                n++;
                // Ids already taken by an earlier zone are dropped through seen.Add, so the first
                // zone listing an id keeps it. A zone whose ids were all taken is still kept with
                // an empty list and counts toward MaxZones.
                zones.Add(new KeyValuePair<string, IReadOnlyList<string>>(key, Ids(node).Where(seen.Add).ToList()));
            }
        }
        // Ids already placed in a zone cannot also be hidden, and required elements are never
        // hidden.
        var hidden = Ids(obj["hidden"]).Where(id => !seen.Contains(id) && PosScreenCatalog.Element(id)?.Required != true).ToList();
        return new PosScreenLayoutPart(zones, hidden, SanitizePad(obj["pad"]), SanitizeRowOrder(obj["rowOrder"]),
            PosCatalogLook.SanitizePatch(obj["catalog"]), SanitizeSizes(obj["sizes"]));
    }

    /// <summary>
    /// Per-device-size variant map (cwid-8f5f7b22). A size class without a variant
    /// falls back to the form part. Only known size classes with a valid pad override
    /// are kept; <c>null</c> beats an empty map on no valid entry, mirroring
    /// <see cref="SanitizeRowOrder"/>'s own null-when-empty rule.
    /// </summary>
    public static IReadOnlyDictionary<string, PosSizeVariant>? SanitizeSizes(JsonNode? raw)
    {
        if (raw is not JsonObject obj) return null;
        var result = new Dictionary<string, PosSizeVariant>(StringComparer.Ordinal);
        foreach (var (key, node) in obj)
        {
            if (PosScreenSizeClass.ById(key) == null || node is not JsonObject varObj) continue;
            if (varObj["pad"] is not JsonObject padObj) continue; // no pad override to carry
            int? cols = CountBounded("cols", 2, 6);
            int? rows = CountBounded("rows", 1, 3);
            var buttonSize = padObj["buttonSize"] is JsonValue bv
                             && bv.GetValueKind() == JsonValueKind.String
                             && bv.GetValue<string>() is "md" or "lg"
                                 ? bv.GetValue<string>()
                                 : null;
            // A variant with no valid override is dropped, so that size class falls back to the
            // form part.
            if (cols == null && rows == null && buttonSize == null) continue;
            result[key] = new PosSizeVariant(cols, rows, buttonSize);
            // This continue ends each iteration, so the local function below is reached only
            // through the calls above it. It captures this iteration's padObj.
            continue;

            // Clamp a single override count the same way SanitizePad clamps its own
            // declared defaults.
            int? CountBounded(string k, int min, int max)
                => Number(padObj[k]) is { } v && double.IsFinite(v)
                    ? Math.Min(max, Math.Max(min, (int)Math.Floor(v + 0.5)))
                    : null;
        }
        return result.Count > 0 ? result : null;
    }

    /// <summary>Sanitize the per-row order. null if empty/invalid.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>>? SanitizeRowOrder(JsonNode? raw)
    {
        if (raw is not JsonObject obj) return null;
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var (key, node) in obj)
        {
            // Only kept, non-empty rows count toward the 32-key cap.
            if (!IdRe().IsMatch(key) || result.Count >= MaxZones) continue;
            var ids = Ids(node);
            if (ids.Count > 0) result[key] = ids;
        }
        return result.Count > 0 ? result : null;
    }

    /// <summary>Compares two row orders: same count and, per key, the same id sequence.
    /// Null counts as empty.</summary>
    public static bool SameRowOrder(IReadOnlyDictionary<string, IReadOnlyList<string>>? a,
                                    IReadOnlyDictionary<string, IReadOnlyList<string>>? b)
    {
        // A null map and an empty map compare equal, because both count as 0.
        if ((a?.Count ?? 0) != (b?.Count ?? 0)) return false;
        return a == null || a.All(kv => b!.TryGetValue(kv.Key, out var o) && kv.Value.SequenceEqual(o));
    }

    internal static double? Number(JsonNode? v)
    {
        if (v is not JsonValue jv || jv.GetValueKind() != JsonValueKind.Number) return null;
        // Later attempts cover values whose stored type does not convert to double.
        if (jv.TryGetValue<double>(out var d)) return d;
        if (jv.TryGetValue<long>(out var l)) return l;
        if (jv.TryGetValue<int>(out var i)) return i;
        if (jv.TryGetValue<decimal>(out var m)) return (double)m;
        return null;
    }

    private static int ClampInt(JsonNode? v, int min, int max, int dflt)
    {
        var d = Number(v);
        if (d == null || !double.IsFinite(d.Value)) return dflt;
        // Floor(v + 0.5) rounds halves up before clamping. For example, 1.5 becomes 2, and 7.4
        // becomes 7, which clamps to 6.
        return Math.Min(max, Math.Max(min, (int)Math.Floor(d.Value + 0.5)));
    }

    /// <summary>Sanitize the function pad (`null` when absent/invalid).</summary>
    public static PosFunctionPad? SanitizePad(JsonNode? raw)
    {
        if (raw is not JsonObject obj) return null;
        var d = PosFunctionPad.Default;
        // An absent or malformed slot keeps the default pad slot.
        var slot = obj["slot"] is JsonValue s && s.GetValueKind() == JsonValueKind.String && IdRe().IsMatch(s.GetValue<string>())
            ? s.GetValue<string>()
            : d.Slot;
        var buttonSize = obj["buttonSize"] is JsonValue bs && bs.GetValueKind() == JsonValueKind.String && bs.GetValue<string>() is "md" or "lg"
            ? bs.GetValue<string>()
            : d.ButtonSize;
        return new PosFunctionPad(slot, ClampInt(obj["cols"], 2, 6, d.Cols), ClampInt(obj["rows"], 1, 3, d.Rows),
                                  buttonSize, SanitizePadKeys(obj["keys"]));
    }

    /// <summary>
    /// Per-key look override: map of stable <c>id</c> → overrides; null when empty / invalid.
    /// </summary>
    public static IReadOnlyDictionary<string, PosPadKeyLook>? SanitizePadKeys(JsonNode? raw)
    {
        if (raw is not JsonObject obj) return null;
        var result = new Dictionary<string, PosPadKeyLook>(StringComparer.Ordinal);
        foreach (var (key, node) in obj)
        {
            // Stops once 18 overrides are kept. Invalid keys and looks do not count.
            if (result.Count >= 18) break;
            if (!IdRe().IsMatch(key)) continue;
            var look = PosPadKeyLook.Sanitize(node);
            if (look != null) result[key] = look;
        }
        return result.Count > 0 ? result : null;
    }

    /// <summary>Sanitize a persisted layout. A layout that fails validation
    /// returns null and the default renders.</summary>
    public static PosScreenLayout? Sanitize(JsonNode? raw)
    {
        // Without a valid base object, the whole layout is rejected.
        if (raw is not JsonObject obj || Part(obj["base"]) is not { } basePart) return null;
        var forms = new Dictionary<PosFormFactor, PosScreenLayoutPart>();
        // Only form factors known to the enum are read, by their id. Other keys are ignored, and
        // missing forms fall back to base in PartFor.
        if (obj["forms"] is JsonObject fs)
            foreach (var f in Enum.GetValues<PosFormFactor>())
                if (Part(fs[PosFormFactors.Id(f)]) is { } p) forms[f] = p;
        var styleId = obj["styleId"] is JsonValue sv && sv.GetValueKind() == JsonValueKind.String && IdRe().IsMatch(sv.GetValue<string>())
            ? sv.GetValue<string>()
            : null;
        return new PosScreenLayout(basePart, forms, styleId);
    }

    /// <summary>The part that applies to a form factor (fallback: base). null → base part.</summary>
    public static PosScreenLayoutPart PartFor(PosScreenLayout layout, PosFormFactor? ff)
        => ff is { } f && layout.Forms.TryGetValue(f, out var p) ? p : layout.Base;

    /// <summary>
    /// size-class override over a form part: same base → form → size hierarchy the
    /// pad's cols/rows/buttonSize follow. null or unknown class → the plain form
    /// part, byte-identical to today.
    /// </summary>
    public static PosScreenLayoutPart PartFor(PosScreenLayout layout, PosFormFactor? ff, string? sizeClass)
    {
        var part = PartFor(layout, ff);
        // A size variant only patches the pad. Without a pad on the part, the part is returned
        // unchanged.
        return sizeClass != null
               && part.Sizes is { } sizes
               && sizes.TryGetValue(sizeClass, out var variant)
               && part.Pad is { } pad
               ? part with { Pad = variant.ApplyTo(pad) }
               : part;
    }
}

/// <summary>Resolve a part against the screen state.</summary>
public static partial class PosScreenLayouts
{
    public static PosResolvedScreenLayout Resolve(PosScreenLayoutPart part, PosScreenFlags flags, bool functionPad = false)
    {
        // Every catalog zone starts with an empty list, so the result lists all zones, even empty
        // ones.
        var zones = PosScreenCatalog.Zones.ToDictionary(z => z.Id, _ => new List<string>(), StringComparer.Ordinal);
        var placement = new Dictionary<string, string>(StringComparer.Ordinal);
        var hidden = new HashSet<string>(StringComparer.Ordinal);
        // With the function pad off, capacity is 0, so every element aimed at the pad goes to its
        // default zone.
        var padCapacity = functionPad ? (part.Pad ?? PosFunctionPad.Default).Capacity : 0;
        // The function pad zone is iterated last; items beyond its capacity fall back to their default zone.
        foreach (var (zoneId, rawIds) in part.Zones.OrderBy(z => z.Key == FunctionPadZone ? 1 : 0))
        {
            // Ids listed under an unknown zone are skipped here. The default pass below may still
            // place them.
            if (PosScreenCatalog.Zone(zoneId) == null) continue;
            foreach (var id in rawIds)
            {
                var el = PosScreenCatalog.Element(id);
                // The first placement wins, so an id repeated in a later zone is ignored.
                if (el == null || placement.ContainsKey(id)) continue;
                var target = PosScreenCatalog.AllowsZone(el, zoneId) ? zoneId : el.DefaultZone;
                if (target == FunctionPadZone
                    && zones.TryGetValue(FunctionPadZone, out var pad)
                    && pad.Count >= padCapacity)
                    target = el.DefaultZone;
                // A target zone missing from the catalog leaves the element unplaced here. The
                // default pass then retries its default zone.
                if (!zones.TryGetValue(target, out var list)) continue;
                list.Add(id);
                placement[id] = target;
            }
        }
        foreach (var id in part.Hidden)
        {
            var el = PosScreenCatalog.Element(id);
            // Placement beats hiding: an element placed in a zone stays visible even if listed as
            // hidden.
            if (el != null && !el.Required && !placement.ContainsKey(id)) hidden.Add(id);
        }
        foreach (var el in PosScreenCatalog.Elements)
        {
            if (placement.ContainsKey(el.Id) || hidden.Contains(el.Id)) continue;
            // Required elements ignore the screen flags and are always placed when their default
            // zone exists.
            if (!el.Required && !flags.On(el)) { hidden.Add(el.Id); continue; }
            if (!zones.TryGetValue(el.DefaultZone, out var list)) continue;
            list.Add(el.Id);
            placement[el.Id] = el.DefaultZone;
        }
        // Companions hide with their owner.
        foreach (var el in PosScreenCatalog.Elements)
        {
            // This is a single pass in catalog order. A companion hidden here cascades only to
            // companions that come later in the catalog.
            if (el.Requires is not { } owner || !hidden.Contains(owner)) continue;
            if (!placement.TryGetValue(el.Id, out var zone)) continue;
            // Indexing is safe because placement only ever records zones present in the
            // dictionary.
            zones[zone].Remove(el.Id); placement.Remove(el.Id); hidden.Add(el.Id);
        }
        // The pad is only reported when the function pad zone holds at least one item.
        PosFunctionPad? resolvedPad = functionPad && zones.TryGetValue(FunctionPadZone, out var padItems) && padItems.Count > 0
            ? part.Pad ?? PosFunctionPad.Default
            : null;
        return new PosResolvedScreenLayout(zones.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value, StringComparer.Ordinal),
            placement, hidden, resolvedPad, part.RowOrder);
    }
}
