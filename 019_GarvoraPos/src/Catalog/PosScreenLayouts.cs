namespace Garvora.Pos.Catalog;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Decodes, sanitises, resolves and carries the layout carrier. Every method is
/// pure: no IO, clock, or randomness, so the same inputs always produce the
/// same result.
/// </summary>
public static partial class PosScreenLayouts
{
    private const int MaxIds = 200;

    private const int MaxZones = 32;

    /// <summary>
    /// An id starts with a letter and holds at most 48 characters of letters, digits, underscore or
    /// hyphen.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_-]{0,47}$")]
    private static partial Regex IdRe();

    /// <summary>
    /// A node as string ids, order-preserving and deduplicated, never longer
    /// than <see cref="MaxIds"/>; anything that is not an array yields an
    /// empty list, and non-string or ill-formed members are dropped.
    /// </summary>
    private static List<string> Ids(JsonNode? raw)
    {
        var ids = new List<string>();
        if (raw is not JsonArray array)
        {
            return ids;
        }

        foreach (var item in array)
        {
            if (item is JsonValue value
                && value.GetValueKind() == JsonValueKind.String)
            {
                var id = value.GetValue<string>();
                // The linear Contains is bounded because the list never grows past MaxIds.
                if (IdRe().IsMatch(id) && !ids.Contains(id, StringComparer.Ordinal))
                {
                    ids.Add(id);
                }
            }

            // The cap counts kept ids, not scanned members, so a list full of junk is read to its
            // end.
            if (ids.Count >= MaxIds)
            {
                break;
            }
        }

        return ids;
    }

    /// <summary>
    /// One part from its node, or <c>null</c> when the node is not an object.
    /// Ill-formed zone ids are dropped and zones past <see cref="MaxZones"/>
    /// in document order ignored; an element id already listed in an earlier
    /// zone is dropped from later ones. Hidden ids drop elements placed in a
    /// zone and required elements.
    /// </summary>
    private static PosScreenLayoutPart? Part(JsonNode? raw)
    {
        if (raw is not JsonObject part)
        {
            return null;
        }

        var zones = new List<KeyValuePair<string, IReadOnlyList<string>>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (part["zones"] is JsonObject zoneMap)
        {
            var count = 0;
            foreach (var (zoneId, node) in zoneMap)
            {
                // Ill-formed zone ids do not use up the 32-zone budget; only accepted zones count.
                if (IdRe().IsMatch(zoneId) && count < MaxZones)
                {
                    count++;
                    zones.Add(new KeyValuePair<string, IReadOnlyList<string>>(
                        zoneId, [.. Ids(node).Where(seen.Add)]));
                }
            }
        }

        // Hidden is filtered after all zones are read, so an id both placed and hidden stays
        // placed.
        var hidden = Ids(part["hidden"])
            .Where(id => !seen.Contains(id)
                         && PosScreenCatalog.Element(id)?.Required != true)
            .ToList();

        return new(zones, hidden);
    }

    /// <summary>
    /// Decodes the layout JSON and sanitises it into a sparse override, or
    /// <c>null</c> when <c>raw</c> is not an object or its <c>base</c> member
    /// is absent or not an object. Unknown keys are ignored, ill-formed or
    /// repeated ids dropped, and each list is capped at 200 ids; a form under
    /// a key outside <see cref="PosFormFactor"/> is ignored.
    /// </summary>
    public static PosScreenLayout? Sanitize(JsonNode? raw)
    {
        if (raw is not JsonObject root)
        {
            return null;
        }

        var basePart = Part(root["base"]);
        if (basePart is null)
        {
            return null;
        }

        var forms = new Dictionary<PosFormFactor, PosScreenLayoutPart>();
        if (root["forms"] is JsonObject formMap)
        {
            foreach (var ff in Enum.GetValues<PosFormFactor>())
            {
                // Only keys named by a known form factor are looked up, so unknown form keys are
                // never read.
                var part = Part(formMap[PosFormFactors.Id(ff)]);
                if (part is not null)
                {
                    forms[ff] = part;
                }
            }
        }

        string? styleId = root["styleId"] is JsonValue styleValue
            && styleValue.GetValueKind() == JsonValueKind.String
            && IdRe().IsMatch(styleValue.GetValue<string>())
                ? styleValue.GetValue<string>()
                : null;

        return new PosScreenLayout(basePart, forms, styleId);
    }

    /// <summary>
    /// Effective sparse override for a form factor: an existing <see cref="PosScreenLayout.Forms"/>
    /// entry for it, otherwise <see cref="PosScreenLayout.Base"/>; a
    /// <c>null</c> form factor always yields <see cref="PosScreenLayout.Base"/>.
    /// </summary>
    public static PosScreenLayoutPart PartFor(
        PosScreenLayout layout,
        PosFormFactor? ff) =>
        ff is { } factor && layout.Forms.TryGetValue(factor, out var format)
            ? format
            : layout.Base;

    /// <summary>
    /// Overlays the override on the catalog: every zone starts empty, stored
    /// zone ids and element ids the catalog does not know are ignored, and an
    /// element stored in a zone it does not allow lands in its default zone.
    /// Hidden ids then hide known, unplaced, non-required elements. Every
    /// remaining element lands in its default zone, unless it is not required
    /// and its flag is off, in which case it is hidden. Finally an element
    /// whose <see cref="PosScreenElement.Requires"/> names a hidden element is
    /// removed from its zone and hidden too.
    /// </summary>
    public static PosResolvedScreenLayout Resolve(
        PosScreenLayoutPart part,
        PosScreenFlags flags)
    {
        var zones = PosScreenCatalog.Zones
            .ToDictionary(z => z.Id, _ => new List<string>(), StringComparer.Ordinal);
        var placement = new Dictionary<string, string>(StringComparer.Ordinal);
        var hidden = new HashSet<string>(StringComparer.Ordinal);

        // An element claimed by an earlier zone is skipped in later ones, so each element lands at
        // most once.
        foreach (var (zoneId, ids) in part.Zones)
        {
            if (PosScreenCatalog.Zone(zoneId) is null)
            {
                continue;
            }

            foreach (var id in ids)
            {
                var element = PosScreenCatalog.Element(id);
                if (element is null || placement.ContainsKey(id))
                {
                    continue;
                }

                // A zone the element does not allow redirects it to its default zone rather than
                // dropping it.
                var landing = element.Zones.Contains(zoneId, StringComparer.Ordinal)
                    ? zoneId
                    : element.DefaultZone;
                // A default zone missing from the catalog leaves the element neither placed nor
                // hidden.
                if (!zones.TryGetValue(landing, out var landingIds))
                {
                    continue;
                }

                landingIds.Add(id);
                placement[id] = landing;
            }
        }

        foreach (var id in part.Hidden)
        {
            var element = PosScreenCatalog.Element(id);
            if (element is not null && !element.Required && !placement.ContainsKey(id))
            {
                hidden.Add(id);
            }
        }

        foreach (var element in PosScreenCatalog.Elements)
        {
            if (placement.ContainsKey(element.Id) || hidden.Contains(element.Id))
            {
                continue;
            }

            // A required element is placed even when its flag is off.
            if (!element.Required && !flags.On(element))
            {
                hidden.Add(element.Id);
                continue;
            }

            if (!zones.TryGetValue(element.DefaultZone, out var landingIds))
            {
                continue;
            }

            landingIds.Add(element.Id);
            placement[element.Id] = element.DefaultZone;
        }

        // An element whose prerequisite is hidden is taken out of its zone
        // and hidden as well.
        foreach (var element in PosScreenCatalog.Elements)
        {
            if (element.Requires is { } requires
                && hidden.Contains(requires)
                && placement.TryGetValue(element.Id, out var zoneId))
            {
                zones[zoneId].Remove(element.Id);
                placement.Remove(element.Id);
                hidden.Add(element.Id);
            }
        }

        return new(
            zones.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value, StringComparer.Ordinal),
            placement,
            hidden);
    }
}
