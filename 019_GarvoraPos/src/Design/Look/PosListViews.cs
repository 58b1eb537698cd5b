using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Look;

/// <summary>View resolution + look metrics for the declared lists. The PURE half only resolves a design onto its
/// catalogue and computes a row height off the existing registry metrics.</summary>
public static class PosListViews
{
    /// <summary>The supported field set per list id, used when a caller passes none. Empty by default, keyed
    /// ordinally.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyCollection<string>> Declared { get; } =
        new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal);

    /// <summary>One list's resolution, ready for a live region: the resolved view, its columns (each flagged
    /// catalogue-Pii and — design-mode only — Pii-VISIBLE), the resolved sort, the row Density (name + row
    /// height) and whether the design's resolution equals the list's undesigned default. Null for an undeclared
    /// id.</summary>
    public static PosListLook? Of(
        PosScreenDesign? d,
        string listId,
        string platform,
        PosLookInput input,
        // Only a design-mode caller marks Pii columns as visible; the default keeps them hidden.
        bool designMode = false,
        IReadOnlyCollection<string>? supported = null)
    {
        // An undeclared list id yields null before any design is read.
        var list = PosScreenLists.List(listId);
        if (list is null) return null;
        // Falls back to the declared field set for this id; it stays null when none is declared
        // either.
        supported ??= Declared.GetValueOrDefault(listId);

        // The design's list node is sanitized before it is indexed, and a null design resolves as
        // undesigned.
        var resolved = PosScreenLists.Resolve(
            listId,
            d is null ? null : PosScreenLists.SanitizeViews(d.Design["lists"])[listId] as JsonObject,
            platform, supported);

        // Columns keep the resolved field order. Every resolved id must exist in the list's
        // catalogue, or First throws.
        var byId = resolved.Fields.Select(id => list.Fields.First(f => f.Id == id)).ToList();
        // A Pii column is flagged visible only in design mode; otherwise it carries the catalogue
        // flag alone.
        var columns = byId.Select(f => new PosListColumn(f.Id, f.Required, f.Pii, designMode && f.Pii)).ToList();
        // The baseline is resolved with no design and no supported set: the list's undesigned
        // default.
        var unresolved = PosScreenLists.Resolve(listId, null, platform, null);
        // Settled needs all four to match. Fields compare in order, so reordering the same columns
        // counts as designed.
        var settled = resolved.View == unresolved.View
                      && resolved.Sort == unresolved.Sort
                      && resolved.Density == unresolved.Density
                      && resolved.Fields.SequenceEqual(unresolved.Fields);
        return new PosListLook(listId, resolved.View, columns, resolved.Sort, resolved.Density,
            RowHeight(resolved.Density, input), settled);
    }
    /// <summary>The declared lists of a window as looks — what a runtime shell asks for without knowing the lists'
    /// ids, strictly the ids <see cref="PosScreenLists.Lists"/> declares.</summary>
    public static IReadOnlyList<PosListLook> OfWindow(PosScreenDesign? d, string window, string platform, PosLookInput input,
        bool designMode = false) =>
        PosScreenLists.Lists.Where(l => l.Window == window)
            .Select(l => Of(d, l.Id, platform, input, designMode)).OfType<PosListLook>().ToList();

    /// <summary>The row height a density buys — off the registry's own control heights, so a dense list row and a
    /// budget pad key can never drift apart.</summary>
    public static double RowHeight(string density, PosLookInput input) => density switch
    {
        "compact" => PosCommandLook.Metrics(PosLookSize.Sm, false, input).Height,
        "comfortable" => PosCommandLook.Metrics(PosLookSize.Lg, false, input).Height,
        _ => PosCommandLook.Metrics(PosLookSize.Md, false, input).Height
    };
}
