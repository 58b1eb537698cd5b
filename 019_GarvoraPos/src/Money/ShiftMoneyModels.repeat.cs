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

