/*
 * Applies a batch of screen-design events to a deep copy of a workspace JSON object and returns
 * either the edited copy or the first error code with the index of the failing event. Apply wraps
 * the copy, the target part key, the fallback and the context in a Work object, sends each event
 * to ApplyOne by its "op" string, and runs TidyDesign after every event that succeeds. Layout
 * edits read a sanitized copy of a part through TypedPart and store it back through WritePart,
 * which rewrites only the fields that changed. Looks, pad spans, list views, geometry, custom
 * buttons and category order are edited directly in the raw "design" object. Validation throws the
 * private OpFail, which only Apply catches, so a failing event's partial writes stay in the
 * discarded copy.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// <summary>
/// Serwerowe stosowanie zdarzen projektu ekranu. Pierwsza niezgodnosc przerywa cala paczke: wynik nie niesie
/// obszaru roboczego, tylko kod bledu i numer zdarzenia.
/// Wielkosc liter kluczy: <c>op</c>/<c>id</c>/<c>zone</c>/<c>index</c> &mdash; zdarzenia i zapisywane JSON-y malymi literami.
/// </summary>
public static class PosDesignOps
{
    /// <summary>
    /// Each name here, in CategoryOps and in ChoiceOps has a matching case in ApplyOne's switch.
    /// Any other op value falls to the default branch and fails with unknownElement.
    /// </summary>
    public static readonly string[] Ops = { "add", "hide", "move", "resize", "setIcon", "setLabel", "padAssign", "setPadSpan", "setPad", "setListView", "setCatalogLook", "setGeometry", "addButton", "editButton", "removeButton", "setCustomerScreen" };
    public static readonly string[] CategoryOps = { "setCategoryOrder" };
    public static readonly string[] ChoiceOps = { "setChoiceStyle" };
    // Bledy opcji wariantow. Stale katalogi obok Ops/ErrorCodes — NIE rozszerzaja ich.
    public static readonly string[] ChoiceErrorCodes = { "notChoice", "unsupportedStyle" };
    /// <summary>
    /// This must stay below the three arrays it joins, because static field initializers run in
    /// textual order and an earlier position would read nulls. The order of the result is Ops, then
    /// CategoryOps, then ChoiceOps.
    /// </summary>
    public static readonly string[] AllOps = Ops.Concat(CategoryOps).Concat(ChoiceOps).ToArray();
    /// <summary>
    /// The codes passed to Fail in this class come from this list or from ChoiceErrorCodes. Several
    /// codes are shared by unrelated checks: for example, notResizable is also raised for setIcon
    /// and setLabel by LookTarget.
    /// </summary>
    public static readonly string[] ErrorCodes = { "unknownElement", "zoneNotAllowed", "alreadyPlaced", "required", "fixedOrder", "pinned", "notResizable", "money", "onPad", "notOnPad", "icon", "label", "list", "catalog", "geometry", "buttonKind", "ref", "limit", "notSupported" };
    /// <summary>
    /// "base" is stored under layout.base and the other keys under layout.forms. removeButton walks
    /// all four so that a deleted custom button leaves no trace in any form.
    /// </summary>
    public static readonly string[] PartKeys = { "base", "phone", "touch", "desktop" };
    /// <summary>
    /// resize accepts only these values. "md" is stored as the absence of a size field, so it acts
    /// as the default.
    /// </summary>
    public static readonly string[] ButtonSizes = { "icon", "sm", "md", "lg" };
    /// <summary>
    /// SetLookNode checks this after its write. A part's looks map may therefore hold 200 entries,
    /// and the write that makes it 201 fails the batch with limit.
    /// </summary>
    public const int LooksMax = 200;
    /// <summary>
    /// Each key that setGeometry accepts, with its allowed string values. A key not listed here
    /// fails the event, while a listed key with a null value removes that key from the stored
    /// geometry.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string[]>> GeometryValues = new KeyValuePair<string, string[]>[]
    {
        new("ticketSide", ["left", "right"]),
        new("ticketWidth", ["narrow", "normal", "wide"]),
        new("layoutMode", ["auto", "split", "bottom", "drawer"]),
        new("uiScale", ["sm", "md", "lg"])
    };
    /// <summary>
    /// hide refuses these ids with required even when the catalog does not flag them Required. The
    /// check is made only for catalog elements, never for custom buttons.
    /// </summary>
    private static readonly HashSet<string> RequiredMin = new(new[] { "payButton", "ticketLines", "catalogGrid", "designMode" }, StringComparer.Ordinal);
    /// <summary>
    /// Only move checks this set. add of an unplaced element is still allowed, and hide is governed
    /// by RequiredMin and the zone rules instead.
    /// </summary>
    private static readonly HashSet<string> Pinned = new(new[] { "payButton", "catalogGrid", "ticketLines" }, StringComparer.Ordinal);
    /// <summary>
    /// WritePart copies only these fields from a typed part back into the raw part. Any other key
    /// in the raw part survives every write untouched.
    /// </summary>
    private static readonly string[] PartFields = { "zones", "hidden", "pad", "rowOrder", "catalog", "sizes" };

    /// <summary>
    /// Lustrzany widok kolejnosci kategorii projektu dla serwerowego stosu widoku/porzadkowania.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> WorkspaceCategoryOrder(JsonNode? workspace)
        => Garvora.Pos.Service.Arrange.PosCategoryOrder.ReadPlace(workspace);

    /// <summary>
    /// Throws OpFail, which only Apply catches. Because the call never returns normally, branches
    /// that need a value to be non-null afterwards add an explicit return.
    /// </summary>
    private static void Fail(string code) => throw new OpFail(code);

    /// <summary>
    /// The returned error carries the zero-based index of the failing event. For example, if the
    /// second of three events is a move of payButton, the result is a null workspace with the error
    /// ("pinned", 1). The edits of the first event are discarded as well.
    /// </summary>
    public static PosDesignOpsResult Apply(JsonObject workspace, string part, IReadOnlyList<JsonObject> ops, JsonObject? fallback, PosDesignContext? ctx = null)
    {
        // The caller's workspace is never modified, because all work happens on the clone.
        // HadDesign records whether the input already had a design object, so that TidyDesign
        // removes only a design object created during this batch.
        var w = new Work((JsonObject)workspace.DeepClone(), workspace["design"] is JsonObject, part, fallback, ctx ?? new PosDesignContext());
        for (var i = 0; i < ops.Count; i++)
        {
            try
            {
                ApplyOne(w, ops[i]);
            }
            catch (OpFail f)
            {
                return new PosDesignOpsResult(null, new PosDesignOpError(f.Code, i));
            }
            // Tidying after each event, not once at the end, means the next event reads a design
            // object without empty maps or empty parts left behind by this one.
            TidyDesign(w);
        }
        return new PosDesignOpsResult(w.Ws, null);
    }

    private static JsonObject RawLayout(Work w)
    {
        // A missing layout is created as version 1 with an empty base part and attached to the
        // clone, so later reads and writes share the same object.
        if (w.Ws["layout"] is JsonObject layout) return layout;
        var created = new JsonObject { ["v"] = 1, ["base"] = PosDesignLayout.EmptyPart() };
        w.Ws["layout"] = created;
        return created;
    }

    private static JsonObject? RawPart(Work w, string k)
    {
        var layout = RawLayout(w);
        // Returns null for a form that has no entry under layout.forms. It may still create the
        // layout itself as a side effect through RawLayout.
        return k == "base" ? layout["base"] as JsonObject : layout["forms"]?[k] as JsonObject;
    }

    private static JsonObject TypedPart(Work w, string? k = null)
    {
        k ??= w.Part;
        // The sanitized layout is deep-cloned, so edits on the returned part do not reach the raw
        // JSON until WritePart runs. If sanitizing yields null, a fresh empty part is used.
        var layout = PosDesignLayout.SanitizeLayout(RawLayout(w));
        return layout is null ? PosDesignLayout.EmptyPart() : (JsonObject)PosDesignLayout.PartOf(layout, k).DeepClone();
    }

    private static void WritePart(Work w, JsonObject next, string? k = null)
    {
        k ??= w.Part;
        // prev is the sanitized view of what is stored now. Comparing each field against it means
        // a field whose sanitized value did not change keeps its raw stored form, even if
        // sanitizing would have altered that form.
        var prev = TypedPart(w, k);
        var layout = RawLayout(w);
        var raw = RawPart(w, k);
        // A part without a raw entry is created here, under base or under forms (forms is created
        // on demand), before any field is copied into it.
        if (raw is null)
        {
            raw = new JsonObject();
            if (k == "base") layout["base"] = raw;
            else
            {
                if (layout["forms"] is not JsonObject forms) layout["forms"] = forms = new JsonObject();
                forms[k] = raw;
            }
        }
        foreach (var field in PartFields)
        {
            var before = prev[field];
            var after = next[field];
            if (PosDesignJson.Same(before, after)) continue;
            // A field that the new typed part lacks is removed from the raw part, not set to null.
            if (after is null) { raw.Remove(field); continue; }
            // The raw pad is merged rather than replaced, so unknown pad keys survive. For
            // example, raw {slot:1, cols:3, note:"x"} and new {cols:4, keys:{…}} become {note:"x",
            // cols:4, keys:{…}}, and slot is dropped because it is one of the five replaced
            // fields.
            if (field == "pad" && raw["pad"] is JsonObject rawPad)
            {
                // pola ukladu klawiatury zastepuje nowa wartosc, pozostale surowe klucze zostaja
                var merged = new JsonObject();
                foreach (var (key, value) in rawPad)
                    if (key is not ("slot" or "cols" or "rows" or "buttonSize" or "keys")) merged[key] = value?.DeepClone();
                foreach (var (key, value) in (JsonObject)after) merged[key] = value?.DeepClone();
                raw["pad"] = merged;
                continue;
            }
            raw[field] = after.DeepClone();
        }
        // A pad object or a non-empty functionPad zone sets the layout version to 2. Any version
        // other than 2, whether lower or higher, is overwritten with 2.
        if ((next["pad"] is JsonObject || PosDesignLayout.ZoneIds(next, "functionPad").Count > 0)
            && PosDesignJson.Int(layout["v"]).GetValueOrDefault() != 2)
            layout["v"] = 2;
    }

    /// <summary>
    /// When create is false, a missing design is reported as null and nothing is added. When create
    /// is true, a new design starts as {v:1}.
    /// </summary>
    private static JsonObject? RawDesign(Work w, bool create)
    {
        if (w.Ws["design"] is JsonObject design) return design;
        if (!create) return null;
        var created = new JsonObject { ["v"] = 1 };
        w.Ws["design"] = created;
        return created;
    }

    /// <summary>
    /// Walks design.parts[k]. When create is false, it returns null at the first missing level
    /// without adding anything. Branches that only clear data rely on this, so that clearing never
    /// creates empty containers.
    /// </summary>
    private static JsonObject? RawDesignPart(Work w, bool create, string? k = null)
    {
        k ??= w.Part;
        var design = RawDesign(w, create);
        if (design is null) return null;
        if (design["parts"] is not JsonObject parts)
        {
            if (!create) return null;
            design["parts"] = parts = new JsonObject();
        }
        if (parts[k] is not JsonObject part)
        {
            if (!create) return null;
            parts[k] = part = new JsonObject();
        }
        return part;
    }

    private static JsonObject? RawMap(JsonObject obj, string key, bool create)
    {
        if (obj[key] is not JsonObject map)
        {
            if (!create) return null;
            obj[key] = map = new JsonObject();
        }
        return map;
    }

    /// <summary>
    /// Removes entries that are empty objects from the looks, padSpan, lists and geometry maps. It
    /// then removes empty maps, empty parts, an empty parts object and an empty buttons map.
    /// padSpan values are numbers, so only its empty maps are removed. For example, clearing the
    /// last label of the only look collapses the chain down to {v:1}.
    /// </summary>
    private static void TidyDesign(Work w)
    {
        var design = RawDesign(w, false);
        if (design is null) return;
        if (design["parts"] is JsonObject parts)
        {
            // Keys are copied to a list first, because removing from a JsonObject while
            // enumerating it would break the enumeration.
            foreach (var key in parts.Select(kv => kv.Key).ToList())
            {
                if (parts[key] is not JsonObject part) continue;
                foreach (var mapKey in new[] { "looks", "padSpan", "lists", "geometry" })
                {
                    if (part[mapKey] is not JsonObject map) continue;
                    foreach (var empty in map.Where(kv => kv.Value is JsonObject { Count: 0 }).Select(kv => kv.Key).ToList())
                        map.Remove(empty);
                    if (map.Count == 0) part.Remove(mapKey);
                }
                if (part.Count == 0) parts.Remove(key);
            }
            if (parts.Count == 0) design.Remove("parts");
        }
        if (design["buttons"] is JsonObject { Count: 0 }) design.Remove("buttons");
        // The whole design object is dropped only when nothing but v or catalogRev is left and the
        // input workspace had no design. A design object that the caller supplied stays, even when
        // empty.
        if (!design.Any(kv => kv.Key is not ("v" or "catalogRev")) && !w.HadDesign) w.Ws.Remove("design");
    }

    /// <summary>
    /// When there is no buttons map, this returns a new unattached object, so writes to it are
    /// lost. AddButton therefore stores through RawMap instead, while removeButton and editButton
    /// use it only after IsOwnButton has confirmed the map exists.
    /// </summary>
    private static JsonObject ButtonsRaw(Work w) => RawDesign(w, false)?["buttons"] as JsonObject ?? new JsonObject();

    /// <summary>
    /// An id counts as a custom button only if it is well-formed and still has a record in
    /// design.buttons. A well-formed id whose record was removed is treated as unknown.
    /// </summary>
    private static bool IsOwnButton(Work w, string? id) => PosCustomButtons.IsId(id) && ButtonsRaw(w)[id!] is JsonObject;

    /// <summary>
    /// Placement maps each id to its zone. It starts from the resolved layout, then custom buttons
    /// found in the stored zones are added, unless the resolved placement already lists them.
    /// </summary>
    private static Current Cur(Work w, JsonObject? part = null)
    {
        part ??= TypedPart(w);
        var resolved = PosDesignLayout.Resolve(part, PosDesignLayout.FlagOn(w.Fallback, false), PosPadMode.Keep, null, true);
        var placement = new Dictionary<string, string>(resolved.Placement, StringComparer.Ordinal);
        foreach (var (zone, ids) in PosDesignLayout.ZoneEntries(part))
            foreach (var id in ids)
                if (IsOwnButton(w, id) && !placement.ContainsKey(id)) placement[id] = zone;
        return new Current(resolved.Zones, placement);
    }

    /// <summary>
    /// Order: stored ids first (custom buttons always, catalog ids only if the resolved zone holds
    /// them), then resolved ids not yet listed, then stored ids unknown to both the catalog and the
    /// buttons map. For example, stored [b, x, a] and resolved [a, c, b], with x unknown, give [b,
    /// a, c, x]. The last step keeps unknown ids when the zone is rewritten.
    /// </summary>
    private static List<string> MaterializedZone(Work w, JsonObject part, string zone)
    {
        var cur = Cur(w, part);
        var stored = PosDesignLayout.ZoneIds(part, zone);
        var resolved = cur.Zones.GetValueOrDefault(zone) ?? new List<string>();
        var result = new List<string>();
        foreach (var id in stored)
        {
            if (IsOwnButton(w, id)) result.Add(id);
            else if (resolved.Contains(id) && !result.Contains(id)) result.Add(id);
        }
        foreach (var id in resolved)
            if (!result.Contains(id)) result.Add(id);
        foreach (var id in stored)
            if (!result.Contains(id) && PosDesignCatalog.Element(id) is null && !IsOwnButton(w, id)) result.Add(id);
        return result;
    }

    private static JsonObject? PadKey(JsonObject part, string id) => part["pad"]?["keys"]?[id] as JsonObject;

    /// <summary>
    /// Moves label and icon between the design's looks map and the pad key when an element crosses
    /// into or out of functionPad. Custom buttons are skipped because their label and icon live in
    /// their design.buttons record.
    /// </summary>
    private static JsonObject TransferLook(Work w, string id, bool fromPad, bool toPad, JsonObject part)
    {
        if (fromPad == toPad || PosCustomButtons.IsId(id)) return part;
        if (fromPad)
        {
            // wyglad klawisza przechodzi do looks czesci
            if (PadKey(part, id) is not { } key) return part;
            // On the way out of the pad, the key's label and icon replace any label and icon in
            // looks[id], and other look fields are kept. The caller then clears the key look.
            var looks = RawMap(RawDesignPart(w, true)!, "looks", true)!;
            var look = looks[id] is JsonObject old ? (JsonObject)old.DeepClone() : new JsonObject();
            look.Remove("label");
            look.Remove("icon");
            if (PosDesignJson.Str(key["label"]) is { } label) look["label"] = label;
            if (PosDesignJson.Str(key["icon"]) is { } icon) look["icon"] = icon;
            looks[id] = look;
            return part;
        }
        // On the way into the pad, label and icon are removed from the raw looks entry in place
        // even when neither is valid. Only a label that Label accepts and an icon that IsIcon
        // accepts are carried onto the pad key.
        if (RawDesignPart(w, false)?["looks"] is not JsonObject allLooks
            || allLooks[id] is not JsonObject src
            || !(src.ContainsKey("label") || src.ContainsKey("icon")))
            return part;
        var newLabel = PosDesignJson.Label(src["label"]);
        var rawIcon = PosDesignJson.Str(src["icon"]);
        var newIcon = rawIcon is not null && PosDesignJson.IsIcon(rawIcon) ? rawIcon : null;
        src.Remove("label");
        src.Remove("icon");
        if (newLabel is null && newIcon is null) return part;
        var keyLook = new JsonObject();
        if (newLabel is not null) keyLook["label"] = newLabel;
        if (newIcon is not null) keyLook["icon"] = newIcon;
        return PosDesignLayout.SetPadKeyLook(part, id, keyLook);
    }

    /// <summary>
    /// The new index is clamped by appending. With the target zone [a, b, c], index 1 gives [a, id,
    /// b, c], while an index of -1, 7 or null gives [a, b, c, id]. The zone order is computed with
    /// the id removed, so moving within the same zone does not duplicate it.
    /// </summary>
    private static void MoveTo(Work w, string id, string zone, int? index, string? from)
    {
        var part = TypedPart(w);
        var ids = MaterializedZone(w, part, zone).Where(x => x != id).ToList();
        part = PosDesignLayout.Detach(part, id);
        var at = index is { } i && i >= 0 && i <= ids.Count ? i : ids.Count;
        ids.Insert(at, id);
        PosDesignLayout.SetZone(part, zone, ids);
        // If a pad key entry for the id is still present and the target is not the pad, its look
        // is moved into looks and the key is cleared, whatever `from` says. Otherwise the
        // direction of the transfer follows `from` and the target zone.
        if (zone != "functionPad" && PadKey(part, id) is not null)
        {
            part = TransferLook(w, id, true, false, part);
            part = PosDesignLayout.SetPadKeyLook(part, id, null);
        }
        else
        {
            part = TransferLook(w, id, from == "functionPad", zone == "functionPad", part);
        }
        WritePart(w, part);
    }

    /// <summary>
    /// Returns the first sale zone row that lists the element. It returns null when the element has
    /// no row, or when no sale zone's row of that name contains it.
    /// </summary>
    private static (string Row, IReadOnlyList<string> Ids)? RowOf(string id)
    {
        var row = PosDesignCatalog.Element(id)?.Row;
        if (row is null) return null;
        foreach (var zone in PosDesignCatalog.SaleZones)
            if (zone.Rows?.GetValueOrDefault(row) is { } ids && ids.Contains(id)) return (row, ids);
        return null;
    }

    /// <summary>
    /// Stored ids that are not in the defaults, or are repeated, are dropped, and the defaults not
    /// yet listed are appended. For example, stored [c, z, a, c] with defaults [a, b, c] gives [c,
    /// a, b].
    /// </summary>
    private static List<string> RowOrder(JsonObject part, string rowId, IReadOnlyList<string> defaults)
    {
        var order = new List<string>();
        foreach (var id in PosDesignJson.Strings(part["rowOrder"]?[rowId]))
            if (defaults.Contains(id) && !order.Contains(id)) order.Add(id);
        foreach (var id in defaults)
            if (!order.Contains(id)) order.Add(id);
        return order;
    }

    /// <summary>
    /// Decides where a look edit goes: into the custom button record, the pad key, or the looks
    /// map. Only custom buttons and command elements pass. Their zone is the current placement, or
    /// else "menuMore" for a custom button or the element's default zone, and a zone with an ops
    /// list must include the op.
    /// </summary>
    private static (string Target, string Zone) LookTarget(Work w, string? id, string op)
    {
        var own = IsOwnButton(w, id);
        var e = own || id is null ? null : PosDesignCatalog.Element(id);
        if (!own && e is null) Fail("unknownElement");
        var zone = Cur(w).Placement.GetValueOrDefault(id!) ?? (own ? "menuMore" : e!.DefaultZone);
        if (!own && e!.Kind != "command") Fail("notResizable");
        var ops = PosDesignCatalog.Zone(zone)?.Ops;
        if (ops is not null && !ops.Contains(op)) Fail("notResizable");
        if (zone == "functionPad") return (own ? "button" : "pad", zone);
        return (own ? "button" : "looks", zone);
    }

    private static void SetLookField(Work w, string id, string field, string? value)
        => SetLookNode(w, id, field, value is null ? null : JsonValue.Create(value));

    /// <summary>
    /// Clearing never creates containers. An emptied look is removed. The LooksMax check runs after
    /// the write, so adding one look too many fails the batch.
    /// </summary>
    private static void SetLookNode(Work w, string id, string field, JsonNode? value)
    {
        var part = RawDesignPart(w, value is not null);
        if (part is null) return;
        var looks = RawMap(part, "looks", value is not null);
        if (looks is null) return;
        if (looks[id] is not JsonObject look)
        {
            if (value is null) return;
            looks[id] = look = new JsonObject();
        }
        if (value is null) look.Remove(field);
        else look[field] = value;
        if (look.Count == 0) looks.Remove(id);
        if (looks.Count > LooksMax) Fail("limit");
    }

    private static string? CheckLabel(JsonObject o, string key)
    {
        // An explicit JSON null means clear and returns null. Any other value must pass Label, or
        // else the event fails with label.
        if (o.TryGetPropertyValue(key, out var node) && node is null) return null;
        if (PosDesignJson.Label(node) is null) Fail("label");
        return PosDesignJson.Label(node);
    }

    private static string? CheckIcon(JsonObject o, string key)
    {
        // An explicit JSON null clears the icon. Otherwise the value must be a string that IsIcon
        // accepts, or else the event fails with icon.
        if (o.TryGetPropertyValue(key, out var node) && node is null) return null;
        var icon = PosDesignJson.Str(node);
        if (icon is null || !PosDesignJson.IsIcon(icon)) Fail("icon");
        return PosDesignJson.Str(node);
    }

    /// <summary>
    /// Truthiness of a JSON value: true, a non-empty string, and a non-zero number that is not NaN
    /// count as true, and any object or array counts as true. false, 0 and "" count as false, so
    /// the string "0" counts as true while the number 0 counts as false.
    /// </summary>
    private static bool Truthy(JsonNode? n) => n switch
    {
        null => false,
        JsonValue v => v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.String => v.GetValue<string>().Length > 0,
            System.Text.Json.JsonValueKind.Number => PosDesignJson.Number(v) is { } d && d != 0 && !double.IsNaN(d),
            _ => false
        },
        _ => true
    };

    private static int? IndexOf(JsonNode? n) => PosDesignJson.Int(n);

    private static void ApplyOne(Work w, JsonObject o)
    {
        // Each branch validates before it writes. Whatever fails throws OpFail out to Apply, which
        // drops the whole batch.
        var op = PosDesignJson.Str(o["op"]);
        var id = PosDesignJson.Str(o["id"]);
        switch (op)
        {
            // Checks run in this order: unknown element, unknown zone, already placed (add),
            // pinned (move), zone not allowed for the element, and zone ops. For example, moving
            // payButton fails with pinned before its target zone is checked.
            case "add":
            case "move":
            {
                var own = IsOwnButton(w, id);
                var e = own || id is null ? null : PosDesignCatalog.Element(id);
                if (!own && e is null) Fail("unknownElement");
                var zoneId = PosDesignJson.Str(o["zone"]);
                // The return keeps `zone` definitely assigned for the code below, even though Fail
                // never returns.
                if (zoneId is null || PosDesignCatalog.Zone(zoneId) is not { } zone) { Fail("zoneNotAllowed"); return; }
                // `from` is null for an element that is hidden or was never placed, and only such
                // elements may be added.
                var from = Cur(w).Placement.GetValueOrDefault(id!);
                if (op == "add" && from is not null) Fail("alreadyPlaced");
                if (op == "move" && Pinned.Contains(id!)) Fail("pinned");
                // Custom buttons may go only to the zones in PosCustomButtons.Zones, while catalog
                // elements are checked against their own allowed zones.
                if (own ? !PosCustomButtons.Zones.Contains(zoneId) : !PosDesignCatalog.AllowsZone(e!, zoneId)) Fail("zoneNotAllowed");
                if (op == "add" && zone.Ops is { } addOps && !addOps.Contains("add")) Fail("zoneNotAllowed");
                if (op == "move")
                {
                    if (zone.Order == "fixed" || zone.Ops is { } moveOps && !moveOps.Contains("move")) Fail("fixedOrder");
                    // A row-only reorder happens only for a catalog element moved within the zone
                    // it already occupies, when that zone is ordered by rows. Everything else goes
                    // through MoveTo.
                    var row = own || zone.Order != "rows" || from != zoneId ? null : RowOf(id!);
                    if (row is { } r)
                    {
                        // przesuniecie w obrebie wiersza zmienia tylko kolejnosc wiersza
                        var part = TypedPart(w);
                        var ids = RowOrder(part, r.Row, r.Ids).Where(x => x != id).ToList();
                        var index = PosDesignJson.Number(o["index"]);
                        // Here the index is a plain number that is truncated. In a row [a, b, c],
                        // index 1.7 puts the id at position 1, while a negative, too large or
                        // missing index appends it.
                        var at = index is { } t && !(t < 0) && !(t > ids.Count) ? (int)Math.Truncate(t) : ids.Count;
                        ids.Insert(at, id!);
                        if (part["rowOrder"] is not JsonObject rowOrder) part["rowOrder"] = rowOrder = new JsonObject();
                        // Only rowOrder changes. The zone list and the looks stay as they were.
                        rowOrder[r.Row] = PosDesignJson.Array(ids);
                        WritePart(w, part);
                        return;
                    }
                }
                // A full zone move. Passing `from` lets MoveTo decide whether the label and icon
                // cross between looks and the pad.
                MoveTo(w, id!, zoneId, IndexOf(o["index"]), from);
                return;
            }
            case "hide":
            {
                var own = IsOwnButton(w, id);
                var e = own || id is null ? null : PosDesignCatalog.Element(id);
                if (!own && e is null) Fail("unknownElement");
                // Catalog elements that are Required or in RequiredMin cannot be hidden. Custom
                // buttons skip this check.
                if (e is not null && (e.Required || RequiredMin.Contains(id!))) Fail("required");
                var cur = Cur(w);
                var zoneId = cur.Placement.GetValueOrDefault(id!);
                if (zoneId is not null)
                {
                    var zone = PosDesignCatalog.Zone(zoneId);
                    if (zone?.Ops is { } ops && !ops.Contains("hide")) Fail("required");
                    // MinVisible counts what remains after hiding. With a minimum of 2, hiding a
                    // from [a, b, c] leaves 2 and passes, while hiding a from [a, b] leaves 1 and
                    // fails with required. Unplaced ids skip the zone checks.
                    if (zone?.MinVisible is { } min && min > 0
                        && (cur.Zones.GetValueOrDefault(zoneId) ?? new List<string>()).Count(x => x != id) < min)
                        Fail("required");
                }
                // The element is taken out of its zone, added to hidden, and its pad key look is
                // cleared. Any looks entry in the design is kept.
                var part = PosDesignLayout.Detach(TypedPart(w), id!);
                var hidden = PosDesignLayout.HiddenIds(part);
                hidden.Add(id!);
                part["hidden"] = PosDesignJson.Array(hidden);
                part = PosDesignLayout.SetPadKeyLook(part, id!, null);
                WritePart(w, part);
                return;
            }
            case "resize":
            {
                // Validation order: the size value, then LookTarget (command element, and a zone
                // that permits resize), then not on the pad, then a command zone rendered as a
                // row, then the money rule.
                var size = PosDesignJson.Str(o["size"]);
                if (size is null || !ButtonSizes.Contains(size)) Fail("notResizable");
                var (_, zoneId) = LookTarget(w, id, "resize");
                if (zoneId == "functionPad") Fail("onPad");
                var zone = PosDesignCatalog.Zone(zoneId);
                if (zone is null || zone.Kind != "command" || zone.Render != "row") Fail("notResizable");
                // Money elements may not shrink to "icon" or "sm". Custom buttons have no catalog
                // element, so this rule never stops them.
                if ((PosDesignCatalog.Element(id!)?.Money ?? false) && size is "icon" or "sm") Fail("money");
                // Custom buttons also store their size in the looks map, not in their button
                // record. "md" clears the field, and a look left empty is then removed.
                SetLookField(w, id!, "size", size == "md" ? null : size);
                return;
            }
            case "setIcon":
            case "setLabel":
            {
                var field = op == "setIcon" ? "icon" : "label";
                // The value is validated before the target is looked up, so an invalid label on an
                // unknown id fails with label rather than unknownElement.
                var value = op == "setIcon" ? CheckIcon(o, "icon") : CheckLabel(o, "label");
                var (target, _) = LookTarget(w, id, op);
                if (target == "button")
                {
                    var button = (JsonObject)ButtonsRaw(w)[id!]!;
                    if (value is null) button.Remove(field);
                    else button[field] = value;
                    return;
                }
                if (target == "pad")
                {
                    // A pad key keeps its look inside the layout part, so this edit goes through
                    // WritePart rather than the design looks map.
                    var part = TypedPart(w);
                    var look = PadKey(part, id!) is { } key ? (JsonObject)key.DeepClone() : new JsonObject();
                    if (value is null) look.Remove(field);
                    else look[field] = value;
                    WritePart(w, PosDesignLayout.SetPadKeyLook(part, id!, look));
                    return;
                }
                SetLookField(w, id!, field, value);
                return;
            }
            case "padAssign":
                PadAssign(w, o, id);
                return;
            case "setPadSpan":
            {
                var part = TypedPart(w);
                // Only ids stored in the current part's functionPad zone qualify, so an element
                // that is only resolved onto the pad fails with notOnPad.
                if (id is null || !PosDesignLayout.ZoneIds(part, "functionPad").Contains(id)) Fail("notOnPad");
                // A span of exactly 2 is stored as 2. Any other or missing span removes the entry,
                // and in that case no design containers are created.
                var wide = PosDesignJson.Number(o["span"]) == 2;
                var dp = RawDesignPart(w, wide);
                if (dp is null) return;
                var spans = RawMap(dp, "padSpan", wide);
                if (spans is null) return;
                if (wide) spans[id!] = 2;
                else spans.Remove(id!);
                return;
            }
            case "setPad":
            {
                // Every field of the event except op is passed on to SetScreenPad as the pad
                // settings. No key is checked here.
                var pad = new JsonObject();
                foreach (var (key, value) in o)
                    if (key != "op") pad[key] = value?.DeepClone();
                WritePart(w, PosDesignLayout.SetScreenPad(TypedPart(w), pad));
                return;
            }
            case "setListView":
                SetListView(w, o);
                return;
            case "setCatalogLook":
            {
                // An explicit null patch clears the catalog look. A missing or non-object patch
                // fails with catalog.
                if (o.TryGetPropertyValue("patch", out var patchNode) && patchNode is null)
                {
                    WritePart(w, PosDesignLayout.SetCatalogPatch(TypedPart(w), null));
                    return;
                }
                if (patchNode is not JsonObject patch) { Fail("catalog"); return; }
                var clean = Garvora.Pos.Catalog.PosCatalogLook.SanitizePatch(patch);
                // Every key of the patch must survive SanitizePatch, so one rejected key fails the
                // whole event rather than being dropped silently.
                if (patch.Any(kv => clean is null || !clean.ContainsKey(kv.Key))) Fail("catalog");
                var part = TypedPart(w);
                // Sanitized keys are merged over the part's existing catalog object, and keys that
                // the patch does not mention keep their values.
                var catalog = part["catalog"] is JsonObject old ? (JsonObject)old.DeepClone() : new JsonObject();
                foreach (var (key, value) in clean!) catalog[key] = value?.DeepClone();
                WritePart(w, PosDesignLayout.SetCatalogPatch(part, catalog));
                return;
            }
            case "setGeometry":
            {
                // An explicit null geometry removes the whole map, without creating any container
                // on the way.
                var clear = o.TryGetPropertyValue("geometry", out var geoNode) && geoNode is null;
                var dp = RawDesignPart(w, !clear);
                if (clear) { dp?.Remove("geometry"); return; }
                if (geoNode is not JsonObject geo) { Fail("geometry"); return; }
                // All keys are checked before any write. For example, {ticketSide:"right",
                // uiScale:null} sets ticketSide and removes uiScale, while {ticketSide:"top"}
                // fails with geometry.
                foreach (var (key, value) in geo)
                {
                    var allowed = GeometryValues.FirstOrDefault(x => x.Key == key).Value;
                    if (allowed is not null && (value is null || PosDesignJson.Str(value) is { } s && allowed.Contains(s))) continue;
                    Fail("geometry");
                }
                var geometry = RawMap(dp!, "geometry", true)!;
                foreach (var (key, value) in geo)
                {
                    if (value is null) geometry.Remove(key);
                    else geometry[key] = value.DeepClone();
                }
                return;
            }
            case "addButton":
                AddButton(w, o);
                return;
            case "editButton":
            {
                // Checks run on the ref, then the label, then the icon, and all of them happen
                // before any write. Only the keys present in the event change the stored button.
                if (!IsOwnButton(w, id)) Fail("unknownElement");
                var button = (JsonObject)ButtonsRaw(w)[id!]!;
                var hasRef = o.TryGetPropertyValue("ref", out var refNode);
                if (hasRef)
                {
                    // The kind used for the existence lookup is the string value, else the raw
                    // JSON text of the kind node, else "undefined" when the record has no kind.
                    var kind = PosDesignJson.Str(button["kind"]) ?? button["kind"]?.ToJsonString() ?? "undefined";
                    var refId = PosDesignJson.Str(refNode);
                    if (refId is null || !PosCustomButtons.RefValid(button["kind"], refNode) || !PosCustomButtons.RefExists(kind, refId, w.Ctx.Refs))
                        Fail("ref");
                }
                var hasLabel = o.ContainsKey("label");
                var hasIcon = o.ContainsKey("icon");
                var label = hasLabel ? CheckLabel(o, "label") : null;
                var icon = hasIcon ? CheckIcon(o, "icon") : null;
                if (hasRef) button["ref"] = refNode!.DeepClone();
                if (hasLabel)
                {
                    // An explicit null label or icon removes the field from the button record.
                    if (label is null) button.Remove("label");
                    else button["label"] = label;
                }
                if (hasIcon)
                {
                    if (icon is null) button.Remove("icon");
                    else button["icon"] = icon;
                }
                return;
            }
            case "removeButton":
            {
                if (!IsOwnButton(w, id)) Fail("unknownElement");
                // The record is removed first. Each part that has a raw layout entry then loses
                // the id from its zones and its pad key look, and afterwards its looks and padSpan
                // entries for the id.
                ButtonsRaw(w).Remove(id!);
                foreach (var key in PartKeys)
                {
                    // A part with no raw layout entry is skipped entirely, and its design looks
                    // and padSpan for the id are skipped too.
                    if (RawPart(w, key) is null) continue;
                    WritePart(w, PosDesignLayout.SetPadKeyLook(PosDesignLayout.Detach(TypedPart(w, key), id!), id!, null), key);
                    if (RawDesignPart(w, false, key) is not { } dp) continue;
                    foreach (var map in new[] { "looks", "padSpan" })
                        (dp[map] as JsonObject)?.Remove(id!);
                }
                return;
            }
            case "setCustomerScreen":
            {
                // An explicit null removes the customer screen. Any object is stored as a copy
                // without further checks, while a missing or non-object value fails with
                // unknownElement.
                if (o.TryGetPropertyValue("screen", out var screenNode) && screenNode is null)
                {
                    w.Ws.Remove("customerScreen");
                    return;
                }
                if (screenNode is not JsonObject screen) { Fail("unknownElement"); return; }
                w.Ws["customerScreen"] = screen.DeepClone();
                return;
            }
            case "setCategoryOrder":
                SetCategoryOrder(w, o);
                return;
            case "setChoiceStyle":
                SetChoiceStyle(w, o, id);
                return;
            // Unknown, missing or non-string op values all end up here.
            default:
                Fail("unknownElement");
                return;
        }
    }

    /// <summary>
    /// Semantyka operacji <c>setCategoryOrder</c>: pusta lista przywraca kolejnosc katalogu; <c>ids == null</c>
    /// usuwa regule (tylko z <c>design.categoryOrder</c> &mdash; regula rodzica <c>categories.json</c> NIE jest rekordem
    /// workspace). Nie zmienia przypisania produktow ani POS-only.
    /// </summary>
    private static void SetCategoryOrder(Work w, JsonObject o)
    {
        var pnode = o["parent"];
        // parent must be null or a string. Any other JSON type fails.
        if (!PosDesignJson.IsNull(pnode) && PosDesignJson.Str(pnode) is null) Fail("unknownElement");
        var parent = PosDesignJson.Str(pnode);
        // Removal needs the ids key to be present and null. A missing ids key is neither an array
        // nor a removal, so it fails.
        var remove = o.TryGetPropertyValue("ids", out var idsNode) && PosDesignJson.IsNull(idsNode);
        if (!remove && idsNode is not JsonArray) Fail("unknownElement");
        // rodzic jest wymagany, chyba ze regula jest usuwana
        if (parent is null && !remove) Fail("unknownElement");
        // References are checked only when the context supplies a category list and ids is an
        // array. Empty strings are not looked up.
        if (w.Ctx.Refs?.Of("category") is { } cats && idsNode is JsonArray arr)
        {
            // podmioty musza istniec, jesli lista znamionowa jest dostepna
            var set = new HashSet<string>(cats, StringComparer.Ordinal);
            if ((parent is { Length: > 0 } && !set.Contains(parent))
                || arr.Any(n => PosDesignJson.Str(n) is { Length: > 0 } s && !set.Contains(s)))
                Fail("ref");
        }
        var ws = RawDesign(w, false);
        // With no parent, which is only allowed when removing, the entire categoryOrder map is
        // dropped.
        if (parent is null) { ws?.Remove("categoryOrder"); return; }
        var order = Garvora.Pos.Service.Arrange.PosCategoryOrder.None;
        // The rule for this parent is rebuilt by applying SetParent to an empty order. Entries of
        // other parents are kept, because the existing map is cloned below.
        var ns = Garvora.Pos.Service.Arrange.PosCategoryOrder.SetParent(order, parent,
            idsNode is JsonArray j ? Garvora.Pos.Service.Arrange.PosCategoryOrder.SanitizeIds(j) : null);
        var map = ns.GetValueOrDefault(parent);
        var existing = ws?["categoryOrder"] as JsonObject;
        var cur = existing is not null ? (JsonObject)existing.DeepClone() : new JsonObject();
        // A non-empty result replaces this parent's entry, and an empty one removes it. The design
        // object is created only when some entry remains.
        if (map is { Count: > 0 }) cur[parent] = PosDesignJson.Array(map); else cur.Remove(parent);
        if (cur.Count > 0) RawDesign(w, true)!["categoryOrder"] = cur;
        else ws?.Remove("categoryOrder");
    }

    /// <summary>
    /// Semantyka operacji <c>setChoiceStyle</c>: ustawia/czysci preferencje wariantu znanego elementu.
    /// Walidacja w kolejnosci: element nieznany -> notChoice -> unsupportedStyle -> zapis.
    /// Opcje preferencji daje konfiguracja wariantu elementu (<see cref="PosDesignElement.Choice"/>).
    /// </summary>
    private static void SetChoiceStyle(Work w, JsonObject o, string? id)
    {
        var own = IsOwnButton(w, id);
        var e = own || id is null ? null : PosDesignCatalog.Element(id);
        if (!own && e is null) Fail("unknownElement");
        // Custom buttons never have choice options, so they always fail with notChoice.
        if (own || e!.Choice is not { } cfg) { Fail("notChoice"); return; }
        var hasStyle = o.TryGetPropertyValue("style", out var styleNode);
        var clearStyle = hasStyle && PosDesignJson.IsNull(styleNode);
        var style = PosDesignJson.Str(styleNode);
        if (hasStyle && !clearStyle && (style is null || !cfg.Styles.Contains(style))) Fail("unsupportedStyle");
        // Styl musi byc na liscie stylow wspieranych, gdy ja podano.
        if (hasStyle && !clearStyle && w.Ctx.SupportedChoiceStyles is { } sTable
                && (sTable.GetValueOrDefault(id!) is not { } sOk || !sOk.Contains(style!))) Fail("unsupportedStyle");
        var hasRemember = o.TryGetPropertyValue("remember", out var rememberNode);
        var clearRemember = !hasRemember || PosDesignJson.IsNull(rememberNode);
        var remember = PosDesignJson.Str(rememberNode);
        if (!clearRemember && (remember is not ("shift" or "off") || cfg.Memory != "shift")) Fail("unsupportedStyle");    // shift tylko dla pamieci shift
        // Sekwencja wariantu pinned — pole jawne.
        var hasPinned = o.TryGetPropertyValue("pinned", out var pinnedNode);
        var clearPinned = !hasPinned || PosDesignJson.IsNull(pinnedNode);
        // pinned tokens are accepted only together with the style "pinned" in the same event, and
        // only when PinnedArgValid accepts them.
        if (!clearPinned && (style != "pinned" || !Garvora.Pos.Design.Look.PosChoiceButtons.PinnedArgValid(pinnedNode)))
            Fail("unsupportedStyle");
        var hasAuto = o.TryGetPropertyValue("autoTable", out var autoNode);
        var clearAuto = !hasAuto || PosDesignJson.IsNull(autoNode);
        var wantAuto = autoNode is JsonValue { } av && av.GetValueKind() == System.Text.Json.JsonValueKind.True;
        // autoTable must be a JSON true or false, and the element's choice configuration must
        // define AutoTable. A value of true is further limited by the context set when one is
        // given.
        if (!clearAuto && (!wantAuto && (autoNode is not JsonValue { } av2 || av2.GetValueKind() != System.Text.Json.JsonValueKind.False)
                || cfg.AutoTable is null)) Fail("unsupportedStyle");
        if (wantAuto && w.Ctx.SupportedChoiceAutoTable is { } atSet && !atSet.Contains(id!)) Fail("unsupportedStyle");
        // remember without style is rejected, but autoTable alone is allowed and is written before
        // the early return below.
        if (!hasStyle && hasRemember) Fail("unsupportedStyle");
        // true stores the flag. An explicit false or null removes it.
        if (wantAuto) SetLookNode(w, id!, "choiceAutoTable", JsonValue.Create(true)!);
        else if (hasAuto) SetLookNode(w, id!, "choiceAutoTable", null);
        if (!hasStyle) return;
        // pinned niesie osobne tokeny sekwencji — poza choiceRemember
        if (style != "pinned" || hasPinned && clearPinned) SetLookNode(w, id!, "choicePinned", null);
        else if (hasPinned) SetLookNode(w, id!, "choicePinned", pinnedNode!.DeepClone());
        if (clearStyle) { SetLookField(w, id!, "choiceStyle", null); SetLookField(w, id!, "choiceRemember", null); return; }
        // remember zapisane jawnie rownajace sie domyslnej pamieci wariantu sa rowne brakowi wpisu
        SetLookField(w, id!, "choiceStyle", style);
        // An explicit null clears remember, a given value sets it, and an absent key keeps the
        // stored value.
        if (hasRemember && PosDesignJson.IsNull(rememberNode)) SetLookField(w, id!, "choiceRemember", null);
        else if (!clearRemember) SetLookField(w, id!, "choiceRemember", remember);
        // A stored remember value equal to the style's default is removed. For example, if
        // RememberDefault returns "off" for the chosen style, a stored "off" disappears, while
        // "shift" stays.
        if (RawDesignPart(w, false) is { } dp && dp["looks"] is JsonObject lo && lo[id!] is JsonObject lp
                && PosDesignJson.Str(lp["choiceRemember"]) is { } rem && rem == Garvora.Pos.Design.Look.PosChoiceStyles.RememberDefault(style)) SetLookField(w, id!, "choiceRemember", null);
    }

    /// <summary>
    /// Places an element on the function pad at a slot, swapping with or displacing the occupant of
    /// that slot.
    /// </summary>
    private static void PadAssign(Work w, JsonObject o, string? id)
    {
        var own = IsOwnButton(w, id);
        var e = own || id is null ? null : PosDesignCatalog.Element(id);
        if (!own && e is null) Fail("unknownElement");
        if (!own && !PosDesignCatalog.AllowsZone(e!, "functionPad")) Fail("zoneNotAllowed");
        var part = TypedPart(w);
        var pad = PosDesignLayout.ZoneIds(part, "functionPad");
        var current = pad.IndexOf(id!);
        // The slot must be a whole number in the range [0, pad length), or it becomes -1. With the
        // pad [a, b], 1 is valid, while 2, 1.5 or a missing slotIndex give -1.
        var slot = PosDesignJson.Number(o["slotIndex"]) is { } g && g == Math.Floor(g) && g >= 0 && g < pad.Count ? (int)g : -1;
        var occupant = slot >= 0 ? pad[slot] : null;
        var from = Cur(w).Placement.GetValueOrDefault(id!);
        if (occupant is null)
        {
            // Without a valid slot the element goes to the end of the pad. If it is already last
            // there, nothing changes, so with the pad [a, b] assigning b does nothing and
            // assigning a gives [b, a].
            if (current >= 0 && current == pad.Count - 1) return;
            MoveTo(w, id!, "functionPad", null, from);
            return;
        }
        if (occupant == id) return;
        // Both ids are on the pad, so they only trade positions and the looks stay where they are.
        if (current >= 0)
        {
            // zamiana miejscami na klawiaturze
            pad[current] = occupant;
            pad[slot] = id!;
            PosDesignLayout.SetZone(part, "functionPad", pad);
            WritePart(w, part);
            return;
        }
        // The element's old index is captured before the move. For example, with the pad [a, b, c]
        // and x at index 2 of menuMore, assigning slot 1 gives the pad [a, x, b, c] and sends b
        // back to menuMore at index 2.
        var fromIndex = from is not null ? MaterializedZone(w, part, from).IndexOf(id!) : -1;
        MoveTo(w, id!, "functionPad", slot, from);
        var occupantOwn = IsOwnButton(w, occupant);
        var occupantElement = occupantOwn ? null : PosDesignCatalog.Element(occupant);
        // The occupant returns to the element's former zone only if that zone exists, is not the
        // pad, and accepts the occupant. Otherwise the occupant is hidden.
        var canReturn = from is not null && from != "functionPad"
            && (occupantOwn ? PosCustomButtons.Zones.Contains(from) : occupantElement is not null && PosDesignCatalog.AllowsZone(occupantElement, from));
        if (canReturn)
        {
            // wypchniety element trafia na miejsce przenoszonego
            MoveTo(w, occupant, from!, fromIndex >= 0 ? fromIndex : null, "functionPad");
            return;
        }
        // The displaced occupant is hidden with its pad key look cleared, not carried into looks.
        var rest = PosDesignLayout.Detach(TypedPart(w), occupant);
        var hidden = PosDesignLayout.HiddenIds(rest);
        hidden.Add(occupant);
        rest["hidden"] = PosDesignJson.Array(hidden);
        WritePart(w, PosDesignLayout.SetPadKeyLook(rest, occupant, null));
    }

    private static void SetListView(Work w, JsonObject o)
    {
        var listId = PosDesignJson.Str(o["list"]);
        // The list id must name a known screen list, or else the event fails with list.
        if (listId is null || PosScreenLists.List(listId) is not { } list) { Fail("list"); return; }
        // A truthy reset, or null for all of view, fields, sort and density, drops the stored
        // entry for this list without creating containers.
        var reset = Truthy(o["reset"])
            || PosDesignJson.IsNull(o["view"]) && PosDesignJson.IsNull(o["fields"]) && PosDesignJson.IsNull(o["sort"]) && PosDesignJson.IsNull(o["density"]);
        var dp = RawDesignPart(w, !reset);
        if (reset)
        {
            (dp?["lists"] as JsonObject)?.Remove(listId);
            return;
        }
        var args = PosScreenLists.CheckArgs(listId, o, out var ok);
        if (!ok) Fail("list");
        // Views are checked only when the context supplies supported lists. The platform default
        // view, or the first view when no platform is given, is always allowed, and any other view
        // must be listed for this list id.
        if (w.Ctx.SupportedLists is { } supported && PosDesignJson.Str(args?["view"]) is { } view)
        {
            var platform = w.Ctx.Platform;
            var defaultView = platform is not null ? list.Default.GetValueOrDefault(platform) : list.Views.FirstOrDefault();
            if (view != defaultView && !(supported.GetValueOrDefault(listId)?.Contains(view) ?? false)) Fail("notSupported");
        }
        var lists = RawMap(dp!, "lists", true)!;
        var merged = new JsonObject();
        // Old view, fields, sort and density are not carried over, so each update replaces all
        // four. A setting that the event omits is dropped, while other stored keys stay.
        if (lists[listId] is JsonObject old)
        {
            foreach (var (key, value) in old)
                if (key is not ("view" or "fields" or "sort" or "density")) merged[key] = value?.DeepClone();
        }
        if (args is not null)
        {
            foreach (var (key, value) in args) merged[key] = value?.DeepClone();
        }
        lists[listId] = merged;
    }

    private static void AddButton(Work w, JsonObject o)
    {
        // Checks run in this order: kind, ref, the 40-button cap, zone, icon. A label that Label
        // rejects is stored as no label rather than failing.
        if (o["button"] is not JsonObject button || !PosCustomButtons.IsKind(button["kind"])) { Fail("buttonKind"); return; }
        var kind = PosDesignJson.Str(button["kind"]);
        var refId = PosDesignJson.Str(button["ref"]);
        if (refId is null || !PosCustomButtons.RefValid(button["kind"], button["ref"]) || !PosCustomButtons.RefExists(kind!, refId, w.Ctx.Refs))
        {
            Fail("ref");
            return;
        }
        var buttons = ButtonsRaw(w);
        // A 41st button fails with limit, so at most 40 custom buttons exist at once.
        if (buttons.Count >= 40) Fail("limit");
        var zone = PosDesignJson.Str(o["zone"]);
        if (zone is null || !PosCustomButtons.Zones.Contains(zone)) Fail("zoneNotAllowed");
        var labelNode = button["label"];
        var label = PosDesignJson.IsNull(labelNode) || PosDesignJson.Str(labelNode) == "" ? null : PosDesignJson.Label(labelNode);
        var icon = PosDesignJson.IsNull(button["icon"]) ? null : CheckIcon(button, "icon");
        var at = w.Ctx.NowIso;
        var wanted = w.Ctx.NewButtonId;
        // The id from the context is used when it is well-formed and unused. Otherwise NewId
        // builds one from the existing buttons and a time, taken from the parsed ctx.Now when that
        // is non-zero, else from the current UTC milliseconds.
        var newId = wanted is null || !PosCustomButtons.IsId(wanted) || buttons[wanted] is not null
            ? PosCustomButtons.NewId(buttons, PosDesignJson.ParseTime(w.Ctx.Now) is { } t && t != 0 ? t : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            : wanted;
        var stored = RawMap(RawDesign(w, true)!, "buttons", true)!;
        var entry = new JsonObject { ["kind"] = kind, ["ref"] = refId };
        if (label is not null) entry["label"] = label;
        if (icon is not null) entry["icon"] = icon;
        entry["at"] = at;
        stored[newId] = entry;
        // The record is stored before MoveTo, because the placement logic recognises the id as a
        // custom button only once it exists in design.buttons.
        MoveTo(w, newId, zone!, IndexOf(o["index"]), null);
    }

    /// <summary>
    /// Carries one of the error codes, and the message equals the code. Only Apply catches it.
    /// </summary>
    private sealed class OpFail : Exception
    {
        public OpFail(string code) : base(code) => Code = code;

        public string Code { get; }
    }

    /// <summary>
    /// Per-batch state shared by every helper. Ws is the mutable clone, and Part is the default
    /// part key for TypedPart, WritePart and RawDesignPart.
    /// </summary>
    private sealed class Work(JsonObject ws, bool hadDesign, string part, JsonObject? fallback, PosDesignContext ctx)
    {
        public JsonObject Ws { get; } = ws;
        public bool HadDesign { get; } = hadDesign;
        public string Part { get; } = part;
        public JsonObject? Fallback { get; } = fallback;
        public PosDesignContext Ctx { get; } = ctx;
    }

    /// <summary>
    /// Zones is the resolved layout. Placement is a separate copy extended with custom buttons, so
    /// adding to it does not alter the resolved result.
    /// </summary>
    private sealed record Current(IReadOnlyDictionary<string, List<string>> Zones, Dictionary<string, string> Placement);
}
