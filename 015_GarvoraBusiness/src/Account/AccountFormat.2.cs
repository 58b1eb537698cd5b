using System.Globalization;
using Garvora.Business.Common;

namespace Garvora.Business.Account;

/// <summary>Что плашка тарифа предлагает сделать.</summary>
public enum PlanAction
{
    /// <summary>Нет действия: бесплатный тариф.</summary>
    None,
    /// <summary>Текущий тариф.</summary>
    Current,
    /// <summary>Оформить подписку.</summary>
    Subscribe,
}

/// <summary>Чистое форматирование для раздела «Учётная запись» — текст собирается вызывателем.</summary>
public static class AccountFormat
{
    /// <summary>1.5 → "1.5"; 2.0 → "2".</summary>
    public static string TrimNum(double v) => v % 1 == 0 ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Название действующего тарифа: у известного — его название, у неизвестного — сам id, у пустого — подпись бесплатного.</summary>
    public static string PlanName(string currentPlan, string freeLabel) =>
        Tariffs.ById(currentPlan)?.Name ?? (string.IsNullOrEmpty(currentPlan) ? freeLabel : currentPlan);

    /// <summary>Цена плашки за месяц; бесплатная — подпись вызывателя.</summary>
    public static string PlanPrice(Tariff plan, string freeLabel, string perMonth) =>
        plan.PriceMonthly != 0 ? "$" + TrimNum(plan.PriceMonthly) + perMonth : freeLabel;

    /// <summary>Действие плашки относительно текущего тарифа.</summary>
    public static PlanAction ActionFor(Tariff plan, string currentPlan) =>
        currentPlan == plan.Id ? PlanAction.Current : plan.PriceMonthly > 0 ? PlanAction.Subscribe : PlanAction.None;

    /// <summary>Строки баланса — по строке на каждую валюту; без балансов — ноль в валюте по умолчанию.</summary>
    public static IReadOnlyList<string> BalanceLines(AccountInfo? a) =>
        a is { Balances.Count: > 0 } ? [.. a.Balances.Select(b => TrimNum(b.Value) + " " + b.Key)] : ["0 " + a?.DefaultCurrency];
}
