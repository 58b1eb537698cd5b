/*
 * Records one cash movement of the open shift (pay in, pay out or drop) and prints its slip. It
 * listens to the open shift and the busy flag so the Record button follows both; with no open
 * shift only a notice is drawn. A pay out may carry a supplier picked from a search. RecordAsync
 * checks the amount, marks the shift busy around the controller call, and stores the returned
 * shift. It then prints the last movement's slip, posts the supplier's payment claim when there is
 * one, and clears the form.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Money;

namespace Garvora.App.Pos;

/// <summary>
/// A cash movement of the open shift (pay in, pay out, drop) through <see cref="Garvora.Pos.Controller.PosOrderController.AddShiftMovementAsync"/>
/// (the shift journal when there is one): the amount and reason; a pay out may name a supplier found through
/// <see cref="SupplierPayablesClient"/>, whose payment claim is posted once the movement is recorded; the movement's slip
/// (<see cref="CashSlips.Movement"/>) is printed.
/// </summary>
internal sealed class PosCashSheet : PosPage
{
    private readonly CashMovementType _type;
    private readonly TextBox _amount = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly TextBox _reason = new() { MinWidth = 200, Margin = new Thickness(4) };
    private readonly TextBox _supplierQuery = new() { MinWidth = 160, Margin = new Thickness(4) };
    /// <summary>
    /// Search results and the picked supplier; both are emptied after every recorded movement.
    /// </summary>
    private IReadOnlyList<SupplierCard> _found = [];
    private SupplierCard? _supplier;
    private string? _result;

    public PosCashSheet(PosMode till, CashMovementType type) : base(till)
    {
        _type = type;
        Listen(till.OpenShift);
        Listen(till.ShiftBusy);
        Draw();
    }

    protected override UIElement Render()
    {
        var title = _type switch { CashMovementType.PayIn => "Pay in", CashMovementType.PayOut => "Pay out", _ => "Cash drop" };
        var page = PosViews.Column(PosViews.Text(title));
        if (Till.OpenShift.Value is not { } shift)
        {
            page.Children.Add(PosViews.Text("No shift is open."));
            return page;
        }
        page.Children.Add(PosViews.Row([PosViews.Text("Amount"), _amount]));
        // A drop shows no reason box, so its reason stays blank and is sent as null.
        if (_type != CashMovementType.Drop) page.Children.Add(PosViews.Row([PosViews.Text("Reason"), _reason]));
        if (_type == CashMovementType.PayOut)
        {
            page.Children.Add(PosViews.Row([PosViews.Text("Supplier"), _supplierQuery, PosViews.Button("Find", async () =>
            {
                _found = await Till.Suppliers.SearchAsync(shift.LocationId, _supplierQuery.Text);
                Draw();
            }, Till)]));
            page.Children.Add(PosViews.Row(_found.Select(s => (UIElement)PosViews.Button((s == _supplier ? "✓ " : "") + s.Name, () =>
            {
                // Tapping the picked supplier again unpicks it.
                _supplier = s == _supplier ? null : s;
                Draw();
            }))));
        }
        // Disabled while a movement is in flight, so a second tap can't start another record
        // meanwhile.
        page.Children.Add(PosViews.Button("Record", () => RecordAsync(shift), Till, !Till.ShiftBusy.Value));
        if (_result is { } r) page.Children.Add(PosViews.Text(r));
        return page;
    }

    private async Task RecordAsync(CashShiftRecord shift)
    {
        // Parsed in the current culture; text that fails to parse counts as 0 and is refused
        // below, e.g. "12,50" on a comma-decimal culture gives 12.5.
        var amount = double.TryParse(_amount.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v) ? v : 0;
        if (amount <= 0)
        {
            _result = "Enter an amount above zero.";
            Draw();
            return;
        }
        var reason = _reason.Text.Trim() is { Length: > 0 } text ? text : null;
        var payout = _supplier is { } s ? new SupplierPayout(s.Name, SupplierId: s.Id) : null;
        CashShiftRecord moved;
        // Set before the call and reset in finally so a failed call still frees the shift; the
        // exception then propagates and the form keeps its input.
        Till.ShiftBusy.Value = true;
        try
        {
            // A fresh GUID per tap identifies this movement to the controller.
            moved = await Till.Controller.AddShiftMovementAsync(shift.LocationId, shift.Id, _type, amount, reason,
                Guid.NewGuid().ToString(), CancellationToken.None, payout);
        }
        finally { Till.ShiftBusy.Value = false; }
        // Replacing the open shift redraws every page listening to it.
        Till.OpenShift.Value = moved;
        _result = $"{amount:0.00} recorded.";
        // The newest movement is taken as the one just recorded; with none, neither slip nor
        // payment follows.
        if (moved.Movements.LastOrDefault() is { } last)
        {
            // The supplier details are laid onto that movement for both the slip and the payment
            // claim.
            var m = payout?.ApplyTo(last) ?? last;
            // The movement's slip, signed by who gave and who got the cash.
            _result += " " + await Till.PrintSlipAsync(CashSlips.Movement(Till.TillLocation?.DisplayName ?? "", m, Till.MovementLabels,
                Till.TillLocation?.Currency ?? "", m.By?.Name ?? Till.Me.Name, m.At, ap: Till.PrintDoc(CashSlips.MovementPrintDoc(m.Type))),
                "mv_" + m.Id, CashSlips.MovementPrintDoc(m.Type));
            // The supplier's payment claim rides on the movement just recorded.
            if (SupplierPayables.PaymentFor(m, reason) is { } payment)
                _result += " Supplier payment: " + await Till.Suppliers.PostPaymentAsync(shift.LocationId, payment);
        }
        _amount.Text = "";
        _reason.Text = "";
        _supplier = null;
        _found = [];
        Draw();
    }
}
