using Garvora.App.Pos;
using Garvora.Core.Platform;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;
using Garvora.Sync;
using Garvora.Tests.Orders;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Tests.PosTill;

/// <summary>
/// The till's journals as 030's <c>PosMode</c> composes them (<see cref="PosTillJournal"/>) over the signed-in owner of <see cref="OrdersRig"/>: its
/// own <see cref="SyncRuntime"/> routing <c>rpc:</c> commands to <see cref="RpcHttpTransport"/> on the backend
/// stand-in and order signals to moto's S3, draining whenever <paramref name="network"/> says the backend is
/// reachable; the shift and receipt journals over it, and the shift ledger.
/// </summary>
internal sealed class TillJournals : IDisposable
{
    public SyncRuntime TillSync { get; }
    public ShiftJournalCommands Shifts { get; }
    public ReceiptsJournal Receipts { get; }
    public ShiftLedger Ledger { get; }

    private TillJournals(SyncRuntime sync, ShiftJournalCommands shifts, ReceiptsJournal receipts, ShiftLedger ledger) =>
        (TillSync, Shifts, Receipts, Ledger) = (sync, shifts, receipts, ledger);

    public static async Task<TillJournals> StartAsync(OrdersRig rig, string dir, string station, HttpClient http,
        INetworkSignals? network = null)
    {
        var (sync, rpc) = PosTillJournal.Compose(dir, rig.Owner.Storage, rig.Owner.Sessions, station, network, http);
        await sync.StartAsync();
        var takeResponse = (string op) => rpc.TakeResponse(op) ?? "";
        return new TillJournals(sync, new ShiftJournalCommands(new ShiftJournal(() => sync.Engine, takeResponse)),
            new ReceiptsJournal(() => sync.Engine, takeResponse), ShiftLedger.CreateDefault(dir));
    }

    public void Dispose()
    {
        TillSync.Dispose();
        Ledger.Dispose();
    }
}

/// <summary>
/// What the pay page asks the till's shell, answered as 030's <c>PosCheckoutPorts</c> answers it: an approval is a
/// manager's PIN (asked through <see cref="AskPin"/>) checked by the staff PIN client, the rights to approve are
/// unknown, and the debt limit is the location's settings as the till reads them from its profile on moto's S3.
/// </summary>
internal sealed class TillAnswers(OrdersRig rig)
{
    private readonly StaffPinClient _pins = new(MoneyApi.Of(rig.Staff));
    private readonly TakingLocationSettings _settings = new(async ct => await rig.Owner.Sessions.CurrentOwnerIdAsync(ct),
        async (key, ct) => await rig.Owner.Storage.DownloadTextAsync(rig.Brand.DataBucket, key, ct));

    /// <summary>The manager's PIN an approval is asked with (the pay page's PIN prompt); none by default.</summary>
    public Func<string, Task<string?>> AskPin { get; set; } = _ => Task.FromResult<string?>(null);

    public async Task<ReceiptApproval> RequestApprovalAsync(ApprovalKind kind, string detail) =>
        await PosPinApproval.OfAsync(_pins, await AskPin(detail), kind, detail) ?? null!;

    public bool? CanApprove => null;

    public async Task<long?> DebtLimitMinorAsync(string locationId, CancellationToken ct)
    {
        await _settings.WarmAsync(locationId, ct);
        return _settings.DebtLimitMinorOf(locationId);
    }
}
