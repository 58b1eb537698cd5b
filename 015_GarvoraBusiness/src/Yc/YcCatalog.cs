namespace Garvora.Business.Yc;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using W = Garvora.Business.Data.Wire;

/// <summary>
/// The POS-item ("yc") catalog data operations.
/// Works directly on <see cref="JsonObject"/> trees (dynamic records, loose typing).
/// </summary>
public static class YcCatalog
{
    /// <summary>Reserved id of the uncategorized group.</summary>
    public const string UncategorizedId = "__uncategorized__";

    public static readonly IReadOnlyDictionary<string, string> UncategorizedTranslations =
        new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ka"] = "კატეგორიის გარეშე", ["en"] = "Uncategorized", ["ru"] = "Без категории", ["tr"] = "Kategorisiz", ["hy"] = "Չդասակարգված",
        ["zh"] = "未分类", ["hi"] = "अवर्गीकृत", ["es"] = "Sin categoría", ["fr"] = "Non classé", ["ar"] = "غير مصنّف",
        ["bn"] = "বিভাগহীন", ["pt"] = "Sem categoria", ["id"] = "Tanpa Kategori", ["ur"] = "غیر زمرہ بند", ["de"] = "Nicht kategorisiert",
        ["ja"] = "未分類", ["ko"] = "미분류", ["vi"] = "Chưa phân loại", ["it"] = "Senza categoria", ["pl"] = "Bez kategorii",
        ["uk"] = "Без категорії", ["fa"] = "دسته\u200cبندی\u200cنشده", ["he"] = "ללא קטגוריה", ["az"] = "Kateqoriyasız", ["kk"] = "Санатсыз",
        ["uz"] = "Turkumlanmagan", ["ab"] = "Акатегориа ҟамҵәы", ["sq"] = "Pa Kategori", ["sr"] = "Без категорије", ["mk"] = "Без категорија",
        ["bg"] = "Без категория", ["ro"] = "Fără categorie", ["el"] = "Χωρίς κατηγορία", ["nl"] = "Ongecategoriseerd", ["mt"] = "Mingħajr Kategorija",
        ["sv"] = "Okategoriserad", ["no"] = "Ukategorisert", ["da"] = "Ukategoriseret", ["fi"] = "Luokittelematon", ["cs"] = "Nezařazeno",
        ["hu"] = "Nincs kategorizálva", ["hr"] = "Nekategorizirano", ["lt"] = "Nekategorizuota", ["th"] = "ไม่มีหมวดหมู่", ["ms"] = "Tiada Kategori"
    };

    /// <summary>Wire keys stripped from the account (profile) catalog — bulky, location/order-only or volatile.</summary>
    public static readonly IReadOnlySet<string> ProfileExcludedFields = new HashSet<string>(StringComparer.Ordinal)
    {
        "variants", "variantGroups", "addons", "modifiers", "optionAxes", "sku", "barcode", "barcodes", "cost",
        "weightGrams", "weightUnit", "dimensionsCm", "dimensionUnit", "taxClass", "shippingClass", "requiresShipping",
        "isDigital", "downloadable", "seo", "subscription", "attachments", "attachedServices", "inputFields",
        "aiFill", "ext", "description", "descriptionTranslations", "descriptionLanguage", "media", "mediaDisplay",
        "flyerDesign", "flyerCutout", "components", "comboItems", "comboSlots", "inventory", "imagePath", "imageSettings",
        "imageExt", "images", "cropStates", "createdAt"
    };

    /// <summary>Keys carrying the item's photo.</summary>
    public static readonly IReadOnlyList<string> StorefrontPhotoKeys = new[]
    {
        "imagePath", "imageCount", "imageSettings", "imageVersion", "media", "mediaDisplay"
    };

    /// <summary>Keys that never affect the storefront card.</summary>
    public static readonly IReadOnlySet<string> StorefrontSilentKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "id", "price", "status", "sortOrder", "locations", "locationPrices", "components", "inventory",
        "taxClass", "timeTariff", "createdAt", "updatedAt", "timestamp"
    };

    /// <summary>Group keys copied into the profile row.</summary>
    private static readonly string[] GroupProfileFields = { "name", "nameTranslations", "nameLanguage", "sortOrder",
        "status", "createdAt", "parentId", "imageSettings", "imageVersion", "availability", "pricing", "aiPrompt", "productTemplate" };

    // ---------- value helpers ----------

    /// <summary>PHP-ish number coercion of a JsonNode: '' → 0, true → 1, non-numeric string → NaN.</summary>
    public static double JsNumber(JsonNode? n)
    {
        // Objects, arrays and a missing node give NaN. Examples: " 12.5 " gives 12.5, "" gives 0,
        // "abc" gives NaN, JSON null gives 0.
        if (n is not JsonValue v) return double.NaN;
        switch (v.GetValueKind())
        {
            case JsonValueKind.Number: return W.Num(v);
            case JsonValueKind.Null: return 0;
            case JsonValueKind.True: return 1;
            case JsonValueKind.False: return 0;
            case JsonValueKind.String:
            {
                var s = v.GetValue<string>().Trim();
                if (s.Length == 0) return 0;
                // Parsing uses the invariant culture, so "1,5" yields NaN rather than a
                // locale-dependent value.
                return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;
            }
            default: return double.NaN;
        }
    }

    /// <summary>Canonical numeric node for the budget store (integers stay integers).</summary>
    public static JsonNode NumNode(double d)
        => d == Math.Floor(d) && Math.Abs(d) < 9e15 ? JsonValue.Create((long)d)! : JsonValue.Create(d)!;

    private static bool IsNullValue(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.Null;
    private static bool Has(JsonObject o, string k) => o.TryGetPropertyValue(k, out _);

    /// <summary>Non-empty string payload of a JSON node, else null (PHP !empty semantics for typical fields).</summary>
    private static string? NonEmptyStr(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String
        ? (v.GetValue<string>() is { Length: > 0 } s ? s : null)
        : null;

    private static JsonObject? ObjOf(JsonNode? n) => n as JsonObject;

    // ---------- merge / delta application ----------

    /// <summary>Deep merge — objects merge recursively, null deletes, everything else replaces. Mutates target.</summary>
    public static void DeepMergeInto(JsonObject target, JsonObject patch)
    {
        // Iterates a snapshot of the patch's entries. Values are cloned below, so the patch itself
        // is left intact.
        foreach (var (key, val) in patch.ToList())
        {
            // A null in the patch removes the key, so a merge can never store an explicit JSON
            // null in the target.
            if (val is null || IsNullValue(val)) { target.Remove(key); continue; }
            // Recursion happens only when both sides are objects. An object patch over a scalar or
            // array replaces that value outright.
            if (val is JsonObject po && target[key] is JsonObject to) { DeepMergeInto(to, po); continue; }
            // The value is cloned because a JsonNode can have only one parent, and assigning the
            // patch's own node would fail while it still belongs to the patch.
            target[key] = val.DeepClone();
        }
    }

    /// <summary>replaceItem contract: null DELETES a field (item-level writes cannot null a key).</summary>
    public static void ApplyItemDelta(JsonObject target, JsonObject patch)
    {
        // This is a flat apply: nested objects are replaced whole, not merged, unlike
        // DeepMergeInto.
        foreach (var (key, val) in patch.ToList())
        {
            if (val is null || IsNullValue(val)) { target.Remove(key); continue; }
            target[key] = val.DeepClone();
        }
    }

    // ---------- images ----------

    /// <summary>Photo signals are flat image paths or the multi-photo media array (v15+).</summary>
    public static bool HasImageData(JsonObject item)
    {
        if (NonEmptyStr(item["imagePath"]) is not null) return true;
        if (item["imageSettings"] is JsonObject io && NonEmptyStr(io["originalPath"]) is not null) return true;
        if (item["images"] is JsonObject im && im.Count > 0) return true;
        return item["media"] is JsonArray ma && ma.Count > 0;
    }

    /// <summary>
    /// The name must be "m_" followed by at least one ASCII letter or digit. Any other character,
    /// such as "." or "-", disqualifies it.
    /// </summary>
    private static bool IsMediaDir(string? s)
        => s is { Length: > 2 } && s.StartsWith("m_", StringComparison.Ordinal) && s[2..].All(char.IsAsciiLetterOrDigit);

    /// <summary>The dir a profile row should carry so a downloader can delta-fetch the ONE cover photo
    /// instead of the whole set: the dir of the flat image path, else the media marked
    /// sortOrder 0 when it is a photo (m_&lt;photoId&gt;), else a stored imageDir.
    /// Anything not servable standalone returns null rather than a wrong "cover".</summary>
    public static string? CoverDir(JsonObject item)
    {
        // The flat path takes precedence. Once one exists, media and imageDir are never consulted,
        // even if its folder is not an m_ dir.
        string? cp = NonEmptyStr(item["imagePath"]) ?? NonEmptyStr((item["imageSettings"] as JsonObject)?["originalPath"]);
        if (cp is not null)
        {
            var parts = cp.Split('/');
            // The cover dir is the path's parent folder. For "x/m_ab12/full.jpg" it is "m_ab12". A
            // bare file name yields "", which fails IsMediaDir.
            var dir = parts.Length >= 2 ? parts[^2] : "";
            return IsMediaDir(dir) ? dir : null;
        }
        if (item["media"] is JsonArray ma && ma.Count > 0)
        {
            // Entries without a numeric sortOrder sort last. OrderBy is stable, so ties keep their
            // array order.
            var rows = ma.OfType<JsonObject>().OrderBy(o =>
                o["sortOrder"] is JsonValue sv && sv.GetValueKind() == JsonValueKind.Number ? W.Num(sv) : double.MaxValue).ToList();
            var first = rows.FirstOrDefault();
            // Only an entry with sortOrder exactly 0 and kind "photo" counts as the cover. A
            // lowest sortOrder of 1 gives no cover.
            if (first is not null && first["sortOrder"] is JsonValue fso
                && fso.GetValueKind() == JsonValueKind.Number && W.Num(fso) == 0 && W.Str(first["kind"]) == "photo")
            {
                var id = NonEmptyStr(first["id"]);
                // The legacy image set has no m_legacy dir.
                if (id is not null && id != "legacy" && IsMediaDir("m_" + id)) return "m_" + id;
            }
            return null; // photos exist but nothing servable standalone → full fetch
        }
        // A stored imageDir is used only when there is neither a flat path nor a media array.
        return IsMediaDir(NonEmptyStr(item["imageDir"])) ? NonEmptyStr(item["imageDir"]) : null;
    }

    /// <summary>normalizePosAccountProfileItem(): strips blobs, drops item.images, keeps imageCount/imageDir.</summary>
    public static JsonObject PrepareItemForProfile(JsonObject item)
    {
        var copy = new JsonObject();
        foreach (var (key, val) in item)
        {
            if (ProfileExcludedFields.Contains(key)) continue;
            copy[key] = val?.DeepClone();
        }
        // imageCount acts as a presence flag here and is always 1, not the real photo count.
        if (HasImageData(item)) copy["imageCount"] = 1;
        var cover = CoverDir(item);
        // imageDir is not in the excluded set, so a copied value is removed when no cover can be
        // derived.
        if (cover is not null) copy["imageDir"] = cover; else copy.Remove("imageDir");
        return copy;
    }

    /// <summary>itemProfileEntry(): prepared item as a profile row with categoryId; keeps existing
    /// imageCount / imageVersion / imageDir from the stored row.</summary>
    public static JsonObject ItemProfileEntry(JsonObject item, string categoryId, JsonObject? prev)
    {
        var entry = PrepareItemForProfile(item);
        entry["type"] = "item";
        // An empty categoryId keeps the category from the previous row, falling back to "".
        entry["categoryId"] = categoryId.Length > 0 ? categoryId : (NonEmptyStr(prev?["categoryId"]) ?? "");
        if (!Has(entry, "imageCount") && prev is not null && Has(prev, "imageCount")) entry["imageCount"] = prev["imageCount"]?.DeepClone();
        if (!Has(entry, "imageVersion") && prev is not null && Has(prev, "imageVersion")) entry["imageVersion"] = prev["imageVersion"]?.DeepClone();
        // A previous imageDir is carried over only while the entry still reports photos.
        if (!Has(entry, "imageDir") && prev is not null && Has(prev, "imageDir") && Truthy(entry["imageCount"]))
            entry["imageDir"] = prev["imageDir"]?.DeepClone();
        return entry;
    }

    /// <summary>PHP-ish truthiness of a JSON node.</summary>
    public static bool Truthy(JsonNode? n)
    {
        if (n is null) return false;
        if (n is not JsonValue v) return true;
        return v.GetValueKind() switch
        {
            JsonValueKind.False or JsonValueKind.Null => false,
            JsonValueKind.Number => W.Num(v) is var d && d != 0 && !double.IsNaN(d),
            JsonValueKind.String => v.GetValue<string>().Length > 0,
            _ => true
        };
    }

    /// <summary>Seed: the touched item's CURRENT account-profile row as the base, with the type
    /// removed. Empty on a miss or when the row is a group.</summary>
    public static JsonObject ItemSeedFromProfile(JsonObject dict, string itemId)
    {
        // The seed is a deep clone, so edits to it never touch the stored dictionary.
        if (dict[itemId] is not JsonObject pe || W.Str(pe["type"]) == "group") return new JsonObject();
        var seed = (JsonObject)pe.DeepClone();
        seed.Remove("type");
        return seed;
    }

    // ---------- location menu helpers (POS authority — locations[order] is source of truth) ----------

    /// <summary>sortOrder slot above every OTHER item of the category.</summary>
    public static double TopSortOrderInCategory(JsonObject dict, string categoryId, string exceptItemId)
    {
        // The lowest finite sortOrder among the category's other items, minus one. With 3 and 5
        // the result is 2. With no ranked items it is 0.
        double top = double.PositiveInfinity;
        foreach (var (k, n) in dict)
        {
            // The excluded item is skipped so that re-placing it does not count its own current
            // slot.
            if (k == exceptItemId || n is not JsonObject o || W.Str(o["type"]) != "item" || W.Str(o["categoryId"]) != categoryId) continue;
            var s = JsNumber(o["sortOrder"]);
            if (double.IsFinite(s) && s < top) top = s;
        }
        return double.IsPositiveInfinity(top) ? 0 : top - 1;
    }

    /// <summary>Give the reserved uncategorized group its name and translations when its name is missing.</summary>
    public static bool HealUncategorizedGroup(JsonObject dict)
    {
        if (dict[UncategorizedId] is not JsonObject g || W.Str(g["type"]) != "group") return false;
        // A non-string name counts as empty.
        var name = (g["name"] is JsonValue nv && nv.GetValueKind() == JsonValueKind.String ? nv.GetValue<string>() : "").Trim();
        // A name equal to the reserved id is treated as missing, the same as a blank one.
        if (name.Length > 0 && name != UncategorizedId) return false;
        g["name"] = "Uncategorized";
        var tr = W.MapJson(UncategorizedTranslations);
        // Existing translations override the built-in ones key by key, so custom wording survives
        // a heal.
        if (g["nameTranslations"] is JsonObject gt) foreach (var (k, v) in gt) tr[k] = v?.DeepClone();
        g["nameTranslations"] = tr;
        // 9999 places the group after normally numbered groups unless sortOrder is already set.
        if (!Has(g, "sortOrder")) g["sortOrder"] = 9999;
        return true;
    }

    /// <summary>Group row for the account catalog when the location group is not in the index.</summary>
    public static JsonObject StubCategoryInfo(string categoryId, string name, JsonObject? nameTranslations)
    {
        // The translated stub is produced only for the reserved id whose name is empty or equal to
        // the id.
        if (categoryId == UncategorizedId && (string.IsNullOrEmpty(name) || name == UncategorizedId))
        {
            var tr = W.MapJson(UncategorizedTranslations);
            if (nameTranslations is not null) foreach (var (k, v) in nameTranslations) tr[k] = v?.DeepClone();
            return new JsonObject { ["name"] = "Uncategorized", ["nameTranslations"] = tr, ["sortOrder"] = 9999 };
        }
        // Other groups fall back to their id as the display name.
        return new JsonObject { ["name"] = string.IsNullOrEmpty(name) ? categoryId : name, ["nameTranslations"] = nameTranslations?.DeepClone() ?? new JsonObject() };
    }

    /// <summary>groupProfileEntry(): group row (id,type,name,nameTranslations,…,productTemplate) preserving siloed keys (account feed).</summary>
    public static JsonObject GroupProfileEntry(JsonObject cat, JsonObject? prev)
    {
        // Starting from the previous row keeps keys that this method does not manage. Listed
        // fields missing from cat also keep their previous values.
        var copy = prev is null ? new JsonObject() : (JsonObject)prev.DeepClone();
        copy["id"] = cat["id"]?.DeepClone();
        copy["type"] = "group";
        foreach (var key in GroupProfileFields)
            if (cat.TryGetPropertyValue(key, out var v)) copy[key] = v?.DeepClone();
        return copy;
    }

    // ---------- location menu documents ({locationId, categories:[{…,items:[{id,sortOrder,price,status}]}]}) ----------

    public static JsonObject NormalizeLocationMenu(JsonNode? raw, string locationId)
    {
        // Anything that is not an object is replaced by an empty menu. An existing object is
        // repaired in place and returned.
        var menu = raw as JsonObject ?? new JsonObject { ["categories"] = new JsonArray() };
        if (NonEmptyStr(menu["locationId"]) is null) menu["locationId"] = locationId;
        if (menu["categories"] is not JsonArray) menu["categories"] = new JsonArray();
        foreach (var cat in Categories(menu))
            if (cat["items"] is not JsonArray) cat["items"] = new JsonArray();
        // A non-array "uncategorized" is dropped, so FindItemSlot only ever sees an array there.
        if (Has(menu, "uncategorized") && menu["uncategorized"] is not JsonArray) menu.Remove("uncategorized");
        return menu;
    }

    private static IEnumerable<JsonObject> Categories(JsonObject menu)
        => (menu["categories"] as JsonArray)?.OfType<JsonObject>() ?? Array.Empty<JsonObject>();

    private static List<string> StrIds(JsonNode? n)
        => (n as JsonArray)?.Select(NonEmptyStr).OfType<string>().ToList() ?? new List<string>();

    public static List<string> ItemTargetLocations(JsonObject item, IReadOnlyList<string> allLocationIds)
    {
        var l = StrIds(item["locations"]);
        // The result follows the order of allLocationIds, and ids unknown to that list are
        // dropped.
        if (l.Count > 0) return allLocationIds.Where(l.Contains).ToList();
        if (item["locationPrices"] is JsonObject prices && prices.Count > 0)
            return allLocationIds.Where(id => prices.ContainsKey(id)).ToList();
        // With no explicit targeting, an item appears only when exactly one location exists. With
        // several locations it goes nowhere.
        return allLocationIds.Count == 1 ? allLocationIds.ToList() : new List<string>(); // implicit locations ⇒ single-location only
    }

    /// <summary>prev.locations is the source of truth for target locations. Delta-only locationPrices
    /// without locations on an already-targeted item preserve targeting; NEW prices left out are
    /// conservatively added. Explicit locations in updates always wins.</summary>
    public static JsonObject AlignLocationsWithPriceDelta(JsonObject? prev, JsonObject updates)
    {
        // Nothing changes when there is no previous item, when locations are given explicitly, or
        // when no price delta is present.
        if (prev is null || Has(updates, "locations") || !Has(updates, "locationPrices")) return updates;
        if (prev["locations"] is not JsonArray prevLocations) return updates;
        var updPrices = updates["locationPrices"] as JsonObject ?? new JsonObject();
        var prevPrices = prev["locationPrices"] as JsonObject ?? new JsonObject();
        var next = new List<string>();
        foreach (var node in prevLocations)
        {
            var id = NonEmptyStr(node);
            // Blank ids and duplicate ids from the previous list are skipped.
            if (id is null || next.Contains(id)) continue;
            // A previous location stays if it had no previous price or gets a new one. Example:
            // locations [a,b], old prices {a}, delta {b,c} gives [b,c].
            if (!prevPrices.ContainsKey(id) || updPrices.ContainsKey(id)) next.Add(id);
        }
        // Every location in the price delta is targeted, appended after the surviving previous
        // ones.
        foreach (var (id, _) in updPrices) if (!next.Contains(id)) next.Add(id);
        // The caller's updates object is not mutated; a clone carries the new locations.
        var merged = (JsonObject)updates.DeepClone();
        merged["locations"] = W.StrArr(next);
        return merged;
    }

    /// <summary>True when the request pinned the item's location set explicitly (locations[] or
    /// locationPrices) — the only evidence that justifies creating a NEW menu row. Existing rows
    /// may be patched through unconditionally.</summary>
    public static bool HasExplicitLocationMarkup(JsonObject item)
    {
        if (StrIds(item["locations"]).Count > 0) return true;
        return item["locationPrices"] is JsonObject lp && lp.Count > 0;
    }

    public static double PriceForLocation(JsonObject item, string locationId)
    {
        // A location price that is null or an empty string falls back to the base price.
        if ((item["locationPrices"] as JsonObject)?[locationId] is { } lp && !IsNullValue(lp) && !(lp is JsonValue s2 && s2.GetValueKind() == JsonValueKind.String && s2.GetValue<string>().Length == 0))
        {
            var lpn = JsNumber(lp);
            // A non-numeric location price also falls back to the base price.
            if (double.IsFinite(lpn)) return lpn;
        }
        var pn = JsNumber(item["price"]);
        // A missing or non-numeric base price gives 0.
        return double.IsFinite(pn) ? pn : 0;
    }

    private sealed record Slot(JsonArray List, int Index, string? CategoryId);

    private static Slot? FindItemSlot(JsonObject menu, string itemId)
    {
        // Categories are searched before "uncategorized", and the first match wins. Duplicate rows
        // further on are never reached.
        foreach (var cat in Categories(menu))
            if (cat["items"] is JsonArray arr)
                for (var i = 0; i < arr.Count; i++)
                    if (arr[i] is JsonObject o && W.Str(o["id"]) == itemId) return new Slot(arr, i, W.Str(cat["id"]));
        if (menu["uncategorized"] is JsonArray un)
            for (var i = 0; i < un.Count; i++)
                if (un[i] is JsonObject o && W.Str(o["id"]) == itemId) return new Slot(un, i, null);
        return null;
    }

    private static JsonObject EnsureCategoryEntry(JsonObject menu, string categoryId)
    {
        var cats = (JsonArray)menu["categories"]!;
        var entry = cats.OfType<JsonObject>().FirstOrDefault(c => W.Str(c["id"]) == categoryId);
        if (entry is null) { entry = new JsonObject { ["id"] = categoryId, ["status"] = "active", ["items"] = new JsonArray() }; cats.Add(entry); }
        if (entry["items"] is not JsonArray) entry["items"] = new JsonArray();
        return entry;
    }

    /// <summary>Upsert a storefront row. The record is {id,price,status}+optional sortOrder ONLY — group
    /// naming and classification belong to ycGroups, never the location projection.</summary>
    public static bool UpsertItemInLocationMenu(JsonObject menu, string categoryId, JsonObject item, double price)
    {
        var itemId = NonEmptyStr(item["id"]);
        if (itemId is null) return false;
        // The row is rebuilt from scratch, so any other keys on the old row are dropped except a
        // boolean stoplist, which is copied below.
        var prev = new JsonObject { ["id"] = itemId, ["price"] = NumNode(price), ["status"] = NonEmptyStr(item["status"]) ?? "active" };
        var so = JsNumber(item["sortOrder"]);
        if (double.IsFinite(so)) prev["sortOrder"] = NumNode(so);
        var catId = categoryId.Length > 0 ? categoryId : (NonEmptyStr(item["categoryId"]) ?? "");
        var slot = FindItemSlot(menu, itemId);
        if (slot is not null)
        {
            var old = slot.List[slot.Index] as JsonObject;
            if (old?["stoplist"] is JsonValue stop && (stop.GetValueKind() is JsonValueKind.True or JsonValueKind.False))
                prev["stoplist"] = stop.DeepClone();
            // On a category change the row is removed and later appended at the end of the new
            // category. The slot index is not reused after removal.
            if (catId.Length > 0 && slot.CategoryId != catId) slot.List.RemoveAt(slot.Index);
            else
            {
                // Re-writing an identical row reports no change.
                if (JsonNode.DeepEquals(old, prev)) return false;
                slot.List[slot.Index] = prev;
                return true;
            }
        }
        // Only reached when the item has no row yet: without a category there is nowhere to place
        // it.
        if (catId.Length == 0) return false;
        ((JsonArray)EnsureCategoryEntry(menu, catId)["items"]!).Add(prev);
        return true;
    }

    public static (bool Applied, bool Changed) PatchItemInLocationMenu(JsonObject menu, string itemId, double? price, string? status, double? sortOrder)
    {
        var slot = FindItemSlot(menu, itemId);
        if (slot?.List[slot.Index] is not JsonObject row) return (false, false);
        var changed = false;
        // A stored price that is not numeric compares unequal, so it is always rewritten.
        if (price is { } p && JsNumber(row["price"]) != p) { row["price"] = NumNode(p); changed = true; }
        if (status is not null && W.Str(row["status"]) != status) { row["status"] = status; changed = true; }
        // Null arguments leave that field untouched. Applied is true whenever the row exists, even
        // if nothing changed.
        if (sortOrder is { } s && JsNumber(row["sortOrder"]) != s) { row["sortOrder"] = NumNode(s); changed = true; }
        return (true, changed);
    }

    public static bool RemoveItemFromLocationMenu(JsonObject menu, string itemId)
    {
        var slot = FindItemSlot(menu, itemId);
        if (slot is null) return false;
        slot.List.RemoveAt(slot.Index);
        return true;
    }

    public static bool EnsureCategoryInLocationMenu(JsonObject menu, string categoryId)
    {
        if (categoryId.Length == 0) return false;
        if (Categories(menu).Any(c => W.Str(c["id"]) == categoryId)) return false;
        ((JsonArray)menu["categories"]!).Add(new JsonObject { ["id"] = categoryId, ["status"] = "active", ["items"] = new JsonArray() });
        return true;
    }

    public static bool SetCategoryStatusInLocationMenu(JsonObject menu, string categoryId, string status)
    {
        var entry = Categories(menu).FirstOrDefault(c => W.Str(c["id"]) == categoryId);
        if (entry is null) return false;
        var changed = false;
        if (W.Str(entry["status"]) != status) { entry["status"] = status; changed = true; }
        // The category status cascades to every item row, overwriting per-item statuses.
        foreach (var it in (entry["items"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            if (W.Str(it["status"]) != status) { it["status"] = status; changed = true; }
        return changed;
    }

    public static bool RemoveCategoryFromLocationMenu(JsonObject menu, string categoryId)
    {
        var cats = (JsonArray)menu["categories"]!;
        var changed = false;
        // The loop runs backwards so RemoveAt does not skip entries, and every duplicate with the
        // id is removed.
        for (var i = cats.Count - 1; i >= 0; i--)
            if (cats[i] is JsonObject c && W.Str(c["id"]) == categoryId) { cats.RemoveAt(i); changed = true; }
        return changed;
    }

    public static bool IsItemInLocationMenu(JsonObject menu, string itemId)
        => itemId.Length > 0 && FindItemSlot(menu, itemId) is not null;

    /// <summary>Build the storefront document the POS owns: nested categories[…; items[{id,sortOrder,price,status}]]
    /// for one location, groups in sortOrder order; archived and hidden groups and items are dropped,
    /// as are groups left without items.</summary>
    public static JsonArray BuildLocationMenuCategories(JsonObject dict, string locationId, IReadOnlyList<string> allLocationIds)
    {
        var byId = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var order = new Dictionary<string, double>(StringComparer.Ordinal);
        var ids = new List<string>();
        foreach (var (gid, gn) in dict)
        {
            if (gn is not JsonObject g || W.Str(g["type"]) != "group" || IsArchivedOrHidden(g["status"])) continue;
            // Archived and hidden groups were skipped, so every emitted group is active. The
            // dictionary's group name is not copied.
            byId[gid] = new JsonObject { ["id"] = gid, ["status"] = "active", ["items"] = new JsonArray() };
            var so = JsNumber(g["sortOrder"]);
            order[gid] = double.IsFinite(so) ? so : 0;
            ids.Add(gid);
        }
        foreach (var (itemId, n) in dict)
        {
            // Any non-group row is treated as an item, including rows without a type.
            if (n is not JsonObject it || W.Str(it["type"]) == "group" || IsArchivedOrHidden(it["status"])) continue;
            if (!ItemTargetLocations(it, allLocationIds).Contains(locationId)) continue;
            var catId = NonEmptyStr(it["categoryId"]) ?? "";
            if (catId.Length == 0) continue;
            // An item pointing at a group missing from the dictionary gets a bare group with
            // order 0. Items of archived or hidden groups are skipped.
            if (!byId.TryGetValue(catId, out var g))
            {
                if (dict[catId] is JsonObject dg && W.Str(dg["type"]) == "group" && IsArchivedOrHidden(dg["status"])) continue;
                g = new JsonObject { ["id"] = catId, ["status"] = "active", ["items"] = new JsonArray() };
                byId[catId] = g; order[catId] = 0; ids.Add(catId);
            }
            var row = new JsonObject { ["id"] = itemId, ["price"] = NumNode(PriceForLocation(it, locationId)), ["status"] = NonEmptyStr(it["status"]) ?? "active" };
            var so = JsNumber(it["sortOrder"]);
            if (double.IsFinite(so)) row["sortOrder"] = NumNode(so);
            ((JsonArray)g["items"]!).Add(row);
        }
        // Groups left without items are dropped.
        var keep = ids.Where(id => ((JsonArray)byId[id]["items"]!).Count > 0).ToList();
        // Groups are ordered by sortOrder, with ties broken by ordinal id, so the output is
        // deterministic.
        keep.Sort((a, b) => { var c = order[a].CompareTo(order[b]); return c != 0 ? c : string.CompareOrdinal(a, b); });
        return new JsonArray(keep.Select(id => (JsonNode?)byId[id]).ToArray());
    }

    /// <summary>True when the delta carries any storefront-photo key.</summary>
    public static bool TouchesStorefrontPhoto(JsonObject? fields)
        => fields is not null && StorefrontPhotoKeys.Any(fields.ContainsKey);

    /// <summary>True when the delta carries any key the storefront card template can render, i.e. any
    /// key outside <see cref="StorefrontSilentKeys"/>.</summary>
    public static bool TouchesStorefrontCard(JsonObject? fields)
        => fields is not null && fields.Any(kv => !StorefrontSilentKeys.Contains(kv.Key));

    /// <summary>catalogCardsChanged() DELTA path: true iff any non-silent key differs between prev and
    /// next; true without prev, false without next.</summary>
    public static bool StorefrontCardChanged(JsonObject? prev, JsonObject? next)
    {
        // Without a previous row, any next row counts as a new card.
        if (prev is null) return true;
        if (next is null) return false; // no live row → DELETE step owns it
        // The union covers keys added or removed on either side.
        foreach (var key in prev.Select(kv => kv.Key).Union(next.Select(kv => kv.Key)))
        {
            if (StorefrontSilentKeys.Contains(key)) continue;
            prev.TryGetPropertyValue(key, out var a);
            next.TryGetPropertyValue(key, out var b);
            // A missing key and an explicit null both read as null here, so they compare equal.
            if (!JsonNode.DeepEquals(a, b)) return true;
        }
        return false;
    }

    internal static bool IsArchivedOrHidden(JsonNode? s)
    {
        var t = W.Str(s);
        // The comparison is exact and case-sensitive, so "Hidden" does not match.
        return t is "archived" or "archive" or "hidden";
    }
}
