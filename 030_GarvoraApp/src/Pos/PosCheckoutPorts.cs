using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Pos.Card;
using Garvora.Pos.Display;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Print.Bridge;

namespace Garvora.App.Pos;

/// <summary>
/// The till's side of the pay page (<see cref="ICheckoutPorts"/>): the order detail and flashes through the orders
/// monitor, an approval by a manager's PIN (<see cref="StaffPinClient"/>), the till's card terminal (the paired
/// bridge's, or this PC's) charged through <see cref="CardChargeFlow"/>, the tip after payment as a cell the pay page
/// shows, and the customer display of the same bridge (<see cref="CustomerDisplayClient"/>).
/// </summary>
internal sealed class PosCheckoutPorts(PosMode till, StaffPinClient pins) : ICheckoutPorts
{
    /// <summary>The customer display's sender: the latest ticket wins, a failed send is tried again.</summary>
    private readonly CustomerDisplayPusher _display = new(() => till.BridgeAsync().GetAwaiter().GetResult(), new CustomerDisplayClient());

    public CardChargeFlow? Card { get; set; }

    /// <summary>The last flash, shown by the pages.</summary>
    public StateCell<string?> Flashed { get; } = new(null);

    /// <summary>The paid order whose tip may still be added, or null.</summary>
    public StateCell<TipAfterTarget?> TipAfter { get; } = new(null);

    /// <summary>The manager's PIN an approval is asked with (the pay page's PIN prompt).</summary>
    public Func<string, Task<string?>> AskPin { get; set; } = _ => Task.FromResult<string?>(null);

    private readonly PosDetailOpener _detail = new(() => till.Monitor);

    /// <summary>The order's detail, opened once it can be read (<see cref="PosDetailOpener"/>).</summary>
    public void OpenDetail(OrderSummary order) => _detail.Open(order);
    public void CloseDetail() => _detail.Close();
    public LocationInfo Location(string locationId) => till.Monitor.Orders.Locations.First(l => l.Id == locationId);
    public void Flash(string text) => Flashed.Value = text;
    public Task RefreshOrdersAsync() => till.Monitor.RefreshAsync();
    public ReceiptAudit Audit(ReceiptApproval approval = null!) => new() { Approval = approval };

    /// <summary>A manager approves with their PIN, checked by the staff backend; a wrong or no PIN is no approval.</summary>
    public async Task<ReceiptApproval> RequestApprovalAsync(ApprovalKind kind, string detail)
    {
        var pin = await AskPin(detail);
        if (pin == AskRemote) return await RemoteApprovalAsync(kind, detail) ?? null!;
        return await PosPinApproval.OfAsync(pins, pin, kind, detail) ?? null!;
    }

    /// <summary>What the PIN prompt answers when the cashier asks a manager on another device instead.</summary>
    public const string AskRemote = "\u0001remote";

    /// <summary>A manager on another device approves (<see cref="PosRemoteApproval"/>); the wait and its end are flashed.</summary>
    private async Task<ReceiptApproval?> RemoteApprovalAsync(ApprovalKind kind, string detail)
    {
        Flash(till.RemoteApproval.Texts.WaitingTitle);
        var approval = await till.RemoteApproval.AskAsync(till.LocationId, kind, detail);
        Flash(approval is null ? till.RemoteApproval.Outcome ?? till.RemoteApproval.Texts.Cancelled
            : till.RemoteApproval.Texts.ApprovedApplying.Replace("{name}", approval.ByName ?? approval.BySub));
        return approval;
    }

    /// <summary>Unknown: the pay page asks for a PIN whenever the rules need one.</summary>
    public bool? CanApprove => null;

    public CheckoutActor Actor => new(till.Me.Sub, till.Me.Name, till.Me.Role);

    /// <summary>The debt limit of the location's settings (its profile, as the till reads it); null where none is set.</summary>
    public async Task<long?> DebtLimitMinorAsync(string locationId, CancellationToken ct)
    {
        await till.Settings.WarmAsync(locationId, ct);
        return till.Settings.DebtLimitMinorOf(locationId);
    }

    public async Task<TerminalInfo> ProbeTerminalAsync(string locationId, CancellationToken ct) =>
        await till.Terminal.StatusAsync(ct) is TerminalAvailability.Available a ? a.Info : null!;

    public bool CardBusy => Card?.Busy ?? false;

    public bool StartCardCharge(CardChargeRequest request)
    {
        if (Card is null) return false;
        _ = Card.StartAsync(request);
        return true;
    }

    public void OfferTipAfter(TipAfterTarget target) => TipAfter.Value = target;
    public void ClearTipAfter() => TipAfter.Value = null;

    /// <summary>The lines on the customer display of the paired bridge, or of this PC's when one answers.</summary>
    public void ShowOnCustomerDisplay(IReadOnlyList<string> lines) => _display.Update(lines);
}
