using Ord = Garvora.Orders.Logic;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Код и номер счёта для печати — через общую библиотеку заказов.
/// </summary>
public static class PosBillQr
{
    /// <summary>Содержимое QR-кода счёта для заказа.</summary>
    public static string? Payload(string orderId) => Ord.BillScanCode.Encode(orderId);

    /// <summary>Подпись номера счёта по номеру и id заказа.</summary>
    public static string Number(int? orderNumber, string orderId) => Ord.BillScanCode.Label(orderNumber, orderId);
}
