namespace Garvora.Pos.Service.LabelPrint;

/// <summary>
/// The kiosk per-product "Mindesthaltbarkeit verfolgen?" decision, read from the inventory shelf-life settings
/// (<c>users/{owner}/inventory/shelf-life/settings.json</c>). It decides whether a product takes the best-by text.
/// Pure: <see cref="Parse"/> reads the settings, and <see cref="Tracked"/> resolves a single product against them.
/// </summary>
public sealed record PosShelfLifeRules(bool Active, IReadOnlyList<(string? Category, string? StorageCondition, string? Tracking)> CategoryRules)
{
    /// <summary>Off (no settings) = nothing tracked: no config means no stated rules, and the explicit switch never caused print.</summary>
    public static readonly PosShelfLifeRules Off = new(false, Array.Empty<(string?, string?, string?)>());

    public static string Path(string owner) => $"users/{owner}/inventory/shelf-life/settings.json";

    /// <summary>
    /// Non-string values read as null, so a rule field holding a number acts as unspecified.
    /// </summary>
    private static string? Str(System.Text.Json.Nodes.JsonNode? n) => n is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>Parses a settings.json; undefined/garbage is Off.</summary>
    public static PosShelfLifeRules Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Off;
        System.Text.Json.Nodes.JsonObject? root;
        try { root = System.Text.Json.Nodes.JsonNode.Parse(raw) as System.Text.Json.Nodes.JsonObject; }
        catch (System.Text.Json.JsonException) { return Off; }
        if (root == null) return Off;
        var locs = root["locations"] as System.Text.Json.Nodes.JsonObject;
        // Only a JSON true enables a location; "true" as a string or 1 does not.
        var anyOn = locs != null && locs.Any(kv => kv.Value is System.Text.Json.Nodes.JsonObject L && L["enabled"] is System.Text.Json.Nodes.JsonValue ev && ev.GetValueKind() == System.Text.Json.JsonValueKind.True);
        var rules = new List<(string?, string?, string?)>();
        if (root["categoryRules"] is System.Text.Json.Nodes.JsonArray arr)
            foreach (var n in arr)
                if (n is System.Text.Json.Nodes.JsonObject r)
                    rules.Add((Str(r["category"]), Str(r["storageCondition"]), Str((r["norm"] as System.Text.Json.Nodes.JsonObject)?["tracking"])));
        return new PosShelfLifeRules(anyOn, rules);
    }

    /// <summary>The product's explicit switch is taken as-is; otherwise the most specific matching category rule, first in insertion order on a tie.</summary>
    public bool Tracked(LabelProduct p)
    {
        // With no enabled location, even an explicit "on" switch is ignored.
        if (!Active) return false;
        // Only a shelf-life object with v equal to 1 counts as an explicit switch, and then any
        // tracking value other than "on" means not tracked, whatever the rules say.
        if (p.ShelfLife is System.Text.Json.Nodes.JsonObject sl && PosLabelSettingsRules.Number(sl["v"]) == 1)
            return Str(sl["tracking"]) == "on";
        (string? Category, string? StorageCondition, string? Tracking)? best = null;
        var bestSpec = 0;
        foreach (var r in CategoryRules)
        {
            // A rule naming neither field would match every product, so it is skipped rather than
            // acting as a catch-all.
            if (r.Category == null && r.StorageCondition == null) continue;
            if (r.Category != null && r.Category != p.Category) continue;
            if (r.StorageCondition != null && r.StorageCondition != p.StorageCondition) continue;
            // Specificity is 3 for category plus storage, 2 for category only and 1 for storage
            // only. The strict greater-than keeps the earliest rule on a tie.
            var spec = r.Category != null && r.StorageCondition != null ? 3 : r.Category != null ? 2 : 1;
            if (spec > bestSpec) { best = r; bestSpec = spec; }
        }
        // No matching rule means not tracked.
        return best?.Tracking == "on";
    }
}
