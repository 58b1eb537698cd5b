/*
 * Holds one menu category's summary, including optional name translations and its dishes.
 */
namespace Garvora.Business.Menu;

using System.Text.Json.Nodes;

public sealed record CategorySummary(string Id, string Name,
    IReadOnlyDictionary<string, string>? NameTranslations, int SortOrder = 0,
    string Status = "active", string? ParentId = null,
    IReadOnlyList<DishSummary>? Items = null, int ImageCount = 0, long? ImageVersion = null)
{
    /// <summary>
    /// A null Items argument becomes an empty list, so readers never see null.
    /// </summary>
    public IReadOnlyList<DishSummary> Items { get; init; } = Items ?? [];
}
