/*
 * Holds one menu category as a wire model, with its menu items nested inside it.
 */
using System.Collections.Generic;

namespace Garvora.Orders.Hall;

public sealed record CdnCategory: global::Garvora.Core.Json.WireModel {
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Status { get; set; }
    public string? ParentId { get; set; }
    public double SortOrder { get; set; }
    /// <summary>
    /// Non-nullable and initialized to an empty list, unlike the nullable lists on CdnMenuItem.
    /// </summary>
    public List<global::Garvora.Orders.Hall.CdnMenuItem> Items { get; set; } = new List<global::Garvora.Orders.Hall.CdnMenuItem>();
}
