using Garvora.Cash;

namespace Garvora.Pos.Money;

/// <summary>
/// Представление смены вместе с её кассовым отчётом — для истории смен
/// (карточка «Касса и ЗНО»). <paramref name="Provisional"/> = отчёт посчитан
/// текущим кодом, а не снят в момент закрытия (старые смены без снапшота
/// или текущая открытая смена).
/// </summary>
public sealed record ShiftWithReport(
    CashShiftRecord Shift, CashReport Report, bool Provisional = false);

/// <summary>
/// Строка бумажной формы кассового слипа: подпись слева и выровненное по
/// правому краю значение. <paramref name="Bold"/> — выделить строку
/// жирным (итоги).
/// </summary>
public sealed record SlipRow(string Label, string Value, bool Bold = false);

/// <summary>
/// Локализованные подписи документа «внесение/выплата» (слип принтера
/// чеков): заголовки, типы, категории, поля. Набор значений приходит с
/// экрана из локализации, ключи-коды — из домена.
/// </summary>
public sealed record MovementSlipLabels(
    string Title, string Type, string Category,
    string Counterparty, string SupplierDoc, string DepositDoc,
    string Amount, string Comment, string Cashier, string Date,
    string SignGave, string SignGot,
    IReadOnlyDictionary<CashMovementType, string> TypeNames,
    IReadOnlyDictionary<string, string> CategoryNames);
