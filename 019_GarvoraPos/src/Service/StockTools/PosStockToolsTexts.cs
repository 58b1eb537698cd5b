using System.Text.Json;
using Garvora.Orders;

namespace Garvora.Pos.Service.StockTools;

/// <summary>
/// The stock button's own words, one record a language binds to WHOLE, so neither word is ever picked on its own.
///
/// Kept next to <see cref="PosStockTools"/> because it is the same concern: the button, where it opens, and what it says.
/// </summary>
public sealed record PosStockToolsTexts
{
    /// <summary>
    /// These defaults are the English words. A row that sets only one property would keep the
    /// English default for the other, so every row must set both to stay whole.
    /// </summary>
    public string Stock { get; init; } = "Inventory";
    public string NewTab { get; init; } = "Opens in a new tab — the ticket stays here";

    /// <summary>
    /// This one instance is both the "en" row and the fallback for any unknown tag. Its properties
    /// are init-only, so no caller can change the words other languages fall back to.
    /// </summary>
    private static readonly PosStockToolsTexts En = new();

    /// <summary>
    /// Keys are compared ordinally, so each must be the bare lowercase tag ForLocale produces; a
    /// key like "pt-BR" or "ZH" could never be matched.
    /// </summary>
    private static readonly Dictionary<string, PosStockToolsTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ar"] = new() { Stock = "المخزون", NewTab = "يفتح في علامة تبويب جديدة — تبقى الفاتورة هنا" },
        ["az"] = new() { Stock = "Anbar", NewTab = "Yeni vərəqdə açılacaq — çek burada qalacaq" },
        ["bg"] = new() { Stock = "Складова наличност", NewTab = "Отваря се в нов раздел — сметката остава тук" },
        ["bn"] = new() { Stock = "মজুদ", NewTab = "নতুন ট্যাবে খুলবে — বিল এখানেই থাকবে" },
        ["cs"] = new() { Stock = "Sklad", NewTab = "Otevře se na nové kartě — účet zůstane zde" },
        ["da"] = new() { Stock = "Lager", NewTab = "Åbner i en ny fane — regningen bliver her" },
        ["de"] = new() { Stock = "Lager", NewTab = "Öffnet sich in einem neuen Tab — der Bon bleibt hier" },
        ["el"] = new() { Stock = "Αποθήκη", NewTab = "Ανοίγει σε νέα καρτέλα — ο λογαριασμός παραμένει εδώ" },
        ["es"] = new() { Stock = "Inventario", NewTab = "Se abre en una pestaña nueva — la cuenta queda aquí" },
        ["fa"] = new() { Stock = "انبار", NewTab = "در زبانهٔ جدید باز می\u200Cشود — صورتحساب اینجا می\u200Cماند" },
        ["fi"] = new() { Stock = "Varasto", NewTab = "Avautuu uudessa välilehdessä — lasku jää tänne" },
        ["fr"] = new() { Stock = "Stock", NewTab = "S’ouvre dans un nouvel onglet — le ticket reste ici" },
        ["he"] = new() { Stock = "מלאי", NewTab = "נפתח בלשונית חדשה — החשבון נשאר כאן" },
        ["hi"] = new() { Stock = "स्टॉक", NewTab = "नए टैब में खुलेगा — बिल यहीं रहेगा" },
        ["hr"] = new() { Stock = "Skladište", NewTab = "Otvara se u novoj kartici — račun ostaje ovdje" },
        ["hu"] = new() { Stock = "Raktár", NewTab = "Új lapon nyílik meg — a számla itt marad" },
        ["hy"] = new() { Stock = "Պահեստ", NewTab = "Կբացվի նոր ներդիրում․ կտրոնը կմնա այստեղ" },
        ["id"] = new() { Stock = "Stok", NewTab = "Terbuka di tab baru — tagihan tetap di sini" },
        ["it"] = new() { Stock = "Magazzino", NewTab = "Si apre in una nuova scheda — il conto resta qui" },
        ["ja"] = new() { Stock = "在庫", NewTab = "新しいタブで開きます。会計はここに残ります" },
        ["ka"] = new() { Stock = "საწყობი", NewTab = "ახალ ჩანართში გაიხსნება — ჩეკი აქ დარჩება" },
        ["kk"] = new() { Stock = "Қойма", NewTab = "Жаңа қойындыда ашылады — чек осында қалады" },
        ["ko"] = new() { Stock = "재고", NewTab = "새 탭에서 열립니다. 현재 계산 내역은 여기에 남습니다" },
        ["lt"] = new() { Stock = "Sandėlis", NewTab = "Atsidarys naujame skirtuke — sąskaita liks čia" },
        ["mk"] = new() { Stock = "Магацин", NewTab = "Се отвора во ново јазиче — сметката останува тука" },
        ["ms"] = new() { Stock = "Stok", NewTab = "Dibuka dalam tab baharu — bil kekal di sini" },
        ["mt"] = new() { Stock = "Stokk", NewTab = "Jinfetaħ f’tab ġdida — il-kont jibqa’ hawn" },
        ["nl"] = new() { Stock = "Voorraad", NewTab = "Opent in een nieuw tabblad — de bon blijft hier" },
        ["no"] = new() { Stock = "Lager", NewTab = "Åpnes i en ny fane — regningen blir her" },
        ["pl"] = new() { Stock = "Magazyn", NewTab = "Otworzy się w nowej karcie — rachunek pozostanie tutaj" },
        ["pt"] = new() { Stock = "Estoque", NewTab = "Abre em uma nova aba — a comanda fica aqui" },
        ["ro"] = new() { Stock = "Stoc", NewTab = "Se deschide într-o filă nouă — nota de plată rămâne aici" },
        ["ru"] = new() { Stock = "Склад", NewTab = "Откроется в новой вкладке — чек останется здесь" },
        ["sq"] = new() { Stock = "Magazina", NewTab = "Hapet në një skedë të re — fatura mbetet këtu" },
        ["sr"] = new() { Stock = "Магацин", NewTab = "Отвара се у новој картици — рачун остаје овде" },
        ["sv"] = new() { Stock = "Lager", NewTab = "Öppnas i en ny flik — notan stannar här" },
        ["th"] = new() { Stock = "คลังสินค้า", NewTab = "เปิดในแท็บใหม่ — บิลยังอยู่ที่นี่" },
        ["tr"] = new() { Stock = "Stok", NewTab = "Yeni sekmede açılır — fiş burada kalır" },
        ["uk"] = new() { Stock = "Склад", NewTab = "Відкриється в новій вкладці — чек залишиться тут" },
        ["ur"] = new() { Stock = "اسٹاک", NewTab = "نئے ٹیب میں کھلے گا — بل یہیں رہے گا" },
        ["uz"] = new() { Stock = "Ombor", NewTab = "Yangi varaqda ochiladi — chek shu yerda qoladi" },
        ["vi"] = new() { Stock = "Kho hàng", NewTab = "Mở trong thẻ mới — hóa đơn vẫn ở đây" },
        ["zh"] = new() { Stock = "库存", NewTab = "将在新标签页中打开，账单保留在此处" },
    };

    /// <summary>
    /// The words for a locale, taken WHOLE: a locale with no row of its own gets English, never English where one word was
    /// translated and the other was not. The region is dropped, and the tags nb, iw and in are read as no, he and id.
    /// </summary>
    public static PosStockToolsTexts ForLocale(string locale)
    {
        // Null and blank input become an empty tag, which has no row and so gets English. Only the
        // part before the first '-' or '_' counts: " pt-BR" gives "pt" and "ZH_Hans" gives "zh".
        var tag = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // This runs after the region is cut, so "nb-NO" also reaches "no". An alias needs a
        // matching row, or it still ends in English.
        tag = tag switch { "nb" => "no", "iw" => "he", "in" => "id", _ => tag };
        return ByLocale.TryGetValue(tag, out var t) ? t : En;
    }

    /// <summary>
    /// Fills ONE named placeholder; any other placeholder in the template comes back untouched.
    /// </summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
