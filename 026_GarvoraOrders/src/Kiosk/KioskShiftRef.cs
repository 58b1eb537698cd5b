namespace Garvora.Orders.Kiosk;

/// <summary>
/// Kiosk-scoped reference to a shift, persisted with kiosk orders.
/// </summary>
public sealed record KioskShiftRef(
	string Id,
	int? Number = null,
	string? CashierName = null,
	string? RegisterId = null,
	string? RegisterName = null,
	string? OpenedAt = null,
	string? Source = null,
	string? Scope = null);
