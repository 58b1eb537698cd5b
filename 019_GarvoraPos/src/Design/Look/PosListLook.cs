using System.Collections.Generic;
using System.Linq;

namespace Garvora.Pos.Design.Look;

/// <summary>
/// One column of the per-list design as it draws.
/// </summary>
public sealed record PosListColumn(string Id, bool Required, bool Pii, bool Sample);

/// <summary>
/// The per-list design a screen resolved from its look, render-ready.
/// </summary>
public sealed record PosListLook(
    string ListId,
    string View,
    IReadOnlyList<PosListColumn> Columns,
    string Sort,
    string Density,
    double RowHeight,
    bool Today)
{
    /// <summary>The fields the design shows, in order.</summary>
    public IEnumerable<string> FieldIds => Columns.Select(c => c.Id);

    /// <summary>Whether the design shows a given field.</summary>
    public bool Shows(string field) => Columns.Any(c => c.Id == field);
}
