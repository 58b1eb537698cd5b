// The order pipeline stand-in's menu and venue canon (see OrderPipelineStub.cs): after the orders, each drain applies
// the owner's back-office signals waiting in the data bucket, oldest first, and deletes them:
// - users/{owner}/locations/{id}/….profile.location.update.json (015's LocationsRepository): a create (the profile
//   names its id) writes users/{owner}/locations/{id}/profile.location.json, an update merges into it; the venue's
//   row in userprofile.json's locations (name, domainName, active, status) follows it;
// - users/{owner}/menu-items/….menu-item.update.json (015's MenuRepository and MembershipWriter, the option stops,
//   019's till stop): create, fullUpdate, moveToCategory, or a delta (updates: each key set, null removes it; the
//   stop pockets stoplistByLocation and optionStops, sent as patches, merged entry by entry), and
//   users/{owner}/….menuitem.delete.json; a create without an id is given one; each dish is kept in
//   users/{owner}/menu-items/{id}.menu-item.json (a dish the dictionary lists without one starts from its entry) and in
//   the profile's menu-items dictionary (type "item");
// - users/{owner}/signals/group-items/….group-item.create.json, users/{owner}/….category.update.json and
//   ….category.delete.json: the categories, as the dictionary's type "group" entries;
// - users/{owner}/….userprofile.update.json (015's custom menus): each key it names set whole in userprofile.json.
// Each signal's operation receipt is written as for orders. When the canon changed, each venue's public menu (026's
// CdnMenu, camelCase) is published to the orders bucket at {DOMAIN}/menu_{lang}.json (DOMAIN: the venue's
// domainName, else its id, upper-cased), for English, the venue's default language and the languages the names are
// translated to: the dishes sold there (an empty locationPrices means every venue) at their price there, their stops
// and options' stops, hasImage, soldByWeight for a dish whose unit in the inventory mirror
// (users/{owner}/inventory/products.json, 015's SaveDishProductAsync) is kg or g, the categories; a change of that file
// alone publishes them too. The backend stand-in serves these at the brand's CDN host and applies
// the Yandex Cloud circuit's item patch and the signup's first venue through the same members.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Garvora.OrderPipeline.Stub;

public sealed partial class OrderPipelineStub
{
    private string ProfileKey => $"users/{ownerId}/userprofile.json";
    private string DishKey(string id) => $"users/{ownerId}/menu-items/{id}.menu-item.json";
    private string VenueKey(string id) => $"users/{ownerId}/locations/{id}/profile.location.json";
    private string ProductsKey => $"users/{ownerId}/inventory/products.json";
    private string? _productsTag;

    /// <summary>The Key elements of the owner's files in the data bucket; none before the bucket is made.</summary>
    private async Task<List<XElement>> OwnerDataKeysAsync()
    {
        using var listed = await SendAsync(HttpMethod.Get, Url(dataBucket, "") + "?list-type=2&prefix=" + Uri.EscapeDataString($"users/{ownerId}/"));
        if (listed.StatusCode == HttpStatusCode.NotFound) return [];
        return XDocument.Parse(await listed.EnsureSuccessStatusCode().Content.ReadAsStringAsync()).Descendants()
            .Where(e => e.Name.LocalName == "Key").ToList();
    }

    /// <summary>Applies the owner's waiting menu and venue signals, then publishes the venues' menus.</summary>
    private async Task DrainCanonAsync(List<XElement> keys)
    {
        var signals = keys.Select(e => CanonSignalName().Match(e.Value)).Where(m => m.Success)
            .OrderBy(m => m.Groups["sid"].Value, StringComparer.Ordinal).ToList();
        // The dishes' units (015's inventory mirror, written in place) change the menus too.
        var productsTag = keys.FirstOrDefault(e => e.Value == ProductsKey)?.Parent?.Elements().FirstOrDefault(e => e.Name.LocalName == "ETag")?.Value;
        if (signals.Count == 0 && productsTag == _productsTag) return;
        _productsTag = productsTag;
        foreach (var m in signals)
        {
            var body = JsonNode.Parse(await TextAsync(Url(dataBucket, m.Value)))!.AsObject();
            body.Remove("chainId");
            var operationId = (body["_cmd"] as JsonObject)?["operationId"]?.GetValue<string>();
            body.Remove("_cmd");
            var refusal = m.Groups["kind"].Value switch
            {
                "profile.location.update" => await VenueAsync(m.Groups["loc"].Value, body),
                "menu-item.update" or "menuitem.delete" => await DishAsync(body),
                "userprofile.update" => await ProfileAsync(body),
                _ => await GroupAsync(m.Groups["kind"].Value, body),
            };
            if (refusal is not null) Refused.Add(m.Value + ": " + refusal);
            await ReceiptAsync(operationId, refusal);
            (await SendAsync(HttpMethod.Delete, Url(dataBucket, m.Value))).EnsureSuccessStatusCode();
        }
        await PublishMenusAsync();
    }

    /// <summary>The signup's first venue, made as a venue signal makes one, the owner's profile starting from
    /// <paramref name="owner"/>, and the menus published.</summary>
    public async Task FirstVenueAsync(string id, JsonObject venue, JsonObject owner)
    {
        await VenueAsync(id, venue, owner);
        await PublishMenusAsync();
    }

    /// <summary>A venue made (its profile names its id) or changed, and its row in the owner's profile, which takes the
    /// fields of <paramref name="owner"/> it lacks.</summary>
    private async Task<string?> VenueAsync(string id, JsonObject body, JsonObject? owner = null)
    {
        var venue = await ReadAsync(dataBucket, VenueKey(id));
        if (venue is null && body["id"] is null) return "location_not_found";
        venue ??= [];
        foreach (var (k, v) in body) Merge(venue, k, v);
        await PutAsync(dataBucket, VenueKey(id), venue);
        var profile = await ReadAsync(dataBucket, ProfileKey) ?? [];
        foreach (var (k, v) in owner ?? [])
            if (profile[k] is null) profile[k] = v?.DeepClone();
        if (profile["locations"] is not JsonObject rows) profile["locations"] = rows = [];
        if (rows[id] is not JsonObject row) rows[id] = row = [];
        foreach (var k in new[] { "name", "domainName", "active", "status" })
            if (venue[k] is { } v) row[k] = v.DeepClone();
        await PutAsync(dataBucket, ProfileKey, profile);
        return null;
    }

    /// <summary>A dish signal applied to the dish's document and its dictionary entry.</summary>
    private async Task<string?> DishAsync(JsonObject signal)
    {
        var action = Str(signal["action"]);
        var id = action == "create" ? Str(signal["menuItem"]?["id"]) : Str(signal["itemId"]);
        // A dish made without an id (015's voice assistant sends it so) is given one here.
        if (id.Length == 0 && action == "create") id = "item-" + Guid.NewGuid().ToString("N")[..12];
        if (id.Length == 0) return "item_id_missing";
        var profile = await ReadAsync(dataBucket, ProfileKey) ?? [];
        if (profile["menu-items"] is not JsonObject entries) profile["menu-items"] = entries = [];
        // A dish the profile lists without a document of its own is its entry there.
        var dish = await ReadAsync(dataBucket, DishKey(id)) ?? (entries[id] as JsonObject)?.DeepClone().AsObject();
        dish?.Remove("type");
        switch (action)
        {
            case "delete":
                (await SendAsync(HttpMethod.Delete, Url(dataBucket, DishKey(id)))).EnsureSuccessStatusCode();
                entries.Remove(id);
                await PutAsync(dataBucket, ProfileKey, profile);
                return null;
            case "create" or "fullUpdate":
                var categoryId = signal["categoryId"] ?? dish?["categoryId"];
                dish = signal["menuItem"]!.DeepClone().AsObject();
                dish["categoryId"] = categoryId?.DeepClone();
                break;
            case "moveToCategory" when dish is not null:
                dish["categoryId"] = signal["categoryId"]?.DeepClone();
                break;
            case "" when dish is not null && signal["updates"] is JsonObject updates:
                foreach (var (k, v) in updates)
                    Patch(dish, new JsonObject { [k] = v?.DeepClone() }, k switch { "stoplistByLocation" => 1, "optionStops" => 2, _ => 0 });
                break;
            default:
                return dish is null ? "item_not_found" : "unknown_item_action";
        }
        // A dish filed under a category the menu doesn't have yet brings it, by the name it was sent with.
        if (Str(dish["categoryId"]) is { Length: > 0 } cat && entries[cat] is null && Str(signal["categoryName"]) is { Length: > 0 } name)
            entries[cat] = new JsonObject
            {
                ["type"] = "group", ["id"] = cat, ["name"] = name, ["nameTranslations"] = signal["categoryNameTranslations"]?.DeepClone(),
                ["status"] = "active",
            };
        dish["id"] = id;
        dish["updatedAt"] = Now();
        await PutAsync(dataBucket, DishKey(id), dish);
        var entry = dish.DeepClone().AsObject();
        entry["type"] = "item";
        entries[id] = entry;
        await PutAsync(dataBucket, ProfileKey, profile);
        return null;
    }

    /// <summary>The Yandex Cloud circuit's item patch (its delta, as a delta signal carries it), and the menus published.</summary>
    public async Task<string?> PatchItemAsync(string itemId, JsonObject updates)
    {
        var refusal = await DishAsync(new JsonObject { ["itemId"] = itemId, ["updates"] = updates.DeepClone() });
        if (refusal is null) await PublishMenusAsync();
        return refusal;
    }

    /// <summary>Sets each key of <paramref name="patch"/> (null removes it); objects <paramref name="depth"/> levels down
    /// are merged the same way.</summary>
    private static void Patch(JsonObject into, JsonObject patch, int depth)
    {
        foreach (var (k, v) in patch)
            if (v is null) into.Remove(k);
            else if (depth > 0 && v is JsonObject inner)
            {
                if (into[k] is not JsonObject at) into[k] = at = [];
                Patch(at, inner, depth - 1);
            }
            else into[k] = v.DeepClone();
    }

    /// <summary>A category made, renamed, re-sorted, given its image, or deleted, as the dictionary's group entry.</summary>
    private async Task<string?> GroupAsync(string kind, JsonObject signal)
    {
        var id = Str(signal["categoryId"]);
        var profile = await ReadAsync(dataBucket, ProfileKey) ?? [];
        if (profile["menu-items"] is not JsonObject entries) profile["menu-items"] = entries = [];
        var group = entries[id] as JsonObject;
        if (kind == "group-item.create")
            entries[id] = group = new JsonObject { ["type"] = "group", ["id"] = id };
        else if (group is null) return "category_not_found";
        if (kind == "category.delete") entries.Remove(id);
        else
        {
            // A create sets its fields; an update the ones it says it updates.
            bool Sets(string flag) => kind == "group-item.create" || Flag(signal[flag]);
            foreach (var (k, flag) in new[] { ("name", "updateName"), ("nameTranslations", "updateNameTranslations"), ("imageSettings", "updateImageSettings") })
                if (signal.ContainsKey(k) && Sets(flag)) group[k] = signal[k]?.DeepClone();
            foreach (var k in new[] { "sortOrder", "status" })
                if (signal[k] is { } v) group[k] = v.DeepClone();
        }
        await PutAsync(dataBucket, ProfileKey, profile);
        return null;
    }

    /// <summary>A profile update (the custom menus): each key it names set whole in the owner's profile.</summary>
    private async Task<string?> ProfileAsync(JsonObject signal)
    {
        var profile = await ReadAsync(dataBucket, ProfileKey) ?? [];
        foreach (var (k, v) in signal) profile[k] = v?.DeepClone();
        await PutAsync(dataBucket, ProfileKey, profile);
        return null;
    }

    /// <summary>Each venue's public menu, per language, from the canon.</summary>
    private async Task PublishMenusAsync()
    {
        var profile = await ReadAsync(dataBucket, ProfileKey);
        if (profile?["locations"] is not JsonObject venues) return;
        var entries = (profile["menu-items"] as JsonObject ?? []).Select(e => e.Value).OfType<JsonObject>().ToList();
        var groups = entries.Where(e => Str(e["type"]) == "group").ToList();
        var dishes = entries.Where(e => Str(e["type"]) == "item").ToList();
        var translated = entries.SelectMany(e => (e["nameTranslations"] as JsonObject ?? []).Select(t => t.Key));
        // A dish whose inventory unit is a weight is sold by weight.
        var weighed = ((await ReadAsync(dataBucket, ProductsKey))?["products"] as JsonObject ?? [])
            .Where(p => Str(p.Value?["unit"]) is "kg" or "g" && !Flag(p.Value?["archived"])).Select(p => p.Key).ToHashSet();
        foreach (var (id, row) in venues)
        {
            var venue = await ReadAsync(dataBucket, VenueKey(id)) ?? [];
            var domain = (Str(venue["domainName"]) is { Length: > 0 } d ? d : Str(row?["domainName"]) is { Length: > 0 } r ? r : id)
                .ToUpperInvariant();
            foreach (var lang in new[] { "en", Str(venue["settings"]?["defaultLanguage"]) }.Concat(translated).Where(l => l.Length > 0).Distinct())
                await PutAsync(ordersBucket, $"{domain}/menu_{lang}.json", Menu(id, lang, groups, dishes, weighed), publicRead: true);
        }
    }

    /// <summary>One venue's menu in one language.</summary>
    private static JsonObject Menu(string locationId, string lang, List<JsonObject> groups, List<JsonObject> dishes, HashSet<string> weighed)
    {
        string Named(JsonObject o, string key = "name") =>
            Str((o[key + "Translations"] as JsonObject)?[lang]) is { Length: > 0 } t ? t : Str(o[key]);
        JsonObject Option(JsonObject o, JsonObject dish, string stopKey)
        {
            var (stopped, until) = Stop(((dish["optionStops"] as JsonObject)?[stopKey] as JsonObject)?["*"],
                ((dish["optionStops"] as JsonObject)?[stopKey] as JsonObject)?[locationId]);
            var option = new JsonObject { ["id"] = Str(o["id"]), ["name"] = Named(o), ["price"] = o["price"]?.DeepClone() ?? 0 };
            if (o["isDefault"] is { } isDefault) option["isDefault"] = isDefault.DeepClone();
            option["stoplist"] = stopped;
            option["stoplistUntil"] = until;
            return option;
        }
        JsonObject Item(JsonObject dish)
        {
            var prices = dish["locationPrices"] as JsonObject;
            var item = new JsonObject
            {
                ["id"] = Str(dish["id"]), ["name"] = Named(dish),
                ["price"] = prices?[locationId]?.DeepClone() ?? dish["price"]?.DeepClone() ?? 0,
                ["stoplist"] = Flag(dish["stoplist"]) && Stop(new JsonObject { ["until"] = dish["stoplistUntil"]?.DeepClone() }).Stopped
                    || Stop((dish["stoplistByLocation"] as JsonObject)?[locationId]).Stopped,
                ["hasImage"] = Num(dish["imageCount"]) > 0,
                ["sortOrder"] = dish["sortOrder"]?.DeepClone() ?? 0,
            };
            if (Named(dish, "description") is { Length: > 0 } description) item["description"] = description;
            if (weighed.Contains(Str(dish["id"]))) item["soldByWeight"] = true;
            foreach (var k in new[] { "status", "calories", "proteins", "fats", "carbs", "cookingTime" })
                if (dish[k] is { } v) item[k] = v.DeepClone();
            if (dish["variantGroups"] is JsonArray variantGroups)
                item["variantGroups"] = new JsonArray(variantGroups.OfType<JsonObject>().Select(g => (JsonNode)new JsonObject
                {
                    ["id"] = Str(g["id"]), ["name"] = Named(g),
                    ["variants"] = new JsonArray((g["variants"] as JsonArray ?? []).OfType<JsonObject>()
                        .Select(v => (JsonNode)Option(v, dish, $"v:{Str(g["id"])}:{Str(v["id"])}")).ToArray()),
                }).ToArray());
            if (dish["addons"] is JsonArray addons)
                item["addons"] = new JsonArray(addons.OfType<JsonObject>().Select(a => (JsonNode)Option(a, dish, "a:" + Str(a["id"]))).ToArray());
            return item;
        }

        var sold = dishes.Where(d => d["locationPrices"] is not JsonObject { Count: > 0 } prices || prices.ContainsKey(locationId))
            .OrderBy(d => Num(d["sortOrder"]) ?? 0).Select(d => (Category: Str(d["categoryId"]), Item: Item(d))).ToList();
        var ids = groups.Select(g => Str(g["id"])).ToHashSet();
        return new JsonObject
        {
            ["locationId"] = locationId, ["language"] = lang,
            ["categories"] = new JsonArray(groups.OrderBy(g => Num(g["sortOrder"]) ?? double.MaxValue).Select(g => (JsonNode)new JsonObject
            {
                ["id"] = Str(g["id"]), ["name"] = Named(g), ["status"] = g["status"]?.DeepClone(), ["parentId"] = g["parentId"]?.DeepClone(),
                ["sortOrder"] = g["sortOrder"]?.DeepClone() ?? 0,
                ["items"] = new JsonArray(sold.Where(d => d.Category == Str(g["id"])).Select(d => (JsonNode)d.Item.DeepClone()).ToArray()),
            }).ToArray()),
            ["uncategorized"] = new JsonArray(sold.Where(d => !ids.Contains(d.Category)).Select(d => (JsonNode)d.Item.DeepClone()).ToArray()),
        };
    }

    /// <summary>Whether any of the stop cells (an object, its until unset or still ahead) stops, and until when: the
    /// latest until, or null when one has none.</summary>
    private static (bool Stopped, string? Until) Stop(params JsonNode?[] cells)
    {
        var now = DateTimeOffset.UtcNow;
        var active = cells.OfType<JsonObject>().Select(c => Str(c["until"]))
            .Where(u => u.Length == 0 || !DateTimeOffset.TryParse(u, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) || at > now)
            .ToList();
        return (active.Count > 0, active.Count > 0 && active.All(u => u.Length > 0) ? active.Max(StringComparer.Ordinal) : null);
    }

    private static bool Flag(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var on) && on;

    private static double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

    [GeneratedRegex(@"^users/[^/]+/(?:locations/(?<loc>[^/]+)/|menu-items/|signals/group-items/)?(?<sid>\d+_[0-9A-Z]{5})\.(?<kind>profile\.location\.update|menu-item\.update|menuitem\.delete|group-item\.create|category\.update|category\.delete|userprofile\.update)\.json$")]
    private static partial Regex CanonSignalName();
}
