namespace Garvora.Orders.Bill;

/// <summary>One tip suggestion: the preset Pct percent, the Tip amount, and the Total with it.</summary>
public sealed record PrecheckTipSuggestion(double Pct, double Tip, double Total);

/// <summary>A tip block: its heading, the with-tip label, and its suggestions.</summary>
public sealed record PrecheckTipBlock(string Title, string WithTip, IReadOnlyList<PrecheckTipSuggestion> Items);

/// <summary>The per-language strings the ticket prints alongside a tip block.</summary>
public sealed record PrecheckTipText(string Title, string WithTip);

/// <summary>A footer QR link and its caption in one language.</summary>
public sealed record PayQrLine(string Url, string Caption);

/// <summary>
/// The pre-check's tip block and bill-QR text. <see cref="SuggestedTipLines"/> gives one tip and
/// total per preset. Without a positive base or a finite total there is no tip block at all, so it
/// returns <see cref="IReadOnlyList{T}.Count"/> 0.
/// </summary>
public static class PrecheckTips
{
    /// <summary>How many suggestions are printed under one heading.</summary>
    private const int MaxItems = 4;

    /// <summary>JavaScript's <c>Math.round</c>: half rounds up (-0.5 is -0).</summary>
    private static double JsRound(double x) => Math.Floor(x + 0.5);

    /// <summary>Every distinct preset, in order, up to four; empty when there is no basis for tipping.</summary>
    public static IReadOnlyList<PrecheckTipSuggestion> SuggestedTipLines(double @base, double total, IEnumerable<double> presets)
    {
        // The negated comparison also rejects a NaN base. The total only has to be finite, so a
        // zero or negative total still gets suggestions.
        if (!(@base > 0) || !double.IsFinite(total))
        {
            return [];
        }
        var lines = new List<PrecheckTipSuggestion>();
        // Presets that are not finite or lie outside (0, 100] are dropped and duplicates collapse.
        // The rest sort ascending before the cut, so with more than four the four smallest are
        // kept and the caller's order is not kept.
        lines.AddRange(presets
            .Where(p => double.IsFinite(p) && p > 0 && p <= 100)
            .Distinct()
            .Order()
            .Take(MaxItems)
            .Select(pct =>
            {
                // The tip is rounded to cents before the total is formed, so the printed total is
                // always the total plus the printed tip. For example, a base of 37.5 at 15 gives
                // 5.625, which rounds half up to 5.63, and a total of 42.10 then prints 47.73.
                var tip = JsRound(@base * pct / 100 * 100) / 100;
                return new PrecheckTipSuggestion(pct, tip, JsRound((total + tip) * 100) / 100);
            }));
        return [.. lines];
    }

    /// <summary>The preset as the heading prints it: the plain invariant number.</summary>
    public static string PctText(double p) => p.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The bill's own grouping (name, options, note, sold by weight, unit price to 2 dp),
    /// so the printed rows add back to the total below them. Merged rows never lose their data: a row's options
    /// and note are part of the key.
    /// </summary>
    public static IReadOnlyList<BillLine> MergeLines(IReadOnlyList<BillLine> lines)
    {
        var outLines = new List<BillLine>();
        var byKey = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var qty = line.Quantity;
            // A line with no positive quantity or no finite unit price has no cents key. It is
            // passed through in place and never merged, even with an identical line.
            if (!(qty > 0) || !double.IsFinite(line.LineTotal / qty))
            {
                outLines.Add(line);
                continue;
            }
            // The unit price in cents; half rounds up, as Math.round does.
            var cents = (long)JsRound(line.LineTotal / qty * 100);
            // Fields are joined with a NUL separator so that text in one field cannot run into the
            // next. Null options and notes key the same as empty ones, and ordinal comparison
            // keeps rows that differ only in case apart.
            var key = string.Join('\0', line.Name, line.Options ?? "", line.Note ?? "", line.SoldByWeight ? "true" : "false",
                cents.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (byKey.TryGetValue(key, out var at))
            {
                var merged = outLines[at];
                // The merged row keeps the first line's position and every field outside the key.
                // Both sums are rounded so float drift does not print: 0.1 plus 0.2 becomes 0.3,
                // and line totals stay in whole cents.
                outLines[at] = merged with
                {
                    Quantity = JsRound((merged.Quantity + qty) * 1000) / 1000,
                    LineTotal = JsRound((merged.LineTotal + line.LineTotal) * 100) / 100,
                };
            }
            else
            {
                // The index is taken before Add, so it points at the row about to be appended.
                byKey[key] = outLines.Count;
                outLines.Add(line);
            }
        }
        // Rows come out in order of first appearance, and the input list is left unchanged.
        return outLines;
    }

    /// <summary>
    /// Only the first subtag counts, lowercased, so "pt-BR" and "PT_br" both read "pt", and "ge" is
    /// read as "ka". Null, blank or unlisted tags miss both tables and fall back to English.
    /// </summary>
    private static string Base(string? lang) =>
        (lang ?? "").Trim().ToLowerInvariant().Split('-', '_')[0] is var b && b == "ge" ? "ka" : b;

    /// <summary>The heading and the "…Total" label in this language, falling back to <c>en</c>.</summary>
    public static PrecheckTipText Text(string? lang) => Texts.TryGetValue(Base(lang), out var t) ? t : Texts["en"];

    /// <summary>The caption over the footer QR code in this language, falling back to <c>en</c>.</summary>
    public static string PayQrCaption(string? lang) => PayQrCaptions.TryGetValue(Base(lang), out var c) ? c : PayQrCaptions["en"];

    /// <summary>The preset fallback (5/10/15) when there are no tip presets.</summary>
    public static readonly IReadOnlyList<double> PresetFallback = [5, 10, 15];

    // One heading and total label per language the ticket can print in.
    // A language with no entry here falls back to English.
    private static readonly Dictionary<string, PrecheckTipText> Texts = new(StringComparer.Ordinal)
    {
        ["ar"] = new("البقشيش المقترح", "الإجمالي"),
        ["az"] = new("Tövsiyə olunan çayvermə", "Cəmi"),
        ["bg"] = new("Препоръчителен бакшиш", "Общо"),
        ["bn"] = new("প্রস্তাবিত টিপ", "মোট"),
        ["cs"] = new("Doporučené spropitné", "Celkem"),
        ["da"] = new("Foreslåede drikkepenge", "I alt"),
        ["de"] = new("Empfohlenes Trinkgeld", "Gesamt"),
        ["el"] = new("Προτεινόμενο φιλοδώρημα", "Σύνολο"),
        ["en"] = new("Suggested tip", "total"),
        ["es"] = new("Propina sugerida", "Total"),
        ["fa"] = new("انعام پیشنهادی", "جمع"),
        ["fi"] = new("Ehdotettu tippi", "Yhteensä"),
        ["fr"] = new("Pourboire suggéré", "Total"),
        ["he"] = new("טיפ מוצע", "סה״כ"),
        ["hi"] = new("सुझाई गई टिप", "कुल"),
        ["hr"] = new("Predložena napojnica", "Ukupno"),
        ["hu"] = new("Javasolt borravaló", "Összesen"),
        ["hy"] = new("Առաջարկվող թեյավճար", "Ընդամենը"),
        ["id"] = new("Saran tip", "Total"),
        ["it"] = new("Mancia suggerita", "Totale"),
        ["ja"] = new("推奨チップ", "合計"),
        ["ka"] = new("შემოთავაზებული ჩაის ფული", "ჯამი"),
        ["kk"] = new("Ұсынылатын шайлық", "Барлығы"),
        ["ko"] = new("추천 팁", "합계"),
        ["lt"] = new("Siūlomi arbatpinigiai", "Iš viso"),
        ["mk"] = new("Предложена напојница", "Вкупно"),
        ["ms"] = new("Tip yang dicadangkan", "Jumlah"),
        ["mt"] = new("Tip issuġġerit", "Total"),
        ["nl"] = new("Voorgestelde fooi", "Totaal"),
        ["no"] = new("Foreslått driks", "Totalt"),
        ["pl"] = new("Sugerowany napiwek", "Razem"),
        ["pt"] = new("Gorjeta sugerida", "Total"),
        ["ro"] = new("Bacșiș sugerat", "Total"),
        ["ru"] = new("Рекомендуемые чаевые", "с чаевыми"),
        ["sq"] = new("Bakshishi i sugjeruar", "Totali"),
        ["sr"] = new("Предложена напојница", "Укупно"),
        ["sv"] = new("Föreslagen dricks", "Totalt"),
        ["th"] = new("ทิปที่แนะนำ", "รวม"),
        ["tr"] = new("Önerilen bahşiş", "Toplam"),
        ["uk"] = new("Рекомендовані чайові", "Разом"),
        ["ur"] = new("تجویز کردہ ٹپ", "کل"),
        ["uz"] = new("Tavsiya etilgan choy puli", "Jami"),
        ["vi"] = new("Tiền boa gợi ý", "Tổng"),
        ["zh"] = new("建议小费", "合计"),
    };

    // The bill-QR caption per language; a language with no entry here falls back to English.
    private static readonly Dictionary<string, string> PayQrCaptions = new(StringComparer.Ordinal)
    {
        ["ar"] = "امسح الرمز لدفع الفاتورة",
        ["az"] = "Hesabı ödəmək üçün skan edin",
        ["bg"] = "Сканирайте, за да платите сметката",
        ["bn"] = "বিল পরিশোধ করতে স্ক্যান করুন",
        ["cs"] = "Naskenujte a zaplaťte účet",
        ["da"] = "Scan for at betale regningen",
        ["de"] = "Scannen, um die Rechnung zu bezahlen",
        ["el"] = "Σαρώστε για να πληρώσετε τον λογαριασμό",
        ["en"] = "Scan to pay the bill",
        ["es"] = "Escanee para pagar la cuenta",
        ["fa"] = "برای پرداخت صورت\u200Cحساب اسکن کنید",
        ["fi"] = "Skannaa ja maksa lasku",
        ["fr"] = "Scannez pour payer l’addition",
        ["he"] = "סרקו כדי לשלם את החשבון",
        ["hi"] = "बिल का भुगतान करने के लिए स्कैन करें",
        ["hr"] = "Skenirajte za plaćanje računa",
        ["hu"] = "Olvassa be a számla kifizetéséhez",
        ["hy"] = "Սկանավորեք՝ հաշիվը վճարելու համար",
        ["id"] = "Pindai untuk membayar tagihan",
        ["it"] = "Inquadri per pagare il conto",
        ["ja"] = "スキャンして伝票を支払う",
        ["ka"] = "დაასკანირეთ ანგარიშის გადასახდელად",
        ["kk"] = "Шотты төлеу үшін сканерлеңіз",
        ["ko"] = "스캔하여 계산서 결제",
        ["lt"] = "Nuskaitykite, kad apmokėtumėte sąskaitą",
        ["mk"] = "Скенирајте за да ја платите сметката",
        ["ms"] = "Imbas untuk membayar bil",
        ["mt"] = "Skennja biex tħallas il-kont",
        ["nl"] = "Scan om de rekening te betalen",
        ["no"] = "Skann for å betale regningen",
        ["pl"] = "Zeskanuj, aby zapłacić rachunek",
        ["pt"] = "Escaneie para pagar a conta",
        ["ro"] = "Scanați pentru a plăti nota",
        ["ru"] = "Отсканируйте, чтобы оплатить счёт",
        ["sq"] = "Skanoni për të paguar faturën",
        ["sr"] = "Скенирајте да бисте платили рачун",
        ["sv"] = "Skanna för att betala notan",
        ["th"] = "สแกนเพื่อชำระบิล",
        ["tr"] = "Hesabı ödemek için tarayın",
        ["uk"] = "Скануйте, щоб сплатити рахунок",
        ["ur"] = "بل ادا کرنے کے لیے اسکین کریں",
        ["uz"] = "Hisobni to‘lash uchun skanerlang",
        ["vi"] = "Quét để thanh toán hóa đơn",
        ["zh"] = "扫码支付账单",
    };
}
