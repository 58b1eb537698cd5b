using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Registre de workspaces POS, leur routage (appareil → rôle → cible → défaut)
/// et les patchs d'apparence production. Pendant C# de <c>deploy/keycloak/ui/pos-catalog.ts
/// </c> (workspaces · active · workspaceActive), orienté vers le reste du code .NET : le choix
/// effectif n'est pas normatif, la preview lit le standard jusqu'à la prochaine fenêtre de
/// publication géré côté TS. <c>data-pos-ws-*</c> du <c>base.css</c>, contrat
/// <c>bloc-production/poste-de-caisse-catalogue.md</c>, modèle <c>pos-workspace-registry.md</c>.
///
/// Résolution de l'espace actif : l'ordre de priorité (choix local → appareil → rôle → support →
/// défaut). Zéro appareil/rôle nommé en dur, zéro hôte, zéro secret : des libellés et des
/// identifiants génériques. Le client envoie (choix local + signaux) ; le serveur dispose
/// (contrôle [allowCashierSwitch]).
/// </summary>
public static partial class PosWorkspaces
{
    /// <summary>Libellés de cible : compatibilité hors-ligne, sans I/O.</summary>
    public static readonly string[] DeviceKinds = ["pos", "posWithCustomerScreen", "customerScreen"];
    /// <summary>Capacité physique de l'appareil, ordre de la chaîne de cibles.</summary>
    private static readonly string[] TargetForms = ["phone", "touch", "desktop", "any"];
    private static readonly string[] ServiceModes = ["table", "bar", "counter"];
    private static readonly string[] PanelStyles = ["light", "warm", "dark", "navy"];

    /// <summary>
    /// L'identité de patch d'apparence (ordinaux sans I/O) vient du catalogue
    /// <c>screen-styles.json</c> embarqué dans l'assemblage (cf. ClientThemes) — une seule source .NET.
    /// </summary>
    private static readonly Lazy<HashSet<string>> PatchKeys = new(() =>
    {
        // Ordinal set. If the resource is missing or invalid the set stays empty, and every
        // appearance patch then sanitizes to null.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            using var stream = typeof(PosWorkspaces).Assembly.GetManifestResourceStream("Garvora.Pos.screen-styles.json");
            if (stream == null) return keys;
            if (System.Text.Json.Nodes.JsonNode.Parse(stream) is JsonObject root
                && root["styles"] is JsonArray arr)
                foreach (var node in arr)
                    if (node?["patch"] is JsonObject p)
                        foreach (var (k, _) in p) keys.Add(k);
        }
        catch (System.Text.Json.JsonException) { /* ressource invalide : jeu d'identité vide */ }
        return keys;
    });

    /// <summary>Au plus 20 espaces retenus.</summary>
    public const int Max = 20;
    /// <summary>Nom tronqué à cette longueur.</summary>
    public const int NameMax = 40;
    /// <summary>Identifiant de l'espace unique reconstruit depuis le legacy <c>screenLayout</c>.</summary>
    public const string LegacyId = "default";
    // Table de routage bornée — miroir exact du cap TS MAX_BINDINGS/MAX_BY_TARGET (pos-catalog.ts)
    private const int MaxBindings = 200;
    private const int MaxByTarget = 12;
    /// <summary>Design bloc porté par l'espace, au plus 64 Kio (miroir DESIGN_MAX_BYTES).</summary>
    public const int DesignMaxBytes = 65536;

    /// <summary>
    /// Ids start with a letter, 1–48 chars.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_-]{0,47}$")] private static partial Regex IdRe();
    /// <summary>
    /// Binding keys start with a letter or digit, 1–80 chars, and may contain '.' and ':'.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_.:-]{0,79}$")] private static partial Regex KeyRe();
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_-]{0,39}$")] private static partial Regex KindRe();
    [GeneratedRegex(@"^(pos|posWithCustomerScreen|customerScreen):(phone|touch|desktop|any)$")]
    private static partial Regex TargetKeyRe();
    [GeneratedRegex(@"^#[0-9a-fA-F]{6}$")] private static partial Regex HexRe();
    [GeneratedRegex(@"^[A-Za-z0-9/_-]{1,24}$")] private static partial Regex TokenRe();
    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();

    /// <summary>
    /// Only JSON strings count. Numbers, booleans, objects and arrays give null.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
        ? v.GetValue<string>()
        : null;

    private static string CleanText(JsonNode? raw, int max)
    {
        var s = Str(raw);
        if (s is null) return "";
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s)
            sb.Append(ch is <= '\x1F' or '\x7F' or '\u2028' or '\u2029' ? ' ' : ch);
        var t = Spaces().Replace(sb.ToString(), " ").Trim();
        var outs = new System.Text.StringBuilder();
        var runeCount = 0;
        // Truncation counts runes, not UTF-16 chars, so a surrogate pair is never split.
        foreach (var r in t.EnumerateRunes())
        {
            if (runeCount++ >= max) break;
            outs.Append(r.ToString());
        }
        // Trims again because the cut can end on a space. For example, "Bar main" with max 4 gives
        // "Bar ", returned as "Bar".
        return outs.ToString().Trim();
    }

    public static string? SanitizeName(JsonNode? raw)
    {
        var v = CleanText(raw, NameMax);
        // Null on empty, so callers can fall back to the id.
        return v.Length > 0 ? v : null;
    }

    /// <summary>
    /// Patch d'apparence (contour motif + ancre R1-R13) : clés sur catalogue, valeurs bornées/
    /// énumérées. Miroir de <c>appearancePatchSignature</c> / l'attribution data-pos-ws-*.
    /// </summary>
    public static JsonObject? SanitizeAppearancePatch(JsonNode? raw)
    {
        if (raw is not JsonObject obj) return null;
        var p = new JsonObject();
        foreach (var (rawKey, value) in obj)
        {
            // Only catalogue keys with scalar values are kept. Objects, arrays and null are
            // dropped.
            if (!PatchKeys.Value.Contains(rawKey) || value is not JsonValue v) continue;
            var kind = v.GetValueKind();
            if (rawKey == "accent")
            {
                var s = Str(v);
                if (s != null && HexRe().IsMatch(s)) p[rawKey] = s;
            }
            else if (rawKey == "panelStyle")
            {
                var s = Str(v);
                if (s != null && PanelStyles.Contains(s)) p[rawKey] = s;
            }
            else if (kind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
                p[rawKey] = kind == System.Text.Json.JsonValueKind.True;
            else
            {
                var n = PosScreenLayouts.Number(v);
                // Whole numbers 0–12 are stored as int, so 3.0 becomes 3. A value like 12.5 then
                // fails the string check and is dropped.
                if (n is { } num && num == Math.Floor(num) && num is >= 0 and <= 12) { p[rawKey] = (int)num; continue; }
                var s = Str(v);
                if (s != null && TokenRe().IsMatch(s)) p[rawKey] = s;
            }
        }
        // Null rather than an empty object when nothing survives.
        return p.Count > 0 ? p : null;
    }

    /// <summary>Espace isolé : id conforme + canvas structurellement sain ([PosScreenLayouts.Sanitize]).</summary>
    private static PosWorkspace? SanitizeWorkspace(string id, JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        // A workspace whose layout fails sanitizing is dropped entirely.
        if (PosScreenLayouts.Sanitize(o["layout"]) is not { } lay) return null;
        var n = PosScreenLayouts.Number(o["rev"]);
        // Non-integer, negative or above int.MaxValue becomes 0. The upper check keeps the int
        // cast from overflowing.
        var rev = n is { } v && v == Math.Floor(v) && v >= 0 && v <= int.MaxValue ? (int)v : 0;
        var iconT = CleanText(o["icon"], 4);
        var tplS = Str(o["templateId"]);
        var tpl = tplS != null && IdRe().IsMatch(tplS) ? tplS : null;
        var smS = Str(o["serviceModeDefault"]);
        var sm = smS != null && ServiceModes.Contains(smS) ? smS : null;
        var ws = new PosWorkspace(
            Id: id,
            Name: SanitizeName(o["name"]) ?? id,
            Rev: rev,
            Layout: lay,
            Icon: iconT.Length > 0 ? iconT : null,
            TemplateId: tpl,
            ServiceModeDefault: sm,
            AppearancePatch: SanitizeAppearancePatch(o["appearancePatch"]),
            Target: SanitizeTarget(o["target"]))
        {
            // Design porté + avant-plan explicite + re-pointage par espace
            Design = SanitizeDesign(o["design"]),
            DeviceProfile = SanitizeDeviceProfile(o["deviceProfile"]),
            BasedOn = SanitizeBasedOn(o["basedOn"]),
        };
        return ws;
    }

    /// <summary>
    /// Design bloc porté par l'espace. L'arbre est déjà prédurci côté TS
    /// (<c>sanitizeDesignBloc</c>) ; .NET revalide la borne de taille (64 Kio) et stocke un clone
    /// — l'objet d'entrée n'est jamais modifié.
    /// </summary>
    public static JsonObject? SanitizeDesign(JsonNode? raw)
    {
        if (raw is not JsonObject obj) return null;
        // The bound is checked on the serialized string's length.
        var json = obj.ToJsonString();
        if (json.Length > DesignMaxBytes) return null; // borne non supprimable : on ne porte pas
        // Clone so later edits to the input never reach the stored design.
        return (JsonObject)obj.DeepClone();
    }

    /// <summary>
    /// Signature appareil vue sur CET espace (<c>{deviceId,…,at?}</c>). Sans deviceId
    /// conforme : null. Un <c>at</c> illisible est retiré.
    /// </summary>
    public static JsonObject? SanitizeDeviceProfile(JsonNode? raw)
    {
        if (raw is not JsonObject obj) return null;
        if (Str(obj["deviceId"]) is not { } dev || !KeyRe().IsMatch(dev)) return null;
        // Clone before removing "at" so the caller's object is untouched.
        var c = (JsonObject)obj.DeepClone();
        if (c.ContainsKey("at"))
        {
            var at = Str(c["at"]);
            if (at is null || !DateTimeOffset.TryParse(at, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out _))
                c.Remove("at");
        }
        // Reuses the design size bound and returns a fresh clone.
        return SanitizeDesign(c);
    }

    /// <summary>
    /// Mention de déclaration <c>{workspaceId,rev,template?}</c>. Un workspaceId ou une
    /// rev invalide → null (strictement non-appliquant, évite une mention fantôme en base).
    /// </summary>
    public static JsonObject? SanitizeBasedOn(JsonNode? raw)
    {
        if (raw is not JsonObject obj) return null;
        if (Str(obj["workspaceId"]) is not { } wid || !IdRe().IsMatch(wid)) return null;
        var n = PosScreenLayouts.Number(obj["rev"]);
        // rev must be a non-negative integer. The whole object, extra fields included, is kept.
        if (n is not { } v || v != Math.Floor(v) || v < 0) return null;
        return SanitizeDesign(obj); // JsonObject borné comme un design (taille + clone)
    }

    public static PosWorkspaceTarget? SanitizeTarget(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        if (Str(o["kind"]) is not { } kind || !KindRe().IsMatch(kind)) return null;
        var f = Str(o["form"]);
        // Any KindRe-valid kind is kept here. KindOf later maps kinds outside DeviceKinds to
        // "unknown", which Compatible never accepts. A missing or unknown form becomes "any".
        return new PosWorkspaceTarget(kind, f != null && TargetForms.Contains(f) ? f : "any");
    }

    /// <summary>Type d'appareil effectif d'un espace ("pos" si pas de cible, "unknown" si type inconnu).</summary>
    public static string KindOf(PosWorkspace? ws)
    {
        var k = ws?.Target?.Kind;
        return k is not null ? (DeviceKinds.Contains(k) ? k : "unknown") : "pos";
    }

    /// <summary>
    /// Compatibilité hors-ligne : écran client ↔ espace "client" uniquement ; jamais appliqué
    /// comme espace caisse. Les cibles inconnues ne s'appliquent pas.
    /// </summary>
    public static bool Compatible(string deviceKind, string placeKind)
        => deviceKind == "customerScreen" ? placeKind == "customerScreen"
            : placeKind is "pos" or "posWithCustomerScreen";

    /// <summary>Chaîne des cibles compatibles, plus spécifique d'abord (forme en préfixe du kind).</summary>
    public static IReadOnlyList<string> TargetChain(string deviceKind, PosFormFactor? form)
    {
        // The kind varies slowest, so the device kind outranks the form. For example,
        // posWithCustomerScreen with Touch gives posWithCustomerScreen:touch,
        // posWithCustomerScreen:any, pos:touch, pos:any. Resolve takes the first bound key, so
        // this order is the priority.
        string[] kinds = deviceKind == "posWithCustomerScreen"
            ? ["posWithCustomerScreen", "pos"] : [deviceKind];
        string[] forms = form is { } f ? [Wire(f), "any"] : ["any"];
        return kinds.SelectMany(k => forms.Select(x => k + ":" + x)).ToList();
    }

    /// <summary>
    /// Every value other than Phone and Desktop maps to "touch".
    /// </summary>
    public static string Wire(PosFormFactor f) => f switch
    {
        PosFormFactor.Phone => "phone",
        PosFormFactor.Desktop => "desktop",
        _ => "touch",
    };

    /// <summary>
    /// Revalide un <c>admin_settings.workspaces</c> brut comme une API publique : les espaces
    /// dégradés sont écartés, au plus <see cref="Max"/> sont retenus. <c>null</c> si aucun espace
    /// n'est valide — l'appelant retombe alors sur le legacy mono-écran <c>screenLayout</c>.
    /// </summary>
    public static IReadOnlyList<PosWorkspace>? Sanitize(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var outs = new List<PosWorkspace>();
        foreach (var (rawId, entry) in o)
        {
            // The cap counts accepted workspaces only. Invalid entries use no slot, but valid ones
            // after the 20th are ignored in property order.
            if (outs.Count >= Max) break;
            if (!IdRe().IsMatch(rawId)) continue;
            var ws = SanitizeWorkspace(rawId, entry);
            if (ws != null) outs.Add(ws);
        }
        return outs.Count > 0 ? outs : null;
    }

    private static Dictionary<string, string> Bindings(JsonNode? raw, ISet<string> ids)
    {
        var b = new Dictionary<string, string>(StringComparer.Ordinal);
        if (raw is not JsonObject o) return b;
        foreach (var (key, value) in o)
        {
            // The cap counts retained bindings. Entries that point at an unknown workspace id are
            // dropped and use no slot.
            if (b.Count >= MaxBindings) break; // CEN-171 : 200 entrées max (miroir cap TS)
            if (KeyRe().IsMatch(key) && Str(value) is { } id && ids.Contains(id)) b[key] = id;
        }
        return b;
    }

    public static PosWorkspaceRouting SanitizeRouting(JsonNode? raw, IReadOnlyList<PosWorkspace> workspaces)
    {
        var ids = new HashSet<string>(workspaces.Select(w => w.Id), StringComparer.Ordinal);
        var o = raw as JsonObject;
        var wd = Str(o?["defaultWorkspaceId"]);
        // Indexing [0] relies on a non-empty list. Sanitize never returns an empty one. An unknown
        // default falls back to the first workspace.
        var def = wd != null && ids.Contains(wd) ? wd : workspaces[0].Id;
        var allow = new List<string>();
        if (o?["allowCashierSwitch"] is JsonArray arr)
            foreach (var value in arr)
            {
                var s = Str(value);
                // Duplicates are dropped and first-seen order is kept.
                if (s != null && ids.Contains(s) && !allow.Contains(s)) allow.Add(s);
            }
        var byTarget = new Dictionary<string, string>(StringComparer.Ordinal);
        if (o?["byTarget"] is JsonObject bt)
            foreach (var (key, value) in bt)
            {
                // Only 12 keys can match TargetKeyRe (3 kinds × 4 forms), so this cap equals the
                // full set of target keys.
                if (byTarget.Count >= MaxByTarget) break; // CEN-171 : cap du finalize TS
                if (TargetKeyRe().IsMatch(key) && Str(value) is { } id && ids.Contains(id)) byTarget[key] = id;
            }
        return new PosWorkspaceRouting(
            DefaultWorkspaceId: def,
            ByDevice: Bindings(o?["byDevice"], ids),
            ByRole: Bindings(o?["byRole"], ids),
            AllowCashierSwitch: allow)
        {
            ByTarget = byTarget,
        };
    }

    /// <summary>
    /// Lit les espaces du <c>admin_settings</c> du magasin tels que le POS desktop les récupère
    /// (<c>GET /api/v1/stores/{id}/client-settings</c>). <c>null</c> : ni espaces valides ni legacy
    /// (l'appelant garde son canvas courant).
    /// </summary>
    public static PosWorkspaceSet? Read(JsonObject? root)
    {
        if (root is null) return null;
        // Valid workspaces always win. screenLayout is read only when none survive.
        var valid = Sanitize(root["workspaces"]);
        if (valid != null)
            return new PosWorkspaceSet(valid, SanitizeRouting(root["workspaceRouting"], valid), false);
        var lay = PosScreenLayouts.Sanitize(root["screenLayout"]);
        if (lay == null) return null;
        // The legacy workspace has id "default", an empty name and rev 0, with no bindings and no
        // cashier switch.
        var single = new PosWorkspace(LegacyId, "", 0, lay);
        return new PosWorkspaceSet(
            [single],
            new PosWorkspaceRouting(single.Id, new Dictionary<string, string>(), new Dictionary<string, string>(), []),
            true);
    }

    /// <summary>
    /// Résout l'espace actif POUR CET APPAREIL selon l'ordre de priorité normatif
    /// (<c>pos-workspace-registry.md</c> contrat). Jamais <c>null</c> (au moins le défaut valide).
    /// </summary>
    public static PosActiveWorkspace Resolve(PosWorkspaceSet set, PosWorkspaceContext? ctx = null)
    {
        ctx ??= new PosWorkspaceContext(null, null, null, null, null, null);
        // A missing or unknown device kind is treated as "pos".
        var dk = ctx.DeviceKind is { } dkRaw && DeviceKinds.Contains(dkRaw) ? dkRaw : "pos";
        // A customer screen ignores the local choice, role bindings and the default. Only a device
        // or target binding can give it a workspace; otherwise it ends as Pair with no workspace.
        var pair = dk == "customerScreen";
        if (set is null)
            return PosActiveWorkspace.None with
            {
                Source = pair ? PosWorkspaceSource.Pair : PosWorkspaceSource.None,
                LocalChoiceRejected = !pair && !string.IsNullOrEmpty(ctx.LocalChoice),
            };
        // The single legacy layout is a till canvas, so it is never shown on a customer screen.
        if (set.Legacy && pair) return PosActiveWorkspace.None with { Source = PosWorkspaceSource.Pair };
        var rejected = new List<string>();
        bool Comp(string id) => set.Find(id) is { } w && Compatible(dk, KindOf(w));
        var allow = set.Routing.AllowCashierSwitch;
        var switchIds = pair ? new List<string>() : allow.Where(Comp).ToList();
        var switchable = switchIds.Select(set.Find).OfType<PosWorkspace>().ToList();
        var localRaw = pair || string.IsNullOrEmpty(ctx.LocalChoice) ? null : ctx.LocalChoice;
        // "local" is recorded only when the choice is allowed and exists but does not fit this
        // device. Other unusable choices only set localRejected.
        if (localRaw != null && allow.Contains(localRaw) && set.Find(localRaw) != null && !Comp(localRaw))
            rejected.Add("local");
        var localOk = localRaw != null && switchIds.Contains(localRaw);
        var localRejected = localRaw != null && !localOk; // choix local fourni mais non retenu
        if (localOk && set.Find(localRaw!) is { } lw) return Emit(lw, PosWorkspaceSource.Local);
        string? devId = string.IsNullOrEmpty(ctx.DeviceId) ? null : ctx.DeviceId;
        // A null KnownDevices list puts no limit on device ids. An incompatible binding is
        // recorded and resolution moves on to the next level.
        if (devId != null && (ctx.KnownDevices == null || ctx.KnownDevices.Contains(devId))
            && set.Routing.ByDevice.GetValueOrDefault(devId) is { } byDev && set.Find(byDev) is { } dv)
        {
            if (Comp(byDev)) return Emit(dv, PosWorkspaceSource.Device);
            rejected.Add("device");
        }
        string? roleId = pair || string.IsNullOrEmpty(ctx.RoleId) ? null : ctx.RoleId;
        if (roleId != null && set.Routing.ByRole.GetValueOrDefault(roleId) is { } byRole
            && set.Find(byRole) is { } rw)
        {
            if (Comp(byRole)) return Emit(rw, PosWorkspaceSource.Role);
            rejected.Add("role");
        }
        foreach (var chainKey in TargetChain(dk, ctx.FormFactor))
        {
            if (set.Routing.ByTarget.GetValueOrDefault(chainKey) is not { } byTgt || set.Find(byTgt) is not { } tw)
                continue;
            if (Comp(byTgt)) return Emit(tw, PosWorkspaceSource.Target, chainKey);
            if (!rejected.Contains("target")) rejected.Add("target");
        }
        if (pair) return Emit(null, PosWorkspaceSource.Pair);
        var defId = set.Routing.DefaultWorkspaceId;
        var def = set.Find(defId) ?? set.Workspaces[0];
        if (Comp(def.Id)) return Emit(def, PosWorkspaceSource.Default);
        // The LegacyId string also serves as the rejection tag for the default level.
        rejected.Add(LegacyId);
        // Falls back to the first compatible workspace in list order, still reported as Default. A
        // till whose workspaces all target customerScreen ends with None.
        var first = set.Workspaces.FirstOrDefault(w => Comp(w.Id));
        return first != null ? Emit(first, PosWorkspaceSource.Default) : Emit(null, PosWorkspaceSource.None);

        // Every result shares the one rejected list, so it shows each level that was tried and
        // skipped before the winner. In a legacy set, any returned workspace is relabelled Legacy.
        // AllowedTargets is empty unless at least two compatible workspaces can be switched to.
        PosActiveWorkspace Emit(PosWorkspace? ws, PosWorkspaceSource source, string? targetKey = null) => new(
            Workspace: ws,
            Source: set.Legacy && ws != null ? PosWorkspaceSource.Legacy : source,
            Switchable: switchable.Count > 1 ? switchable : [],
            LocalChoiceRejected: localRejected)
        { Rejected = rejected, TargetKey = targetKey };
    }

    /// <summary>
    /// Patch d'apparence de l'espace superposé à l'apparence validée (sans patch ⇒ inchangée).
    /// <paramref name="appearance"/> nul ⇒ le patch seul. L'entrée n'est pas mutée.
    /// </summary>
    public static JsonObject? Appearance(JsonObject? appearance, PosWorkspace? ws)
    {
        // With no patch, the same instance is returned, not a copy.
        if (ws?.AppearancePatch is not { } patch) return appearance;
        var p = appearance?.DeepClone().AsObject() ?? new JsonObject();
        foreach (var (key, node) in patch)
            p[key] = node?.DeepClone();
        return p;
    }

    /// <summary>
    /// Invariant lower-casing of the enum name, e.g. Target → "target".
    /// </summary>
    public static string Wire(this PosWorkspaceSource s) => s.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture);
}
