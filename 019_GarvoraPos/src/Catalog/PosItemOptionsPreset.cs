using System.Collections.Generic;

namespace Garvora.Pos.Catalog;

/// <summary>
/// A set of customizations — variant choice, addons, modifier choices, quantity.
/// </summary>
public sealed record PosItemOptionsPreset(
    /// <summary>The picked variants: variant name to the chosen option's name.</summary>
    IReadOnlyDictionary<string, string> Variants,
    /// <summary>The chosen addon names.</summary>
    IReadOnlyList<string> Addons,
    /// <summary>The picked modifiers: modifier group name to the chosen selectable names.</summary>
    IReadOnlyDictionary<string, IReadOnlyList<string>> Modifiers,
    /// <summary>The quantity.</summary>
    int Quantity);
