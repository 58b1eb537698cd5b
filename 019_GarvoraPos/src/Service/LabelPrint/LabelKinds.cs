using System.Globalization;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>Where labels go: the thermal label printer (one label per feed) or an HTML sheet.</summary>
public enum LabelOutput { Thermal, Sheet }

/// <summary>The semantic type of one <see cref="LabelBlock"/>.</summary>
public enum LabelBlockKind { Store, Promo, Name, Meta, Price, UnitPrice, Barcode, BarcodeText, Qr, Foot }

/// <summary>Which layer supplied a label's bucket price (<see cref="ShelfPrice.Source"/>); None when no layer had one.</summary>
public enum ShelfPriceSource { None, Override, Catalog, Local, Stock }

/// <summary>Label prices: two decimals, then the currency symbol when there is one.</summary>
public static class LabelMoney
{
    public static string Format(double amount, string? symbol)
    {
        var text = amount.ToString("0.00", CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(symbol) ? text : text + " " + symbol;
    }
}
