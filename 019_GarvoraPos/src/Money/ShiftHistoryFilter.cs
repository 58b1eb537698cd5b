namespace Garvora.Pos.Money;

/// <summary>One cashier who has closed at least one shift at this location.</summary>
public sealed record ShiftHistoryCashier(string Sub, string Name);

/// <summary>The current Z-report history filter: a period and an optional cashier.</summary>
public sealed record ShiftHistoryFilter(ShiftHistoryPeriod Period = ShiftHistoryPeriod.Recent, string CashierSub = "")
{
    /// <summary>Whether the history has left its unfiltered recent-shifts view.</summary>
    public bool Active => Period != ShiftHistoryPeriod.Recent || !string.IsNullOrWhiteSpace(CashierSub);
}
