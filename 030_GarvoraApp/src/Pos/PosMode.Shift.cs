using Garvora.Auth;
using Garvora.Orders.Bill;
using Garvora.Orders.Data;
using Garvora.Pos.ManagerAssist;
using Garvora.Pos.Money;
using Garvora.Pos.Money.GiftReceipt;
using Garvora.Pos.Money.TaxFree;
using Garvora.Pos.TimeClock;

namespace Garvora.App.Pos;

/// <summary>The clients the shift, cash, staff and receipt commands run over: each built once, over the signed-in
/// services <see cref="ComposeAsync"/> hands on.</summary>
internal sealed partial class PosMode
{
    private SupplierPayablesClient? _suppliers;
    private PosTimeClockClient? _clock;
    private ManagerAssistClient? _assist;
    private Task<TaxFreeSettings>? _taxFree;
    private readonly Dictionary<string, IReadOnlyList<Receipt>> _dayReceipts = [];

    /// <summary>The signed-in session's services (its storage and session).</summary>
    public AuthServices Auth { get; private set; } = null!;

    /// <summary>The staff backend the till's money calls go through.</summary>
    public StaffApi StaffBackend { get; private set; } = null!;

    /// <summary>Hands on what <see cref="ComposeAsync"/> built that these commands' clients go over.</summary>
    private void ComposeShift(AuthServices auth, StaffApi staff)
    {
        Auth = auth;
        StaffBackend = staff;
    }

    /// <summary>The staff backend's signed POST (<see cref="MoneyApi.Of"/>).</summary>
    public MoneyPost Post => MoneyApi.Of(StaffBackend);

    /// <summary>Suppliers of the crm and the payment claim of a supplier payout.</summary>
    public SupplierPayablesClient Suppliers => _suppliers ??= new SupplierPayablesClient(Post);

    /// <summary>The call for a manager through the location's work chat.</summary>
    public ManagerAssistClient Assist => _assist ??= new ManagerAssistClient(new AssistPorts(
        (path, ct) => StaffBackend.GetAsync(path, ct), (path, body, ct) => StaffBackend.PostAsync(path, body, ct)), Network.IsOnline);

    /// <summary>The staff clock's shifts and clock action.</summary>
    public PosTimeClockClient Clock => _clock ??= new PosTimeClockClient(Post, (path, ct) => StaffBackend.GetAsync(path, ct));

    /// <summary>The location's tax-free settings once read, else null.</summary>
    public TaxFreeSettings? TaxFree => _taxFree is { IsCompletedSuccessfully: true } read ? read.Result : null;

    /// <summary>Reads the location's tax-free settings once (again after a failed read).</summary>
    public Task<TaxFreeSettings> TaxFreeSettingsAsync()
    {
        if (_taxFree is null || _taxFree.IsFaulted)
            _taxFree = new PosTaxFreeSettingsRepository(Auth.Storage, Auth.Sessions).ReadAsync(LocationId,
                Ports.Location(LocationId).Country ?? "");
        return _taxFree;
    }

    /// <summary>The location's receipts from its mirror; the copy read is kept for when the till is offline.</summary>
    public async Task<IReadOnlyList<Receipt>> DayReceiptsAsync(string locationId, CancellationToken ct)
    {
        var receipts = await Controller.LoadReceiptsAsync(locationId, ct);
        lock (_dayReceipts) _dayReceipts[locationId] = receipts;
        return receipts;
    }

    /// <summary>The location's receipts as last read, or null when none were read yet.</summary>
    public Task<IReadOnlyList<Receipt>> LastDayReceiptsAsync(string locationId, CancellationToken ct)
    {
        lock (_dayReceipts) return Task.FromResult(_dayReceipts.GetValueOrDefault(locationId)!);
    }

    /// <summary>The labels of a receipt's printed copy.</summary>
    public ReceiptCopyLabels CopyLabels { get; } = new("Receipt copy", "Receipt", "Order", "Date", "Subtotal", "Service fee", "Tip",
        "Discount", "Total", "Refund total", "Refund", "Reason", "Payment", "Cash", "Card", "Other", "Change", "Not a fiscal document");

    /// <summary>The labels of a gift or exchange receipt.</summary>
    public GiftReceiptPrintLabels GiftLabels { get; } = new("Gift receipt", "Exchange receipt", "Receipt", "Date", "Exchange until",
        "Code", "Prices are not shown", "Show this code to exchange");

    /// <summary>The labels of a cash movement's slip.</summary>
    public MovementSlipLabels MovementLabels { get; } = new("Cash movement", "Type", "Category", "Paid to", "Supplier invoice",
        "Deposit slip", "Amount", "Comment", "Cashier", "Date", "Given by", "Received by",
        new Dictionary<CashMovementType, string> { [CashMovementType.PayIn] = "Pay in", [CashMovementType.PayOut] = "Pay out", [CashMovementType.Drop] = "Cash drop" },
        new Dictionary<string, string> { [CashMovementCategories.SupplierPayment] = "Supplier payment", [CashMovementCategories.BankDeposit] = "Bank deposit" });

    /// <summary>A slip printed on the till's printer, the refusal when it did not print.</summary>
    public async Task<string> PrintSlipAsync(PrintDocument document, string opId, string intent)
    {
        var outcome = await PrintDocPaper.PrintCopiesAsync(PrintDoc(intent), opId,
            copy => Slips.PrintAsync(LocationId, document, copy, PaperText, _life.Token, intent));
        return outcome is PrecheckOutcome.Failed f ? "Not printed: " + f.Reason : "Printed.";
    }

    /// <summary>A receipt's copy printed (<see cref="ReceiptCopy.Build"/>).</summary>
    public Task<string> PrintCopyAsync(Receipt rc) => PrintSlipAsync(ReceiptCopy.Build(rc, TillLocation?.DisplayName ?? "", CopyLabels,
        rc.Currency ?? TillLocation?.Currency ?? "", rc.IssuedAt), ReceiptCopy.NewOpId(rc.Id), ReceiptCopy.KindOf(rc));

    /// <summary>Covers the till with the lock until a staff PIN opens it; the pages come back as they were.</summary>
    public void Lock()
    {
        var pages = Content;
        PosOperatorSheet? sheet = null;
        sheet = new PosOperatorSheet(this, () =>
        {
            sheet!.Dispose();
            Content = pages;
        });
        Content = sheet;
    }
}
