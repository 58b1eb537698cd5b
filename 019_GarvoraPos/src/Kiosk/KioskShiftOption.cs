using Garvora.Orders.Kiosk;

namespace Garvora.Pos.Kiosk;

/// <summary>
/// Вариант смены киоска: ссылка на смену и идентификатор кассира.
/// </summary>
public sealed record KioskShiftOption(KioskShiftRef Ref, string? CashierSub);
