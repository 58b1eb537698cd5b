/*
 * Supplies the printed slip's captions in Russian, English and Georgian as shared static
 * instances, and picks one from a language tag. ForLanguage reduces the tag to its base language
 * code and falls back to English for anything else.
 */
namespace Garvora.Pos.Kiosk;

/// <summary>Подписи печатного слипа на языке кассы.</summary>
public sealed record KioskPrintLabels(
    string TicketTitle,
    string OrderCode,
    string TicketCopy,
    string ReceiptCopy,
    string ServiceFee,
    string Packaging,
    string Tip,
    string Total,
    string PaidByCard,
    string NotFiscal)
{
    /// <summary>Метки по языку <paramref name="lang"/>: регион после «-» или «_» отбрасывается,
    /// неизвестный или пустой язык → английский.</summary>
    public static KioskPrintLabels ForLanguage(string? lang)
    {
        // Example: " RU_ru" trims and lowercases to "ru_ru", and splitting gives "ru". Null
        // becomes "", and splitting "" returns one empty element, so index 0 always exists.
        var lc = (lang?.Trim().ToLowerInvariant() ?? "")
            .Split(['-', '_'])[0];
        // Only the base code is matched, so "ka-GE" selects Georgian, while "kk" or an empty tag
        // gets English.
        return lc switch
        {
            "ru" => Ru,
            "ka" => Ka,
            _    => En,
        };
    }

    /// <summary>
    /// Positional record properties are init-only, so these shared instances can't be changed; a
    /// with-expression makes a modified copy instead.
    /// </summary>
    public static readonly KioskPrintLabels Ru = new(
        TicketTitle: "НОМЕР ЗАКАЗА", OrderCode: "Код заказа",
        TicketCopy:  "КОПИЯ ТАЛОНА", ReceiptCopy: "КОПИЯ ЧЕКА",
        ServiceFee: "Сервисный сбор", Packaging: "Упаковка", Tip: "Чаевые", Total: "Итого",
        PaidByCard: "Оплачено картой", NotFiscal: "Не является фискальным чеком");

    public static readonly KioskPrintLabels En = new(
        TicketTitle: "ORDER NUMBER", OrderCode: "Order code",
        TicketCopy:  "TICKET COPY", ReceiptCopy: "RECEIPT COPY",
        ServiceFee: "Service charge", Packaging: "Packaging", Tip: "Tip", Total: "Total",
        PaidByCard: "Paid by card", NotFiscal: "Not a fiscal receipt");

    public static readonly KioskPrintLabels Ka = new(
        TicketTitle: "შეკვეთის ნომერი", OrderCode: "შეკვეთის კოდი",
        TicketCopy:  "ტალონის ასლი", ReceiptCopy: "ჩეკის ასლი",
        ServiceFee: "მომსახურების საფასური", Packaging: "შეფუთვა", Tip: "ჩაი", Total: "სულ",
        PaidByCard: "გადახდილია ბარათით", NotFiscal: "არ არის ფისკალური ჩეკი");
}
