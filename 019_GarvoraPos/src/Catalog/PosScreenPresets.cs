using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Catalog;

/// <summary>
/// The embedded screen-preset library and the layout built from a preset: which commands
/// sit in which rail of the frame, and which owned commands are left for the displays list.
/// <see cref="PosScreenCatalog.Element"/> gives the canonical command set.
/// </summary>
public static class PosScreenPresets
{
    private static readonly Lazy<IReadOnlyDictionary<string, JsonObject>> ById = new(() =>
    {
        var presets = PosVerticalDefaults.Resource("Garvora.Pos.screen-presets.json")?["presets"] as JsonArray;
        // Presets without a string id are skipped, and with duplicate ids the first one wins.
        return presets?.OfType<JsonObject>().Where(p => p["id"] is JsonValue v && v.GetValueKind() == JsonValueKind.String)
                   .GroupBy(p => p["id"]!.GetValue<string>(), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal)
               ?? [];
    });

    /// <summary>A preset's layout: its rails with the placed commands, and displays = every
    /// command placed nowhere else, in catalog order.</summary>
    public static PosScreenLayout? Layout(string? presetId)
    {
        // An unknown id, or a preset without a "zones" object, gives no layout.
        if (presetId is null || !ById.Value.TryGetValue(presetId, out var preset)
            || preset["zones"] is not JsonObject zones) return null;

        var placed = new HashSet<string>(StringComparer.Ordinal);
        var zoneLists = new List<KeyValuePair<string, IReadOnlyList<string>>>();
        // Rails are filled in Zones order, so a command listed in two rails lands only in the
        // earlier one.
        foreach (var z in Zones)
        {
            var l = new List<string>();
            // A missing or non-array rail contributes no commands, but the rail is still added as
            // an empty list.
            foreach (var n in zones[z] as JsonArray ?? [])
            {
                if (n is not JsonValue v || v.GetValueKind() != JsonValueKind.String) continue;
                var id = v.GetValue<string>();
                var el = PosScreenCatalog.Element(id);
                // The command must be a catalog command allowed in this rail and not already
                // placed.
                if (el is null || el.Kind != "command" || !el.Zones.Contains(z) || placed.Contains(id)) continue;
                // Supported, or required → placed.
                if (!PosScreenCommands.IsSupported(id) && !el.Required) continue;
                l.Add(id);
                placed.Add(id);
            }
            zoneLists.Add(new(z, l));
        }

        // Required commands the preset did not place are appended to their default rail.
        foreach (var el in PosScreenCatalog.Elements.Where(e => e.Kind == "command" && e.Required && !placed.Contains(e.Id)))
        {
            var i = zoneLists.FindIndex(kv => kv.Key == el.DefaultZone);
            // A default rail outside Zones is added as a new rail after the four standard ones.
            if (i < 0) zoneLists.Add(new(el.DefaultZone, [el.Id]));
            else zoneLists[i] = new(zoneLists[i].Key, [.. zoneLists[i].Value, el.Id]);
            placed.Add(el.Id);
        }

        // Every command not placed anywhere else joins the displays list.
        var displays = PosScreenCatalog.Elements
            .Where(e => e.Kind == "command" && !placed.Contains(e.Id))
            .Select(e => e.Id).ToList();
        // Only the base part is filled. No form-factor overrides are produced.
        return new PosScreenLayout(new PosScreenLayoutPart(zoneLists, displays, null, null, null, null), new Dictionary<PosFormFactor, PosScreenLayoutPart>(), null);
    }

    /// <summary>The frame's rails in reading order: menu bar, menu more, ticket bar,
    /// ticket more.</summary>
    public static IReadOnlyList<string> Zones { get; } = ["menuBar", "menuMore", "ticketBar", "ticketMore"];

    /// <summary>Every preset id the library carries.</summary>
    public static IReadOnlyCollection<string> Ids => ById.Value.Keys.ToList();
}
