using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money;

/// <summary>
/// Folds the settle-time payment options onto an already-priced <see cref="StoredValueSettle"/>:
/// a custom tender can take the whole receipt, and a taken donation adds a donation line.
/// </summary>
public static class PayOptionsWire
{
    /// <summary>
    /// Rewrites the settlement's tender. A custom tender's mapped method becomes the money mode,
    /// and its last matching split (or a new one) takes the whole due plus donation. The custom
    /// tender reference and, without one, the exchange rate are stamped on. A taken donation
    /// carries its amount on the donation line when one was supplied.
    /// A tender that already carries debt is returned unchanged.
    /// </summary>
    public static StoredValueSettle Apply(StoredValueSettle sv, double due, PosPayExtras extras,
                                          double donation, string currency)
    {
        // Nothing to fold in: no extras, or no custom tender, no rate and no positive donation.
        // The settlement comes back as given.
        if (extras == null || (extras.Custom == null && extras.Fx == null && donation <= 0))
        {
            return sv;
        }
        // A tender that already carries debt is left untouched, so its splits are never rewritten
        // here.
        if (sv.Tender is { DebtMinor: > 0 })
        {
            return sv;
        }
        PosCustomTenderRef cap = extras.Custom;
        string mode = cap != null ? PosCustomTenders.PayMethod(cap.Fiscal) : sv.Method;
        // A negative donation adds nothing. For example, due 40 and donation 2.5 give 42.50.
        double amount = DualPricing.Round2(due + Math.Max(0, donation));
        StoredValueTender baseTender = sv.Tender ?? new StoredValueTender();
        var splits = baseTender.Payments.ToList();
        // Only the last split in the chosen mode takes the full amount. Earlier splits in that
        // mode keep theirs.
        int last = splits.FindLastIndex((PaymentShare p) => p.Mode == mode);
        if (last >= 0)
        {
            splits[last] = splits[last] with { Amount = amount };
        }
        else if (BillMoneyPositive(due, currency))
        {
            splits.Add(new PaymentShare(mode, amount));
        }
        return sv with
        {
            Tender = baseTender with
            {
                Payments = splits,
                MoneyMode = mode,
                CustomTender = cap,
                Fx = cap == null ? extras.Fx : null,
                Donation = donation > 0 && extras.Donation != null ? extras.Donation with
                {
                    Amount = DualPricing.Round2(donation),
                } : null,
            },
        };
    }

    private static bool BillMoneyPositive(double due, string currency) =>
        Garvora.Orders.Bill.BillMoney.ToMinor(due, currency) > 1;
}
