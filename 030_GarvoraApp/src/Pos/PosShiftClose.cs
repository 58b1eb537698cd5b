using System.Globalization;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.ShiftClose;

namespace Garvora.App.Pos;

/// <summary>
/// The shift's close as the till makes it: the loose ends it still counts (<see cref="CloseChecklist"/>: open bills,
/// slips that did not print, sales without a fiscal receipt), the counted cash against the expected cash of the X
/// report with the location's tolerance (<see cref="CloseChecklist.ConfirmDiff"/>: a larger difference is closed only
/// once confirmed), and the close with the count (<see cref="CashCount"/>, <see cref="CloseExtras"/>).
/// </summary>
internal sealed class PosShiftClose(PosOrderController controller, TakingLocationSettings settings, Func<int> failedPrints,
    Func<int> fiscalDebts)
{
    public CloseChecklistTexts Texts { get; } = CloseChecklistTexts.ForLocale("en");

    /// <summary>What is still open at the location, one line a kind.</summary>
    public IReadOnlyList<string> Checklist(string locationId) => [.. CloseChecklist.Items(new CloseChecklistInput(
        OpenBills: controller.OpenBills(locationId).Count, FailedWrites: failedPrints(), FiscalDebts: fiscalDebts()))
        .Select(i => CloseChecklist.Label(i, Texts))];

    /// <summary>The prompt for a counted cash that differs from the expected by more than the location's tolerance;
    /// null when the close needs no confirmation.</summary>
    public async Task<string?> DiffAsync(string locationId, double counted, CancellationToken ct = default)
    {
        var tolerance = settings.CountToleranceOf(locationId);
        var blind = settings.BlindShiftCloseOf(locationId);
        if (tolerance is null || blind) return null;
        var expected = (await controller.XReportAsync(locationId, ct)).Report.ExpectedCash;
        if (!CloseChecklist.ConfirmDiff(counted, expected, tolerance, blind)) return null;
        string M(double v) => v.ToString("0.00", CultureInfo.CurrentCulture);
        return CloseChecklistTexts.Fill(Texts.DiffBody, ("counted", M(counted)), ("expected", M(expected)),
            ("kind", counted < expected ? "Short" : "Over"), ("diff", M(Math.Abs(counted - expected))), ("tolerance", M(tolerance.Value)));
    }

    /// <summary>Closes the shift with the counted cash as its count, under the location's count policy when it has one;
    /// a close the policy refuses (<see cref="CloseCountRefusedException"/>: a recount, then a reason) is made again with
    /// the recount, or with the chosen reason as its <paramref name="note"/>.</summary>
    public Task<CashShiftRecord?> CloseAsync(CashShiftRecord shift, double counted, string currency, string? note = null,
        CancellationToken ct = default) =>
        controller.CloseShiftAsync(shift.LocationId, shift.Id, counted, note, ct, new CloseExtras(
            new CashCount { Currency = currency, Rest = counted, Total = counted },
            CountPolicy: settings.CountToleranceOf(shift.LocationId) is not null));
}
