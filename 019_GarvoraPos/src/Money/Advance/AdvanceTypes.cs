using Garvora.Core.Models;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Money.Advance;

/// <summary>Why the advance command is refused; None lets it run.</summary>
public enum AdvanceBlock { None, NoLines, NotSaved, Offline, NoShift, FiscalUnknown, NoPrepaymentSign, NothingDue, BillMissing }

/// <summary>How a typed advance amount compares with what remains due.</summary>
public enum AdvanceAmountCheck { Ok, Empty, TooMuch }

/// <summary>The advances an order already holds (posPayment.advances).</summary>
public static class OrderAdvances
{
    /// <summary>Sum of the active (not refunded) advances, in minor units.</summary>
    public static long ActiveMinor(OrderPosPayment? posPayment, string? currency) =>
        posPayment is null ? 0 : PosAdvances.Of(posPayment).Where(e => e.Active).Sum(e => BillMoney.ToMinor(e.Amount, currency ?? ""));
}
