namespace Garvora.Courier.Core;

/// <summary>The feed broken into its display groups. Empty groups are omitted, never greyed.</summary>
public sealed record CourierOrderSection(
    CourierSectionKind Kind,
    IReadOnlyList<CourierOrderCard> Cards);
