/*
 * Supplies the wording for a payment split between cash and card, in English by default and in a
 * fixed table of other languages. Each language is one immutable instance of the record. These
 * instances are built once in a static dictionary, and each entry overrides only the properties it
 * sets, so any text it leaves unset reads as the English default. ForLocale normalizes a caller's
 * locale tag and tries it whole, then tries its leading language part, then falls back to the
 * shared English instance. Returned instances are shared between callers, and because their
 * properties are init-only no caller can change them in place.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Taking;

/// <summary>
/// As a record with init-only properties, an instance is fixed once it is built. A caller who wants
/// one string changed can write ForLocale(x) with { SplitConfirm = "..." }, which produces a new
/// copy and leaves the shared table entry untouched. Record equality compares every string
/// property, so two instances holding identical texts compare equal even if they came from
/// different keys.
/// </summary>
public sealed record PosMixedTexts
{
    /// <summary>
    /// Every property starts from an English initializer, and a locale entry only overwrites the
    /// ones it names. A newly added property therefore shows English in every language until a
    /// translation is written into that language's entry.
    /// </summary>
    public string SplitPayment { get; init; } = "Split payment";
    /// <summary>
    /// Starts with the same English text as SplitPayment but is a separate property, so a language
    /// may word the two differently, as the "ru" entry does.
    /// </summary>
    public string SplitTitle { get; init; } = "Split payment";
    /// <summary>
    /// Holds wording only. The record does no arithmetic on amounts and does not enforce the rule
    /// this sentence states.
    /// </summary>
    public string SplitHint { get; init; } = "The parts must add up to the total.";
    /// <summary>
    /// Labels for the two parts of the split. Like every property here, an entry that omits one of
    /// them keeps this English text.
    /// </summary>
    public string SplitCash { get; init; } = "Cash";
    public string SplitCard { get; init; } = "Card";
    /// <summary>
    /// The English wording pairs these three with the parts' sum being below, above and equal to
    /// the total. None of them contains a placeholder, so any amount shown next to "Over by" or
    /// "Remaining" has to be placed beside the text by the caller.
    /// </summary>
    public string SplitRemaining { get; init; } = "Remaining";
    public string SplitOver { get; init; } = "Over by";
    public string SplitBalanced { get; init; } = "Balances";
    /// <summary>
    /// Confirmation wording. It is not formatted and, like the others, is returned exactly as
    /// stored.
    /// </summary>
    public string SplitConfirm { get; init; } = "Take payment";

    /// <summary>
    /// Shared English instance with every default left untouched. It is the final fallback of
    /// ForLocale and the only way English is reached, because the table has no "en" key. For
    /// example, "en-GB" is lowercased to "en-gb", misses the table, is cut to "en", misses again
    /// and returns this instance.
    /// </summary>
    public static PosMixedTexts En { get; } = new();
    /// <summary>
    /// Keys are lowercase codes compared ordinally, that is character by character and
    /// case-sensitively, which is why ForLocale lowercases its input before any lookup. The table
    /// is built once, when the type is first used, through a collection initializer that calls Add
    /// for each entry. Adding a key that is already present therefore throws during static
    /// initialization, and the type then fails on first use with a TypeInitializationException. It
    /// is exposed only through the read-only interface, and ForLocale only reads it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PosMixedTexts> ByLocale =
        new Dictionary<string, PosMixedTexts>(StringComparer.Ordinal)
        {
            ["ru"] = new()
            {
                SplitPayment = "Разделить оплату", SplitTitle = "Смешанная оплата",
                SplitHint = "Сумма частей должна равняться итогу.", SplitCash = "Наличные",
                SplitCard = "Карта", SplitRemaining = "Осталось распределить",
                SplitOver = "Превышение", SplitBalanced = "Сходится",
                SplitConfirm = "Принять оплату",
            },
            ["ka"] = new()
            {
                SplitPayment = "გადახდის გაყოფა", SplitTitle = "შერეული გადახდა",
                SplitHint = "ნაწილების ჯამი უნდა უდრიდეს სრულ თანხას.", SplitCash = "ნაღდი",
                SplitCard = "ბარათი", SplitRemaining = "დარჩა გასანაწილებელი",
                SplitOver = "ჭარბობს", SplitBalanced = "ემთხვევა",
                SplitConfirm = "გადახდის მიღება",
            },
            ["sq"] = new()
            {
                SplitPayment = "Pagesë e ndarë", SplitTitle = "Pagesë e ndarë",
                SplitHint = "Pjesët duhet të shtohen deri në total.", SplitCard = "Kartë",
                SplitRemaining = "Mbetur", SplitOver = "Mbi nga", SplitBalanced = "Balancuar",
                SplitConfirm = "Merr pagesën",
            },
            ["ab"] = new()
            {
                SplitPayment = "Аҿҳәара ахархәара", SplitTitle = "Аҿҳәара ахархәара",
                SplitHint = "Ахәҭаҷқәа зегьы еибыҭоуп.", SplitCash = "Аҳақә",
                SplitCard = "Акарта", SplitRemaining = "Ианым",
                SplitOver = "Иацәымшәышәуп", SplitBalanced = "Еибыҭоуп",
                SplitConfirm = "Аҭыԥҳаҵара",
            },
            ["tr"] = new()
            {
                SplitPayment = "Ödeme böl", SplitTitle = "Ödeme böl",
                SplitHint = "Parçalar toplamı eşit olmalıdır.", SplitCash = "Nakit",
                SplitCard = "Kart", SplitRemaining = "Kalan", SplitOver = "Fazla", SplitBalanced = "Dengeli",
                SplitConfirm = "Ödemeyi al",
            },
            ["hy"] = new()
            {
                SplitPayment = "Բաժանել վճարումը", SplitTitle = "Բաժանել վճարումը",
                SplitHint = "Մասերը պետք է հավասարվեն ընդհանուրին։", SplitCash = "Կանխիկ",
                SplitCard = "Քարտ", SplitRemaining = "Մնացորդ", SplitOver = "Ավել է",
                SplitBalanced = "Հավասարակշռված է", SplitConfirm = "Վերցնել վճարումը",
            },
            ["zh"] = new()
            {
                SplitPayment = "分开支付", SplitTitle = "分开支付",
                SplitHint = "各部分必须加起来等于总额。", SplitCash = "现金", SplitCard = "刷卡",
                SplitRemaining = "剩余", SplitOver = "超出", SplitBalanced = "已平衡",
                SplitConfirm = "确认支付",
            },
            ["hi"] = new()
            {
                SplitPayment = "विभाजित भुगतान", SplitTitle = "विभाजित भुगतान",
                SplitHint = "भागों का कुल मिलाकर होना चाहिए।", SplitCash = "नकद",
                SplitCard = "कार्ड", SplitRemaining = "शेष", SplitOver = "अधिक", SplitBalanced = "संतुलित",
                SplitConfirm = "भुगतान लें",
            },
            ["es"] = new()
            {
                SplitPayment = "Pago dividido", SplitTitle = "Pago dividido",
                SplitHint = "Las partes deben sumar el total.", SplitCash = "Efectivo",
                SplitCard = "Tarjeta", SplitRemaining = "Restante", SplitOver = "Excedido por",
                SplitBalanced = "Equilibrado", SplitConfirm = "Aceptar pago",
            },
            ["fr"] = new()
            {
                SplitPayment = "Paiement fractionné", SplitTitle = "Paiement fractionné",
                SplitHint = "Les parties doivent correspondre au total.", SplitCash = "Espèces",
                SplitCard = "Carte", SplitRemaining = "Restant", SplitOver = "Excédent de",
                SplitBalanced = "Équilibré", SplitConfirm = "Encaisser",
            },
            ["ar"] = new()
            {
                SplitPayment = "تقسيم الدفع", SplitTitle = "تقسيم الدفع",
                SplitHint = "يجب أن تساوي الأجزاء الإجمالي.", SplitCash = "نقداً",
                SplitCard = "بطاقة", SplitRemaining = "المتبقي",
                SplitOver = "زيادة بمقدار", SplitBalanced = "متوازن",
                SplitConfirm = "استلام الدفع",
            },
            ["bn"] = new()
            {
                SplitPayment = "বিভক্ত পেমেন্ট", SplitTitle = "বিভক্ত পেমেন্ট",
                SplitHint = "অংশগুলো মোটের সাথে মিলে যেতে হবে।", SplitCash = "নগদ",
                SplitCard = "কার্ড", SplitRemaining = "অবশিষ্ট", SplitOver = "অতিরিক্ত",
                SplitBalanced = "ব্যালেন্সড", SplitConfirm = "পেমেন্ট নিন",
            },
            ["pt"] = new()
            {
                SplitPayment = "Dividir pagamento", SplitTitle = "Dividir pagamento",
                SplitHint = "As partes devem somar o total.", SplitCash = "Dinheiro",
                SplitCard = "Cartão", SplitRemaining = "Restante", SplitOver = "Excedido por",
                SplitBalanced = "Equilibrado", SplitConfirm = "Receber pagamento",
            },
            ["id"] = new()
            {
                SplitPayment = "Pembayaran terpisah", SplitTitle = "Pembayaran terpisah",
                SplitHint = "Bagian-bagian harus sesuai dengan total.", SplitCash = "Tunai",
                SplitCard = "Kartu", SplitRemaining = "Sisa", SplitOver = "Lebih dari",
                SplitBalanced = "Seimbang", SplitConfirm = "Ambil pembayaran",
            },
            ["ur"] = new()
            {
                SplitPayment = "ادائیگی تقسیم کریں", SplitTitle = "ادائیگی تقسیم کریں",
                SplitHint = "حصے کل کے برابر ہونے چاہئیں۔", SplitCash = "نقد",
                SplitCard = "کارڈ", SplitRemaining = "باقی", SplitOver = "زیادہ",
                SplitBalanced = "متوازن", SplitConfirm = "ادائیگی لیں",
            },
            ["de"] = new()
            {
                SplitPayment = "Zahlung aufteilen", SplitTitle = "Zahlung aufteilen",
                SplitHint = "Die Teile müssen der Gesamtsumme entsprechen.", SplitCash = "Bar",
                SplitCard = "Karte", SplitRemaining = "Verbleibend", SplitOver = "Über um",
                SplitBalanced = "Ausgeglichen", SplitConfirm = "Zahlung annehmen",
            },
            ["ja"] = new()
            {
                SplitPayment = "分割払い", SplitTitle = "分割払い", SplitHint = "合計に一致するように分割してください。",
                SplitCash = "現金", SplitCard = "カード", SplitRemaining = "残り", SplitOver = "超過",
                SplitBalanced = "バランス", SplitConfirm = "支払いを受け取る",
            },
            ["ko"] = new()
            {
                SplitPayment = "분할 결제", SplitTitle = "분할 결제", SplitHint = "부분 금액은 총액과 일치해야 합니다.",
                SplitCash = "현금", SplitCard = "카드", SplitRemaining = "남은 금액", SplitOver = "초과 금액",
                SplitBalanced = "균형 맞춤", SplitConfirm = "결제 받기",
            },
            ["vi"] = new()
            {
                SplitPayment = "Chia thanh toán", SplitTitle = "Chia thanh toán",
                SplitHint = "Các phần phải cộng lại bằng tổng số.", SplitCash = "Tiền mặt",
                SplitCard = "Thẻ", SplitRemaining = "Còn lại", SplitOver = "Vượt quá",
                SplitBalanced = "Cân bằng", SplitConfirm = "Nhận thanh toán",
            },
            ["it"] = new()
            {
                SplitPayment = "Pagamento diviso", SplitTitle = "Pagamento diviso",
                SplitHint = "Le parti devono sommarsi al totale.", SplitCash = "Contanti",
                SplitCard = "Carta", SplitRemaining = "Rimanente", SplitOver = "Oltre di",
                SplitBalanced = "Bilanciato", SplitConfirm = "Ricevi pagamento",
            },
            ["mt"] = new()
            {
                SplitPayment = "Ħlas maqsum", SplitTitle = "Ħlas maqsum",
                SplitHint = "Il-partijiet iridu jammontaw għat-total.", SplitCash = "Flus kontanti",
                SplitCard = "Karta", SplitRemaining = "Bilanċ", SplitOver = "Żejjed b'",
                SplitBalanced = "Ibilanċjat", SplitConfirm = "Ħu l-ħlas",
            },
            ["no"] = new()
            {
                SplitPayment = "Del betaling", SplitTitle = "Del betaling",
                SplitHint = "Delene må summere til totalen.", SplitCash = "Kontant",
                SplitCard = "Kort", SplitRemaining = "Gjenstår", SplitOver = "Over med",
                SplitBalanced = "Balanserer", SplitConfirm = "Ta betaling",
            },
            ["ms"] = new()
            {
                SplitPayment = "Bayaran berasingan", SplitTitle = "Bayaran berasingan",
                SplitHint = "Bahagian mesti berjumlah keseluruhan.", SplitCash = "Tunai",
                SplitCard = "Kad", SplitRemaining = "Baki", SplitOver = "Lebih",
                SplitBalanced = "Seimbang", SplitConfirm = "Terima bayaran",
            },
            ["sv"] = new()
            {
                SplitPayment = "Dela betalning", SplitTitle = "Dela betalning",
                SplitHint = "Delarna måste summera till totalen.", SplitCash = "Kontant",
                SplitCard = "Kort", SplitRemaining = "Återstående", SplitOver = "Överskjutande",
                SplitBalanced = "Balanserar", SplitConfirm = "Ta betalning",
            },
            ["uz"] = new()
            {
                SplitPayment = "Boʻlib toʻlash", SplitTitle = "Boʻlib toʻlash",
                SplitHint = "Qismlar jami summaga teng boʻlishi kerak.", SplitCash = "Naqd",
                SplitCard = "Karta", SplitRemaining = "Qolgan", SplitOver = "Ortiqcha",
                SplitBalanced = "Balanslangan", SplitConfirm = "Toʻlovni qabul qilish",
            },
            ["pl"] = new()
            {
                SplitPayment = "Podziel płatność", SplitTitle = "Podziel płatność",
                SplitHint = "Części muszą sumować się do całości.", SplitCash = "Gotówka",
                SplitCard = "Karta", SplitRemaining = "Pozostało", SplitOver = "Nadmiar",
                SplitBalanced = "Zrównoważone", SplitConfirm = "Przyjmij płatność",
            },
            ["uk"] = new()
            {
                SplitPayment = "Розділити оплату", SplitTitle = "Розділити оплату",
                SplitHint = "Частини повинні складати загальну суму.", SplitCash = "Готівка",
                SplitCard = "Картка", SplitRemaining = "Залишок", SplitOver = "Перевищення на",
                SplitBalanced = "Збалансовано", SplitConfirm = "Прийняти оплату",
            },
            ["fa"] = new()
            {
                SplitPayment = "پرداخت تقسیم شده", SplitTitle = "پرداخت تقسیم شده",
                SplitHint = "بخش\u200Cها باید به کل اضافه شوند.", SplitCash = "نقدی",
                SplitCard = "کارت", SplitRemaining = "باقیمانده", SplitOver = "بیش از",
                SplitBalanced = "متعادل", SplitConfirm = "پرداخت را بپذیرید",
            },
            ["he"] = new()
            {
                SplitPayment = "פיצול תשלום", SplitTitle = "פיצול תשלום",
                SplitHint = "החלקים חייבים להסתכם לסכום הכולל.", SplitCash = "מזומן",
                SplitCard = "כרטיס", SplitRemaining = "נותר", SplitOver = "עודף של",
                SplitBalanced = "מאוזן", SplitConfirm = "קבל תשלום",
            },
            ["az"] = new()
            {
                SplitPayment = "Ödənişi böl", SplitTitle = "Ödənişi böl",
                SplitHint = "Hissələr ümumi məbləğə bərabər olmalıdır.", SplitCash = "Nağd",
                SplitCard = "Kart", SplitRemaining = "Qalan", SplitOver = "Artıq",
                SplitBalanced = "Balanslaşdırılıb", SplitConfirm = "Ödənişi qəbul et",
            },
            ["kk"] = new()
            {
                SplitPayment = "Төлемді бөлу", SplitTitle = "Төлемді бөлу",
                SplitHint = "Бөліктер жалпы соманы құрауы керек.", SplitCash = "Қолма-қол",
                SplitCard = "Карта", SplitRemaining = "Қалғаны", SplitOver = "Артық",
                SplitBalanced = "Теңгерімдер", SplitConfirm = "Төлемді қабылдау",
            },
            ["sr"] = new()
            {
                SplitPayment = "Podeljeno plaćanje", SplitTitle = "Podeljeno plaćanje",
                SplitHint = "Delovi moraju biti jednaki ukupnom iznosu.", SplitCash = "Gotovina",
                SplitCard = "Kartica", SplitRemaining = "Preostalo", SplitOver = "Preko",
                SplitBalanced = "Izbalansirano", SplitConfirm = "Preuzmi plaćanje",
            },
            ["mk"] = new()
            {
                SplitPayment = "Подели плаќање", SplitTitle = "Подели плаќање",
                SplitHint = "Делите мора да се совпаѓаат со вкупниот износ.", SplitCash = "Готовина",
                SplitCard = "Картичка", SplitRemaining = "Останува", SplitOver = "Над износот",
                SplitBalanced = "Избалансирано", SplitConfirm = "Прими плаќање",
            },
            ["bg"] = new()
            {
                SplitPayment = "Разделено плащане", SplitTitle = "Разделено плащане",
                SplitHint = "Частите трябва да съвпадат с общата сума.", SplitCash = "В брой",
                SplitCard = "Карта", SplitRemaining = "Оставащи", SplitOver = "Надвишено с",
                SplitBalanced = "Баланс", SplitConfirm = "Приеми плащане",
            },
            ["ro"] = new()
            {
                SplitPayment = "Plată împărțită", SplitTitle = "Plată împărțită",
                SplitHint = "Părțile trebuie să însumeze totalul.", SplitCash = "Numerar",
                SplitRemaining = "Rămase", SplitOver = "Peste", SplitBalanced = "Echilibrat",
                SplitConfirm = "Acceptă plata",
            },
            ["el"] = new()
            {
                SplitPayment = "Διαχωρισμός πληρωμής", SplitTitle = "Διαχωρισμός πληρωμής",
                SplitHint = "Τα μέρη πρέπει να προσθέτουν στο σύνολο.", SplitCash = "Μετρητά",
                SplitCard = "Κάρτα", SplitRemaining = "Υπόλοιπο", SplitOver = "Υπερβολή κατά",
                SplitBalanced = "Ισορροπία", SplitConfirm = "Λήψη πληρωμής",
            },
            ["nl"] = new()
            {
                SplitPayment = "Betaling splitsen", SplitTitle = "Betaling splitsen",
                SplitHint = "De delen moeten optellen tot het totaal.", SplitCash = "Contant",
                SplitCard = "Kaart", SplitRemaining = "Resterend", SplitOver = "Overschot",
                SplitBalanced = "In balans", SplitConfirm = "Betaling ontvangen",
            },
            ["da"] = new()
            {
                SplitPayment = "Opdel betaling", SplitTitle = "Opdel betaling",
                SplitHint = "Delene skal tilføje op til totalen.", SplitCash = "Kontant",
                SplitCard = "Kort", SplitRemaining = "Resterende", SplitOver = "Over med",
                SplitBalanced = "Balanceret", SplitConfirm = "Modtag betaling",
            },
            ["fi"] = new()
            {
                SplitPayment = "Jaa maksu", SplitTitle = "Jaa maksu",
                SplitHint = "Osien on vastattava kokonaissummaa.", SplitCash = "Käteinen",
                SplitCard = "Kortti", SplitRemaining = "Jäljellä", SplitOver = "Ylittää",
                SplitBalanced = "Tasapainossa", SplitConfirm = "Ota maksu",
            },
            ["cs"] = new()
            {
                SplitPayment = "Rozdělit platbu", SplitTitle = "Rozdělit platbu",
                SplitHint = "Části musí odpovídat celkové částce.", SplitCash = "Hotovost",
                SplitCard = "Karta", SplitRemaining = "Zbývá", SplitOver = "Přes",
                SplitBalanced = "Vyrovnáno", SplitConfirm = "Přijmout platbu",
            },
            ["hu"] = new()
            {
                SplitPayment = "Részletfizetés", SplitTitle = "Részletfizetés",
                SplitHint = "A részeknek ki kell adniuk a teljes összeget.", SplitCash = "Készpénz",
                SplitCard = "Kártya", SplitRemaining = "Hátralévő", SplitOver = "Túlfizetés",
                SplitBalanced = "Kiegyenlítve", SplitConfirm = "Fizetés elfogadása",
            },
            ["hr"] = new()
            {
                SplitPayment = "Podijeljeno plaćanje", SplitTitle = "Podijeljeno plaćanje",
                SplitHint = "Dijelovi moraju zbrojiti ukupno.", SplitCash = "Gotovina",
                SplitCard = "Kartica", SplitRemaining = "Preostalo", SplitOver = "Višak",
                SplitBalanced = "Izbalansirano", SplitConfirm = "Preuzmi uplatu",
            },
            ["lt"] = new()
            {
                SplitPayment = "Dalinis mokėjimas", SplitTitle = "Dalinis mokėjimas",
                SplitHint = "Daliniai mokėjimai turi sudaryti bendrą sumą.", SplitCash = "Grynais",
                SplitCard = "Kortele", SplitRemaining = "Liko", SplitOver = "Viršyta",
                SplitBalanced = "Subalansuota", SplitConfirm = "Priimti mokėjimą",
            },
            ["th"] = new()
            {
                SplitPayment = "แบ่งชำระ", SplitTitle = "แบ่งชำระ",
                SplitHint = "ส่วนต่างๆ ต้องรวมกันเป็นยอดรวมทั้งหมด", SplitCash = "เงินสด",
                SplitCard = "บัตร", SplitRemaining = "คงเหลือ", SplitOver = "เกินไป",
                SplitBalanced = "สมดุล", SplitConfirm = "รับชำระเงิน",
            },
        };

    /// <summary>
    /// Resolves a locale tag in up to two lookups and never returns null. The whole normalized tag
    /// is tried first, then the part before the first '-' or '_', and finally En. For example, "
    /// PT-br " becomes "pt-br", which misses the table and is cut to "pt", returning the Portuguese
    /// entry. "xx", an empty string and null all end at En. Each call for the same language returns
    /// the same shared instance.
    /// </summary>
    public static PosMixedTexts ForLocale(string locale)
    {
        // A null locale becomes an empty string instead of throwing. Trim removes surrounding
        // whitespace. ToLowerInvariant lowercases with fixed rules that do not depend on the
        // current culture, so a culture whose casing differs, such as Turkish with its dotted and
        // dotless i, cannot produce a key that differs from the stored lowercase codes.
        var key = (locale ?? "").Trim().ToLowerInvariant();
        // This hits only when the normalized tag is itself a stored code, such as "DE" becoming
        // "de" or " ja " becoming "ja". Tags that carry a region or script fall through to the
        // language-part lookup below.
        if (ByLocale.TryGetValue(key, out var exact)) return exact;
        // Split always yields at least one element, so indexing [0] never throws, even for an
        // empty key, which yields "". Both separators are accepted: "zh_Hant_TW" gives "zh" and
        // "sr-latn" gives "sr". A tag that begins with a separator, such as "-fr", gives an empty
        // first part and so ends at En.
        var lang = key.Split('-', '_')[0];
        // The language part must match a stored key exactly. A code the table does not contain,
        // such as "nb" next to the stored "no", is not mapped to a related language and returns
        // En, as do an empty key and any unknown code.
        return ByLocale.TryGetValue(lang, out var byLanguage) ? byLanguage : En;
    }
}
