/*
 * Turns deferred label records into printable label data and formats prices as fixed two-decimal
 * amounts with a currency symbol. RuntimePricingPrinter picks the print target from the shared
 * print setup and the warehouse settings. It then sends each label as one copy and counts the
 * sends that returned a result.
 */
using System.Globalization;
using Garvora.Print;
using Garvora.Print.Driver;
using Garvora.Print.Label;
using Garvora.Print.Queue;
using Garvora.Print.Transport;

namespace Garvora.Tsd.Pricing;

/// <summary>Данные этикеток для печати ярлыков и форматирование цены с валютой.</summary>
public static class PricingLabels
{
    /// <summary>Этикетка по записи «на потом»: штрихкод из записи, иначе id товара;
    /// цена — из записи, без пересчёта.</summary>
    public static LabelData LaterLabelData(LaterLabel l, string? currency, Func<string?, string> unitLabel)
    {
        // Without a stored barcode, the product id is encoded instead.
        var bc = l.Barcode ?? l.ProductId;
        // A record without a price produces a label with a null price rather than a dash.
        string? price = l.PriceMinor is { } m ? Money(PriceMath.FromMinor(m), currency) : null;
        return new LabelData(Name: l.Name, Price: price, Unit: unitLabel(l.Unit), BarcodeValue: bc);
    }
    public static string Money(double value, string? currency)
    {
        // Invariant culture with two decimals, for example 12.5 gives "12.50".
        var amount = value.ToString("F2", CultureInfo.InvariantCulture);
        if (currency is null) return amount;
        var sym = Symbol(currency);
        // The symbol goes before the amount only for "$" and "£": USD gives "$12.50", RUB gives
        // "12.50 ₽", and an unknown "chf" gives "12.50 CHF".
        return sym is "$" or "£" ? sym + amount : amount + " " + sym;
    }

    /// <summary>
    /// A missing value formats as "—".
    /// </summary>
    public static string Money(double? value, string? currency) => value is { } x ? Money(x, currency) : "—";

    public static string MoneyMinor(long? minor, string? currency) =>
        minor is { } m ? Money(PriceMath.FromMinor(m), currency) : "—";

    /// <summary>Знак валюты по коду; неизвестный код — как есть, в верхнем регистре.</summary>
    public static string Symbol(string code) => code.ToUpperInvariant() switch
    {
        "RUB" => "₽",
        "USD" => "$",
        "EUR" => "€",
        "GBP" => "£",
        "GEL" => "₾",
        "TRY" => "₺",
        "AMD" => "֏",
        "KZT" => "₸",
        "UAH" => "₴",
        "AZN" => "₼",
        "BYN" => "Br",
        "UZS" => "сўм",
        "ILS" => "₪",
        "INR" => "₹",
        "JPY" or "CNY" => "¥",
        "KRW" => "₩",
        "VND" => "₫",
        "THB" => "฿",
        "PLN" => "zł",
        var c => c,
    };
}

/// <summary>Печать ярлыков через общую очередь печати: цель — выбранный профиль на
/// устройстве или очередь ПК, по настройке и разрешению склада.</summary>
public sealed class RuntimePricingPrinter(PrintRuntime rt, Func<string?, string> unitLabel) : IPricingPrinter
{
    /// <summary>
    /// When settings are missing, the defaults are target "pc-queue" and device printing allowed.
    /// Any effective destination other than Device goes to the PC queue.
    /// </summary>
    private PrintTarget? Target(TsdSettings? settings)
    {
        var setup = rt.Setup.State;
        if (PrintDestinationWire.Effective(
            setup.Destination,
            settings?.String("print.target", "pc-queue"),
            settings?.Bool("print.allowDevicePrint", true) ?? true) != PrintDestination.Device)
            return PrintTarget.Pc.Instance;
        // Printing to the device with no selected profile gives no target.
        var p = setup.Selected;
        return p is null ? null : new PrintTarget.Device(p.Id);
    }

    public bool Ready(TsdSettings? settings) => Target(settings) is not null;

    public async Task<int> PrintAsync(IReadOnlyList<LaterLabel> labels, string? currency, TsdSettings? settings)
    {
        // With no target, nothing is sent and 0 is returned.
        if (Target(settings) is not { } cur) return 0;
        var setup = rt.Setup.State;
        var template = setup.Template;
        // All labels in the batch share one layout: the setup's template, size and font scale with
        // Code128 barcodes.
        var ls = new LabelSettings(template, setup.WidthMm, setup.HeightMm,
            rt.Spec.Fields(template), Symbology.Code128, setup.FontScale);
        var done = 0;
        // Labels are sent one at a time. A null result is not counted and is not retried.
        foreach (var l in labels)
            if (await rt.PrintAsync(l.Name, PricingLabels.LaterLabelData(l, currency, unitLabel),
                ls, copies: 1, target: cur).ConfigureAwait(false) is not null)
                done++;
        return done;
    }
}
