/*
 * Builds rename and reprice requests for one catalog item, sends them through an injected
 * MoneyPost delegate, and turns each reply into an ItemEditOutcome case. PreviewAsync and
 * SaveAsync both start from the body that Base builds. CallAsync then posts it and passes the JSON
 * root to ParseForm or ParseSaved. A StaffApiException is mapped by RefusalOf instead of being
 * thrown. PatchMenu and PatchNames are separate pure helpers that rebuild a CdnMenu after an edit
 * succeeds.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Orders.Hall;
using Garvora.Pos.Money;

namespace Garvora.Pos.Catalog;

/// <summary>
/// 改名/改价的响应解析 + 工牌错误映射。
/// </summary>
public static class PosItemEdit
{
    /// <summary>preview 响应 -&gt; <see cref="ItemEditForm"/>。</summary>
    public static ItemEditOutcome ParseForm(JsonObject root)
    {
        // A preview reply with no "item" object is a failed read. Missing name or price fields
        // inside it default to "" and 0 instead. overridePrice is read from the root, not from
        // item, and stays null when it is absent.
        JsonObject? item = root["item"] as JsonObject;
        if (item is null)
        {
            return new ItemEditOutcome.Failed();
        }
        return new ItemEditOutcome.Form(new ItemEditForm(
            MoneyApi.Content(item["name"]) ?? "",
            Flag(item, "nameIsTranslation"),
            MoneyApi.Content(item["scope"]) == "location",
            Num(item, "price") ?? 0d,
            Num(item, "basePrice") ?? 0d,
            Flag(item, "hasOwnPrice"),
            Num(root, "overridePrice")));
    }

    /// <summary>save 响应 -&gt; <see cref="ItemEditOutcome.Saved"/>（Changes 即菜谱文案中文句柄）。</summary>
    public static ItemEditOutcome ParseSaved(JsonObject root)
    {
        string? name = MoneyApi.Content(root["name"]);
        double? price = Num(root, "price");
        // Both fields must parse. A price that is absent or not numeric fails the whole save
        // result.
        if (name is null || price is null)
        {
            return new ItemEditOutcome.Failed();
        }
        // A missing or non-array "changes" gives an empty list. Entries that MoneyApi.Content
        // turns into null are dropped by OfType.
        JsonArray changes = root["changes"] as JsonArray ?? [];
        List<string> lines = [.. changes.Select(MoneyApi.Content).OfType<string>()];
        return new ItemEditOutcome.Saved(name, price.Value, lines);
    }

    /// <summary>工牌错误码 -&gt; <see cref="ItemEditOutcome"/>。</summary>
    public static ItemEditOutcome RefusalOf(int status, string? error) => error switch
    {
        "pin_required" => new ItemEditOutcome.PinRequired(),
        "pin_rejected" => new ItemEditOutcome.PinRejected(),
        "pin_no_right" => new ItemEditOutcome.PinNoRight(),
        "forbidden" => new ItemEditOutcome.Forbidden(),
        "bad-price" or "no-change" or "empty-name" => new ItemEditOutcome.Refused(error),
        _ when status == 404 => new ItemEditOutcome.NotFound(),
        _ => new ItemEditOutcome.Failed(),
    };

    /// <summary>
    /// 实时生效后的展示 CdnMenu：命中 <paramref name="itemId"/> 的条目换名/换价，其余原样。
    /// 纯函数。
    /// </summary>
    public static CdnMenu PatchMenu(CdnMenu menu, string itemId,
        string name, double price)
    {
        // Every entry whose Id equals itemId gets both the new name and the new price. This holds
        // in every category and in Uncategorized, so duplicates all change.
        List<CdnMenuItem> Rename(IEnumerable<CdnMenuItem> items) =>
            [.. items.Select(i => i.Id == itemId ? i with { Name = name, Price = price } : i)];
        return menu with
        {
            Categories = [.. menu.Categories.Select(c => c with { Items = Rename(c.Items) })],
            Uncategorized = Rename(menu.Uncategorized),
        };
    }

    /// <summary>多条目同批换名：按改名结果 `{itemId:name}` 批量替换展示 CdnMenu 中匹配条目名（纯函数）。</summary>
    public static CdnMenu PatchNames(CdnMenu menu,
        IReadOnlyDictionary<string, string> names)
    {
        // An empty map returns the same instance without walking the menu.
        if (names.Count == 0)
        {
            return menu;
        }
        bool changed = false;
        List<CdnMenuItem> Rename(IEnumerable<CdnMenuItem> items) =>
            [.. items.Select(i =>
            {
                // Items missing from the map, or already carrying that name, are kept as they are.
                // For example, {"a":"Tea"} against item a named "Tea" leaves changed false.
                if (!names.TryGetValue(i.Id, out string? fresh) || fresh == i.Name)
                {
                    return i;
                }
                changed = true;
                return i with { Name = fresh };
            })];
        CdnMenu next = menu with
        {
            Categories = [.. menu.Categories.Select(c => c with { Items = Rename(c.Items) })],
            Uncategorized = Rename(menu.Uncategorized),
        };
        // The original reference comes back when no name differed, even though next was rebuilt.
        return changed ? next : menu;
    }

    /// <summary>
    /// Yields null when the key is absent, holds an object or array, or cannot convert to double.
    /// </summary>
    static double? Num(JsonObject o, string key) =>
        o[key] is JsonValue jv && jv.TryGetValue(out double d) ? d : null;
    /// <summary>
    /// Only a JSON boolean true counts. An absent key or any other type reads as false.
    /// </summary>
    static bool Flag(JsonObject o, string key) =>
        o[key] is JsonValue jv && jv.TryGetValue(out bool b) && b;
}

/// <summary>
/// POST .../catalog/item-edit：preview=true 读双流 + 母店口令判定；preview=false 写入并返中文
/// Changes。经 <see cref="MoneyPost"/> 同源。
/// </summary>
public sealed class PosItemEditClient
{
    const string Path = "/admin/tsd/catalog/item-edit";

    /// <summary>
    /// Performs the actual POST and returns the reply root. CallAsync catches its
    /// StaffApiException.
    /// </summary>
    readonly MoneyPost post;

    /// <summary>注入 POST 闭包。</summary>
    public PosItemEditClient(MoneyPost post) => this.post = post;

    /// <summary>preview=true 读形态（双流+口令判定）。</summary>
    public Task<ItemEditOutcome> PreviewAsync(string ownerId, string locationId, string itemId,
        string locale, string? ticket, CancellationToken ct = default)
    {
        JsonObject body = Base(ownerId, locationId, itemId, locale, ticket);
        // SaveAsync never sets this key. Both calls use the same path.
        body["preview"] = true;
        return CallAsync(body, PosItemEdit.ParseForm, ct);
    }

    /// <summary>preview=false 写入（双流改名/改价，location 含分店覆盖）。</summary>
    public Task<ItemEditOutcome> SaveAsync(string ownerId, string locationId, string itemId,
        string locale, ItemEditDraft draft, string? ticket, CancellationToken ct = default)
    {
        // When the gate refuses, no request is sent and Failed comes back as an already completed
        // task.
        if (Design.Session.PosWriteGate.Current.Refuses(Design.Session.PosWritePoint.SettingsFile, nameof(SaveAsync)))
        {
            return Task.FromResult<ItemEditOutcome>(new ItemEditOutcome.Failed());
        }
        JsonObject body = Base(ownerId, locationId, itemId, locale, ticket);
        body["name"] = draft.Name;
        body["price"] = draft.Price;
        // Name and price are still sent when resetToBase is true.
        body["resetToBase"] = draft.ResetToBase;
        return CallAsync(body, PosItemEdit.ParseSaved, ct);
    }

    static JsonObject Base(string ownerId, string locationId, string itemId, string locale, string? ticket)
    {
        JsonObject b = new()
        {
            ["userId"] = ownerId,
            ["locationId"] = locationId,
            ["itemId"] = itemId,
            ["locale"] = locale,
        };
        // A blank or whitespace ticket leaves operatorTicket out entirely rather than sending an
        // empty value.
        if (!string.IsNullOrWhiteSpace(ticket))
        {
            b["operatorTicket"] = ticket;
        }
        return b;
    }

    async Task<ItemEditOutcome> CallAsync(JsonObject body,
        Func<JsonObject, ItemEditOutcome> parse, CancellationToken ct)
    {
        try
        {
            (Func<JsonObject, ItemEditOutcome> _parse, JsonObject _body) = (parse, body);
            // Because of ConfigureAwait(false), parsing can run off the caller's captured context.
            var root = await post(Path, _body, ct).ConfigureAwait(false);
            return _parse(root);
        }
        catch (StaffApiException ex)
        {
            // Only StaffApiException is converted. For example, status 404 with an unlisted code
            // becomes NotFound. Other exceptions and cancellation reach the caller.
            return PosItemEdit.RefusalOf(ex.Status, ex.ErrorCode);
        }
    }
}
