namespace Garvora.Tsd.Purchase;

/// <summary>
/// Auto and Channel are carried as given; nothing in this record checks them.
/// </summary>
public sealed record PoSupplier(string? Id, string Name, string Channel, bool Auto);

/// <summary>Строка заказа: позиция, ед. и ожидаемое количество.</summary>
public sealed record PoLine(string ProductId, string Name, string? Unit, double Qty);
