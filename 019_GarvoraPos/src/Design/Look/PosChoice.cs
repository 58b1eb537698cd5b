using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Look;

/// <summary>
/// Der vor dem Auswählen sichtbare Darstellungspunkt eines Elements (runtime
/// contracts §5). Jeder Fehler, der von einem unveränderten Arbeitsstand kommt,
/// landet hier statt in einem Ausnahmepfad.
/// </summary>
/// <param name="Style">Gerenderte Form; legacy für die Normalform.</param>
/// <param name="Requested">Der erlaubte gewünschte Stil; null ohne gültigen Wunsch.</param>
/// <param name="Reason">noRoom, notSupported, unset, notAllowed, unknown, notInRow, notChoice.</param>
/// <param name="Remember">Merkwert des Elements, etwa shift, off oder none.</param>
/// <param name="IconOnly">Ob das Element nur mit dem Symbol dargestellt wird.</param>
public sealed record PosChoiceView(
    string Style,
    string? Requested,
    string? Reason,
    string Remember,
    bool IconOnly)
{
    public bool IsLegacy => Style == "legacy";
    public bool RemembersShift => Remember == "shift";

    public JsonObject ToJson() => new()
    {
        ["style"] = Style,
        ["requested"] = Requested,
        ["reason"] = Reason,
        ["remember"] = Remember,
        ["iconOnly"] = IconOnly,
    };
}

/// <summary>Alle Daten, die die Lookauflösung für ein Element braucht.</summary>
/// <param name="Id">Element-ID; Schlüssel für Katalog und Runtime-Support.</param>
public sealed record PosChoiceViewInput(string Id)
{
    /// <summary>Die rohe Look-Karte des Formfaktors; null ist ein normaler Fall.</summary>
    public JsonNode? Look { get; init; }

    /// <summary>Runtime-Anspruch des Stations- und Geräteprofils; null = unbekannt.</summary>
    public IReadOnlyCollection<string>? Supports { get; init; }

    /// <summary>Darstellung der Zone; menu und pad erlauben keine Auswahl-Zeile.</summary>
    public string? ZoneRender { get; init; }

    /// <summary>Vom datengetriebenen Fußpolster: Paßt Split an dieser Stelle? null = keine Angabe.</summary>
    public bool? FitsSplit { get; init; }

    /// <summary>Paßt Segments an dieser Stelle?</summary>
    public bool? FitsSegments { get; init; }

    /// <summary>Paßt Pinned an dieser Stelle?</summary>
    public bool? FitsPinned { get; init; }
}

/// <summary>
/// Vor dem Auswählen gehaltener Zustand des Quittungs-Schaltknopfs; überlebt
/// bewusst keinen Neustart (preset.contract.md §7).
/// </summary>
public sealed record PosChoicePresetState(string? Armed, string? Last)
{
    /// <summary>
    /// A shared instance. State changes always produce new records through with, so it is never
    /// altered.
    /// </summary>
    public static PosChoicePresetState Empty { get; } = new(null, null);
}

/// <summary>
/// Kern des Contract <c>runtime/pos/element.choice.contract.md</c>: Fassung,
/// Auflösung, Merkwert, Voransicht und Schaltknopf sind reine Regeln ohne
/// Gerät und ohne Benutzeroberfläche. Quelle:
/// <c>packages/pos-app/src/pos/element-choice.ts</c>.
/// </summary>
public static class PosChoiceStyles
{
    public const string Legacy = "legacy";

    /// <summary>Kleinste Seite eines Tippziels in mm.</summary>
    public const double MinTargetMm = 9;

    public static IReadOnlyList<string> Styles => PosElementChoice.AllStyles;

    /// <summary>Auswahl-Eintrag eines Elements aus dem Katalog; null = kein Auswahlelement.</summary>
    public static PosElementChoice? Of(string? id) => PosDesignCatalog.Choice(id);

    // === Anspruch und Look-Karte ============================================

    /// <summary>
    /// Unterstützte Stile je Element-ID aus einer Support-Datei; unbekannte
    /// Stile und leere Listen fallen heraus.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyCollection<string>> Claim(JsonNode? supportFile)
    {
        var claims = new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal);
        // A file without design.choiceStyles yields an empty claim, not an error.
        if (supportFile?["design"]?["choiceStyles"] is not JsonObject map)
        {
            return claims;
        }

        foreach (var (id, value) in map)
        {
            if (value is not JsonArray array)
            {
                continue;
            }

            // Only known styles stay. An id whose list ends up empty gets no entry at all.
            var styles = PosDesignJson.Strings(array).Where(s => PosElementChoice.AllStyles.Contains(s)).ToList();
            if (styles.Count > 0)
            {
                claims[id] = styles;
            }
        }

        return claims;
    }

    /// <summary>Standard-Merkwert eines Stils: shift für split, sonst off.</summary>
    public static string RememberDefault(string style) => style == "split" ? "shift" : "off";

    /// <summary>
    /// Formfaktorname einer Look-Karte; fehlt die Werkzeugkarte, steht sie
    /// unter <c>base</c> (Contract §4).
    /// </summary>
    public static string PartKey(JsonNode? workspace, string? formFactor)
    {
        // The form factor is used only when layout.forms holds an object under that name. A
        // missing or null name falls back to base.
        if (formFactor is not null
            && workspace is JsonObject w
            && w["layout"] is JsonObject layout
            && layout["forms"] is JsonObject forms
            && forms[formFactor] is JsonObject)
        {
            return formFactor;
        }

        return "base";
    }

    /// <summary>Rohe Look-Karte eines Elements je Formfaktor; eine fehlende Karte ist normal, null.</summary>
    public static JsonNode? RawLook(JsonNode? workspace, string? formFactor, string id)
    {
        if (workspace is not JsonObject w
            || w["design"] is not JsonObject design
            || design["parts"] is not JsonObject parts)
        {
            return null;
        }

        // A missing part or looks map gives null, the same as an element without a look.
        return (parts[PartKey(workspace, formFactor)] as JsonObject)?["looks"] is JsonObject looks
            ? looks[id]
            : null;
    }

    /// <summary>
    /// Prüft eine rohe Look-Karte einzeln: richtiger Wert, falscher Wert (null)
    /// oder gar keine Karte → alles bleibt Normalform, nichts fällt um.
    /// </summary>
    public static (string? ChoiceStyle, string? ChoiceRemember, string? Size) SanitizeLook(JsonNode? raw)
    {
        if (raw is not JsonObject look)
        {
            return (null, null, null);
        }

        var style = PosDesignJson.Str(look["choiceStyle"]);
        var memory = PosDesignJson.Str(look["choiceRemember"]);
        // Each field is checked on its own, so a bad style does not discard a valid remember
        // value. Size is passed through unchecked.
        return (
            style is not null && PosElementChoice.AllStyles.Contains(style) ? style : null,
            memory is not null && RememberValues.Contains(memory) ? memory : null,
            PosDesignJson.Str(look["size"]));
    }

    // === Fassung und Auswahl ================================================

    /// <summary>Kompakter Ersatzstil einer Fassung: button für preset, sonst sheet.</summary>
    private static string CompactOf(PosElementChoice c) =>
        c.Selection == "preset"
            ? "button"
            : "sheet";

    /// <summary>
    /// C#-Entsprechung von <c>posChoiceView</c>
    /// (<c>packages/pos-app/src/pos/element-choice.ts</c>).
    /// </summary>
    public static PosChoiceView View(PosChoiceViewInput input)
    {
        var entry = Of(input.Id);
        var (requested, memory, size) = SanitizeLook(input.Look);
        var look = input.Look as JsonObject;
        // choiceRaw is null both when there is no look object and when the map has no choiceStyle
        // key. It is passed to PosDesignJson.IsNull to decide the unset case apart from the
        // unknown case.
        var choiceRaw = look is not null && look.TryGetPropertyValue("choiceStyle", out var raw) ? raw : null;

        if (entry is null)
        {
            // Elements without a catalog entry always render legacy with remember none. Only the
            // icon size still applies.
            return new PosChoiceView(Legacy, null, "notChoice", "none", size == "icon");
        }

        var memorable = requested is not null && entry.Styles.Contains(requested) ? requested : null;
        // The catalog memory wins unless it is shift. For a shift element, the look's remember
        // value is used only when a requested style is allowed. Without one the value is off, and
        // without a look value it comes from RememberDefault.
        var remember = entry.Memory != "shift"
            ? entry.Memory
            : memorable is null ? "off" : memory ?? RememberDefault(memorable);

        // Every fallback renders legacy but still reports the allowed request. A shift remember
        // value becomes off here, so only a non-legacy style can report shift.
        PosChoiceView Old(string reason) =>
            new(Legacy, memorable, reason, remember == "shift" ? "off" : remember,
                size == "icon");

        // A null Supports means unknown and allows every style. ViewOf passes an empty set for an
        // element without a claim, so there nothing is supported.
        bool Supported(string s) => input.Supports is null || input.Supports.Contains(s);

        // The checks run in a fixed order and the first failure names the reason: unset, unknown,
        // notAllowed, notInRow, notSupported, then noRoom.
        if (PosDesignJson.IsNull(choiceRaw))
        {
            return Old("unset");
        }

        if (requested is null)
        {
            return Old("unknown");
        }

        if (memorable is null)
        {
            return Old("notAllowed");
        }

        if (input.ZoneRender is "menu" or "pad")
        {
            return Old("notInRow");
        }

        if (!Supported(requested))
        {
            return Old("notSupported");
        }

        // Fußpolster meldet, daß die gewählte Fassung hier nicht paßt (runtime-contracts
        // §5.1): nur einspringen, was paßt; sonst Normalform
        // mit noRoom.
        var (style, reason) = (requested, (string?)null);
        // Only an explicit false from the footer triggers the fallback. A null means no report,
        // and the requested style is kept.
        if ((requested == "split" && input.FitsSplit == false)
            || (requested == "segments" && input.FitsSegments == false)
            || (requested == "pinned" && input.FitsPinned == false))
        {
            var compact = CompactOf(entry);
            // The compact style must be both offered by the entry and supported. Otherwise the
            // element drops to legacy, still with reason noRoom.
            if (!entry.Styles.Contains(compact) || !Supported(compact))
            {
                return Old("noRoom");
            }

            style = compact;
            reason = "noRoom";
        }

        // Icon-only is dropped when the entry needs its current label and the final style is split
        // or sheet. The final style may be the compact one.
        return new PosChoiceView(style, memorable, reason, remember,
            size == "icon" && !(entry.CurrentLabelRequired && style is "split" or "sheet"));
    }

    /// <summary>FFI-Helfer: baut die Eingabe aus dem rohen Arbeitsstand (§5.2).</summary>
    public static PosChoiceView ViewOf(
        JsonNode? workspace,
        string? formFactor,
        string id,
        IReadOnlyDictionary<string, IReadOnlyCollection<string>>? claim,
        string? zoneRender,
        bool? fitsSplit = null,
        bool? fitsSegments = null,
        bool? fitsPinned = null) => View(new PosChoiceViewInput(id)
    {
        Look = RawLook(workspace, formFactor, id),
        Supports = claim?.GetValueOrDefault(id) ?? [],
        ZoneRender = zoneRender,
        FitsSplit = fitsSplit,
        FitsSegments = fitsSegments,
        FitsPinned = fitsPinned,
    });

    // === Fußpolster: Ist Split baubar? ======================================

    /// <summary>
    /// Reine Ist-Zahlen-Regel des Fußpolsters: bei Touch paßt Split genau dann,
    /// wenn <c>w ≥ max(9, l) + 9</c> und die Höhe mindestens 9 mm beträgt,
    /// sonst wenn <c>w ≥ l</c>. Ungültige Maße halten Split draußen.
    /// </summary>
    public static bool SplitFits(double widthMm, double heightMm, double labelMm, bool touch)
    {
        // NaN, infinite or negative measures never fit.
        if (!new[] { widthMm, heightMm, labelMm }.All(x => double.IsFinite(x) && x >= 0))
        {
            return false;
        }

        var topOffset = touch ? MinTargetMm : 0;
        var bottomOffset = Math.Max(topOffset, labelMm);
        // Height only matters with touch. For example, touch with a 12 mm label needs a width of
        // max(9, 12) + 9 = 21 mm, and a 5 mm label needs 18 mm. Without touch both offsets are 0,
        // so the width only has to reach the label.
        return touch && heightMm < MinTargetMm ? false : widthMm >= bottomOffset + topOffset;
    }

    /// <summary>
    /// Dieselbe Regel in DIP: die kleinste Zielgröße kommt aus dem Look-Eingang.
    /// </summary>
    public static bool SplitFits(double widthDip, double heightDip, double labelDip, PosLookInput input)
    {
        if (!new[] { widthDip, heightDip, labelDip }.All(x => double.IsFinite(x) && x >= 0))
        {
            return false;
        }

        var floor = input.Floor(false);
        if (input.Touch && heightDip < floor)
        {
            return false;
        }

        // Here the floor counts on both sides of the width check even without touch. For example,
        // a floor of 48 and a label of 30 need a width of 96.
        return widthDip >= Math.Max(floor, labelDip) + floor;
    }

    /// <summary>
    /// Kleinste Zielgröße in DIP für Pfeile, aus dem Look-Eingang.
    /// </summary>
    public static double ArrowMinDip(PosLookInput input) => input.Floor(false);

    // === Auswahl: Frischer Wechsel ==========================================

    /// <summary>
    /// Reine Regel der Auswahl: ein anderer Wert wird übernommen, derselbe
    /// Wert ändert nichts.
    /// </summary>
    public static PosChoiceSelect Select(string current, string next) =>
        current != next ? PosChoiceSelect.Apply : PosChoiceSelect.Noop;

    /// <summary>Ein Wert weicht nur dann vom Basiswert ab, wenn beide gesetzt und verschieden sind.</summary>
    public static bool IsNonBase(string? value, string? @base) =>
        value is not null && @base is not null && value != @base;

    // === Quittungs-Schaltknopf: Fassungszustände ============================

    /// <summary>Tipp auf den Schaltknopf: entschärfen, letzte Wahl scharfstellen oder Liste öffnen (preset.contract.md §5).</summary>
    public static (PosChoicePresetState State, PosChoicePresetAction Action) PresetPrimary(PosChoicePresetState s)
    {
        // An armed preset is disarmed first, and Last is kept. With nothing armed and no Last, the
        // list opens and the state stays unchanged.
        if (s.Armed is not null)
        {
            return (s with { Armed = null }, PosChoicePresetAction.Disarmed);
        }

        return s.Last is null
            ? (s, PosChoicePresetAction.OpenList)
            : (s with { Armed = s.Last }, PosChoicePresetAction.Armed);
    }

    /// <summary>Tipp auf einen Listeneintrag merkt ihn als letzte Wahl und stellt ihn scharf (preset.contract.md §5).</summary>
    public static (PosChoicePresetState State, PosChoicePresetAction Action) PresetPick(string id) =>
        (new PosChoicePresetState(id, id), PosChoicePresetAction.Armed);

    /// <summary>Scharfgestellte Wahl verbrauchen (preset.contract.md §5).</summary>
    public static PosChoicePresetState PresetConsume(PosChoicePresetState s) => s with { Armed = null };

    /// <summary>Erlaubte Merkwerte (§6).</summary>
    public static readonly string[] RememberValues = ["shift", "off"];
}
