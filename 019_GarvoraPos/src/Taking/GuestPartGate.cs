using System.Linq;
using Garvora.Core.Models;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Taking;

/// <summary>
/// Pre-switch reduction policy (ORDERS_TAKING "in der Rechnung ist nichts
/// übrig"): a served guest order may be reduced ONLY when nothing has
/// been locked in yet — no stored-value/online (Konto) part, no corporate
/// share, no packaging fee, no delivery fee and no online capture.
/// </summary>
public static class GuestPartGate
{
    public enum Reason { StoredValueOrOnline, Corporate, Packaging, Delivery, OnlineCapture }

    /// <summary>
    /// Checks run in a fixed order and only the first match is returned, so a file with both a
    /// corporate share and a packaging fee reports Corporate.
    /// </summary>
    public static Reason? Blocked(OrderFile file)
    {
        // An interim Teilzahlung only locks the guest closed once a non-bon
        // part is behind it (Kontozahlung / Geschäftskunde) — a bon-only
        // interim + Verbleib is still free to edit, switched or not.
        if (GuestCheck.Partials(file).Any(p => !RestSale.IsRegisterReceiptPart(p)))
            return Reason.StoredValueOrOnline;
        if ((file.Corporate?.ActiveMinor ?? 0L) > 0) return Reason.Corporate;
        if ((file.PackagingFee?.AmountMinorOrZero() ?? 0L) > 0) return Reason.Packaging;
        // A delivery fee blocks only when the order type is exactly "delivery"; a fee on any other
        // order type is ignored here.
        if (file.OrderType == "delivery" && (file.Delivery?.Fee ?? 0) > 0) return Reason.Delivery;
        // Any positive captured amount blocks; a null amount counts as zero.
        if ((file.PaidAmountMinor ?? 0) > 0) return Reason.OnlineCapture;
        return null;
    }
}
