/*
 * Forwards quantity formatting to Garvora.Orders.Logic.QtyFormat, so delivery screens print the
 * same text as orders. No method here adds logic of its own.
 */
namespace Garvora.Delivery.Format;

public static class QtyFormat
{
    public static string FormatQty(double quantity) => Garvora.Orders.Logic.QtyFormat.FormatQty(quantity);
    public static string FormatWeightQty(double quantityKg) => Garvora.Orders.Logic.QtyFormat.FormatWeightQty(quantityKg);
    public static string FormatLineQtySuffixed(double quantity, bool soldByWeight)
        => Garvora.Orders.Logic.QtyFormat.FormatLineQtySuffixed(quantity, soldByWeight);
}
