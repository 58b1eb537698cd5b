/*
 * Wire model for a location's menu: location id, language, item categories, plus items belonging
 * to no category.
 */
using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

/// <summary>Меню точки из CDN. Python <c>LocationMenu</c>.</summary>
public sealed record CdnMenu : WireModel
{
    public string? LocationId { get; set; }
    public string? Language { get; set; }
    public List<CdnCategory> Categories { get; set; } = [];
    public List<CdnMenuItem> Uncategorized { get; set; } = [];
}
