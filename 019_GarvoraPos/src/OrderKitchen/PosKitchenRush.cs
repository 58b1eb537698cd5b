using System.Text.Json.Nodes;

namespace Garvora.Pos.OrderKitchen;

public sealed record PosKitchenSetup(bool AnyShared, IReadOnlySet<string> Locations)
{
    /// <summary>
    /// The ordinal comparer means "A1" and "a1" are different locations.
    /// </summary>
    public static PosKitchenSetup None { get; } = new(false, new HashSet<string>(StringComparer.Ordinal));
    public bool Any => AnyShared || Locations.Count > 0;
    /// True when this one lands on the kitchen: shared = the one the host serves; else its
    /// location is wired; single-station (no location) just needs any.
    public bool Connected(string? locationId) =>
        AnyShared || (locationId is { Length: > 0 } ? Locations.Contains(locationId) : Locations.Count > 0);

    /// `{stations[],stationPrinters[]{locationId}}`; non-object entries are skipped. A null/absent/empty
    /// locationId = "any location" = shared, else only that location is served.
    public static PosKitchenSetup Parse(string? kdsSettingsJson)
    {
        if (string.IsNullOrWhiteSpace(kdsSettingsJson)) return None;
        JsonObject? root;
        // Valid JSON that is not an object, such as an array, yields null here and ends up as
        // None.
        try { root = JsonNode.Parse(kdsSettingsJson) as JsonObject; }
        catch (System.Text.Json.JsonException) { return None; }
        if (root is null) return None;
        var shared = false;
        var locs = new HashSet<string>(StringComparer.Ordinal);
        // Both arrays feed one set, so a location listed in either one counts as wired.
        foreach (var prop in new[] { "stations", "stationPrinters" })
            if (root[prop] is JsonArray arr)
                foreach (var node in arr)
                    if (node is JsonObject o)
                    {
                        // A locationId that is a number, bool or JSON null reads as absent, so
                        // {"locationId":7} marks the setup shared.
                        var l = o["locationId"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                            ? v.GetValue<string>() : null;
                        // An empty string counts as shared too, the same as a missing key.
                        if (string.IsNullOrEmpty(l)) shared = true; else locs.Add(l);
                    }
        return new PosKitchenSetup(shared, locs);
    }
}

public static class PosKitchenRush
{
    /// Needs lines and no delivery; then shown while the kitchen is connected or a rush is already on.
    public static bool Available(bool kitchenConnected, string? orderType, bool hasLines, bool rushOn) =>
        hasLines && orderType != "delivery" && (kitchenConnected || rushOn);

    // a saved (fired) line counts — else rushing an order is unreachable after fire
    public static bool HasLines(Controller.TakingUi t) => t.Lines.Count > 0 || t.SavedLines.Count > 0;
    public static bool Available(Controller.TakingUi t, PosKitchenSetup kitchen) =>
        Available(kitchen.Connected(t.Location?.Id), t.OrderType, HasLines(t), t.KitchenRush);

    /// POST body: `kitchenRush:true` plus `kitchenRushAt` flags it from the create; off sends nothing.
    public static void PutCreate(JsonObject o, Controller.TakingUi t, string nowIso)
    {
        if (!t.KitchenRush) return;
        o["kitchenRush"] = true; o["kitchenRushAt"] = nowIso;
    }
    /// PATCH body: only when the rush was toggled; `kitchenRush` and `kitchenRushAt` together.
    public static void PutPatch(JsonObject patch, Controller.TakingUi t, string nowIso)
    {
        if (!t.KitchenRushChanged) return;
        // False is sent too, so turning the rush off reaches the server.
        patch["kitchenRush"] = t.KitchenRush; patch["kitchenRushAt"] = nowIso;
    }

    // every open mirrors it so a Save can't revert a shipped rush; only while untouched (still clean) —
    // else the later Save must persist what you tapped
    public static Controller.TakingUi Loaded(Controller.TakingUi cur, bool? fileRush)
    {
        // A null file value is treated the same as false.
        var r = fileRush == true;
        // After a local toggle, only the sent copy follows the file, so the tap survives a reload.
        return !cur.KitchenRushChanged ? cur with { KitchenRush = r, SentKitchenRush = r } : cur with { SentKitchenRush = r };
    }
    /// a changed PATCH landed, so the flag is the server's now; offline and failed don't.
    public static Controller.TakingUi Sent(Controller.TakingUi cur, bool ok, bool changed, bool rush) =>
        !ok || !changed ? cur : cur with { SentKitchenRush = rush };
}
