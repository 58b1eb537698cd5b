using Garvora.Orders.Data;
using Garvora.Pos.Money;
using Garvora.Pos.TimeClock;

namespace Garvora.App.Pos;

/// <summary>The clients the shift, cash, staff and receipt commands run over: each built once, over the staff backend
/// <see cref="ComposeAsync"/> hands on.</summary>
internal sealed partial class PosMode
{
    private SupplierPayablesClient? _suppliers;
    private PosTimeClockClient? _clock;

    /// <summary>The staff backend (<see cref="StaffApi"/>) the till's money calls go through.</summary>
    public StaffApi StaffBackend { get; set; } = null!;

    public MoneyPost Post => MoneyApi.Of(StaffBackend);

    /// <summary>Suppliers of the crm and the payment claim of a supplier payout.</summary>
    public SupplierPayablesClient Suppliers => _suppliers ??= new SupplierPayablesClient(Post);

    /// <summary>The staff clock's shifts and clock action.</summary>
    public PosTimeClockClient Clock => _clock ??= new PosTimeClockClient(Post, (path, ct) => StaffBackend.GetAsync(path, ct));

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
