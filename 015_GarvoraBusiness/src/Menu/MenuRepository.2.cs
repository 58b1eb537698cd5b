/*
 * Reads and writes one owner's menu data: the category and dish catalog held in the profile JSON,
 * per-dish rows, the inventory products file, custom menus, and image URLs. Each data operation
 * first resolves the owner id through OwnerIdAsync and builds its storage keys under users/{sub}/
 * from it. Reads pass a static parser (ParseCategories, ParseProducts, ParseCustomMenus) to
 * ReadSwrAsync, or use ReadOrNullAsync directly. Writes post a JSON payload through SignalAsync
 * with a target key, a verb, a signal name and an entity tag; SaveDishProductAsync is the only
 * method that uploads a file itself. The injected environment is the only instance state, so the
 * methods need no particular call order.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Models;

namespace Garvora.Business.Menu;

/// <summary>
/// Menu catalog + per-dish I/O.
/// </summary>
public sealed class MenuRepository
{
    /// <summary>
    /// Id of the synthetic bucket that ParseCategories creates. It shares the byId dictionary with
    /// real group ids, so a group whose id equals this string would receive the items that have no
    /// known category.
    /// </summary>
    public const string Uncategorized = "__uncategorized__";
    /// <summary>
    /// The only state: it supplies the owner id, storage, local cache, clock, brand image base and
    /// the signalling call.
    /// </summary>
    private readonly BusinessEnv _env;
    public MenuRepository(BusinessEnv env) => _env = env;

    // ---- Keys ----
    public static string ProfileKey(string sub) => $"users/{sub}/userprofile.json";
    /// <summary>
    /// Per-item row read by both LoadDishAsync overloads. For example, sub "u1" and itemId "d7"
    /// give users/u1/menu-items/d7.menu-item.json.
    /// </summary>
    public static string DishKey(string sub, string itemId) => $"users/{sub}/menu-items/{itemId}.menu-item.json";
    public static string ProductsKey(string sub) => $"users/{sub}/inventory/products.json";
    /// <summary>
    /// Shared signal target for dish create, update and move. It differs from the per-item DishKey
    /// and from the menuitem.json target that DeleteDishAsync uses.
    /// </summary>
    private static string DishTarget(string sub) => $"users/{sub}/menu-items/menu-item.json";
    /// <summary>
    /// Target for category rename, sort, delete and image changes; CreateCategoryAsync signals a
    /// group-item.json path under signals/ instead.
    /// </summary>
    private static string CategoryTarget(string sub) => $"users/{sub}/category.json";

    // ---- Catalog (profile-derived) ----
    public async Task LoadCategoriesAsync(Action<Snapshot<IReadOnlyList<CategorySummary>>> emit,
        CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // The same profile key is read by LoadCustomMenusAsync, which passes a different parser.
        await _env.ReadSwrAsync(ProfileKey(sub), ParseCategories, emit, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The profile's <c>menu-items</c> map: values discriminated by a local
    /// <c>type</c> (group/item). Items land in their category — or in a
    /// synthetic "Uncategorized" bucket when their category is missing or
    /// unknown. Categories and their dishes are ordered by sortOrder.
    /// </summary>
    internal static IReadOnlyList<CategorySummary> ParseCategories(string raw)
    {
        var profile = BusinessEnv.ParseObject(raw);
        // If the profile does not parse, or menu-items is missing or not an object, the result is
        // an empty list.
        if (profile?["menu-items"] is not JsonObject catalog)
            return Array.Empty<CategorySummary>();
        // buckets keeps the order in which categories were first seen, and byId maps a category id
        // to its index in buckets so that items and duplicate groups can find their bucket
        // directly.
        var buckets = new List<(CategorySummary Cat, List<DishSummary> Items)>();
        var byId = new Dictionary<string, int>(StringComparer.Ordinal);
        // Items are held back until every group has been registered, so an item that appears in
        // the map before its group still lands in that group.
        var topLevelItems = new List<JsonObject>();
        foreach (var (_, node) in catalog)
        {
            // Non-object values are skipped here, and objects whose type is neither group nor item
            // fall through the switch and are ignored.
            if (node is not JsonObject o) continue;
            switch (Wire.Str(o, "type"))
            {
                case "group":
                    var gid = Wire.Str(o, "id");
                    // A group without an id cannot be targeted by items and is dropped.
                    if (gid == null) continue;
                    // Defaults are an empty name, status active, and sortOrder int.MaxValue, which
                    // puts unordered groups last. The Items slot stays null until the final
                    // projection fills it.
                    var gc = new CategorySummary(gid, Wire.Str(o, "name") ?? "",
                        Wire.StrMap(o, "nameTranslations"),
                        Wire.IntOr(o, "sortOrder", int.MaxValue), Wire.Str(o, "status") ?? "active",
                        Wire.Str(o, "parentId"), null,
                        Wire.IntOr(o, "imageCount", 0), Wire.Lng(o, "imageVersion"));
                    // For a duplicate group id, the later entry replaces the summary but keeps the
                    // original index and item list, so the last definition wins while the bucket
                    // keeps its first position.
                    if (byId.TryGetValue(gid, out var exi))
                        buckets[exi] = (gc, buckets[exi].Item2);
                    else { byId[gid] = buckets.Count; buckets.Add((gc, new List<DishSummary>())); }
                    break;
                case "item":
                    topLevelItems.Add(o);
                    break;
            }
        }
        foreach (var o in topLevelItems)
        {
            var cid = Wire.Str(o, "categoryId");
            // A missing categoryId and a categoryId that matches no group are treated the same
            // way.
            if (cid == null || !byId.TryGetValue(cid, out var idx))
            {
                // The Uncategorized bucket is created lazily, once, only when some item needs it.
                if (!byId.TryGetValue(Uncategorized, out idx))
                {
                    idx = buckets.Count;
                    byId[Uncategorized] = idx;
                    // Its sortOrder of 9999 places it after groups with smaller orders but before
                    // groups without a sortOrder (int.MaxValue). For example, groups ordered 1,
                    // 20000 and missing come out as 1, Uncategorized, 20000, missing.
                    buckets.Add((new CategorySummary(Uncategorized, "Uncategorized",
                        new Dictionary<string, string>(), 9999, "active", null, null, 0, null), new List<DishSummary>()));
                }
            }
            // The bucket id is passed only as a fallback. An item with an unknown categoryId sits
            // in the Uncategorized bucket but keeps its own categoryId value in the summary.
            buckets[idx].Items.Add(ToDishSummary(o, buckets[idx].Cat.Id));
        }
        // OrderBy is a stable sort, so ties keep their insertion order. Categories are copied with
        // a with-expression so that each one carries its items sorted by sortOrder.
        return buckets.OrderBy(g => g.Cat.SortOrder)
            .Select(g => g.Cat with
            {
                Items = g.Items.OrderBy(i => i.SortOrder).ToList(),
            })
            .ToList();
    }

    /// <summary>Profile item → partial summary.</summary>
    internal static DishSummary ToDishSummary(JsonObject o, string catId)
        => new(Wire.Str(o, "id") ?? "", Wire.Str(o, "name") ?? "",
            Wire.StrMap(o, "nameTranslations"),
            Wire.Dbl(o, "price"), Wire.Str(o, "status") ?? "active",
            Wire.IntOr(o, "sortOrder", int.MaxValue),
            Wire.Str(o, "categoryId") ?? catId, Wire.IntOr(o, "imageCount", 0),
            Wire.Lng(o, "imageVersion"), Wire.Bool(o, "stoplist"),
            Wire.Str(o, "stoplistUntil"), Raw: o);

    // ---- dish (per-item; ONE backend read) ----

    /// <summary>
    /// The row's own current JSON, flattened editable; a missing row falls
    /// back to the summary (<see cref="FallbackDish"/>).
    /// </summary>
    public async Task<EditableDish> LoadDishAsync(string itemId, DishSummary? fallback,
        CancellationToken ct = default)
    {
        // When the row is missing or does not parse to an object, the method returns the fallback.
        // Read exceptions are not caught here; the emit overload relies on them propagating.
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var raw = await _env.ReadOrNullAsync(DishKey(sub, itemId), ct).ConfigureAwait(false);
        if (BusinessEnv.ParseObject(raw) is { } o)
            return EditableDish.FromJson(o, itemId, fromSource: true);
        return FallbackDish(itemId, fallback);
    }

    /// <summary>
    /// Stale-while-revalidate detail load: the locally cached row first (if
    /// any), then the live row. When the live read fails and nothing was
    /// cached, the summary fallback is emitted marked <c>CanonUnknown</c>.
    /// </summary>
    public async Task LoadDishAsync(string itemId, DishSummary? fallback,
        Action<EditableDish> emit, CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        EditableDish? cached = null;
        // The local copy comes from PeekText on the cache, with no backend read, and is emitted
        // first so the UI can render before the live row arrives.
        if (BusinessEnv.ParseObject(_env.Storage.PeekText(_env.DataBucket, DishKey(sub, itemId))) is { } o)
        {
            cached = EditableDish.FromJson(o, itemId, fromSource: true);
            emit(cached);
        }
        try
        {
            // The live result is emitted even when it matches the cached one. A missing live row
            // yields FallbackDish without the CanonUnknown flag.
            emit(await LoadDishAsync(itemId, fallback, ct).ConfigureAwait(false));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (cached == null)
                emit(FallbackDish(itemId, fallback) with { CanonUnknown = true });
        }
    }

    /// <summary>
    /// The summary's profile row flattened, or <see cref="EditableDish.FromSummary"/>
    /// when no profile row is known. Keeps the summary's category when the row
    /// has none.
    /// </summary>
    internal static EditableDish FallbackDish(string itemId, DishSummary? f)
    {
        // The raw profile object is flattened with fromSource false, which marks it as not being
        // the dish's own row.
        if (f?.Raw is { } raw)
        {
            var d = EditableDish.FromJson(raw, itemId, false);
            return d with { CategoryId = d.CategoryId ?? f.CategoryId };
        }
        // This path is taken when the summary is null or carries no raw object.
        return EditableDish.FromSummary(itemId, f);
    }

    // ---- product-settings bootstrap (inventory/products.json: id → display name) ----
    public async Task LoadProductsAsync(Action<Snapshot<IReadOnlyList<(string Id, string Name)>>> emit,
        CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        await _env.ReadSwrAsync(ProductsKey(sub), ParseProducts, emit, ct).ConfigureAwait(false);
    }

    internal static IReadOnlyList<(string Id, string Name)> ParseProducts(string raw)
    {
        var node = BusinessEnv.ParseNode(raw);
        // Two shapes are accepted: an object with a products array, or a bare array. Any other
        // shape, including a products value that is an object, yields an empty list.
        var arr = (node as JsonObject)?["products"] as JsonArray ?? node as JsonArray;
        if (arr == null) return Array.Empty<(string, string)>();
        // Entries without an id are dropped, and a missing name falls back to the id. For example,
        // {"id":"p1"} becomes ("p1","p1").
        return arr.OfType<JsonObject>()
            .Where(o => Wire.Str(o, "id") != null)
            .Select(o => (Wire.Str(o, "id")!, Wire.Str(o, "name") ?? Wire.Str(o, "id")!))
            .ToList();
    }

    // ---- dish writes ----

    /// <summary>
    /// Create — action=create on the menu-item stream; the payload carries the
    /// full menuItem object (entity = its id).
    /// </summary>
    public async Task<SignalResult> CreateDishAsync(string categoryId, string? categoryName, JsonObject menuItem,
        CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // The action goes in the payload while the verb passed to SignalAsync is update; create is
        // expressed through action alone.
        var payload = new JsonObject
        {
            ["action"] = "create",
            ["categoryId"] = categoryId,
        };
        // categoryName is written only when known, so the key is absent rather than null.
        if (categoryName != null) payload["categoryName"] = categoryName;
        // The menuItem node becomes a child of payload. System.Text.Json rejects adding a node
        // that already has a parent, so callers must pass a detached object.
        payload["menuItem"] = menuItem;
        payload["timestamp"] = _env.NowIso();
        // If menuItem has no id, Entity returns null and the signal carries no entity tag.
        return await _env.SignalAsync(DishTarget(sub), "update", payload, "menu.item.create",
            Entity(Wire.Str(menuItem, "id")), null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Delta edit on a known row — ONLY the changed fields under <c>updates</c>.
    /// </summary>
    public async Task<SignalResult> UpdateDishDeltaAsync(string? categoryId, string itemId, JsonObject delta,
        CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // No action key is set: an updates object without an action is what marks this as a delta,
        // unlike UpdateDishFullAsync.
        var payload = new JsonObject { ["itemId"] = itemId };
        if (categoryId != null) payload["categoryId"] = categoryId;
        payload["updates"] = delta;
        // timestamp is epoch milliseconds here, while updatedAt and the create, move and delete
        // payloads use ISO strings.
        payload["timestamp"] = _env.NowMs();
        payload["updatedAt"] = _env.NowIso();
        return await _env.SignalAsync(DishTarget(sub), "update", payload, "menu.item.update",
            Entity(itemId), null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Full-object edit — action=fullUpdate with the complete menuItem.
    /// Unknown-key roundtrip is the caller's discipline.
    /// </summary>
    public async Task<SignalResult> UpdateDishFullAsync(string? categoryId, string itemId, JsonObject menuItem,
        CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // Unlike the delta path, the whole menuItem is sent, so any field the caller leaves out is
        // sent as absent.
        var payload = new JsonObject { ["action"] = "fullUpdate", ["itemId"] = itemId };
        if (categoryId != null) payload["categoryId"] = categoryId;
        payload["menuItem"] = menuItem;
        payload["timestamp"] = _env.NowMs();
        payload["updatedAt"] = _env.NowIso();
        return await _env.SignalAsync(DishTarget(sub), "update", payload, "menu.item.update",
            Entity(itemId), null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Move a dish to another category — action=moveToCategory (source→target
    /// in ONE signal).
    /// </summary>
    public async Task<SignalResult> MoveDishToCategoryAsync(string itemId, string sourceCategoryId,
        string targetCategoryId, string? targetName, IReadOnlyDictionary<string, string>? targetNameTranslations,
        CancellationToken ct = default)
    {
        // The source and target categories travel in one payload; there is no separate remove and
        // add signal.
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var payload = new JsonObject
        {
            ["action"] = "moveToCategory",
            ["itemId"] = itemId,
            ["sourceCategoryId"] = sourceCategoryId,
            ["categoryId"] = targetCategoryId,
            ["categoryName"] = targetName,
            ["categoryNameTranslations"] = Wire.MapJson(targetNameTranslations),
            ["timestamp"] = _env.NowIso(),
        };
        return await _env.SignalAsync(DishTarget(sub), "update", payload, "menu.item.move",
            Entity(itemId), null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Delete a dish — action=delete. Target is <c>menuitem.json</c> (singular,
    /// DISTINCT from <c>menu-item.json</c>); entity is <c>menu-item:&lt;id&gt;</c>.
    /// </summary>
    public async Task<SignalResult> DeleteDishAsync(string? categoryId, string itemId,
        CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var payload = new JsonObject { ["action"] = "delete", ["itemId"] = itemId };
        if (categoryId != null) payload["categoryId"] = categoryId;
        payload["timestamp"] = _env.NowIso();
        // The target is built inline as menuitem.json and the verb is delete, unlike the other
        // dish writes, which use DishTarget and update.
        return await _env.SignalAsync("users/" + sub + "/menuitem.json", "delete", payload, "menu.item.delete",
            Entity(itemId), null, ct).ConfigureAwait(false);
    }

    /// <summary>86 / un-86 — a delta update of <c>stoplist</c> and
    /// <c>stoplistUntil</c> (explicit null when no end time).
    /// </summary>
    public Task<SignalResult> Set86Async(string? categoryId, string itemId, bool stoplist,
        string? until, CancellationToken ct = default)
        => UpdateDishDeltaAsync(categoryId, itemId, new JsonObject
        {
            ["stoplist"] = stoplist,
            ["stoplistUntil"] = until == null ? null : JsonValue.Create(until),
        }, ct);

    /// <summary>
    /// Sends a one-field delta. For example, price 12.5 becomes updates {"price":12.5}.
    /// </summary>
    public Task<SignalResult> SetPriceAsync(string? categoryId, string itemId, double price,
        CancellationToken ct = default)
        => UpdateDishDeltaAsync(categoryId, itemId, new JsonObject { ["price"] = price }, ct);

    /// <summary>
    /// The status string is sent as given; nothing here checks its value.
    /// </summary>
    public Task<SignalResult> SetStatusAsync(string? categoryId, string itemId, string status,
        CancellationToken ct = default)
        => UpdateDishDeltaAsync(categoryId, itemId, new JsonObject { ["status"] = status }, ct);

    /// <summary>
    /// Only this item's sortOrder changes, so reordering several dishes takes one call per dish.
    /// </summary>
    public Task<SignalResult> SetSortOrderAsync(string? categoryId, string itemId, int sortOrder,
        CancellationToken ct = default)
        => UpdateDishDeltaAsync(categoryId, itemId, new JsonObject { ["sortOrder"] = sortOrder }, ct);

    // ---- category writes (create on group-item.json; update/delete on category.json) ----
    public async Task<SignalResult> CreateCategoryAsync(string id, string name,
        IReadOnlyDictionary<string, string>? nameTranslations, int sortOrder, CancellationToken ct = default)
    {
        // A new category is always created with status active and is stamped with both an ISO
        // createdAt and a millisecond timestamp.
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var payload = new JsonObject
        {
            ["categoryId"] = id,
            ["name"] = name,
            ["nameTranslations"] = Wire.MapJson(nameTranslations),
            ["sortOrder"] = sortOrder,
            ["status"] = "active",
            ["createdAt"] = _env.NowIso(),
            ["timestamp"] = _env.NowMs(),
            ["userId"] = sub,
        };
        // Creation goes through the signals/group-items path with verb create, whereas later
        // category edits use CategoryTarget.
        return await _env.SignalAsync("users/" + sub + "/signals/group-items/group-item.json", "create", payload,
            "menu.category.create", CatEntity(id), null, ct).ConfigureAwait(false);
    }

    public async Task<SignalResult> RenameCategoryAsync(string categoryId, string name,
        IReadOnlyDictionary<string, string>? nameTranslations, CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // updateName and updateNameTranslations are both set, so the name and its translations are
        // written together even when only one of them changed.
        var payload = new JsonObject
        {
            ["action"] = "update",
            ["categoryId"] = categoryId,
            ["name"] = name,
            ["updateName"] = true,
            ["nameTranslations"] = Wire.MapJson(nameTranslations),
            ["updateNameTranslations"] = true,
            ["timestamp"] = _env.NowIso(),
        };
        return await _env.SignalAsync(CategoryTarget(sub), "update", payload, "menu.category.update",
            CatEntity(categoryId), null, ct).ConfigureAwait(false);
    }

    public async Task<SignalResult> SetCategorySortOrderAsync(string categoryId, int sortOrder,
        CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // Only sortOrder is sent, with no update flag, unlike the rename and image payloads.
        var payload = new JsonObject
        {
            ["action"] = "update",
            ["categoryId"] = categoryId,
            ["sortOrder"] = sortOrder,
            ["timestamp"] = _env.NowIso(),
        };
        return await _env.SignalAsync(CategoryTarget(sub), "update", payload, "menu.category.update",
            CatEntity(categoryId), null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Delete a category — action=delete with <c>categoryId</c>.
    /// </summary>
    public async Task<SignalResult> DeleteCategoryAsync(string categoryId, CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // The payload names only the category, and the verb passed to SignalAsync is delete.
        var payload = new JsonObject
        {
            ["action"] = "delete",
            ["categoryId"] = categoryId,
            ["timestamp"] = _env.NowIso(),
        };
        return await _env.SignalAsync(CategoryTarget(sub), "delete", payload, "menu.category.delete",
            CatEntity(categoryId), null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Set a category's cover image — action=update with
    /// <c>updateImageSettings:true</c> + <c>imageSettings{originalPath}</c>.
    /// </summary>
    public async Task<SignalResult> SetCategoryImageAsync(string categoryId, string originalPath,
        CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // updateImageSettings flags the change, and only originalPath is placed inside
        // imageSettings.
        var payload = new JsonObject
        {
            ["action"] = "update",
            ["categoryId"] = categoryId,
            ["updateImageSettings"] = true,
            ["imageSettings"] = new JsonObject { ["originalPath"] = originalPath },
            ["timestamp"] = _env.NowIso(),
        };
        return await _env.SignalAsync(CategoryTarget(sub), "update", payload, "menu.category.update",
            CatEntity(categoryId), null, ct).ConfigureAwait(false);
    }

    // ---- custom menus (profile.customMenus) ----

    /// <summary>
    /// The profile's <c>customMenus</c> array, sortOrder ascending (missing
    /// sortOrder last). See <see cref="SaveCustomMenusAsync"/> for the write.
    /// </summary>
    public async Task LoadCustomMenusAsync(Action<Snapshot<IReadOnlyList<CustomMenu>>> emit,
        CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // The profile key is shared with LoadCategoriesAsync, which reads it with a different
        // parser.
        await _env.ReadSwrAsync(ProfileKey(sub), ParseCustomMenus, emit, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Entries for which CustomMenu.From returns null are removed by OfType. A missing sortOrder
    /// sorts as int.MaxValue, and the stable sort keeps the array order for ties.
    /// </summary>
    internal static IReadOnlyList<CustomMenu> ParseCustomMenus(string raw)
        => Wire.Objects(BusinessEnv.ParseObject(raw)?["customMenus"])
            .Select(CustomMenu.From).OfType<CustomMenu>()
            .OrderBy(m => m.SortOrder ?? int.MaxValue).ToList();

    /// <summary>
    /// Whole-array replace via <c>profile.customMenus.set</c>: the caller sends
    /// the complete array back; elements serialize via <see cref="CustomMenu.ToJson"/>.
    /// Payload = <c>{customMenus:[…]}</c>.
    /// </summary>
    public async Task<SignalResult> SaveCustomMenusAsync(IReadOnlyList<CustomMenu> menus,
        CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // The whole array is replaced, so a menu omitted from the list is removed. Every save uses
        // the same fixed entity tag, custom-menus.
        var payload = new JsonObject { ["customMenus"] = Wire.ArrOf(menus, m => m.ToJson()) };
        return await _env.SignalAsync(ProfileKey(sub), "update", payload,
            "profile.customMenus.set", "custom-menus", null, ct).ConfigureAwait(false);
    }

    // ---- image urls (cache-bust whenever an imageVersion is known) ----
    public string ImageUrl(string domain, string itemId, long? version, string size = "medium")
        => _env.Brand.ImagesBase + "/" + domain.ToUpperInvariant()
           + "/menu-photos/" + itemId + "/" + size + ".webp" + Bust(version);

    /// <summary>Category cover photo — <c>{base}/users/{sub}/category-photos/{catId}/{size}.webp</c>.</summary>
    public string CategoryImageUrl(string ownerSub, string categoryId, long? version, string size = "medium")
        => _env.Brand.ImagesBase + "/users/" + ownerSub + "/category-photos/" + categoryId + "/" + size + ".webp" + Bust(version);

    /// <summary>
    /// A known version adds a cache-busting query, for example 42 gives "?v=42"; null adds nothing.
    /// </summary>
    private static string Bust(long? v) => v.HasValue ? "?v=" + v.Value : "";

    // ---- product attrs for the dish ----

    /// <summary>
    /// The dish's inventory/products.json row attrs, or null when the row is
    /// missing, not a dish, or archived. A read failure yields null.
    /// </summary>
    public async Task<DishProductAttrs?> LoadDishProductAttrsAsync(string itemId, CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        string? raw;
        // Read failures turn into null so the attributes panel simply stays hidden. Cancellation
        // is still rethrown.
        try { raw = await _env.ReadOrNullAsync(ProductsKey(sub), ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; } // soft: no attrs panel
        // Unlike ParseProducts, this reads products as an object keyed by item id. A row that is
        // missing, has a kind other than dish, or is archived yields null.
        if (BusinessEnv.ParseObject(raw)?["products"] is not JsonObject products
            || products[itemId] is not JsonObject p
            || Wire.Str(p, "kind") != "dish" || Wire.Bool(p, "archived")) return null;
        // A missing unit defaults to "pcs"; the remaining fields pass through as read.
        return new DishProductAttrs(Wire.Str(p, "unit") ?? "pcs", Wire.Dbl(p, "minQty"),
            Wire.Dbl(p, "parLevel"), Wire.Str(p, "barcode"), Wire.Int(p, "shelfLifeDays"),
            Wire.Str(p, "storageCondition"));
    }

    /// <summary>The dish SAVE flow's product overlay on inventory/products.json.
    /// Throws on any failure — the SAVE surfaces it.</summary>
    public async Task SaveDishProductAsync(string itemId, string name,
        IReadOnlyDictionary<string, string>? nameTranslations, DishProductAttrs attrs,
        bool trackStock, CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // This is a read, patch and upload sequence. Read and parse errors are not caught, so they
        // reach the SAVE flow.
        var before = BusinessEnv.ParseObject(await _env.ReadOrNullAsync(ProductsKey(sub), ct).ConfigureAwait(false));
        var patched = InventoryMirror.Apply(before, itemId, name, nameTranslations,
            attrs, trackStock, _env.NowIso());
        // A null result from InventoryMirror.Apply means there is nothing to write, and the upload
        // is skipped.
        if (patched == null) return;
        await _env.Storage.UploadTextAsync(_env.DataBucket, ProductsKey(sub),
            patched.ToJsonString(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A null id yields no entity tag; otherwise the tag is prefixed, for example "d7" gives
    /// menu-item:d7.
    /// </summary>
    private static string? Entity(string? itemId) => itemId != null ? "menu-item:" + itemId : null;

    /// <summary>
    /// Category signals are tagged category:&lt;id&gt;, in the same form as the dish tags.
    /// </summary>
    private static string CatEntity(string id) => "category:" + id;
}
