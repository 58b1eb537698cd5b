using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Catalog;

public static class PosQuickTiles
{
    /// <summary>
    /// Accepts a two- or three-letter language plus at most two subtags of 2 to 8 characters,
    /// joined by '-' or '_', such as "en", "pt-BR" or "zh_Hant_TW".
    /// </summary>
    private static readonly Regex LangRe = new("^[A-Za-z]{2,3}(?:[-_][A-Za-z0-9]{2,8}){0,2}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The same rule guards saved tile keys in Sanitize and ids read from refs in IdOf, so a ref
    /// can only name a key that Sanitize could have kept.
    /// </summary>
    private static readonly Regex IdRe = new("^[A-Za-z0-9_-]{1,40}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// One shared empty instance is returned for every empty or unreadable input.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, PosQuickTile> None = new Dictionary<string, PosQuickTile>();

    public const string Prefix = "qt:";

    /// <summary>
    /// The most tiles a till keeps.
    /// </summary>
    public const int Max = 72;

    /// <summary>
    /// The largest quantity one tile may carry as its own, tap-to-add, quantity.
    /// </summary>
    public const int QtyMax = 99;

    /// <summary>
    /// The longest label a tile may carry.
    /// </summary>
    public const int LabelMax = 40;

    /// <summary>The longest summary a tile keeps.</summary>
    private const int SummaryMax = 160;

    /// <summary>
    /// The most label translations a tile keeps.
    /// </summary>
    private const int LabelLangsMax = 60;

    /// <summary>
    /// Sku and any value not listed here both map to "sku".
    /// </summary>
    public static string Code(PosQuickTileDrift d) => d switch
    {
        PosQuickTileDrift.Variant => "variant",
        PosQuickTileDrift.Addon => "addon",
        PosQuickTileDrift.Modifier => "modifier",
        PosQuickTileDrift.Combo => "combo",
        _ => "sku",
    };

    /// <summary>Only this prefix makes a token a tile ref; a bare id is a menu item id.</summary>
    public static bool IsRef(string r) => r.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Null when the prefix is missing or the rest fails IdRe, so "qt:" alone or "qt:a b" gives
    /// null.
    /// </summary>
    public static string? IdOf(string r) =>
        IsRef(r) && IdRe.IsMatch(r[Prefix.Length..]) ? r[Prefix.Length..] : null;

    public static string RefOf(string tileId) => Prefix + tileId;

    /// <summary>
    /// Any JSON value to a quantity between 1 and <see cref="QtyMax"/>; an unreadable one is 1.
    /// </summary>
    public static int ClampQty(JsonNode? v)
    {
        // Blank strings and false read as 0, true as 1, and numbers or numeric strings pass
        // through, so "2.7" gives 2, "150" gives 99 and -3 gives 1. An unparsable string reads as
        // null, which also becomes 1.
        var n = v switch
        {
            JsonValue value when value.GetValueKind() == JsonValueKind.Number => (double?)value.GetValue<double>(),
            JsonValue value when value.GetValueKind() == JsonValueKind.String => value.GetValue<string>().Trim() is { Length: 0 } ? 0d : (double.TryParse(value.GetValue<string>().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null),
            JsonValue value when value.GetValueKind() == JsonValueKind.True => 1d,
            JsonValue value when value.GetValueKind() == JsonValueKind.False => 0d,
            _ => null,
        };
        return ClampQty(n);
    }

    /// <summary>
    /// Any number to a quantity between 1 and <see cref="QtyMax"/>; a missing or non-finite one is 1.
    /// </summary>
    public static int ClampQty(double? n) =>
        n is { } v && !double.IsNaN(v) && !double.IsInfinity(v) ? (int)Math.Clamp(Math.Floor(v), 1, QtyMax) : 1;

    /// <summary>
    /// A string over 200 characters is rejected whole, not cut, and so are empty strings and
    /// non-strings.
    /// </summary>
    private static string? Str(JsonNode? e) =>
        e is JsonValue v && v.GetValueKind() == JsonValueKind.String && v.GetValue<string>() is { Length: > 0 and <= 200 } s ? s : null;

    /// <summary>
    /// Duplicates are removed before the cap, so up to 50 distinct values are kept in first-seen
    /// order.
    /// </summary>
    private static List<string> StringList(JsonNode? e) =>
        e is JsonArray a ? [.. a.Select(Str).Where(s => s is not null).Select(s => s!).Distinct(StringComparer.Ordinal).Take(50)] : [];

    private static Dictionary<string, string> StringMap(JsonNode? e)
    {
        var o = new Dictionary<string, string>(StringComparer.Ordinal);
        if (e is not JsonObject obj) return o;
        foreach (var (k, raw) in obj)
            if (IsKey(k) && Str(raw) is { } s)
                o[k] = s;
        return o;
    }

    private static bool IsKey(string k) => k.Length > 0 && k.Length <= 200;

    /// <summary>One raw entry to a tile the product may read, or to nothing. The same
    /// shape and length guards as <see cref="Str"/> apply to every field.</summary>
    private static PosQuickTile? Tile(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        // A tile without a usable itemId is dropped whole, whatever else it holds.
        if (Str(o["itemId"]) is not { } itemId) return null;
        var modifiers = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        if (o["modifiers"] is JsonObject obj)
            foreach (var (k, groupRaw) in obj)
            {
                if (!IsKey(k)) continue;
                var ids = StringList(groupRaw);
                // A group whose list ends up empty is left out rather than kept as an empty
                // selection.
                if (ids.Count > 0) modifiers[k] = ids;
            }
        var comboRaw = o["combo"] as JsonArray ?? new JsonArray();
        // Picks lacking either id are skipped before the cap of 20. Repeated slot ids are not
        // merged.
        var combo = comboRaw.Select(p => p as JsonObject).Where(o2 => o2 is not null && Str(o2["slotId"]) is not null && Str(o2["itemId"]) is not null).Select(o2 => new PosQuickTileComboPick(Str(o2!["slotId"])!, Str(o2!["itemId"])!)).Take(20).ToList();
        var label = Trimmed(o["label"], LabelMax);
        var summary = Trimmed(o["summary"], SummaryMax);
        return new PosQuickTile
        {
            ItemId = itemId,
            CategoryId = Str(o["categoryId"]),
            Label = label.Length > 0 ? label : null,
            LabelTranslations = LabelTranslationsOf(o["labelTranslations"]),
            Summary = summary.Length > 0 ? summary : null,
            Quantity = ClampQty(o["quantity"]),
            Variants = StringMap(o["variants"]),
            Addons = StringList(o["addons"]),
            Modifiers = modifiers,
            Combo = combo,
            VariantId = Str(o["variantId"]),
            CreatedAt = Str(o["createdAt"]),
        };
    }

    public static IReadOnlyDictionary<string, string> LabelTranslationsOf(JsonNode? raw) {
        var o = new Dictionary<string, string>(StringComparer.Ordinal);
        if (raw is not JsonObject obj) return o;
        foreach (var (k, v) in obj) {
            // Only accepted entries count toward the cap, so invalid keys do not use up any of the
            // 60 places.
            if (o.Count >= LabelLangsMax) break;
            if (!LangRe.IsMatch(k)) continue;
            if (v is not JsonValue j || j.GetValueKind() != JsonValueKind.String) continue;
            var s = j.GetValue<string>().Trim();
            // The cut is trimmed again, so a label cut at a space ends up shorter than LabelMax.
            if (s.Length > LabelMax) s = s[..LabelMax].Trim();
            if (s.Length > 0) o[k] = s;
        }
        return o;
    }

    public static IReadOnlyDictionary<string, PosQuickTile> Sanitize(JsonNode? raw)
    {
        if (raw is not JsonObject obj) return None;
        var o = new Dictionary<string, PosQuickTile>(StringComparer.Ordinal);
        foreach (var (id, tileRaw) in obj)
        {
            // Max counts kept tiles only, and rejected entries do not use up places.
            if (o.Count >= Max) break;
            if (!IdRe.IsMatch(id)) continue;
            var t = Tile(tileRaw);
            if (t is not null) o[id] = t;
        }
        return o.Count > 0 ? o : None;
    }

    /// <summary>
    /// The saved ids as tab entries: a tile ref counts only when its tile exists and its item is in
    /// the menu, a bare id only when it is in the menu.
    /// </summary>
    public static IReadOnlyList<PosQuickTabEntry> TabEntries(
        IReadOnlyList<string> ids,
        IReadOnlyDictionary<string, PosQuickTile> tiles,
        Func<string, bool> inMenu)
    {
        var rows = new List<PosQuickTabEntry>();
        foreach (var m in ids)
            if (IsRef(m))
            {
                // A ref whose id fails IdRe is dropped, not retried as a bare menu item id.
                var id = IdOf(m);
                if (id is not null && tiles.TryGetValue(id, out var t) && inMenu(t.ItemId))
                    rows.Add(new PosQuickTabEntry(t.ItemId, id));
            }
            else if (inMenu(m)) rows.Add(new PosQuickTabEntry(m, null));
        return rows;
    }

    /// <summary>
    /// What the product ADDS, resolved against the LIVE item. <c>drift</c> is precise - each
    /// fact on its own. <c>add</c> is true only when NO flag raised, and the quantity is
    /// clamped again because the tile's own <see cref="PosQuickTile.Quantity"/> may be hand-edited.
    /// <para>
    /// A saved SKU is kept only when <paramref name="liveSkus"/> still holds it; otherwise it drifts.
    /// </para>
    /// </summary>
    public static PosQuickTileResolved Resolve(CdnMenuItem item, PosQuickTile tile,
        IReadOnlySet<string>? liveSkus = null,
        Func<string, PosComboBlock?>? blocked = null)
    {
        var drift = new List<PosQuickTileDrift>();
        var variants = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each drift kind is listed once, in the order it was first found.
        void Flag(PosQuickTileDrift d) { if (!drift.Contains(d)) drift.Add(d); }
        foreach (var g in item.VariantGroups)
        {
            // A group with no variants gets no entry and never drifts.
            if (g.Variants.Count == 0) continue;
            if (tile.Variants.TryGetValue(g.Id, out var saved) && g.Variants.Any(v => v.Id == saved))
            { variants[g.Id] = saved; continue; }
            Flag(PosQuickTileDrift.Variant);
            // The fallback still counts as drift, so Add stays false even though a variant was
            // filled in.
            variants[g.Id] = (g.Variants.FirstOrDefault(v => v.IsDefault) ?? g.Variants[0]).Id;
        }
        var knownGroups = item.VariantGroups.Select(g => g.Id).ToHashSet(StringComparer.Ordinal);
        // A saved group that the item no longer has is drift even though nothing is resolved for
        // it.
        if (tile.Variants.Keys.Any(g => !knownGroups.Contains(g))) Flag(PosQuickTileDrift.Variant);

        var addonIds = item.Addons.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
        var addons = tile.Addons.Where(addonIds.Contains).ToList();
        if (addons.Count != tile.Addons.Count) Flag(PosQuickTileDrift.Addon);

        var modGroups = item.Modifiers;
        IReadOnlyDictionary<string, IReadOnlyList<string>> mods;
        if (tile.Modifiers.Count > 0)
        {
            var kept = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            foreach (var g in modGroups)
            {
                var options = g.Options.Select(o => o.Id).ToHashSet(StringComparer.Ordinal);
                var ids = (tile.Modifiers.GetValueOrDefault(g.Id) ?? []).Where(options.Contains).ToList();
                if (ids.Count > 0) kept[g.Id] = ids;
            }
            mods = kept;
            // Compares totals, so a saved group the item lost, or a lost option, both drift.
            // Example: {g1:[a,b], gX:[c]} with gX gone keeps 2 of 3.
            if (kept.Values.Sum(l => l.Count) != tile.Modifiers.Values.Sum(l => l.Count))
                Flag(PosQuickTileDrift.Modifier);
        }
        else
        {
            mods = ModifierGroups.Defaults(modGroups);
            // A tile that saved no modifiers drifts once the item's defaults are non-empty, since
            // the tile never recorded them.
            if (ModifierGroups.Compact(mods).Count > 0) Flag(PosQuickTileDrift.Modifier);
        }
        // Runs on both branches, so kept or default selections that fail the group rules drift
        // too.
        if (ModifierGroups.Validate(modGroups, mods).Count > 0) Flag(PosQuickTileDrift.Modifier);

        var comboSlots = PosComboSuggest.SlotsOf(item.ComboSlots);
        var hasCombo = comboSlots.Count > 0;
        IReadOnlyDictionary<string, string> combo = new Dictionary<string, string>(StringComparer.Ordinal);
        if (hasCombo)
        {
            combo = PosComboConfigure.Defaults(comboSlots, ComboPrevious(tile), blocked);
            // Needs saved picks that all equal the resolved defaults. An item with combo slots and
            // a tile with no saved combo always drifts.
            var stored = tile.Combo.Count > 0 && tile.Combo.All(p => combo.GetValueOrDefault(p.SlotId) == p.ItemId);
            if (!stored || PosComboConfigure.Missing(comboSlots, combo, blocked).Count > 0) Flag(PosQuickTileDrift.Combo);
        }
        else if (tile.Combo.Count > 0) Flag(PosQuickTileDrift.Combo);

        string? variantId = null;
        if (tile.VariantId is { } sku)
        {
            // With no liveSkus, any saved SKU drifts.
            if (liveSkus is not null && liveSkus.Contains(sku)) variantId = sku;
            else Flag(PosQuickTileDrift.Sku);
        }

        return new PosQuickTileResolved(
            drift.Count == 0, variants, addons, ModifierGroups.Compact(mods),
            combo, hasCombo, variantId, Math.Clamp(tile.Quantity, 1, QtyMax), drift);
    }

    /// <summary>The tile's own combo as the selections <see cref="PosComboConfigure.Defaults"/>
    /// reads.</summary>
    public static IReadOnlyList<OrderComboSelection> ComboPrevious(PosQuickTile tile)
    {
        var rows = new List<OrderComboSelection>();
        rows.AddRange(tile.Combo.Select(p => new OrderComboSelection { SlotId = p.SlotId, ItemId = p.ItemId }));
        return [.. rows];
    }

    /// <summary>What the tile's saved selections add to the price, and whether any of them could
    /// not be priced against the live item.</summary>
    public static (double Total, bool Unpriced) Extras(CdnMenuItem item, PosQuickTile tile) {
        var total = 0d;
        var unpriced = false;
        foreach (var (gid, vid) in tile.Variants) {
            var g = item.VariantGroups.FirstOrDefault(g => g.Id == gid);
            // A selection that cannot be found adds nothing and marks the total unpriced. Prices
            // that are found are still summed.
            if (g?.Variants.FirstOrDefault(v => v.Id == vid) is { Price: var p }) total += p; else unpriced = true;
        }
        foreach (var id in tile.Addons) if (item.Addons.FirstOrDefault(a => a.Id == id) is { Price: var p }) total += p; else unpriced = true;
        foreach (var (gid, ids) in tile.Modifiers) {
            var g = item.Modifiers.FirstOrDefault(x => x.Id == gid);
            // Repeated option ids in one group are priced once.
            foreach (var id in ids.Distinct(StringComparer.Ordinal))
                if (g?.Options.FirstOrDefault(o => o.Id == id) is { Price: var p }) total += p; else unpriced = true;
        }
        var slots = PosComboSuggest.SlotsOf(item.ComboSlots);
        foreach (var p in tile.Combo) {
            var slot = slots.FirstOrDefault(s => s.Id == p.SlotId);
            // A matched choice with no PriceDelta adds 0 and does not count as unpriced.
            if (slot?.Choices?.FirstOrDefault(c => c.ItemId == p.ItemId) is { } c) total += c.PriceDelta ?? 0; else unpriced = true;
        }
        // Rounds to cents with halves going up, e.g. 3.455 + 0.001 = 3.456, 345.6 + 0.5 floors to
        // 346, giving 3.46.
        return (Math.Floor(total * 100 + 0.5) / 100, unpriced);
    }

    /// <summary>The resolved combo as basket picks, or none when the item has no combo.
    /// <paramref name="nameOf"/> is the till's own name lookup.</summary>
    public static IReadOnlyList<OrderComboSelection> ComboPicks(
        CdnMenuItem item, PosQuickTileResolved r, Func<string, string?>? nameOf)
    {
        if (!r.HasCombo) return [];
        return PosComboSuggest.Picks(item.ComboSlots, r.Combo, nameOf);
    }

    /// <summary>The client's decision about a TAP. A tile that drifted is never added in another
    /// shape: a SKU drift or a saved SKU refuses, a combo-only drift on an item that asks on add
    /// opens the combo, any other combo case refuses, and the rest opens the options.</summary>
    public static PosQuickTileAction ActionOf(CdnMenuItem item, PosQuickTileResolved r, PosQuickTile tile)
    {
        if (r.Add) return PosQuickTileAction.Add;
        // Any saved SKU refuses once something drifted, even when the SKU itself still resolved.
        if (r.Drift.Contains(PosQuickTileDrift.Sku) || tile.VariantId is not null) return PosQuickTileAction.Refuse;
        // Only an item that asks on add, where combo is the sole drift, opens the combo picker.
        if (r.HasCombo || tile.Combo.Count > 0)
            return r.HasCombo && PosComboConfigure.AsksOnAdd(item) && r.Drift.All(d => d == PosQuickTileDrift.Combo)
                ? PosQuickTileAction.Combo : PosQuickTileAction.Refuse;
        return PosQuickTileAction.Options;
    }

    public static string Title(PosQuickTile tile, string itemName,
        PosQuickTileNames? names = null) {
        // Without names the translations are ignored.
        if (names == null) return tile.Label ?? itemName;
        var native = LabelIn(tile.LabelTranslations, names.Locale);
        if (native != null) return native;
        var own = tile.Label?.Trim();
        if (string.IsNullOrEmpty(own)) return itemName;
        return ShownName.Of(own, itemName, names.Names.KnownItemNames(tile.ItemId).Append(itemName));
    }

    // The label in the reader's own language, else in the same base language.
    private static string? LabelIn(IReadOnlyDictionary<string, string> translations, string? locale) {
        // "pt-BR" gives "pt", and "zh_Hant_TW" gives "zh".
        string Base(string l) { return l.Split('-', '_')[0]; }
        if (translations.Count == 0 || string.IsNullOrWhiteSpace(locale)) return null;
        string? fallback = null;
        foreach (var (l, text) in translations) {
            if (string.IsNullOrWhiteSpace(text)) continue;
            if (string.Equals(l, locale, StringComparison.OrdinalIgnoreCase)) return text.Trim();
            // An exact match, ignoring case, returns at once. Otherwise the first same-base entry
            // is kept, but the bare base key replaces it: for "pt-BR", both "pt-PT" and "pt" give
            // "pt". The l == Base(l) check is case-sensitive.
            if (string.Equals(Base(l), Base(locale), StringComparison.OrdinalIgnoreCase) && (fallback is null || Base(l) == l))
                fallback = text.Trim();
        }
        return fallback;
    }

    public static string Subtitle(PosQuickTile tile, string itemName) {
        return SubtitleOf(tile, tile.Label, itemName, tile.Summary);
    }

    /// <summary>The one the product shows: its own configuration as a sentence when the till can
    /// read the whole resolution, else the captured summary.</summary>
    public static string Subtitle(PosQuickTile tile, CdnMenuItem item, PosQuickTileNames names) {
        var title = Title(tile, item.Name, names);
        var summary = SummaryOf(item, tile, names?.ItemName) ?? tile.Summary;
        // A title equal to the item name is passed as null, so the name is not shown twice.
        return SubtitleOf(tile, title == item.Name ? null : title, item.Name, summary);
    }

    private static string SubtitleOf(PosQuickTile tile, string? ownTitle,
                                     string itemName, string? summary) {
        // With its own title: "Burger · Large · + Cheese · ×3" for quantity 3. Without one, only
        // the summary, and nothing at all when that is null. A quantity of 1 or less adds no "×".
        var own = ownTitle == null
            ? summary ?? ""
            : string.Join(" · ", new[] { itemName, summary }.Where(s => !string.IsNullOrEmpty(s)));
        return tile.Quantity <= 1 ? own
            : string.Join(" · ", new[] { own, "×" + tile.Quantity }.Where(s => s.Length > 0));
    }

    /// <summary>The tile's configuration as a sentence, or nothing when any saved selection
    /// is no longer on the live item.</summary>
    public static string? SummaryOf(CdnMenuItem item, PosQuickTile tile,
                                    Func<string, string?>? comboItemName = null) {
        // A tile with a saved SKU never gets a sentence.
        if (tile.VariantId != null) return null;
        var parts = new List<string>();
        foreach (var gid in tile.Variants.Keys)
            if (item.VariantGroups.All(g => g.Id != gid)) return null;
        // Parts follow the live item's order, not the order in the tile.
        foreach (var g in item.VariantGroups) {
            if (!tile.Variants.TryGetValue(g.Id, out var vid)) continue;
            var v = g.Variants.FirstOrDefault(x => x.Id == vid);
            if (v == null) return null;
            parts.Add(v.Name.Trim());
        }
        foreach (var id in tile.Addons)
            if (item.Addons.All(a => a.Id != id)) return null;
        foreach (var a in item.Addons)
            if (tile.Addons.Contains(a.Id)) parts.Add("+ " + a.Name.Trim());
        foreach (var (gid, ids) in tile.Modifiers) {
            var g = item.Modifiers.FirstOrDefault(x => x.Id == gid);
            if (g == null || ids.Any(id => g.Options.All(o => o.Id != id))) return null;
        }
        foreach (var g in item.Modifiers) {
            var ids = tile.Modifiers.GetValueOrDefault(g.Id);
            if (ids == null || ids.Count == 0) continue;
            foreach (var o in g.Options)
                if (ids.Contains(o.Id)) parts.Add(o.Name.Trim());
        }
        if (tile.Combo.Count > 0) {
            var slots = PosComboSuggest.SlotsOf(item.ComboSlots);
            foreach (var p in tile.Combo) {
                var slot = slots.FirstOrDefault(s => s.Id == p.SlotId);
                if (slot?.Choices is not { } choices || choices.All(c => c.ItemId != p.ItemId)) return null;
                var name = comboItemName?.Invoke(p.ItemId);
                // Without a name for every pick there is no sentence, so with no comboItemName any
                // saved combo gives null.
                if (name == null || string.IsNullOrWhiteSpace(name)) return null;
                parts.Add("▸ " + name.Trim());
            }
        }
        // Parts are trimmed, so one that was only whitespace is empty here and is dropped.
        var summary = string.Join(" · ", parts.Where(x => x.Length > 0));
        // Cut at SummaryMax with no re-trim.
        return summary.Length <= SummaryMax ? summary : summary[..SummaryMax];
    }

    internal static string Trimmed(JsonNode? n, int max) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.String && v.GetValue<string>() is var s ? (s.Trim().Length <= max ? s.Trim() : s.Trim()[..max]) : "";
}
