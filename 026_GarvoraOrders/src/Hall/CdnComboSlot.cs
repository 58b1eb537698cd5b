/*
 * Describes one combo slot with its choices and default item; every member is nullable with no
 * default, so absent values stay null.
 */
using System.Collections.Generic;

namespace Garvora.Orders.Hall;

public sealed record CdnComboSlot: global::Garvora.Core.Json.WireModel {
    public string? Id { get; set; }
    public string? Name { get; set; }
    public bool? Required { get; set; }
    public string? DefaultItemId { get; set; }
    public List<global::Garvora.Orders.Hall.CdnComboChoice>? Choices { get; set; }
}
