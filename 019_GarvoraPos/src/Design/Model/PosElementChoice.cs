using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// A chooser element's PINNED-button contract (PIN-BUTTONS): the RULE for whether it
/// holds an ASSIGNABLE pinned button and, when selection is possible, which styles are
/// allowed and how the FIRST tap on the sheet reads (select-only vs select-then-repeat).
/// One record per rule — never one field per element or popup variant. Read through:
///   - PosDesignCatalog.Choice(id) — one element's contract; None = not a chooser.
///   - PosDesignCatalog.ChoiceElementIds — the chooser-capable ids (settings icon list).
///   - PosDesignCatalog.CustomButtonIcon(kind) — SHARED colored-icon slug table.
public sealed record PosElementChoice(string Selection, System.Collections.Generic.IReadOnlyList<string> Styles, string Primary, bool CurrentLabelRequired, string Memory, string Legacy, string? AutoTable = null)
{
    /// All known pinned-button popup styles (the PIN-BUTTONS A/B/C set).
    public static readonly string[] AllStyles = ["segments", "split", "sheet", "button", "pinned"];

    /// Parse the definition's optional "choice" object; null when absent or invalid.
    /// Unknown STYLE names are dropped (catalog cardinality), at an empty list
    /// the element offers no pinned button at all.
    public static PosElementChoice? Parse(JsonNode? raw)
    {
        // Anything other than a JSON object means the element is not a chooser.
        if (raw is not JsonObject o) return null;
        // Only "preset" and "single" count as a selection mode. A missing or unknown value makes
        // the element a non-chooser.
        var sel = PosDesignJson.Str(o["selection"]) is "preset" or "single" ? PosDesignJson.Str(o["selection"]) : null;
        if (sel == null) return null;
        var styles = o["styles"] is JsonArray sa
            ? PosDesignJson.Strings(sa).Where(s => AllStyles.Contains(s)).ToList()
            : new System.Collections.Generic.List<string>();
        if (styles.Count == 0) return null; // no usable popup style: not selectable
        // A missing or unrecognised memory value falls back to "none", so nothing is remembered.
        var memory = PosDesignJson.Str(o["memory"]) is "shift" or "device"
            ? PosDesignJson.Str(o["memory"]) : "none";
        // Primary is "repeat" only for an exact match and otherwise "select". AutoTable is kept
        // only for "single" selection with a non-empty value.
        return new PosElementChoice(
            Selection: sel,
            Styles: styles,
            Primary: PosDesignJson.Str(o["primary"]) == "repeat" ? "repeat" : "select",
            CurrentLabelRequired: PosDesignJson.Str(o["currentLabel"]) == "required",
            Memory: memory,
            Legacy: PosDesignJson.Str(o["legacy"]),
            AutoTable: sel == "single" ? PosDesignJson.Str(o["autoTable"]) is { Length: > 0 } at ? at : null : null);
    }
}
