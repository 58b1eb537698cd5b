/*
 * Turns a ticket line into a saved quick tile, places it in one of three tabs of tile references,
 * and serializes the result. TargetLine picks the line, LineBlock decides whether it may be saved,
 * and FromLine builds the tile only when the block is None. Place either reuses a tile with the
 * same choices in the chosen tab or appends a new reference, and Gc prunes tiles that no tab
 * references. TilesJson and TabsJson then write tiles and tabs back, keeping a tile's previous raw
 * JSON when it still describes the same tile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.QuickMenu;

/// <summary>Guardar una línea del ticket como tecla rápida (`quickTileSave` + helpers).</summary>
public static class PosQuickTileSave
{
    public const string CommandId = "quickTileSave";

    /// <summary>
    /// A line counts as dead only when its workflow status is exactly "cancelled" or "rejected".
    /// TargetLine and LineBlock both skip such lines.
    /// </summary>
    private static bool IsDead(TicketLine l)
    {
        var s = l.WorkflowStatus;
        return s == "cancelled" || s == "rejected";
    }

    // ==========================================================
    // Línea (targetLine + lineBlock)
    // ==========================================================

    /// <summary>Línea a guardar: la seleccionada si es viva y no acompañante, si no la última viva no acompañante; null si el ticket no tiene ninguna.</summary>
    public static TicketLine? TargetLine(IReadOnlyList<TicketLine> lines, string? selectedLineId)
    {
        // The selected line wins only if it is live and not a companion; a dead or companion
        // selection falls through to the scan below instead of returning null.
        if (!string.IsNullOrEmpty(selectedLineId))
        {
            var sel = lines.FirstOrDefault(l => l.LineId == selectedLineId);
            if (sel is not null && !IsDead(sel) && !sel.IsCompanion) return sel;
        }
        // The scan runs from the end, so the most recent qualifying line wins. For example, with
        // [A live, B companion, C cancelled] and no selection, C and B are skipped and A is
        // returned.
        for (var i = lines.Count - 1; i >= 0; i--)
            if (!IsDead(lines[i]) && !lines[i].IsCompanion) return lines[i];
        return null;
    }

    /// <summary>
    /// Null and dead lines give Empty, and lines sold by weight give Weight. Every other line gives
    /// None, which is the only value FromLine accepts.
    /// </summary>
    public static PosQuickTileLineBlock LineBlock(TicketLine? line)
    {
        if (line is null || IsDead(line)) return PosQuickTileLineBlock.Empty;
        // Modifiers / Combo / VariantId / MarkingCode no bloquean.
        if (line.SoldByWeight) return PosQuickTileLineBlock.Weight;
        return PosQuickTileLineBlock.None;
    }

    public static string Summary(TicketLine line)
    {
        // Blank option names are dropped and the rest are trimmed and joined with " · ". The order
        // is whatever OrderNames.Values enumerates, and the text is cut to 160 characters.
        var s = string.Join(" · ", line.OptionNames.Values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()));
        return s.Length > 160 ? s[..160] : s;
    }

    /// <summary>Indica si la línea lleva código de marcado.</summary>
    public static bool HasMarks(TicketLine line) => !string.IsNullOrEmpty(line.MarkingCode);

    // ==========================================================
    // Traducción del nombre (`labelTranslations`)
    // ==========================================================

    /// <summary>Si el nombre escrito no coincide con ningún nombre conocido del artículo, devuelve sus traducciones para el idioma indicado;
    /// null si el nombre está vacío, coincide con uno conocido o no hay idioma.</summary>
    public static IReadOnlyDictionary<string, string>? LabelTranslations(string label, string? locale, IEnumerable<string> knownNames)
    {
        var l = label.Trim();
        // Names are compared after trimming, using ordinal case-sensitive equality. So "Cola"
        // typed against a known "cola" still counts as a new name and gets translations.
        if (l.Length == 0 || knownNames.Any(n => n.Trim() == l)) return null;
        var locale_t = (locale ?? "").Trim();
        if (locale_t.Length == 0) return null;
        // A one-entry object mapping the trimmed locale to the label is passed to
        // LabelTranslationsOf. A null or empty result is turned into null.
        var translations = PosQuickTiles.LabelTranslationsOf(new JsonObject { [locale_t] = l });
        return translations is { Count: > 0 } ? translations : null;
    }

    // ==========================================================
    // Tile desde línea
    // ==========================================================

    public static PosQuickTile? FromLine(TicketLine line, string? categoryId, string label, IReadOnlyDictionary<string, string>? labelTranslations, int? quantity, DateTimeOffset now)
    {
        // Returns null for a null, dead or weight-sold line.
        if (LineBlock(line) != PosQuickTileLineBlock.None) return null;
        var lbl = (label ?? "").Trim();
        // The label is trimmed and cut to 40 characters. An empty label becomes null, and the
        // translations are then replaced by an empty dictionary even when some were passed.
        if (lbl.Length > 40) lbl = lbl[..40];
        var summary = Summary(line);
        // Modifier groups with no selected ids are dropped, and each remaining list is copied into
        // its own array.
        var modifiers = line.Modifiers
            .Where(kv => kv.Value.Count > 0)
            .ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value.ToArray(), StringComparer.Ordinal);
        // Quantity falls back to the line's quantity and passes through ClampQty. Addons keep
        // their first-occurrence order with duplicates removed, and combo picks missing a slot or
        // item id are discarded.
        var tile = new PosQuickTile
        {
            ItemId = line.ItemId,
            CategoryId = string.IsNullOrEmpty(categoryId) ? null : categoryId,
            Label = lbl.Length > 0 ? lbl : null,
            LabelTranslations = lbl.Length > 0 && labelTranslations is { Count: > 0 } lt ? lt : new Dictionary<string, string>(),
            Summary = summary.Length > 0 ? summary : null,
            Quantity = PosQuickTiles.ClampQty(quantity ?? line.Quantity),
            Variants = new Dictionary<string, string>(line.Variants, StringComparer.Ordinal),
            Addons = [.. line.Addons.Distinct(StringComparer.Ordinal)],
            Modifiers = modifiers,
            Combo = [.. line.ComboSelections.Where(p => !string.IsNullOrEmpty(p.SlotId) && !string.IsNullOrEmpty(p.ItemId)).Select(p => new PosQuickTileComboPick(p.SlotId, p.ItemId))],
            VariantId = string.IsNullOrEmpty(line.VariantId) ? null : line.VariantId,
            CreatedAt = IsoTime(now)
        };
        return tile;
    }

    /// <summary>
    /// The time is converted to UTC and written with millisecond precision and a literal Z suffix,
    /// using the invariant culture.
    /// </summary>
    public static string IsoTime(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>Misma base + mismas elecciones (itemId+variant+variants+addons+modifiers+combo+qty), se ignoran label y createdAt.</summary>
    public static bool SameChoice(PosQuickTile a, PosQuickTile b)
    {
        // Builds a canonical key from item id, variant id, variants, addons, modifiers, combo
        // picks and quantity. Every collection is sorted ordinally first, so the same choices in a
        // different order give the same key. Label, category, summary, translations and createdAt
        // never take part.
        static string Key(PosQuickTile t)
        {
            const string Sep = "|";
            return string.Join(Sep, new[]
            {
                t.ItemId,
                t.VariantId ?? "",
                string.Join(",", t.Variants.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)),
                string.Join(",", t.Addons.OrderBy(x => x, StringComparer.Ordinal)),
                string.Join(";", t.Modifiers.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + ":" + string.Join(",", kv.Value.OrderBy(x => x, StringComparer.Ordinal)))),
                string.Join(",", t.Combo.Select(p => p.SlotId + "=" + p.ItemId).OrderBy(x => x, StringComparer.Ordinal)),
                t.Quantity.ToString(CultureInfo.InvariantCulture)
            });
        }
        return Key(a) == Key(b);
    }

    // ==========================================================
    // Pestañas (3, cursor de siguiente hueco)
    // ==========================================================

    /// <summary>Normaliza a 3 pestañas (rellenando/recortando).</summary>
    public static IReadOnlyList<IReadOnlyList<string>> Tabs(IReadOnlyList<IReadOnlyList<string>> tabs) =>
        Enumerable.Range(0, 3).Select(i => i < tabs.Count ? tabs[i] : Array.Empty<string>()).ToList();

    /// <summary>Tiles vivos = los referenciados por alguna pestaña.</summary>
    public static IReadOnlyDictionary<string, PosQuickTile> Gc(IReadOnlyList<IReadOnlyList<string>> tabs, IReadOnlyDictionary<string, PosQuickTile> tiles)
    {
        // Collects every id that a tab cell resolves to through IdOf. Cells for which IdOf returns
        // null add nothing.
        var refs = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in tabs)
            foreach (var cell in t)
            {
                var id = PosQuickTiles.IdOf(cell);
                if (id != null) refs.Add(id);
            }
        // Only tiles whose id is referenced survive, so dropping a reference from every tab is
        // enough to delete the tile here.
        var outp = new Dictionary<string, PosQuickTile>(StringComparer.Ordinal);
        foreach (var (id, tile) in tiles)
            if (refs.Contains(id)) outp[id] = tile;
        return outp;
    }

    /// <summary>
    /// Tries up to 20 random 8-character ids over digits and lowercase letters, skipping any
    /// already present.
    /// </summary>
    public static string NewId(IReadOnlyDictionary<string, PosQuickTile> existing, Random? rnd = null)
    {
        var r = rnd ?? Random.Shared;
        const string chars = "0123456789abcdefghijklmnopqrstuvwxyz";
        for (var tries = 0; tries < 20; tries++)
        {
            var v = new string(Enumerable.Range(0, 8).Select(_ => chars[r.Next(chars.Length)]).ToArray());
            if (!existing.ContainsKey(v)) return v;
        }
        // After 20 collisions, returns the current Unix milliseconds in hex plus one random
        // character. This fallback is not checked against existing ids.
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("x", CultureInfo.InvariantCulture) + chars[r.Next(chars.Length)];
    }

    /// <summary>
    /// Searches only the chosen tab for a tile with the same choices before checking capacity. A
    /// matching tile in another tab does not prevent a new tile from being added.
    /// </summary>
    public static PosQuickTilePlaced Place(
        IReadOnlyList<IReadOnlyList<string>> tabsIn,
        IReadOnlyDictionary<string, PosQuickTile> tiles,
        int tabIndex,
        PosQuickTile tile,
        int tabSize = 24,
        Func<IReadOnlyDictionary<string, PosQuickTile>, string>? newId = null)
    {
        // Normalizes to three mutable tab lists. Frozen snapshots them as arrays, so returned tabs
        // do not share the lists being edited.
        var tabs = Tabs(tabsIn).Select(t => t.ToList()).ToList();
        IReadOnlyList<IReadOnlyList<string>> Frozen() => [.. tabs.Select(t => (IReadOnlyList<string>)t.ToArray())];
        // An out-of-range tab index reports Full and returns the inputs unchanged.
        if (tabIndex < 0 || tabIndex >= tabs.Count) return new PosQuickTilePlaced(false, tabsIn, tiles, null, false, PosQuickTileSaveResult.Full);
        var tab = tabs[tabIndex];
        foreach (var cell in tab)
        {
            var id = PosQuickTiles.IdOf(cell);
            if (id != null && tiles.TryGetValue(id, out var cur) && SameChoice(cur, tile))
            {
                // Replaces the matching tile under its existing id. Its old createdAt is kept when
                // present, and the fifth result argument is true.
                var upd = new Dictionary<string, PosQuickTile>(tiles, StringComparer.Ordinal)
                {
                    [id] = tile with { CreatedAt = cur.CreatedAt ?? tile.CreatedAt }  // replace in-place, keep createdAt
                };
                var frozen = Frozen();
                return new PosQuickTilePlaced(true, frozen, Gc(frozen, upd), id, true, PosQuickTileSaveResult.Saved);
            }
        }
        // A tab holding tabSize or more cells is Full, so with the default 24 a tab can hold at
        // most 24 references.
        if (tab.Count >= tabSize) return new PosQuickTilePlaced(false, tabsIn, tiles, null, false, PosQuickTileSaveResult.Full);
        // Unreferenced tiles are pruned before the total is counted, so stale entries do not count
        // against the 72-tile limit.
        var gc = Gc(Frozen(), tiles);
        if (gc.Count >= 72) return new PosQuickTilePlaced(false, tabsIn, tiles, null, false, PosQuickTileSaveResult.Limit);
        // The id generator sees the pruned dictionary, so an id freed by pruning may be issued
        // again.
        var addedId = (newId ?? (e => NewId(e)))(gc);
        // The new reference is appended at the end of the tab. The returned tiles are built from
        // the pruned set plus the new tile.
        tab.Add(PosQuickTiles.RefOf(addedId));
        var addedTiles = new Dictionary<string, PosQuickTile>(gc, StringComparer.Ordinal) { [addedId] = tile };
        return new PosQuickTilePlaced(true, Frozen(), addedTiles, addedId, false, PosQuickTileSaveResult.Saved);
    }

    // ==========================================================
    // Serialización JSON (camelCase, el raw previo se conserva si no cambia)
    // ==========================================================

    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        "itemId", "categoryId", "label", "labelTranslations", "summary", "quantity", "variants", "addons",
        "modifiers", "combo", "variantId", "createdAt"
    };

    public static JsonObject ToJson(PosQuickTile t)
    {
        // itemId and quantity are always written. Every other field is omitted when null, empty or
        // without entries.
        var o = new JsonObject { ["itemId"] = t.ItemId };
        if (!string.IsNullOrEmpty(t.CategoryId)) o["categoryId"] = t.CategoryId;
        if (!string.IsNullOrEmpty(t.Label)) o["label"] = t.Label;
        if (t.LabelTranslations.Count > 0)
        {
            var tr = new JsonObject();
            foreach (var (k, v) in t.LabelTranslations) tr[k] = v;
            o["labelTranslations"] = tr;
        }
        if (!string.IsNullOrEmpty(t.Summary)) o["summary"] = t.Summary;
        o["quantity"] = t.Quantity;
        if (t.Variants.Count > 0) { var v = new JsonObject(); foreach (var (k, x) in t.Variants) v[k] = x; o["variants"] = v; }
        if (t.Addons.Count > 0) o["addons"] = new JsonArray(t.Addons.Select(a => (JsonNode)JsonValue.Create(a)!).ToArray());
        if (t.Modifiers.Count > 0) { var m = new JsonObject(); foreach (var (k, ids) in t.Modifiers) m[k] = new JsonArray(ids.Select(a => (JsonNode)JsonValue.Create(a)!).ToArray()); o["modifiers"] = m; }
        if (t.Combo.Count > 0) o["combo"] = new JsonArray(t.Combo.Select(p => (JsonNode)new JsonObject { ["slotId"] = p.SlotId, ["itemId"] = p.ItemId }).ToArray());
        if (!string.IsNullOrEmpty(t.VariantId)) o["variantId"] = t.VariantId;
        if (!string.IsNullOrEmpty(t.CreatedAt)) o["createdAt"] = t.CreatedAt;
        return o;
    }

    /// <summary>tiles nuevos sobre el raw previo (el objeto previo se conserva tal cual si equivale al nuevo; si no, se mantienen sus campos desconocidos).</summary>
    public static JsonObject TilesJson(IReadOnlyDictionary<string, PosQuickTile> tiles, JsonNode? prevRaw)
    {
        // Only ids present in tiles are written, so entries found only in the previous raw JSON
        // are dropped.
        var prev = prevRaw as JsonObject;
        var tilesOut = new JsonObject();
        foreach (var (id, tile) in tiles)
        {
            var newObj = ToJson(tile);
            var oldObj = prev?[id] as JsonObject;
            if (oldObj != null)
            {
                // The old raw object is cloned into a one-entry wrapper and run through Sanitize,
                // so it can be compared in the same normalized form ToJson produces.
                var preNorm = new JsonObject { [id] = oldObj.DeepClone() };
                if (PosQuickTiles.Sanitize(preNorm).TryGetValue(id, out var oldTile) && JsonNode.DeepEquals(ToJson(oldTile), newObj))
                {
                    // When the old tile normalizes to the same JSON, it is kept verbatim,
                    // including unknown fields. It is cloned because a JsonNode can have only one
                    // parent.
                    tilesOut[id] = oldObj.DeepClone();
                    continue;
                }
                // conserva campos desconocidos del raw previo
                foreach (var (k, n) in oldObj) if (!Known.Contains(k)) newObj[k] = n?.DeepClone();
            }
            tilesOut[id] = newObj;
        }
        return tilesOut;
    }

    /// <summary>
    /// Always writes exactly three arrays of references, padding missing tabs with empty arrays and
    /// dropping any beyond the third.
    /// </summary>
    public static JsonArray TabsJson(IReadOnlyList<IReadOnlyList<string>> tabs) =>
        new(Tabs(tabs).Select(t => (JsonNode)new JsonArray(t.Select(id => (JsonNode)JsonValue.Create(id)!).ToArray())).ToArray());
}
