using System.Collections.Generic;

namespace Garvora.Core.Models;

/// <summary>
/// Server-authored translations of the grid's display attributes
/// (<c>items[].name</c>, <c>options[].name</c>) for one cache read.
/// The item/option translation maps are language-keyed overlays
/// <c>sourceId -&gt; lang -&gt; text</c>. Each part is independently
/// optional, so a caller that never enriches yields empty maps and the
/// grid renders the source <c>name</c> unchanged.
/// </summary>
public sealed record MenuNames(
    IReadOnlyDictionary<string, string> Items,
    IReadOnlyDictionary<string, string> Options)
{
    /// <summary>
    /// One shared empty instance backs both translation maps, so records built without them never
    /// hold null and need no per-instance allocation.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> NoTranslations =
        new Dictionary<string, IReadOnlyDictionary<string, string>>();

    /// <summary>No product/option translations requested or available.</summary>
    public static MenuNames Empty { get; } = new(
        new Dictionary<string, string>(),
        new Dictionary<string, string>());

    /// <summary>
    /// Keyed by source id, then by language tag, to the translated text; an empty map means the
    /// grid shows the source name.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ItemTranslations { get; init; } = NoTranslations;
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> OptionTranslations { get; init; } = NoTranslations;
}
