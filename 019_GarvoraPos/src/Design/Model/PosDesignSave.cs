/*
 * Applies editor edits to a POS screen-design file held as a JSON object and returns a new file,
 * leaving the input untouched. The file keeps a map of named workspaces and a routing object that
 * holds the default workspace id and a byDevice map from device id to workspace id. A device
 * profile is a workspace that carries deviceProfile.deviceId and a basedOn link to its source id
 * and revision. Save first migrates a file that has no usable workspace, checks the client's
 * revision, and then writes into a copy, a device profile, or the shared workspace. ProfileAction
 * and Status manage and report these profiles, and each successful change advances updatedAt
 * through BumpFileTime.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Design.Model;

// Сборка сохранения дизайна / Design save assembly: save-путь,
// одноразовая миграция файла, действия с профилями устройства и их статус.
public static class PosDesignSave
{
    /// <summary>
    /// The form values a new profile may record. CreateProfile stores any other value, or none, as
    /// "any".
    /// </summary>
    private static readonly string[] FormFactors = ["phone", "touch", "desktop"];

    // Монотонный updatedAt: новое время, не опережающее прежнее,
    // заменяется прежним + 1 мс — файл не уходит в прошлое.
    private static void BumpFileTime(JsonObject file, string now)
    {
        // An unparsable or missing old time gives null here, and then the new time is written as
        // it is. When the new time is not later than the old one, or cannot be parsed, the old
        // time plus 1 is written. For example, old 1000 and new 1000 give IsoTime(1001).
        var cur = PosDesignJson.ParseTime(PosDesignJson.Str(file["updatedAt"]));
        var nw = PosDesignJson.ParseTime(now);
        file["updatedAt"] = cur is { } c && (nw is not { } n || n <= c)
            ? PosDesignJson.IsoTime(c + 1)
            : now;
    }

    // Воркспейсы файла — только если хоть один несёт годную раскладку.
    public static JsonObject? WorkspacesRaw(JsonObject file)
    {
        // A null result means the file has not been migrated, and Save runs MigrateRaw in that
        // case. The map returned is the live object, so callers that change it change the file
        // too.
        if (file["workspaces"] is not JsonObject workspaces) return null;
        return workspaces.Any(kv => kv.Value is JsonObject ws
            && PosDesignLayout.SanitizeLayout(ws["layout"]) != null) ? workspaces : null;
    }

    /// <summary>
    /// Gives null for a null id, a missing map, an absent key or an entry that is not an object.
    /// </summary>
    private static JsonObject? WsOf(JsonObject? all, string? id) =>
        id == null ? null : all?[id] as JsonObject;

    private static JsonObject RoutingRaw(JsonObject file)
    {
        // A workspaceRouting value that is not an object is replaced by an empty one, so callers
        // can always write into the result.
        if (file["workspaceRouting"] is not JsonObject routing)
            file["workspaceRouting"] = routing = [];
        return routing;
    }

    // Ревизия >= 0 (0 = записанное до миграции) — иначе новый
    // сохранение разойдётся вечным конфликтом.
    private static int RevOf(JsonObject? w)
    {
        // A missing, negative or non-integer rev all count as 0.
        var r = PosDesignJson.Int(w?["rev"]);
        return r is >= 0 ? r.Value : 0;
    }

    // Профиль этого устройства (с проверкой владельца) или null.
    public static string? DeviceProfileId(JsonObject? file, string? deviceId)
    {
        // Follows byDevice[deviceId] to a workspace and accepts it only if that workspace's own
        // deviceProfile.deviceId is the same device. A routing entry that points at a workspace
        // owned by another device therefore yields null.
        if (file == null || deviceId == null) return null;
        var all = WorkspacesRaw(file);
        var wsId = PosDesignJson.Str((file["workspaceRouting"] as JsonObject)?["byDevice"]?[deviceId]);
        if (WsOf(all, wsId) is not { } w) return null;
        return w["deviceProfile"] is JsonObject dp && PosDesignJson.Str(dp["deviceId"]) == deviceId
            ? wsId : null;
    }

    // kind цели: незнакомое значение → "unknown" (несовместимо
    // ничему), нет цели или false/null → "pos".
    private static string KindOf(JsonNode? target)
    {
        // A target that is an object without a kind, or a value such as true or a string, falls
        // through to "unknown".
        if (target == null || target is JsonValue v
            && v.GetValueKind() is System.Text.Json.JsonValueKind.False or System.Text.Json.JsonValueKind.Null)
            return "pos";
        var kind = PosDesignJson.Str((target as JsonObject)?["kind"]);
        return kind != null && Array.Exists(PosWorkspaces.DeviceKinds, k => k == kind)
            ? kind : "unknown";
    }

    // Воркспейс, зеркалимый в плоскую screenLayout: дефолтный, если
    // он совместим с кассой, иначе первый совместимый.
    public static string? MirrorWorkspaceId(JsonObject? file)
    {
        if (WorkspacesRaw(file) is not { } ws) return null;
        // Only workspaces whose layout passes SanitizeLayout are candidates. The routing default
        // is used only when it is among them.
        var ids = ws.Where(kv => kv.Value is JsonObject w
            && PosDesignLayout.SanitizeLayout(w["layout"]) != null)
            .Select(kv => kv.Key).ToList();
        var preferred = PosDesignJson.Str((file["workspaceRouting"] as JsonObject)?["defaultWorkspaceId"]);
        var id = preferred != null && ids.Contains(preferred) ? preferred : ids.FirstOrDefault();
        // Returns null only when no candidate exists. When no candidate is compatible with "pos",
        // the default or first candidate is still returned.
        if (id != null && PosWorkspaces.Compatible("pos", KindOf(ws[id]?["target"]))) return id;
        // Дефолт несовместим или пуст — первый совместимый, иначе прежний выбор.
        return ids.FirstOrDefault(i => PosWorkspaces.Compatible("pos", KindOf(ws[i]?["target"]))) ?? id;
    }

    // Переписать screenLayout; base-изменение ещё и в плоские зеркала
    // appearance.
    private static void WriteMirror(JsonObject file, string? wsId, bool baseChanged)
    {
        // Nothing is written when the workspace is missing or its layout fails sanitizing. The raw
        // layout is copied, not the sanitized one.
        if (WsOf(WorkspacesRaw(file), wsId) is not { } ws) return;
        if (PosDesignLayout.SanitizeLayout(ws["layout"]) is not { } lay) return;
        file["screenLayout"] = ws["layout"]!.DeepClone();
        if (!baseChanged) return;
        var mirrors = PosDesignLayout.AppearanceFromLayout(
            file["appearance"] as JsonObject, (JsonObject)lay["base"]!);
        // Only the keys returned by AppearanceFromLayout are overwritten, and other appearance
        // keys are kept.
        if (mirrors.Count == 0) return;
        if (file["appearance"] is not JsonObject appearance)
            file["appearance"] = appearance = [];
        foreach (var (k, v) in mirrors) appearance[k] = v?.DeepClone();
    }

    // Одноразовая ленивая миграция файла: screenLayout
    // → весь экран = единственный воркспейс "default" с именем из
    // настроек; appearance остаётся legacy-эхом.
    private static void MigrateRaw(JsonObject file, PosDesignContext ctx)
    {
        // A legacy screenLayout that sanitizes becomes the default workspace as it is. Otherwise a
        // version-1 layout is built with its base derived from appearance.
        var legacyLayout = PosDesignLayout.SanitizeLayout(file["screenLayout"]);
        JsonNode layoutNode = legacyLayout != null
            ? file["screenLayout"]!.DeepClone()
            : new JsonObject
            {
                ["v"] = 1,
                ["base"] = PosDesignLayout.DerivePart(file["appearance"] as JsonObject, true),
            };
        // The name is trimmed and cut to 40 code points. A blank result falls back to "default".
        var name = PosDesignJson.TakeCodePoints((ctx.DefaultName ?? "Основное").Trim(), 40);
        if (name.Length == 0) name = "default";
        // Any workspaces or workspaceRouting value already present is replaced, since migration
        // runs only when no workspace has a usable layout.
        file["workspaces"] = new JsonObject
        {
            ["default"] = new JsonObject
            {
                ["id"] = "default",
                ["name"] = name,
                ["rev"] = 0,
                ["layout"] = layoutNode,
            },
        };
        file["workspaceRouting"] = new JsonObject { ["defaultWorkspaceId"] = "default" };
        // When the layout was derived, it is also written back as screenLayout, so the flat mirror
        // exists from the start.
        if (legacyLayout == null) file["screenLayout"] = layoutNode!.DeepClone();
    }

    /// <summary>
    /// A string value gives its text. Any other node gives its JSON text, and null gives an empty
    /// string.
    /// </summary>
    private static string IdText(JsonNode? n) =>
        n is JsonValue v && PosDesignJson.Str(v) is { } s ? s : n?.ToJsonString() ?? "";

    // Имя профиля устройства: имя источника + разделитель + человеческое
    // имя устройства (устойчиво к смене deviceId после переустановки);
    // 40 code points целиком.
    private static string ProfileName(JsonNode? sourceName, JsonNode? sourceId, string? deviceName)
    {
        // For example, source "Main" and device "Tab" give the suffix " · Tab" (6 code points).
        // That leaves room 34, and the result is "Main · Tab".
        var device = (deviceName ?? "").Trim();
        // When the source has no name, its id text is used instead.
        var src = PosDesignJson.Str(sourceName)?.Trim() ?? IdText(sourceId);
        if (device.Length == 0) return PosDesignJson.TakeCodePoints(src, 40);
        var suffix = " · " + device;
        var room = 40 - PosDesignJson.CodePoints(suffix);
        // A device name of 37 or more code points leaves no room for the source, and only the
        // device name, cut to 40, is kept. The source part is trimmed after cutting so no space is
        // left before the separator.
        return room <= 0
            ? PosDesignJson.TakeCodePoints(device, 40)
            : PosDesignJson.TakeCodePoints(src, room).Trim() + suffix;
    }

    public static string NewWorkspaceId(JsonObject? workspaces, long seed)
    {
        // The seed only picks where the probe starts in the 36^6 window. Each step tries the next
        // base36 number and wraps around at the end of the window.
        var start = Math.Abs(seed) % 2176782336L; // 36^6 — окно из 6 base36-разрядов
        for (long i = 0; ; i = (i + 1) % 2176782336L)
        {
            var cand = "ws_" + PosDesignJson.Base36((start + i) % 2176782336L);
            // The first candidate not already present in the map is returned.
            if (workspaces?[cand] == null) return cand;
        }
    }

    // id нового воркспейса: заданный контекстом, если он годен и
    // свободен, иначе производный от текущего времени.
    private static string FreshId(JsonObject file, PosDesignContext ctx)
    {
        var all = WorkspacesRaw(file);
        // A context id is used only if it passes IsId and is not taken. Otherwise the id comes
        // from NowIso in milliseconds, or from the wall clock when NowIso is zero or unparsable.
        if (ctx.NewId is { } given && PosDesignJson.IsId(given) && all?[given] == null) return given;
        return NewWorkspaceId(all, PosDesignJson.ParseTime(ctx.NowIso) is { } t && t != 0
            ? t
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// The key names the layout part that the ops edit for this form factor. Save treats "base" as
    /// the part shared by all forms.
    /// </summary>
    private static string PartKeyFor(JsonObject ws, string? ff) =>
        PosScreenDesigns.PartKey(PosDesignLayout.SanitizeLayout(ws["layout"]), ff);

    private static string? CreateProfile(JsonObject file, JsonObject source, PosDesignContext ctx,
        JsonNode? nameOverride = null, bool useOverride = false)
    {
        // The caller must make sure the workspaces exist, and the null-forgiving operator relies
        // on that. Files are capped at 20 workspaces, and null reports that the cap is reached.
        var all = WorkspacesRaw(file)!;
        if (all.Count >= 20) return null;
        var id = FreshId(file, ctx);
        var now = ctx.NowIso;
        // The new profile starts at rev 1 with a deep copy of the source layout, and of the design
        // when the source has one.
        JsonObject dev = new JsonObject
        {
            ["id"] = id,
            ["name"] = ProfileName(useOverride ? nameOverride : source["name"], source["id"], ctx.DeviceName),
            ["rev"] = 1,
            ["layout"] = source["layout"]?.DeepClone(),
        };
        if (source["design"] is JsonObject src) dev["design"] = src.DeepClone();
        var form = ctx.FormFactor is { } ff && Array.Exists(FormFactors, x => x == ff) ? ff : "any";
        dev["target"] = new JsonObject
        {
            ["kind"] = ctx.DeviceKind ?? "pos",
            ["form"] = form,
        };
        dev["deviceProfile"] = new JsonObject
        {
            ["deviceId"] = ctx.DeviceId,
            ["at"] = now,
        };
        // basedOn records the source id and revision, so Status can later tell whether the source
        // has moved on.
        dev["basedOn"] = new JsonObject
        {
            ["workspaceId"] = IdText(source["id"]),
            ["rev"] = RevOf(source),
        };
        dev["updatedAt"] = now;
        all[id] = dev;
        var routing = RoutingRaw(file);
        if (routing["byDevice"] is not JsonObject byDevice)
            routing["byDevice"] = byDevice = [];
        // Any earlier routing entry for this device is replaced. ctx.DeviceId must be non-null,
        // and every caller checks it first.
        byDevice[ctx.DeviceId!] = id;
        return id;
    }

    // Отметить ревизию дизайн-каталога, под которой сохранены правки.
    private static void StampCatalog(JsonObject ws)
    {
        if (ws["design"] is not JsonObject design) return;
        // Rebuilding puts v as the first key. Every other key is deep-copied so nothing stays
        // attached to the old parent.
        if (!design.ContainsKey("v"))
        {
            // design без v чинится до штампа: v = 1 первым ключом.
            var fixedDesign = new JsonObject { ["v"] = 1 };
            foreach (var (k, v) in design) fixedDesign[k] = v?.DeepClone();
            ws["design"] = design = fixedDesign;
        }
        // Writes the current PosDesignCatalog.Rev onto the design.
        design["catalogRev"] = PosDesignCatalog.Rev;
    }

    public static PosDesignSaveResult Save(JsonObject? file, PosDesignSaveRequest req, PosDesignContext? ctx = null)
    {
        // A missing context is replaced by a default one.
        ctx ??= new PosDesignContext();
        if (file == null) return new("noFile", null, null, null, null, null);
        var f = (JsonObject)file.DeepClone(); // ввод нетронут
        var now = ctx.NowIso;
        if (WorkspacesRaw(f) == null) MigrateRaw(f, ctx);
        // After migration the map is known to exist, which is why the null-forgiving operator is
        // used.
        var ws = WorkspacesRaw(f)!;
        // A workspace deleted meanwhile ends as a discard when the client chose "theirs".
        // Otherwise it is reported as a "deleted" conflict.
        if (WsOf(ws, req.Workspace) is not JsonObject w)
            return req.Resolution == "theirs" ? new("discard", null, null, null, null, null) : new("conflict", null, null, "deleted");
        var rev = RevOf(w);
        // The file is ahead when its rev is greater than the rev the client last saw. For example,
        // file 5 and client 3 with no resolution return an "ahead" conflict that carries 5.
        var ahead = req.WorkspaceRev is { } wr && rev > wr;
        if (ahead && req.Resolution == null)
            return new("conflict", null, null, "ahead", rev);
        // Any resolution other than "theirs" or "copy" goes on as a normal save over the newer
        // revision. In that case revSeed then makes the new rev 5 + 1 = 6.
        if (req.Resolution == "theirs") return new("discard", null, null, null, null, null);
        var appearance = f["appearance"] as JsonObject;
        // Новая ревизия растёт от большей из известных — файловой и клиентской.
        int revSeed = Math.Max(rev, req.WorkspaceRev ?? 0);
        var device = ctx.DeviceId;

        // «Сохранить как новый» при конфликте ревизий: правки ложатся
        // на копию, оригинал остаётся нетронутым.
        if (ahead && req.Resolution == "copy")
        {
            // The copy is counted against the same 20-workspace cap as device profiles.
            if (ws.Count >= 20) return new("error", null, null, null, null, "limit");
            var id = FreshId(f, ctx);
            var dev = new JsonObject
            {
                ["id"] = id,
                ["name"] = ProfileName(w["name"], w["id"], ctx.DeviceName),
                ["rev"] = 1,
                ["layout"] = w["layout"]?.DeepClone(),
            };
            if (w["design"] is JsonObject design) dev["design"] = design.DeepClone();
            // The ops run on the copy, whose part key comes from the copy's own layout. The
            // original workspace keeps its layout and its rev.
            var op = PosDesignOps.Apply(dev, PartKeyFor(dev, ctx.FormFactor), req.Ops, appearance, ctx);
            if (op.Error is { } e) return OpError(e);
            var o = op.Workspace!;
            // basedOn points at the workspace the client edited, at the file's current rev.
            o["basedOn"] = new JsonObject { ["workspaceId"] = req.Workspace, ["rev"] = rev };
            // With a device save the copy also becomes this device's routed profile and replaces
            // any earlier entry for the device.
            if (req.Save == "device" && device != null)
            {
                o["deviceProfile"] = new JsonObject { ["deviceId"] = device, ["at"] = now };
                o["target"] = new JsonObject { ["kind"] = ctx.DeviceKind ?? "pos", ["form"] = ctx.FormFactor ?? "any" };
                var rt = RoutingRaw(f);
                if (rt["byDevice"] is not JsonObject byDevice)
                    rt["byDevice"] = byDevice = [];
                byDevice[device] = id;
            }
            o["updatedAt"] = now;
            ws[id] = o;
            BumpFileTime(f, now);
            return new("ok", f, id, null);
        }

        if (req.Save == "device")
        {
            // A device save without a device id fails with "noSource".
            if (device == null) return new("error", null, null, null, null, "noSource");
            var existing = DeviceProfileId(f, device);
            var freshly = existing == null;
            // If the device has no valid profile yet, one is created from the edited workspace
            // before the ops are applied.
            existing ??= CreateProfile(f, w, ctx);
            if (existing == null) return new("error", null, null, null, null, "limit");
            var wdev = (JsonObject)ws[existing]!;
            var op = PosDesignOps.Apply(wdev, PartKeyFor(wdev, ctx.FormFactor), req.Ops, appearance, ctx);
            if (op.Error is { } e) return OpError(e);
            var o = op.Workspace!;
            // A new profile stays at 1. When the client addressed the profile itself, the rev
            // grows from revSeed. Otherwise it grows from the profile's own rev, so a profile at 4
            // becomes 5.
            o["rev"] = freshly ? 1 : (existing == req.Workspace ? revSeed : RevOf(wdev)) + 1;
            o["updatedAt"] = now;
            StampCatalog(o);
            ws[existing] = o;
            BumpFileTime(f, now);
            return new("ok", f, existing, null);
        }
        // Правка собственного профиля устройства уходит в его источник,
        // а сам профиль удаляется.
        var targetId = req.Workspace;
        // Set to this device's own profile id when the edit is sent back to that profile's source.
        string? fork = null;
        if (device != null
            && (w["deviceProfile"] as JsonObject)?["deviceId"] is var own
            && PosDesignJson.Str(own) == device)
        {
            // A profile whose source is gone cannot be merged back, and the save fails with
            // "noSource".
            var src = PosDesignJson.Str(w["basedOn"]?["workspaceId"]);
            if (src == null || WsOf(ws, src) == null)
                return new("error", null, null, null, null, "noSource");
            targetId = src;
            fork = req.Workspace;
        }
        var tw = (JsonObject)ws[targetId]!;
        var formFactor = ctx.FormFactor;
        var until = (JsonObject)tw.DeepClone();
        var partKey = PartKeyFor(until, formFactor);
        // canHere is true only for a non-empty list made up entirely of category ops. Such ops
        // keep editing the part the key names.
        var canHere = req.Ops.Count > 0 && req.Ops.All(o =>
            PosDesignJson.Str(o["op"]) is string t && Array.Exists(PosDesignOps.CategoryOps, c => c == t));
        // With a form factor that would edit the shared base, the base, and the design part when
        // present, is first copied into forms[formFactor]. The edit then only overrides this form. Other
        // forms already present are kept. Ops that are all category ops skip this, and so does an
        // empty op list.
        if (formFactor != null && partKey == "base" && !canHere
            && until["layout"] is JsonObject plainLay)
        {
            var forms = new JsonObject();
            if (plainLay["forms"] is JsonObject fs)
                foreach (var (k, v) in fs) forms[k] = v?.DeepClone();
            // An entry for this form factor, if present, is replaced by the copy of the base.
            forms[formFactor] = plainLay["base"]?.DeepClone();
            plainLay["forms"] = forms;
            if (until["design"]?["parts"] is JsonObject parts
                && parts["base"] is JsonObject pBase)
                parts[formFactor] = pBase.DeepClone();
            partKey = formFactor;
        }
        // The ops run on a deep copy of the target. An error returns before anything is written to
        // the file.
        var applied = PosDesignOps.Apply(until, partKey, req.Ops, appearance, ctx);
        if (applied.Error is { } e1) return OpError(e1);
        until = applied.Workspace!;
        // When the edit was redirected to a source, that source's own rev is bumped. When the
        // target is the addressed workspace, revSeed is used as in the device branch.
        until["rev"] = (targetId == req.Workspace ? revSeed : RevOf(tw)) + 1;
        until["updatedAt"] = now;
        StampCatalog(until);
        ws[targetId] = until;
        if (fork != null)
        {
            // The device's entry in byDevice is removed too, and an emptied byDevice map is
            // removed as well.
            ws.Remove(fork); // профиль устройства уходит
            var rt = RoutingRaw(f);
            if (rt["byDevice"] is JsonObject byDevice)
            {
                byDevice.Remove(device!);
                if (byDevice.Count == 0) rt.Remove("byDevice");
            }
        }
        // Зеркало переписывается, только когда цель — зеркальный
        // воркспейс; appearance — лишь при смене sanitized базы.
        if (MirrorWorkspaceId(f) == targetId)
        {
            // The mirror choice is computed after the target has been written and the profile
            // removed. Appearance is rewritten only when the sanitized base differs before and
            // after.
            var before = PosDesignLayout.SanitizeLayout(tw["layout"]);
            var after = PosDesignLayout.SanitizeLayout(until["layout"]);
            var changed = !PosDesignJson.Same(before?["base"], after?["base"]);
            WriteMirror(f, targetId, changed);
        }
        BumpFileTime(f, now);
        return new("ok", f, targetId, null);
    }

    /// <summary>
    /// The result carries the ops error code and the op that failed.
    /// </summary>
    private static PosDesignSaveResult OpError(PosDesignOpError e) =>
        new("error", null, null, null, null, e.Code, e.Op);

    // Действия с профилем устройства: сброс, взять источник,
    // скопировать воркспейс в профиль, перенести чужой профиль сюда.
    public static PosDesignSaveResult ProfileAction(JsonObject? file, string kind, string? arg, PosDesignContext ctx)
    {
        if (file == null) return new("noFile", null, null, null, null, null);
        // All actions work on a deep copy of the file.
        var f = (JsonObject)file.DeepClone();
        var ws = WorkspacesRaw(f);
        var device = ctx.DeviceId;
        var now = ctx.NowIso;
        // A file without usable workspaces, or a context without a device id, has no profile to
        // act on.
        if (ws == null || device == null) return new("error", null, null, null, null, "noProfile");
        var own = DeviceProfileId(f, device);
        switch (kind)
        {
            case "revertProfile":
            {
                if (own == null) return new("error", null, null, null, null, "noProfile");
                // Deletes the profile and the device's routing entry, and an emptied byDevice map
                // is removed.
                ws.Remove(own);
                var routing = RoutingRaw(f);
                if (routing["byDevice"] is JsonObject byDevice)
                {
                    byDevice.Remove(device);
                    if (byDevice.Count == 0) routing.Remove("byDevice");
                }
                break;
            }
            case "takeSource":
            {
                if (own == null) return new("error", null, null, null, null, "noProfile");
                // The profile takes the source's current layout, and its design, or none when the
                // source has none. It is then re-based on the source's present rev, and its own
                // rev goes up by one.
                var profile = (JsonObject)ws[own]!;
                var basedOn = profile["basedOn"] as JsonObject;
                // A missing basedOn gives a null id, so this check also keeps the later basedOn!
                // from being null.
                if (WsOf(ws, PosDesignJson.Str(basedOn?["workspaceId"])) is not { } source)
                    return new("error", null, null, null, null, "noSource");
                profile["layout"] = source["layout"]?.DeepClone();
                if (source["design"] is JsonObject design) profile["design"] = design.DeepClone();
                else profile.Remove("design");
                var newBase = (JsonObject)basedOn!.DeepClone();
                newBase["rev"] = RevOf(source);
                profile["basedOn"] = newBase;
                profile["rev"] = RevOf(profile) + 1;
                profile["updatedAt"] = now;
                break;
            }
            case "copyProfile":
            {
                if (WsOf(ws, arg) is not { } from)
                    return new("error", null, null, null, null, "unknownWorkspace");
                // When this device already has a profile, that profile is overwritten with the
                // chosen workspace and re-based onto it, and no new workspace is created.
                if (own != null)
                {
                    var profile = (JsonObject)ws[own]!;
                    profile["layout"] = from["layout"]?.DeepClone();
                    if (from["design"] is JsonObject design) profile["design"] = design.DeepClone();
                    else profile.Remove("design");
                    profile["basedOn"] = new JsonObject { ["workspaceId"] = arg, ["rev"] = RevOf(from) };
                    profile["rev"] = RevOf(profile) + 1;
                    profile["updatedAt"] = now;
                    break;
                }
                // Копия чужого профиля наследует имя его источника.
                var parent = WsOf(ws, PosDesignJson.Str(from["basedOn"]?["workspaceId"]));
                // Inheriting applies only when the chosen workspace is itself a device profile
                // whose source still exists. The new profile is still based on the chosen
                // workspace, not on that source.
                var inherit = from["deviceProfile"] is JsonObject && parent != null;
                if (CreateProfile(f, from, ctx, inherit ? parent!["name"] : null, inherit) == null)
                    return new("error", null, null, null, null, "limit");
                break;
            }
            case "transferProfile":
            {
                // Only a workspace that carries a deviceProfile object can be transferred.
                if (WsOf(ws, arg) is not { } target || target["deviceProfile"] is not JsonObject profile)
                    return new("error", null, null, null, null, "unknownWorkspace");
                var previous = IdText(profile["deviceId"]);
                var routing = RoutingRaw(f);
                if (routing["byDevice"] is not JsonObject byDevice)
                    routing["byDevice"] = byDevice = [];
                // The previous owner's entry is removed only if it still points at this workspace.
                // This device is then routed here, and any profile it had before stays in the map
                // without a route.
                if (PosDesignJson.Str(byDevice[previous]) == arg) byDevice.Remove(previous);
                byDevice[device] = arg;
                // The deviceProfile is cloned so deviceId and at change without touching other
                // keys, and the workspace rev goes up so other clients see the change.
                var moved = (JsonObject)profile.DeepClone();
                moved["deviceId"] = device;
                moved["at"] = now;
                target["deviceProfile"] = moved;
                target["rev"] = RevOf(target) + 1;
                target["updatedAt"] = now;
                break;
            }
            default:
                // An unrecognized action name is reported with the same code as an unknown
                // workspace.
                return new("error", null, null, null, null, "unknownWorkspace");
        }
        // On success the file time advances. The result names no workspace, because some actions
        // remove one.
        BumpFileTime(f, now);
        return new("ok", f, null, null);
    }

    // Состояние профиля устройства: источник, его потеря или новая
    // ревизия, профили неизвестных устройств и заполненность файла.
    public static PosProfileStatus Status(JsonObject? file, PosDesignContext ctx)
    {
        // A null file gives no workspaces, and every id and flag below then comes out null, false
        // or empty.
        var ws = file == null ? null : WorkspacesRaw(file);
        var own = DeviceProfileId(file, ctx.DeviceId);
        var basedOn = WsOf(ws, own)?["basedOn"] as JsonObject;
        var sourceId = PosDesignJson.Str(basedOn?["workspaceId"]);
        var source = WsOf(ws, sourceId);
        var known = ctx.KnownDevices;
        // Orphans are listed only when the context supplies known devices. They are workspaces
        // whose deviceProfile.deviceId is not in that list, and that can include this device's own
        // profile.
        var orphans = ws != null && known != null
            ? ws.Where(kv => kv.Value is JsonObject w
                && w["deviceProfile"] is JsonObject dp
                && PosDesignJson.Str(dp["deviceId"]) is { } id
                && !known.Contains(id))
                .Select(kv => kv.Key).ToList()
            : new List<string>();
        // basedOn.rev is read as a number, so a fractional or large value still compares.
        double? basedRev = basedOn?["rev"] is JsonValue v ? PosDesignJson.Number(v) : null;
        // The flags report a source id that no longer resolves, and a source whose rev is higher
        // than the recorded one, such as 4 against 3. The last two values are the workspace count
        // and the cap of 20.
        return new PosProfileStatus(
            own,
            sourceId,
            sourceId != null && source == null,
            source != null && basedRev is { } r && RevOf(source) > r,
            orphans,
            ws?.Count ?? 0,
            20);
    }
}
