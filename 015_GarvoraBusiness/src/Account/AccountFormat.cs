namespace Garvora.Business.Account;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Deterministic formatting helpers for the account page, exposed as `public static` so they can be
/// unit-tested directly.
/// </summary>
public static class AccountFormat
{
    /// <summary>Integers without a decimal point, fractions up to two digits — "123" rather than "123.00".</summary>
    public static string TrimNum(double v) =>
        v % 1 == 0 ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>No current tariff behaves as free — showing "Free" looks better than an empty slot. A tariff code we don't know of is shown as-is rather than a lie.</summary>
    public static string PlanName(string? currentPlan, string freeLabel) =>
        Tariffs.ById(currentPlan)?.Name ?? (string.IsNullOrEmpty(currentPlan) ? freeLabel : currentPlan);

    /// <summary>
    /// A zero price shows the free label. Otherwise the price goes through TrimNum, so 10 gives
    /// "$10", 9.5 gives "$9.5", and 9.999 rounds to "$10".
    /// </summary>
    public static string PlanPrice(Tariff plan, string freeLabel, string perMonth) =>
        plan.PriceMonthly == 0 ? freeLabel : "$" + TrimNum(plan.PriceMonthly) + perMonth;

    /// <summary>
    /// Current is checked first, so a paid plan the account already has shows Current, not
    /// Subscribe. A free plan that isn't current gets None.
    /// </summary>
    public static PlanAction ActionFor(Tariff plan, string? currentPlan) =>
        currentPlan == plan.Id  ? PlanAction.Current :
        plan.PriceMonthly > 0   ? PlanAction.Subscribe :
                                  PlanAction.None;

    /// <summary>
    /// Every currency the balance has — "0 " plus the default currency if it has none, so the row
    /// doesn't look empty. No currency symbols: the code we were given is shown as is.
    /// </summary>
    public static IReadOnlyList<string> BalanceLines(AccountInfo? a) =>
        a is { Balances.Count: > 0 }
            ? a.Balances.Select(b => TrimNum(b.Value) + " " + b.Key).ToList()
            : new List<string> { "0 " + a?.DefaultCurrency };
}
