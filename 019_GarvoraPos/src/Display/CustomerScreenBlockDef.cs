using System.Collections.Generic;

namespace Garvora.Pos.Display;

/// <summary>
/// A customer-display block definition.
/// </summary>
public sealed record CustomerScreenBlockDef(
    string Id,
    bool Required,
    bool DefaultOn,
    bool Orderable,
    string DefaultPlace,
    IReadOnlyList<string> Phases
);
