using System.Collections.Generic;

namespace Garvora.Pos.Catalog;

/// <summary>One row of this app's slice of the manifest: the id it knows it by, the
/// zone it fills, and its own English words — the row fallback, and the English
/// column every other translation is made from.</summary>
public sealed record PosScreenRow(string Id, string Zone, IReadOnlyList<string> Defaults);
