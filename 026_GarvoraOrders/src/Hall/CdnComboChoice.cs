using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

/// <summary>One item a combo slot may hold, with its surcharge over the combo price.</summary>
public sealed record CdnComboChoice : WireModel
{
    public string? ItemId { get; set; }
    public double? PriceDelta { get; set; }
}

/// <summary>A fixed item a combo always includes; its fields stay in <see cref="WireModel.UnknownFields"/>.</summary>
public sealed record CdnComboInclude : WireModel;

/// <summary>One specification row of a CDN menu item; its fields stay in <see cref="WireModel.UnknownFields"/>.</summary>
public sealed record CdnSpec : WireModel;
