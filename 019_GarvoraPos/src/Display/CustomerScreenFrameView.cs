/*
 * Merges an optional customer screen config with one phase's display content and serializes the
 * result as JSON for the customer display page. The derived properties fall back to fixed defaults
 * when Config is null. ToJson either emits a minimal legacy shape or a config shape whose extra
 * keys depend on the phase and the render mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Display;

/// <summary>
/// Ein aufgelöster Frame für die Kundendisplay-Seite — die <see cref="CustomerScreenConfig"/>
/// zusammengelegt mit dem Anzeigebild einer Phase. Was die Seite daraus braucht: welches
/// Thema gilt und ob der Idle-Rahmen animiert ist, dazu gerenderter Text bzw. Bausteine.
/// Serialisiert in eine kleine JSON-Form.
/// </summary>
public sealed record CustomerScreenFrameView(
    string View, string Phase, IReadOnlyList<string> Lines,
    CustomerScreenConfig? Config = null, string? Render = null,
    IReadOnlyList<string>? Blocks = null, CustomerScreenTicket? Ticket = null,
    string Name = "", string? LogoUrl = null)
{
    public bool Legacy => View == "legacy";
    public int Rev => Config?.Rev ?? 0;
    public string Side => Config?.Side ?? "full";
    public CustomerScreenTheme Theme => Config?.Theme ?? new CustomerScreenTheme("legacy");
    public string IdleMode => Config?.Idle.Mode ?? "legacy";
    /// <summary>
    /// The video is exposed only when the idle mode is "video". Without a Config the mode is
    /// "legacy", so this is null.
    /// </summary>
    public CustomerScreenVideo? IdleVideo => IdleMode == "video" ? Config?.Idle.Video : null;
    public string TextSize => Config?.TextSize ?? "md";
    /// <summary>
    /// Legacy frames ignore TextSize and always use 1.0; otherwise the catalog maps the size name
    /// to a scale.
    /// </summary>
    public double TextScale => Legacy ? 1.0 : CustomerScreenCatalog.TextScale(TextSize);
    public bool ItemImages => Config?.ItemImages ?? false;
    public int ThanksSeconds => Config?.Thanks.Seconds ?? 5;
    public IReadOnlyList<string> VisibleBlocks => Blocks ?? Array.Empty<string>();

    public JsonObject ToJson()
    {
        // The legacy shape carries only view, phase and lines, so Config, Render, Blocks and
        // LogoUrl are dropped.
        if (Legacy)
            return new JsonObject { ["view"] = "legacy", ["phase"] = Phase, ["lines"] = Arr(Lines) };

        var theme = new JsonObject { ["mode"] = Theme.Mode, ["id"] = Theme.Id };
        // The base key is left out entirely rather than written as null.
        if (Theme.Base is not null) theme["base"] = Theme.Base;
        var o = new JsonObject
        {
            ["view"] = "config",
            ["phase"] = Phase,
            ["rev"] = Rev,
            ["side"] = Side,
            ["theme"] = theme,
            ["idleMode"] = IdleMode,
            ["itemImages"] = ItemImages,
            ["textSize"] = TextSize,
            ["logoUrl"] = LogoUrl,
        };
        if (IdleVideo is { } v) o["idleVideo"] = v.ToJson();
        // For example, phase "payment" with Render "ticket" sends blocks, as an empty array if
        // Blocks is null. Any other Render, including null, sends lines instead.
        if (Phase is "ticket" or "payment")
        {
            o["render"] = Render;
            if (Render == "ticket") o["blocks"] = Arr(VisibleBlocks);
            else o["lines"] = Arr(Lines);
        }
        // Without a Config this sends 5.
        if (Phase == "thanks") o["thanksSeconds"] = ThanksSeconds;
        return o;
    }

    /// <summary>
    /// Each string becomes one JSON string value, in input order.
    /// </summary>
    private static JsonArray Arr(IEnumerable<string> xs) =>
        new(xs.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
}
