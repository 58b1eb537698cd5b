using Garvora.Orders.Bill;
using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

/// <summary>
/// Деньги офлайн-продажи: счёт, суммы, тендер и метод оплаты.
/// </summary>
/// <param name="Quote">Уже рассчитанный счёт.</param>
/// <param name="Tender">Тендер продажи.</param>
/// <param name="Method">Подпись метода для логов, печати чека и последующего счёта.</param>
/// <param name="Received">Полученная сумма метода или null, когда она не нужна.</param>
/// <param name="Change">Сдача метода или null, когда она не нужна.</param>
internal sealed record OfflineSaleMoney(PayQuote Quote, double Donation, double Total,
    StoredValueTender Tender, string Method, double? Received, double? Change);
