using System.Text.Json.Nodes;
namespace Garvora.Business.Menu;
/// <summary>Reads and minimal patches over the raw JsonObjects LocationChannels keeps (never mutated).
/// Patches touch only the keys you set (DeepMerge's intermediate objects are fresh new nodes — never aliases),
/// everything unknown deep-copied; a false/null flag = the key is deleted.</summary>
public static class ChannelVisibility
{
    public const string WebMenuKey = "webMenu";

    private static JsonObject? Obj(JsonObject? o, string k) => o?[k] as JsonObject;
    /// <summary>
    /// Only a JSON true counts; "true", 1 or any other value reads as not hidden.
    /// </summary>
    private static bool Bool(JsonNode? n) => n is JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.True;

    /// <summary>Price extraction = a positive price, rounded to 2dp (AwayFromZero); a JSON string is tolerated.</summary>
    public static double? PositivePrice(JsonNode? n)
    {
        if (n is not JsonValue jv) return null;
        double v = jv.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.Number => jv.GetValue<double>(),
            System.Text.Json.JsonValueKind.String => double.TryParse(jv.GetValue<string>().Trim(),
                                                         System.Globalization.NumberStyles.Float,
                                                         System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : double.NaN,
            _ => double.NaN
        };
        // Zero, negative, NaN, infinite and unparsable values give null; 9.999 becomes 999.9
        // cents, rounds to 1000 and returns 10.
        return double.IsFinite(v) && v > 0 ? Math.Round(v * 100, MidpointRounding.AwayFromZero) / 100 : null;
    }

    /// <summary>
    /// A non-array reads as no modes; non-string entries and names HideModeOf does not know are
    /// dropped, and duplicates collapse.
    /// </summary>
    private static HashSet<WebHideMode> Modes(JsonNode? n) => n is not JsonArray a ? new() : a
        .OfType<JsonValue>()
        .Select(x => x.GetValueKind() == System.Text.Json.JsonValueKind.String ? SalesChannels.HideModeOf(x.GetValue<string>()) : null)
        .OfType<WebHideMode>().ToHashSet();

    public static JsonObject? WebMenuOf(JsonObject? profile) => Obj(Obj(profile, "settings"), WebMenuKey);

    // ---- Web reads ----
    public static ChannelState WebItem(JsonObject? webMenu, string itemId)
    {
        var r = Obj(Obj(webMenu, "items"), itemId);
        return r is null ? ChannelState.Visible
            : new ChannelState(Bool(r["hidden"]), Modes(r["hiddenModes"]), PositivePrice(r["price"])).Normalized();
    }
    public static ChannelState WebCategory(JsonObject? webMenu, string categoryId)
    {
        var r = Obj(Obj(webMenu, "categories"), categoryId);
        return r is null ? ChannelState.Visible
            : new ChannelState(Bool(r["hidden"]), Modes(r["hiddenModes"]), null).Normalized();
    }

    // ---- Platform reads (platform price lives in the override) ----
    public static ChannelState PlatformItem(JsonObject? overrides, string itemId)
    {
        var r = Obj(Obj(overrides, "items"), itemId);
        return r is null ? ChannelState.Visible : new ChannelState(Bool(r["hidden"]), null, PositivePrice(r["price"]));
    }
    public static ChannelState PlatformCategory(JsonObject? overrides, string categoryId)
    {
        var r = Obj(Obj(overrides, "categories"), categoryId);
        return r is null ? ChannelState.Visible : new ChannelState(Bool(r["hidden"]), null, null);
    }

    /// <summary>
    /// An empty set yields null so the patch deletes the key; the array follows HideModes order,
    /// not set order.
    /// </summary>
    private static JsonNode? ModesJson(IReadOnlySet<WebHideMode> m) => m.Count == 0 ? null
        : new JsonArray(SalesChannels.HideModes.Where(m.Contains).Select(x => (JsonNode?)SalesChannels.Wire(x)).ToArray());
    /// <summary>
    /// A missing or non-positive price yields null, which deletes the stored price.
    /// </summary>
    private static JsonNode? PriceJson(double? p) => p is > 0 ? JsonValue.Create(p.Value) : null;

    // ---- Web patches: only the changed key; false = DELETE ----
    private static JsonObject ProfilePatch(string section, string id, JsonObject fields) =>
        new() { ["settings"] = new JsonObject { [WebMenuKey] = new JsonObject { [section] = new JsonObject { [id] = fields } } } };
    public static JsonObject WebItemPatch(string itemId, ChannelState next)
    {
        var n = next.Normalized();
        return ProfilePatch("items", itemId, new JsonObject
        {
            ["hidden"] = n.Hidden ? System.Text.Json.Nodes.JsonValue.Create(true) : null,
            ["hiddenModes"] = ModesJson(n.Modes!),
            ["price"] = PriceJson(n.Price)
        });
    }
    public static JsonObject WebCategoryPatch(string categoryId, ChannelState next)
    {
        var n = next.Normalized();
        return ProfilePatch("categories", categoryId, new JsonObject
        {
            ["hidden"] = n.Hidden ? System.Text.Json.Nodes.JsonValue.Create(true) : null,
            ["hiddenModes"] = ModesJson(n.Modes!)
        });
    }

    /// <summary>Structural deep-merge copy (objects recurse, null deletes, scalars/arrays replace,
    /// inputs untouched).</summary>
    public static JsonObject DeepMerge(JsonObject? b, JsonObject patch)
    {
        // Work on a clone so the caller's object is never changed.
        var a = b is null ? new JsonObject() : (JsonObject)b.DeepClone();
        foreach (var (key, pv) in patch)
        {
            if (pv is null) { a.Remove(key); continue; }
            // Recurse only when both sides are objects; otherwise clone the patch node, since a
            // node already attached to the patch cannot take a second parent.
            if (pv is JsonObject pobj && a[key] is JsonObject aobj) a[key] = DeepMerge(aobj, pobj);
            else a[key] = pv.DeepClone();
        }
        return a;
    }

    /// <summary>The Web optimistic after-state: merge the patch over a copy of the current settings.webMenu and
    /// return only that webMenu object. Never aliases the input.</summary>
    public static JsonObject? WebMenuAfter(JsonObject? webMenu, JsonObject patch)
    {
        // Wrap the menu in settings so the profile-shaped patch from ProfilePatch lines up; a null
        // menu starts empty.
        var b = new JsonObject { ["settings"] = new JsonObject { [WebMenuKey] = webMenu?.DeepClone() ?? new JsonObject() } };
        return WebMenuOf(DeepMerge(b, patch));
    }

    /// <summary>The landed predicate, value-based: the profile's webMenu entry for (itemId|categoryId) reads
    /// exactly as <paramref name="want"/> — hidden flag, hiddenModes (as a set), and price for an item
    /// (non-positive = none).</summary>
    public static bool WebLanded(JsonObject? profile, string? itemId, string? categoryId, ChannelState want)
    {
        var menu = WebMenuOf(profile);
        ChannelState got;
        if (itemId is not null) got = WebItem(menu, itemId);
        else if (categoryId is not null) got = WebCategory(menu, categoryId);
        else return false;

        var w = want.Normalized();
        if (got.Hidden != w.Hidden || !got.Modes!.SetEquals(w.Modes!)) return false;
        // Price is compared only for an item; a wanted price of zero or below must read back as no
        // price.
        return itemId is null || got.Price == (w.Price is > 0 ? w.Price : null);
    }

    /// <summary>The platform optimistic after-state: a clone of <paramref name="fresh"/> (the overrides object)
    /// with the one entry's new state — hidden written as true or removed, and for an item the price set when
    /// positive or removed otherwise. An entry left with nothing set is dropped. Items are written before
    /// categories. Never aliases <paramref name="fresh"/>.</summary>
    public static JsonObject PlatformOverridesWith(JsonObject? fresh, string? itemId, string? categoryId,
                                                   ChannelState next)
    {
        JsonObject items, categories;
        JsonObject o;
        if (fresh is not null)
        {
            o = (JsonObject)fresh.DeepClone();
            // A value under items or categories that is not an object is replaced by an empty map.
            items = o["items"] as JsonObject ?? new JsonObject();
            categories = o["categories"] as JsonObject ?? new JsonObject();
        }
        else
        {
            o = new JsonObject();
            items = new JsonObject();
            categories = new JsonObject();
        }
        o.Remove("items");      // re-added below so items precede categories
        o.Remove("categories");

        void Apply(JsonObject map, string id, bool withPrice)
        {
            var e = map[id] as JsonObject ?? new JsonObject();
            // Detach the entry so it can be dropped when empty; when kept, it is re-added at the
            // end of the map.
            map.Remove(id);
            if (next.Hidden) e["hidden"] = true; else e.Remove("hidden");
            if (withPrice)
            {
                if (next.Price is > 0) e["price"] = next.Price.Value; else e.Remove("price");
            }
            // The entry survives only if some member is not null, false or an empty string; for
            // example {"hidden":false} is dropped.
            if (!e.All(kv => kv.Value is null || (kv.Value is System.Text.Json.Nodes.JsonValue v
                                                  && (v.GetValueKind() == System.Text.Json.JsonValueKind.False
                                                      || (v.GetValueKind() == System.Text.Json.JsonValueKind.String && string.IsNullOrEmpty(v.GetValue<string>()))))))
            {
                map[id] = e;
            }
        }
        // When both ids are given, only the item is written; with neither, the maps are just
        // copied and reordered.
        if (itemId is not null) Apply(items, itemId, true);
        else if (categoryId is not null) Apply(categories, categoryId, false);
        // Both keys are always present in the result, even when empty.
        o["items"] = items;
        o["categories"] = categories;
        return o;
    }

    /// <summary>The reply's whole overrides object as a fresh clone; {} when absent — what
    /// <see cref="PlatformOverridesWith"/> expects as <c>fresh</c> when nothing is pulled.</summary>
    public static JsonObject OverridesOf(JsonObject? reply) => reply?["overrides"] is JsonObject o
        ? (JsonObject)o.DeepClone() : new JsonObject();
}
