/*
 * Reads and writes one owner's menu data, which covers categories, dishes, the products inventory
 * file, custom menus and image URLs. Every public operation first resolves the owner id through
 * the environment and then builds a storage key from it. Reads follow a stale-while-revalidate
 * pattern: any cached text is emitted first, the network copy follows, and a caller's callback may
 * therefore run twice. Writes are sent as signals to fixed target paths. The exception is when the
 * brand's circuit selects the ItemPatch write path: there most writes are refused with a localized
 * reason, and delta updates go to an admin item-patch endpoint instead.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Models;
using Garvora.Core.Storage;

namespace Garvora.Business.Menu;

public sealed class MenuRepository {
    private readonly BusinessEnv _env;
    /// <summary>
    /// Id of the synthetic category that ParseCategories creates for dishes whose categoryId is
    /// missing or matches no group.
    /// </summary>
    public const string Uncategorized = "__uncategorized__";
    public MenuRepository(BusinessEnv env) {
        _env = env;
        // Defaults to "en"; it is read each time a refusal message is built, so a replacement
        // delegate takes effect on the next refused write.
        Locale = () => "en";
    }
    public Func<string> Locale { get; set; }
    /// <summary>
    /// Recomputed on every access from the brand's circuit, so it is not cached per instance.
    /// </summary>
    public MenuWritePath WritePath => CatalogPatch.PathFor(_env.Brand.Circuit);
    /// <summary>
    /// Builds a failed result whose only populated text is the reason for the given error,
    /// localized through the current Locale.
    /// </summary>
    private SignalResult Refused(CatalogPatchError e) => new(false, "failed", null, CatalogPatchText.ForLocale(Locale()).Reason(e), null);
    /// <summary>
    /// Returns a ready refusal when the ItemPatch path is active and null otherwise, so writes that
    /// cannot use item-patch return early with `is { } y`.
    /// </summary>
    private SignalResult? WebOnlyOnYc() => WritePath == MenuWritePath.ItemPatch ? Refused(CatalogPatch.WebOnly(CatalogPatch.AdminWebBase(_env.Brand))) : null;
    /// <summary>
    /// Used only by UpdateDishDeltaAsync on the ItemPatch path; it posts the item id, optional
    /// category and delta as one body.
    /// </summary>
    private async System.Threading.Tasks.Task<SignalResult> ItemPatchAsync(string sub, string itemId, string? categoryId, JsonObject delta, CancellationToken ct) {
        ApiResponse r;
        try { r = await _env.ApiAsync(HttpMethod.Post, "/admin/tsd/catalog/item-patch", CatalogPatch.Body(sub, itemId, categoryId, delta), ct).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or IOException || e is TaskCanceledException && !ct.IsCancellationRequested) {
            return Refused(CatalogPatch.Network());
        }
        // A non-OK response is turned into a refusal by CatalogPatch.ErrorOf; success is tagged
        // "item-patch" in the last field.
        return r.Ok ? new(true, "success", null, null, "item-patch") : Refused(CatalogPatch.ErrorOf(r));
    }
    public static string ProfileKey(string sub) => "users/" + sub + "/userprofile.json";
    public static string DishKey(string sub, string itemId) => $"users/{sub}/menu-items/{itemId}.menu-item.json";
    public static string ProductsKey(string sub) => "users/" + sub + "/inventory/products.json";
    private static string DishTarget(string sub) => "users/" + sub + "/menu-items/menu-item.json";
    private static string CategoryTarget(string sub) => "users/" + sub + "/category.json";

    /// <summary>
    /// Can emit up to two snapshots: first the cached profile if one exists, then exactly one more,
    /// either the network result or a cache snapshot carrying the classified failure.
    /// </summary>
    public async System.Threading.Tasks.Task LoadCategoriesAsync(Action<Snapshot<IReadOnlyList<CategorySummary>>> emit, CancellationToken ct = default) {
        var owner = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var key = ProfileKey(owner);
        var dictKey = MenuItemsExternal.DictKey(owner);
        var cached = _env.Storage.PeekText(_env.DataBucket, key);
        // When the cached profile marks its menu items as external, the cached dictionary text is
        // parsed along with it; the network is not consulted for it here.
        if (cached is not null) emit(new Snapshot<IReadOnlyList<CategorySummary>>(ParseCategories(cached, ExternalMenuTextIn(cached, dictKey)), ReadSource.Cache));
        string? fresh;
        try { fresh = await _env.Storage.DownloadTextAsync(_env.DataBucket, key, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) {
            var f = StorageReadFailures.Classify(e);
            // A missing profile is reported as a Network snapshot of ParseCategories(null), which
            // replaces any earlier cached list instead of keeping it.
            if (f == StorageReadFailure.NotFound) { emit(new Snapshot<IReadOnlyList<CategorySummary>>(ParseCategories(null), ReadSource.Network)); return; }
            // Any other read failure re-emits the cached view, or the parse of null if nothing was
            // cached, and attaches the failure kind.
            emit(new Snapshot<IReadOnlyList<CategorySummary>>(ParseCategories(cached, ExternalMenuTextIn(cached, dictKey)), ReadSource.Cache, f));
            return;
        }
        string? external = null;
        if (MenuItemsExternal.IsExternal(fresh)) {
            try { external = await _env.Storage.DownloadTextAsync(_env.DataBucket, dictKey, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException) { external = StorageReadFailures.Classify(e) == StorageReadFailure.NotFound ? null : ExternalMenuTextIn(fresh, dictKey); }
        }
        emit(new Snapshot<IReadOnlyList<CategorySummary>>(ParseCategories(fresh, external), ReadSource.Network));
    }
    internal static IReadOnlyList<CategorySummary> ParseCategories(string? raw) => ParseCategories(raw, null);

    /// <summary>
    /// Works in two passes, groups first and then items, so an item can refer to a group that
    /// appears after it in the entries.
    /// </summary>
    internal static IReadOnlyList<CategorySummary> ParseCategories(string? raw, string? externalRaw) {
        var entries = MenuItemsExternal.Entries(raw, externalRaw);
        if (entries is null) return Array.Empty<CategorySummary>();
        // `order` keeps groups in first-seen order with their dish lists, and `byId` maps a
        // category id to its index in `order`.
        var order = new List<(CategorySummary Cat, List<DishSummary> Items)>();
        var byId = new Dictionary<string, int>();
        var dishes = new List<JsonObject>();
        foreach (var (_, node) in entries) {
            if (node is not JsonObject o) continue;
            switch (Wire.Str(o, "type")) {
                case "group": {
                    var cid = Wire.Str(o, "id");
                    // A group without an id is dropped entirely, so no item can be filed under it.
                    if (cid is null) break;
                    var summary = new CategorySummary(cid, Wire.Str(o, "name") ?? "", Wire.StrMap(o, "nameTranslations"), Wire.IntOr(o, "sortOrder", int.MaxValue), Wire.Str(o, "status") ?? "active", Wire.Str(o, "parentId"), null, Wire.IntOr(o, "imageCount", 0), Wire.Lng(o, "imageVersion"));
                    // A repeated group id replaces the summary but keeps its position and any
                    // dishes already collected.
                    if (byId.TryGetValue(cid, out var gi)) order[gi] = (summary, order[gi].Items);
                    else { byId[cid] = order.Count; order.Add((summary, new List<DishSummary>())); }
                    break;
                }
                case "item": dishes.Add(o); break;
            }
        }
        foreach (var o in dishes) {
            var catId = Wire.Str(o, "categoryId");
            if (catId is null || !byId.TryGetValue(catId, out var i)) {
                // The Uncategorized bucket is created lazily, only when the first orphan dish
                // shows up.
                if (!byId.TryGetValue(Uncategorized, out i)) {
                    i = order.Count; byId[Uncategorized] = i;
                    // It sorts at 9999 while groups without a sortOrder get int.MaxValue. For
                    // example, groups A(sortOrder 2) and B(none) plus one orphan dish yield A,
                    // Uncategorized, B; OrderBy is stable, so ties keep first-seen order.
                    order.Add((new CategorySummary(Uncategorized, "Uncategorized", new Dictionary<string, string>(), 9999, "active"), new List<DishSummary>()));
                }
            }
            // The bucket id is only a default: ToDishSummary prefers the item's own categoryId, so
            // an orphan keeps its unknown id inside the Uncategorized list.
            order[i].Items.Add(ToDishSummary(o, order[i].Cat.Id));
        }
        return order.OrderBy(g => g.Cat.SortOrder).Select(g => g.Cat with { Items = g.Items.OrderBy(d => d.SortOrder).ToList() }).ToList();
    }
    /// <summary>
    /// Fills missing fields with defaults: empty id and name, status "active", sortOrder
    /// int.MaxValue and imageCount 0. The source object is kept as Raw for FallbackDish.
    /// </summary>
    internal static DishSummary ToDishSummary(JsonObject o, string catId) {
        var id = Wire.Str(o, "id") ?? ""; var name = Wire.Str(o, "name") ?? "";
        var nameTr = Wire.StrMap(o, "nameTranslations");
        double? price = Wire.Dbl(o, "price");
        var status = Wire.Str(o, "status") ?? "active"; var sortOrder = Wire.IntOr(o, "sortOrder", int.MaxValue);
        var category = Wire.Str(o, "categoryId") ?? catId;
        var imageCount = Wire.IntOr(o, "imageCount", 0); var imageVersion = Wire.Lng(o, "imageVersion");
        var stoplist = Wire.Bool(o, "stoplist"); var stoplistUntil = Wire.Str(o, "stoplistUntil");
        var raw = o;
        // Only object-valued location entries are kept. Each maps to its "until" string when that
        // string is non-blank, and to null otherwise, so a location can be present with no until
        // value.
        var byLocStop = o["stoplistByLocation"] is JsonObject sl ? sl.Where(kv => kv.Value is JsonObject).ToDictionary(kv => kv.Key, kv => { var u = Wire.Str((JsonObject)kv.Value!, "until"); return u is { Length: > 0 } && !string.IsNullOrWhiteSpace(u) ? u : null; }) : null;
        // Location prices whose values do not read as a number are dropped rather than stored as
        // null.
        var byLocPrice = o["locationPrices"] is JsonObject lp ? lp.Where(kv => Wire.Dbl(kv.Value).HasValue).ToDictionary(kv => kv.Key, kv => Wire.Dbl(kv.Value)!.Value) : null;
        return new DishSummary(id, name, nameTr, price, status, sortOrder, category, imageCount, imageVersion, stoplist, stoplistUntil, raw, byLocStop, byLocPrice);
    }

    /// <summary>
    /// Reads the per-item file. If that file is absent or is not a JSON object, the dish is built
    /// from the summary the caller passed instead.
    /// </summary>
    public async System.Threading.Tasks.Task<EditableDish> LoadDishAsync(string itemId, DishSummary? fallback, CancellationToken ct = default) {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var o = BusinessEnv.ParseObject(await _env.ReadOrNullAsync(DishKey(sub, itemId), ct).ConfigureAwait(false));
        return o is not null ? EditableDish.FromJson(o, itemId, true) : FallbackDish(itemId, fallback);
    }
    /// <summary>
    /// Emits the cached per-item file first if one exists, then the result of the fresh load above.
    /// </summary>
    public async System.Threading.Tasks.Task LoadDishAsync(string itemId, DishSummary? fallback, Action<EditableDish> emit, CancellationToken ct = default) {
        var owner = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        EditableDish? cached = null;
        var peeked = BusinessEnv.ParseObject(_env.Storage.PeekText(_env.DataBucket, DishKey(owner, itemId)));
        if (peeked is not null) { cached = EditableDish.FromJson(peeked, itemId, true); emit(cached); }
        try {
            var fresh = await LoadDishAsync(itemId, fallback, ct).ConfigureAwait(false);
            emit(fresh);
        } catch (Exception e) when (e is not OperationCanceledException) {
            // A failed fresh load is silent when a cached dish was already emitted. Otherwise the
            // fallback dish is emitted with CanonUnknown set, and cancellation is rethrown.
            if (cached is null) emit(FallbackDish(itemId, fallback) with { CanonUnknown = true });
        }
    }
    /// <summary>
    /// Prefers the summary's Raw JSON, passing false to FromJson where the canonical load passes
    /// true, and takes CategoryId from the summary when the JSON has none. With no Raw it uses
    /// FromSummary, which may receive null.
    /// </summary>
    internal static EditableDish FallbackDish(string itemId, DishSummary? f) {
        var raw = f?.Raw;
        if (raw is not null) { var d = EditableDish.FromJson(raw, itemId, false); return d with { CategoryId = d.CategoryId ?? f!.CategoryId }; }
        return EditableDish.FromSummary(itemId, f);
    }

    public async System.Threading.Tasks.Task LoadProductsAsync(Action<Snapshot<IReadOnlyList<(string Id, string Name)>>> emit, CancellationToken ct = default) {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        await _env.ReadSwrAsync(ProductsKey(sub), ParseProducts, emit, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Accepts either an object with a "products" array or a bare array; any other shape yields an
    /// empty list. Entries without an id are skipped, and a missing name falls back to the id.
    /// </summary>
    internal static IReadOnlyList<(string Id, string Name)> ParseProducts(string raw) {
        var node = BusinessEnv.ParseNode(raw);
        var list = (node as JsonObject)?["products"] as JsonArray ?? node as JsonArray;
        if (list is null) return Array.Empty<(string, string)>();
        return list.OfType<JsonObject>().Where(o => Wire.Str(o, "id") is not null).Select(o => (Wire.Str(o, "id")!, Wire.Str(o, "name") ?? Wire.Str(o, "id")!)).ToList();
    }

    // ---- writes ----------------------------------------------------------

    public async System.Threading.Tasks.Task<SignalResult> CreateDishAsync(string? categoryId, string? categoryName, JsonObject menuItem, CancellationToken ct = default) {
        // Refused on the ItemPatch path. categoryId is always written, as JSON null when absent,
        // while categoryName is added only when given.
        if (WebOnlyOnYc() is { } y) return y;
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var data = new JsonObject { ["action"] = "create", ["categoryId"] = categoryId };
        if (categoryName is not null) data["categoryName"] = categoryName;
        data["menuItem"] = menuItem;
        data["timestamp"] = _env.NowIso();
        // Entity tags the signal with the menu item's id; when the item JSON has no id the entity
        // is null.
        return await _env.SignalAsync(DishTarget(sub), "update", data, "menu.item.create", Entity(Wire.Str(menuItem, "id")), null, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// The only dish write that works on both paths, because on ItemPatch it is routed to the
    /// item-patch endpoint instead of being refused.
    /// </summary>
    public async System.Threading.Tasks.Task<SignalResult> UpdateDishDeltaAsync(string? categoryId, string itemId, JsonObject delta, CancellationToken ct = default) {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        if (WritePath == MenuWritePath.ItemPatch) return await ItemPatchAsync(sub, itemId, categoryId, delta, ct).ConfigureAwait(false);
        var data = new JsonObject { ["itemId"] = itemId };
        if (categoryId is not null) data["categoryId"] = categoryId;
        data["updates"] = delta;
        // Here timestamp is epoch milliseconds with a separate ISO updatedAt, while create, move
        // and delete put an ISO string in timestamp.
        data["timestamp"] = _env.NowMs();
        data["updatedAt"] = _env.NowIso();
        return await _env.SignalAsync(DishTarget(sub), "update", data, "menu.item.update", Entity(itemId), null, ct).ConfigureAwait(false);
    }
    public async System.Threading.Tasks.Task<SignalResult> UpdateDishFullAsync(string? categoryId, string itemId, JsonObject menuItem, CancellationToken ct = default) {
        if (WebOnlyOnYc() is { } y) return y;
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var data = new JsonObject { ["action"] = "fullUpdate", ["itemId"] = itemId };
        if (categoryId is not null) data["categoryId"] = categoryId;
        data["menuItem"] = menuItem;
        data["timestamp"] = _env.NowMs();
        data["updatedAt"] = _env.NowIso();
        return await _env.SignalAsync(DishTarget(sub), "update", data, "menu.item.update", Entity(itemId), null, ct).ConfigureAwait(false);
    }
    public async System.Threading.Tasks.Task<SignalResult> MoveDishToCategoryAsync(string itemId, string? sourceCategoryId, string? targetCategoryId, string? targetName, IReadOnlyDictionary<string, string>? targetNameTranslations, CancellationToken ct = default) {
        if (WebOnlyOnYc() is { } y) return y;
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // Every key is written even when its value is null, so unset source or target fields
        // arrive as explicit JSON nulls.
        var data = new JsonObject { ["action"] = "moveToCategory", ["itemId"] = itemId, ["sourceCategoryId"] = sourceCategoryId, ["categoryId"] = targetCategoryId, ["categoryName"] = targetName, ["categoryNameTranslations"] = Wire.MapJson(targetNameTranslations), ["timestamp"] = _env.NowIso() };
        return await _env.SignalAsync(DishTarget(sub), "update", data, "menu.item.move", Entity(itemId), null, ct).ConfigureAwait(false);
    }
    public async System.Threading.Tasks.Task<SignalResult> DeleteDishAsync(string? categoryId, string itemId, CancellationToken ct = default) {
        if (WebOnlyOnYc() is { } y) return y;
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var data = new JsonObject { ["action"] = "delete", ["itemId"] = itemId };
        if (categoryId is not null) data["categoryId"] = categoryId;
        data["timestamp"] = _env.NowIso();
        // Uses a different target file and the "delete" operation instead of the shared dish
        // target with "update".
        return await _env.SignalAsync("users/" + sub + "/menuitem.json", "delete", data, "menu.item.delete", Entity(itemId), null, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// A null until is written as an explicit JSON null rather than omitted. This and the next two
    /// helpers go through the delta path and so also work on ItemPatch.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> Set86Async(string? categoryId, string itemId, bool stoplist, string? until, CancellationToken ct = default) => UpdateDishDeltaAsync(categoryId, itemId, new JsonObject { ["stoplist"] = stoplist, ["stoplistUntil"] = until is null ? null : JsonValue.Create(until) }, ct);
    public System.Threading.Tasks.Task<SignalResult> SetPriceAsync(string? categoryId, string itemId, double price, CancellationToken ct = default) => UpdateDishDeltaAsync(categoryId, itemId, new JsonObject { ["price"] = price }, ct);
    public System.Threading.Tasks.Task<SignalResult> SetStatusAsync(string? categoryId, string itemId, string status, CancellationToken ct = default) => UpdateDishDeltaAsync(categoryId, itemId, new JsonObject { ["status"] = status }, ct);
    /// <summary>
    /// Unlike the other delta helpers, a sort-order change is checked against WebOnlyOnYc first, so
    /// it is refused on the ItemPatch path.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> SetSortOrderAsync(string? categoryId, string itemId, int sortOrder, CancellationToken ct = default) => WebOnlyOnYc() is { } y ? System.Threading.Tasks.Task.FromResult(y) : UpdateDishDeltaAsync(categoryId, itemId, new JsonObject { ["sortOrder"] = sortOrder }, ct);

    public async System.Threading.Tasks.Task<SignalResult> CreateCategoryAsync(string id, string name, IReadOnlyDictionary<string, string>? nameTranslations, int sortOrder, CancellationToken ct = default) {
        if (WebOnlyOnYc() is { } y) return y;
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // New categories are always written as "active", with both an ISO createdAt and a
        // millisecond timestamp; the owner id is included as userId.
        var data = new JsonObject { ["categoryId"] = id, ["name"] = name, ["nameTranslations"] = Wire.MapJson(nameTranslations), ["sortOrder"] = sortOrder, ["status"] = "active", ["createdAt"] = _env.NowIso(), ["timestamp"] = _env.NowMs(), ["userId"] = sub };
        return await _env.SignalAsync("users/" + sub + "/signals/group-items/group-item.json", "create", data, "menu.category.create", CatEntity(id), null, ct).ConfigureAwait(false);
    }
    public async System.Threading.Tasks.Task<SignalResult> RenameCategoryAsync(string categoryId, string name, IReadOnlyDictionary<string, string>? nameTranslations, CancellationToken ct = default) {
        if (WebOnlyOnYc() is { } y) return y;
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // The update flags mark which fields to apply, so this rename sets both the name and its
        // translations together.
        var data = new JsonObject { ["action"] = "update", ["categoryId"] = categoryId, ["name"] = name, ["updateName"] = true, ["nameTranslations"] = Wire.MapJson(nameTranslations), ["updateNameTranslations"] = true, ["timestamp"] = _env.NowIso() };
        return await _env.SignalAsync(CategoryTarget(sub), "update", data, "menu.category.update", CatEntity(categoryId), null, ct).ConfigureAwait(false);
    }
    public async System.Threading.Tasks.Task<SignalResult> SetCategorySortOrderAsync(string categoryId, int sortOrder, CancellationToken ct = default) {
        if (WebOnlyOnYc() is { } y) return y;
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var data = new JsonObject { ["action"] = "update", ["categoryId"] = categoryId, ["sortOrder"] = sortOrder, ["timestamp"] = _env.NowIso() };
        return await _env.SignalAsync(CategoryTarget(sub), "update", data, "menu.category.update", CatEntity(categoryId), null, ct).ConfigureAwait(false);
    }
    public async System.Threading.Tasks.Task<SignalResult> DeleteCategoryAsync(string categoryId, CancellationToken ct = default) {
        if (WebOnlyOnYc() is { } y) return y;
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var data = new JsonObject { ["action"] = "delete", ["categoryId"] = categoryId, ["timestamp"] = _env.NowIso() };
        return await _env.SignalAsync(CategoryTarget(sub), "delete", data, "menu.category.delete", CatEntity(categoryId), null, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Only the original image path is sent; it is wrapped in imageSettings and marked by the
    /// updateImageSettings flag.
    /// </summary>
    public async System.Threading.Tasks.Task<SignalResult> SetCategoryImageAsync(string categoryId, string originalPath, CancellationToken ct = default) {
        if (WebOnlyOnYc() is { } y) return y;
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var data = new JsonObject { ["action"] = "update", ["categoryId"] = categoryId, ["updateImageSettings"] = true, ["imageSettings"] = new JsonObject { ["originalPath"] = originalPath }, ["timestamp"] = _env.NowIso() };
        return await _env.SignalAsync(CategoryTarget(sub), "update", data, "menu.category.update", CatEntity(categoryId), null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Custom menus live in the same profile file that holds the categories, and are read through
    /// the environment's stale-while-revalidate helper.
    /// </summary>
    public async System.Threading.Tasks.Task LoadCustomMenusAsync(Action<Snapshot<IReadOnlyList<CustomMenu>>> emit, CancellationToken ct = default) {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        await _env.ReadSwrAsync(ProfileKey(sub), ParseCustomMenus, emit, ct).ConfigureAwait(false);
    }
    internal static IReadOnlyList<CustomMenu> ParseCustomMenus(string raw) {
        var node = BusinessEnv.ParseObject(raw);
        // Entries that CustomMenu.From rejects are removed by OfType, and menus without a
        // SortOrder sort last.
        return Wire.Objects(node?["customMenus"]).Select(CustomMenu.From).OfType<CustomMenu>().OrderBy(m => m.SortOrder ?? int.MaxValue).ToList();
    }
    /// <summary>
    /// Sends an update signal whose body holds only the customMenus array. It is not checked
    /// against the write path.
    /// </summary>
    public async System.Threading.Tasks.Task<SignalResult> SaveCustomMenusAsync(IReadOnlyList<CustomMenu> menus, CancellationToken ct = default) {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var profile = new JsonObject { ["customMenus"] = Wire.ArrOf(menus, m => m.ToJson()) };
        return await _env.SignalAsync(ProfileKey(sub), "update", profile, "profile.customMenus.set", "custom-menus", null, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// The domain is upper-cased in the path. For example, version 42 with the default size ends in
    /// "medium.webp?v=42", while a null version adds no query.
    /// </summary>
    public string ImageUrl(string domain, string itemId, long? version, string size = "medium") => $"{_env.Brand.ImagesBase}/{domain.ToUpperInvariant()}/menu-photos/{itemId}/{size}.webp{Bust(version)}";
    public string CategoryImageUrl(string ownerSub, string categoryId, long? version, string size = "medium") => $"{_env.Brand.ImagesBase}/users/{ownerSub}/category-photos/{categoryId}/{size}.webp{Bust(version)}";
    private static string Bust(long? v) => v is long x ? $"?v={x}" : "";
    /// <summary>
    /// Reads the dish's product-mirror block from <c>inventory/products.json</c>.
    /// Returns null when the products file cannot be read, or when the product entry is absent,
    /// not a dish, or archived.
    /// </summary>
    public async System.Threading.Tasks.Task<DishProductAttrs?> LoadDishProductAttrsAsync(string itemId, CancellationToken ct = default) {
        // Any read failure other than cancellation yields null. The products file is read here as
        // an object keyed by item id, with unit defaulting to "pcs".
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        string? raw;
        try { raw = await _env.ReadOrNullAsync(ProductsKey(sub), ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
        var products = (BusinessEnv.ParseObject(raw)?["products"] as JsonObject)?[itemId] as JsonObject;
        if (products is null) return null;
        if (Wire.Str(products, "kind") != "dish" || Wire.Bool(products, "archived")) return null;
        return new DishProductAttrs(Wire.Str(products, "unit") ?? "pcs", Wire.Dbl(products, "minQty"), Wire.Dbl(products, "parLevel"), Wire.Str(products, "barcode"), Wire.Int(products, "shelfLifeDays"), Wire.Str(products, "storageCondition"));
    }
    /// <summary>
    /// Writes the dish's product entry back to <c>inventory/products.json</c>.
    /// Does nothing when the inventory mirror yields no update.
    /// </summary>
    public async System.Threading.Tasks.Task SaveDishProductAsync(string itemId, string name, IReadOnlyDictionary<string, string>? nameTranslations, DishProductAttrs attrs, bool trackStock, CancellationToken ct = default) {
        // Read-modify-write of the whole products file. Unlike the loader above, read and upload
        // errors propagate to the caller.
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var products = BusinessEnv.ParseObject(await _env.ReadOrNullAsync(ProductsKey(sub), ct).ConfigureAwait(false));
        var updated = InventoryMirror.Apply(products, itemId, name, nameTranslations, attrs, trackStock, _env.NowIso());
        if (updated is null) return;
        // Uploads directly to storage rather than sending a signal, so this write bypasses both
        // write paths and the refusal check.
        await _env.Storage.UploadTextAsync(_env.DataBucket, ProductsKey(sub), updated.ToJsonString(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A null id produces no entity tag instead of "menu-item:".
    /// </summary>
    private static string? Entity(string? itemId) => itemId is null ? null : "menu-item:" + itemId;
    private static string CatEntity(string id) => "category:" + id;
    /// <summary>
    /// Consults only the local cache for the dictionary, and only when the profile text marks its
    /// menu items as external.
    /// </summary>
    private string? ExternalMenuTextIn(string profile, string dictKey) => MenuItemsExternal.IsExternal(profile)
        ? _env.Storage.PeekText(_env.DataBucket, dictKey)
        : null;
}
