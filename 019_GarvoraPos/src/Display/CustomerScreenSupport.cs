using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Display;

/// <summary>Was eine Software zum Kundenbildschirm kann.
///
/// Festgelegt sind nur die Blöcke mit ihrer Zuordnung. Dazwischen liegen
/// Orte, in die eine Software einen Block legen darf.
/// Die Reihenfolge, in der mehrere an einem Ort stehen, verwaltet die Software.</summary>
public sealed record CustomerScreenSupport(
    string Platform,
    bool Reads,
    IReadOnlyDictionary<string, string> Blocks,     // Block-Id → geordnete Orte
    IReadOnlyList<string> Sides,
    IReadOnlyList<string> IdleModes,
    /// <summary>Gestaltungs-Schema für die Anzeige. <c>full</c> ist das vollständige
    /// Browser-Schema; Geräte-Engines bilden fehlende Rollen auf Rollen ab, für die
    /// sie Farben haben (android/windows), listen es aber nicht als Option.</summary>
    string Theme,
    bool ItemImages = false,  // Software liefert Artikelbilder (ticket.item.image)
    bool TextSize = false,    // Software kennt die Textgröße (Block gui.font)
    bool HeaderLogo = false)  // Software kann Markenlogo im Block Kopf zeigen (payment)
{
    /// <summary>
    /// Missing or mistyped fields fall back to defaults: platform "", sides ["full"], no idle
    /// modes, theme "none" and all flags false.
    /// </summary>
    public static CustomerScreenSupport Parse(JsonObject o)
    {
        // If "options" is absent or not an object, every option lookup below yields null and takes
        // its default.
        var opts = o["options"] as JsonObject;
        // Block ids are case-sensitive. An entry whose value Str does not accept is skipped.
        var blocks = new Dictionary<string, string>(StringComparer.Ordinal);
        if (o["blocks"] is JsonObject bs)
            foreach (var (id, p) in bs)
                if (CustomerScreenRules.Str(p) is { } slot)
                    blocks[id] = slot;
        return new CustomerScreenSupport(
            CustomerScreenRules.Str(o["platform"]) ?? "",
            IsTrue(o["reads"]),
            blocks,
            StrList(opts?["layout.side"]) ?? ["full"],
            StrList(opts?["idle.mode"]) ?? [],
            CustomerScreenRules.Str(opts?["theme"]) ?? "none",
            IsTrue(opts?["items.images"]),
            IsTrue(opts?["text.size"]),
            IsTrue(opts?["header.logo"]));
    }

    /// <summary>
    /// Only a JSON true counts. The string "true", 1 or null all give false.
    /// </summary>
    internal static bool IsTrue(JsonNode n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// A non-array gives null, so the caller's default applies. An empty array gives an empty list
    /// instead, so "layout.side": [] yields no sides rather than ["full"]. Elements that Str
    /// rejects are dropped.
    /// </summary>
    private static IReadOnlyList<string> StrList(JsonNode n) =>
        n is not JsonArray a ? null : [.. a.Select(CustomerScreenRules.Str).Where(s => s != null).Select(s => s!)];

    /// <summary>Alle Blöcke, jeder am kanonischen Ort. Für Software, die die
    /// Reihenfolge in Blöcken lässt, und für die lokale Vorschau.</summary>
    private static Dictionary<string, string> AllFull(params string[] except) =>
        CustomerScreenCatalog.Blocks.Where(b => !except.Contains(b.Id)).ToDictionary(b => b.Id, _ => "full", StringComparer.Ordinal);

    /// <summary>Die kanonische, von Hand gelegte Bildschirm-Schablone: alle
    /// Blöcke am kanonischen Ort, jeder auf seine Fläche verteilt, Bild und
    /// Video im Ruhebild. Die PC-Pos-Kassen (Windows, Linux) liegen beide so;
    /// abweichend nur, was die Software anders kann (Kasse ohne Bezahl-QR).
    /// Das ist ein Vorlagen-Satz — wer Blöcke an anderer Stelle wünscht, ändert
    /// sie im Software-Menü, der Register-Eintrag zählt.</summary>
    public static CustomerScreenSupport PcPos(string platform, bool payQr = false, bool video = false) => new(
        platform, true,
        payQr ? AllFull() : AllFull("payQr"),
        CustomerScreenCatalog.Sides, video ? ["logo", "text", "images", "video"] : ["logo", "text", "images"],
        Theme: "full", ItemImages: true, TextSize: true, HeaderLogo: true);

    /// <summary>Die lokale Vorschau im Browser kann alles.</summary>
    public static CustomerScreenSupport Full { get; } = new("web-preview", true,
        AllFull(), CustomerScreenCatalog.Sides, CustomerScreenCatalog.IdleModes,
        Theme: "full", ItemImages: true, TextSize: true, HeaderLogo: true);

    /// <summary>PC-Pos Windows: alle Blöcke samt Bezahl-QR, alle Flächen,
    /// Ruhebild mit Logo, Text, Bildern und Video.</summary>
    public static CustomerScreenSupport WindowsPos { get; } = PcPos("windows-pos", payQr: true, video: true);

    /// <summary>PC-Pos Linux: dasselbe Vorlagen-Set wie Windows.</summary>
    public static CustomerScreenSupport LinuxPos { get; } = PcPos("linux-pos", payQr: true, video: true);
}
