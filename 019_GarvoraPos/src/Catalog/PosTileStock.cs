using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Pos.Scan;
using Garvora.Sync;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Чистая логика остатков на плитках меню кассы: что показать (п.18 Остатки).
/// Здесь только расчёт и разбор ответа <c>GET /v1/sales/pos/stock</c>.
///
/// <para>Остаток на складе продажи — <c>balances[itemId].qty</c>. Производные блюда
/// без собственного остатка берутся из <c>lowPortions</c> и <c>autoStoppedItemIds</c>.</para>
/// </summary>
public static class PosTileStock
{
    /// <summary>Снимок залежавшийся дольше — рядом с бейджем появляется отметка устаревания.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);
    /// <summary>Период фонового обновления остатков, п.18.3.</summary>
    public static readonly TimeSpan Refresh = TimeSpan.FromMinutes(2);
    /// <summary>Срок, в течение которого свежий снимок переиспользуется, п.18.5.</summary>
    public static readonly TimeSpan Reuse = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Rounds to three decimals, matching the "#,0.###" format, e.g. 0.1 + 0.2 → 0.3, so float
    /// noise in sums never reaches the badge.
    /// </summary>
    private static double R3(double n) => Math.Round(n * 1000d) / 1000d;

    /// <summary>
    /// Остаток блюда: прямая строка баланса товара, сумма вариантов либо число порций.
    /// null — нет данных: бейджа нет, кассир не должен видеть ложное «закончилось».
    /// </summary>
    public static PosItemStock? ItemStock(PosStockSnapshot? snap, string itemId, ScanProduct? product, IReadOnlyList<ScanProduct>? variants)
    {
        if (snap is null)
            return null;
        // The direct balance wins only for a non-archived product. An archived one falls through
        // to variants and portions.
        if (snap.Qty.TryGetValue(itemId, out var q) && double.IsFinite(q)
            && product?.Archived is not true)
            return new PosItemStock(R3(q), Unit(product?.Unit), false);
        var vs = (variants ?? []).Where(p => p.Archived is not true && snap.Qty.TryGetValue(p.Id, out var vq) && double.IsFinite(vq)).ToList();
        if (vs.Count > 0)
            return new PosItemStock(R3(vs.Sum(p => snap.Qty[p.Id])), Unit(vs[0].Unit), false);
        // Portions are floored and clamped, e.g. 2.7 → 2 and -1 → 0.
        if (snap.Portions.TryGetValue(itemId, out var portions))
            return new PosItemStock(Math.Max(0, Math.Floor(portions)), "portion", true);
        return null;
    }

    private static string Unit(string? u) => string.IsNullOrEmpty(u) ? "pcs" : u!;

    /// <summary>Уровень из количества: out — нет, low — не больше lowQty либо остаток в порциях, иначе ok.</summary>
    public static PosStockLevel Level(PosItemStock s, double lowQty)
    {
        // Checked before the portions flag, so zero portions show Out rather than Low.
        if (s.Qty <= 0) return PosStockLevel.Out;
        if (s.Portions) return PosStockLevel.Low;
        return s.Qty <= lowQty ? PosStockLevel.Low : PosStockLevel.Ok;
    }

    /// <summary>Бейдж виден ли в этом режиме: «все» либо только «заканчивается» (п.18.2).</summary>
    public static bool Visible(PosItemStock? s, PosStockOnTileMode mode, double lowQty)
        => s is not null && mode != PosStockOnTileMode.Off && (mode == PosStockOnTileMode.All || Level(s, lowQty) != PosStockLevel.Ok);

    /// <summary>
    /// Strictly greater: a snapshot exactly ten minutes old is not yet stale.
    /// </summary>
    public static bool Stale(PosStockSnapshot snap, long nowMs) => nowMs - snap.LoadedAtMs > (long)StaleAfter.TotalMilliseconds;

    /// <summary>Количество с единицей измерения в культуре кассы.</summary>
    public static string Format(PosItemStock s, string locale, PosTileStockTexts t)
    {
        var culture = Culture(locale);
        if (s.Portions)
            return s.Qty.ToString("#,0", culture) + " " + t.UnitPortion;
        var unit = s.Unit switch
        {
            "pcs" => t.UnitPcs,
            "kg" => t.UnitKg,
            "g" => t.UnitG,
            "l" => t.UnitL,
            "ml" => t.UnitMl,
            _ => s.Unit,
        };
        // Up to three decimals, e.g. 1234.5 in en-US → "1,234.5".
        return s.Qty.ToString("#,0.###", culture) + " " + unit;
    }

    /// <summary>
    /// Бейдж плитки (<c>{ Text, Title, Level, Stale }</c>): с устаревшим снимком или
    /// неудачным обновлением число помечается ≈ и временем обновления (п.18.3); без
    /// снимка или вне текущего фильтра бейджа нет.
    /// </summary>
    public sealed record Badge(string Text, string Title, PosStockLevel Level, bool Stale);
    public static Badge? BadgeOf(PosMenuExtras opts, PosStockSnapshot? snap, bool failed, string itemId, ScanProduct? product, IReadOnlyList<ScanProduct>? variants, string locale, DateTime localNow, long nowMs)
    {
        if (opts.StockOnTile == PosStockOnTileMode.Off || snap is null)
            return null;
        var s = ItemStock(snap, itemId, product, variants);
        if (!Visible(s, opts.StockOnTile, opts.StockLowQty))
            return null;
        var tt = PosTileStockTexts.ForLocale(locale);
        // Visible returned true, so s is not null here.
        var level = Level(s!, opts.StockLowQty);
        var qty = Format(s!, locale, tt);
        // Invariant culture keeps the digits and separator fixed whatever the till locale is.
        var hhmm = DateTimeOffset.FromUnixTimeMilliseconds(snap.LoadedAtMs).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        // A failed refresh marks the badge stale even when the snapshot itself is fresh.
        var stale = failed || Stale(snap, nowMs);
        // Empty parts are dropped, so a fresh badge has no trailing separator.
        var title = string.Join(" · ", new[]
        {
            level == PosStockLevel.Out
                ? tt.OutTitle
                : tt.Title.Replace("{qty}", qty).Replace("{time}", hhmm),
            stale ? tt.StaleTitle.Replace("{time}", hhmm) : "",
        }.Where(x => x.Length > 0));
        return new Badge((stale ? "≈ " : "") + (level == PosStockLevel.Low ? tt.Low.Replace("{qty}", qty) : qty), title, level, stale);
    }

    /// <summary>
    /// Склад для запроса остатков по <c>warehouses[]</c> организации: среди складов
    /// точки <paramref name="locationId"/> — строка с <c>isSalesDefault: true</c>; без неё —
    /// склад с id точки, иначе первый склад точки. Пустой ввод, объект без массива или
    /// неразборчивый JSON — fallback на <paramref name="locationId"/>.
    /// </summary>
    public static string SalesWarehouseId(string? warehousesJson, string locationId)
    {
        if (string.IsNullOrWhiteSpace(warehousesJson))
            return locationId;
        try
        {
            if (JsonNode.Parse(warehousesJson) is not JsonObject o || o["warehouses"] is not JsonArray arr)
                return locationId;
            var rows = arr.OfType<JsonObject>().Where(w => Str(w, "locationId") == locationId).ToList();
            // Only the JSON literal true counts; the string "true" or 1 does not.
            var d = rows.FirstOrDefault(w => w["isSalesDefault"] is JsonValue jv && jv.GetValueKind() == JsonValueKind.True);
            // Priority: the location's default row's id, then a row whose id equals the location
            // id, then the first row of the location. A chosen row without a string id falls back
            // to locationId. The empty object only makes Str return null.
            return Str(d ?? new JsonObject(), "id")
                ?? ((rows.FirstOrDefault(w => Str(w, "id") == locationId) ?? (rows.Count > 0 ? rows[0] : null)) is { } any ? Str(any, "id") ?? locationId : locationId);
        }
        catch (JsonException)
        {
            return locationId;
        }
    }

    /// <summary>
    /// Разбор ответа <c>GET /v1/sales/pos/stock</c>: <c>balances[itemId].qty</c> — в
    /// остатки; <c>lowPortions</c> рецептур — в порции, <c>autoStoppedItemIds</c> — как
    /// ноль порций, если строки ещё нет. <c>JsonException</c> — тело ответа не объект.
    /// </summary>
    public static PosStockSnapshot Parse(string? warehouseId, string stockJson, string? recipeJson, long loadedAtMs)
    {
        if (JsonNode.Parse(stockJson) is not JsonObject o)
            throw new JsonException("stock: не объект");
        var qty = new Dictionary<string, double>(StringComparer.Ordinal);
        if (o["balances"] is JsonObject bs)
            foreach (var (k, v) in bs)
                if (v is JsonObject b && Num(b["qty"]) is { } q)
                    qty[k] = q;
        var por = new Dictionary<string, double>(StringComparer.Ordinal);
        JsonObject? rcp = null;
        if (recipeJson is not null)
            try { rcp = JsonNode.Parse(recipeJson) as JsonObject; } catch (JsonException) { }
        if (rcp?["lowPortions"] is JsonArray lp)
            foreach (var r in lp.OfType<JsonObject>())
                if (Str(r, "itemId") is { } iid && Num(r["portions"]) is { } p)
                    por[iid] = p;
        if (rcp?["autoStoppedItemIds"] is JsonArray stopped)
            foreach (var n in stopped)
                if (n is JsonValue v && v.GetValueKind() == JsonValueKind.String && v.GetValue<string>() is { Length: > 0 } sid && !por.ContainsKey(sid))
                    por[sid] = 0;
        return new PosStockSnapshot(warehouseId, qty, por, loadedAtMs, Str(o, "updatedAt"));
    }

    /// <summary>
    /// An empty string counts as absent, like a missing or non-string value.
    /// </summary>
    private static string? Str(JsonObject o, string k) => o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String && v.GetValue<string>() is { Length: > 0 } s ? s : null;

    private static double? Num(JsonNode? n)
    {
        if (n is not JsonValue v)
            return null;
        return v.GetValueKind() switch
        {
            JsonValueKind.Number when v.GetValue<double>() is var d && double.IsFinite(d) => d,
            JsonValueKind.String when double.TryParse(v.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && double.IsFinite(p) => p,
            _ => null,
        };
    }

    private static CultureInfo Culture(string locale)
    {
        // An empty or unknown locale falls back to the invariant culture.
        try { return string.IsNullOrWhiteSpace(locale) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(locale); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }
}
