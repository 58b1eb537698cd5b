/*
 * Supplies one localized caveat sentence whose {n} placeholder is filled with the number of
 * shelf-life-controlled items that bulk labels print without an expiry. ForLocale reduces a locale
 * tag to its primary language code, remaps a few alternate codes, and looks that code up in a
 * static table, falling back to English. Fill then substitutes the count into the chosen sentence.
 * Every instance is a shared static record, so each language resolves to the same object on every
 * call.
 */
namespace Garvora.Pos.Service.LabelPrint;

/// <summary>
/// The one caveat sentence the bulk label surface shows — a local peer of the screen's own
/// catalog, because the screen carries no languages. 44 locales; English is the
/// fallback and the safety net.
/// </summary>
public sealed record PosLabelShelfLifeTexts
{
    /// <summary>"{n} items under shelf-life control…" — {n} is the item count.</summary>
    public string BulkTrackedSkipped { get; init; } =
        "{n} item(s) under shelf-life control get no expiry on these labels — print dated labels from a unit.";

    /// <summary>
    /// Resolves a locale to its text set. A null locale becomes an empty key, which no entry
    /// matches, so it gets English. For example, " PT_br " trims to "pt_br", splits to "pt", and
    /// returns the Portuguese entry, while an unknown code such as "xx" also gets English.
    /// </summary>
    public static PosLabelShelfLifeTexts ForLocale(string locale)
    {
        // Splitting on both '-' and '_' lets "de-AT" and "de_AT" both reduce to "de". Split always
        // returns at least one element, so taking [0] cannot fail, even for an empty string.
        var key = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Remaps alternate language codes to the keys the table uses, so "nb-NO" becomes "nb" and
        // then "no". Any other code passes through unchanged and may still miss the table.
        key = key switch { "nb" => "no", "iw" => "he", "in" => "id", _ => key };
        // A miss returns En, the same instance stored under "en", so the fallback and the explicit
        // English entry are identical.
        return ByLocale.TryGetValue(key, out var t) ? t : En;
    }

    /// <summary>
    /// The braces are added here, so callers pass the bare name. Fill(text, "n", "3") replaces
    /// every exact, case-sensitive "{n}" with "3"; if the placeholder is absent, the text comes
    /// back unchanged.
    /// </summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// The parameterless constructor keeps the English initializer text. This field must stay above
    /// ByLocale: static initializers run in textual order, and if the order were reversed, the "en"
    /// entry would store null.
    /// </summary>
    private static readonly PosLabelShelfLifeTexts En = new();

    /// <summary>
    /// An ordinal comparer is enough because ForLocale already lowercases the key, and every key
    /// here is a lowercase primary language code. Each entry overrides only BulkTrackedSkipped and
    /// places {n} wherever its grammar needs it, so the count must go in through Fill rather than
    /// by concatenation. A new language needs a key in the form ForLocale produces, and its
    /// sentence must keep the {n} placeholder.
    /// </summary>
    private static readonly Dictionary<string, PosLabelShelfLifeTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ar"] = new() { BulkTrackedSkipped = "الأصناف الخاضعة لمراقبة الصلاحية: {n} — لا يظهر تاريخ الانتهاء على هذه الملصقات؛ اطبع ملصقات مؤرَّخة من الوحدة." },
        ["az"] = new() { BulkTrackedSkipped = "Müddətə nəzarət altında olan məhsullar: {n} — bu etiketlərdə müddət çıxarılmır; tarixli etiketi vahiddən çap edin." },
        ["bg"] = new() { BulkTrackedSkipped = "Артикули под контрол на срока на годност: {n} — срокът не се изписва на тези етикети; етикети с дата печатайте от единица." },
        ["bn"] = new() { BulkTrackedSkipped = "মেয়াদ নিয়ন্ত্রণের আওতায় আইটেম: {n} — এই লেবেলে মেয়াদ ছাপা হয় না; তারিখসহ লেবেল ইউনিট থেকে প্রিন্ট করুন।" },
        ["cs"] = new() { BulkTrackedSkipped = "Položek pod kontrolou trvanlivosti: {n} — na těchto štítcích se expirace netiskne; datované štítky tiskněte z jednotky." },
        ["da"] = new() { BulkTrackedSkipped = "Varer under holdbarhedskontrol: {n} — udløbsdato udskrives ikke på disse etiketter; udskriv daterede etiketter fra en enhed." },
        ["de"] = new() { BulkTrackedSkipped = "Artikel unter Haltbarkeitskontrolle: {n} — auf diesen Etiketten wird kein Ablaufdatum gedruckt; drucken Sie datierte Etiketten aus einer Einheit." },
        ["el"] = new() { BulkTrackedSkipped = "Προϊόντα υπό έλεγχο λήξης: {n} — στις ετικέτες αυτές δεν εκτυπώνεται λήξη· εκτυπώστε ετικέτες με ημερομηνία από μονάδα." },
        ["es"] = new() { BulkTrackedSkipped = "Artículos bajo control de caducidad: {n}. En estas etiquetas no se indica la caducidad; imprima etiquetas con fecha desde una unidad." },
        ["fa"] = new() { BulkTrackedSkipped = "کالاهای تحت کنترل مدت ماندگاری: {n} — روی این برچسب\u200Cها انقضا چاپ نمی\u200Cشود؛ برچسب\u200Cهای تاریخ\u200Cدار را از واحد چاپ کنید." },
        ["fi"] = new() { BulkTrackedSkipped = "Säilyvyyden valvonnassa olevia tuotteita: {n} — näihin tarroihin ei tulosteta käyttöpäivää; tulosta päivätyt tarrat yksiköstä." },
        ["fr"] = new() { BulkTrackedSkipped = "Articles sous suivi des durées : {n} — aucune date limite n’apparaît sur ces étiquettes ; imprimez des étiquettes datées depuis une unité." },
        ["he"] = new() { BulkTrackedSkipped = "פריטים תחת בקרת חיי מדף: {n} — בתוויות אלה לא מודפסת תפוגה; הדפיסו תוויות עם תאריך מיחידה." },
        ["hi"] = new() { BulkTrackedSkipped = "शेल्फ लाइफ नियंत्रण वाले आइटम: {n} — इन लेबल पर समाप्ति तारीख नहीं छपती; तारीख वाले लेबल इकाई से प्रिंट करें।" },
        ["hr"] = new() { BulkTrackedSkipped = "Artikala pod kontrolom roka trajanja: {n} — na ovim naljepnicama rok se ne ispisuje; naljepnice s datumom ispisujte iz jedinice." },
        ["hu"] = new() { BulkTrackedSkipped = "Szavatossági ellenőrzés alatt álló tételek: {n} — ezeken a címkéken nem szerepel lejárat; dátumozott címkét egységből nyomtasson." },
        ["hy"] = new() { BulkTrackedSkipped = "Ժամկետի վերահսկման տակ գտնվող ապրանքներ՝ {n} — այս պիտակների վրա ժամկետ չի տպվում. ամսաթվով պիտակները տպեք միավորից։" },
        ["id"] = new() { BulkTrackedSkipped = "Item di bawah kontrol masa simpan: {n} — kedaluwarsa tidak dicantumkan pada label ini; cetak label bertanggal dari satuan." },
        ["it"] = new() { BulkTrackedSkipped = "Articoli sotto controllo delle scadenze: {n}. Su queste etichette la scadenza non viene riportata; stampi etichette con data da un’unità." },
        ["ja"] = new() { BulkTrackedSkipped = "期限管理の対象商品：{n}件。これらのラベルには期限が印字されません。日付入りラベルはユニットから印刷してください。" },
        ["ka"] = new() { BulkTrackedSkipped = "ვარგისობის ვადის კონტროლქვეშ მყოფ {n} პროდუქტს ამ ეტიკეტებზე ვადა არ ექნება — თარიღიანი ეტიკეტი ერთეულიდან დაბეჭდეთ." },
        ["kk"] = new() { BulkTrackedSkipped = "Мерзімді бақылаудағы тауарлар: {n} — бұл затбелгілерде мерзім шығарылмайды; күні бар затбелгіні бірліктен басып шығарыңыз." },
        ["ko"] = new() { BulkTrackedSkipped = "유통기한 관리 대상 상품: {n}개 — 이 라벨에는 만료일이 인쇄되지 않습니다. 날짜가 있는 라벨은 단위에서 인쇄하세요." },
        ["lt"] = new() { BulkTrackedSkipped = "Prekių tinkamumo laiko kontrolėje: {n} — šiose etiketėse galiojimo laikas neišvedamas; etiketes su data spausdinkite nuo vieneto." },
        ["mk"] = new() { BulkTrackedSkipped = "Ставки под контрола на рокот на траење: {n} — рокот не се печати на овие етикети; етикети со датум печатете од единица." },
        ["ms"] = new() { BulkTrackedSkipped = "Item di bawah kawalan tempoh luput: {n} — tarikh luput tidak dicetak pada label ini; cetak label bertarikh daripada unit." },
        ["mt"] = new() { BulkTrackedSkipped = "Oġġetti taħt kontroll tal-iskadenza: {n} — l-iskadenza ma titniżżilx fuq dawn it-tikketti; stampa tikketti bid-data minn unità." },
        ["nl"] = new() { BulkTrackedSkipped = "Artikelen onder houdbaarheidscontrole: {n} — op deze etiketten staat geen vervaldatum; print gedateerde etiketten vanaf een eenheid." },
        ["no"] = new() { BulkTrackedSkipped = "Varer under holdbarhetskontroll: {n} — utløpsdato skrives ikke ut på disse etikettene; skriv ut daterte etiketter fra en enhet." },
        ["pl"] = new() { BulkTrackedSkipped = "Towarów pod kontrolą terminów: {n} — na tych etykietach nie drukuje się terminu; etykiety z datą należy drukować z jednostki." },
        ["pt"] = new() { BulkTrackedSkipped = "Itens sob controle de validade: {n} — a validade não aparece nestas etiquetas; imprima etiquetas com data a partir de uma unidade." },
        ["ro"] = new() { BulkTrackedSkipped = "Articole sub controlul valabilității: {n} — pe aceste etichete nu se tipărește data de expirare; tipăriți etichete datate dintr-o unitate." },
        ["ru"] = new() { BulkTrackedSkipped = "Товаров под контролем сроков: {n} — срок на эти этикетки не выводится; датированную этикетку печатайте от единицы." },
        ["sq"] = new() { BulkTrackedSkipped = "Artikuj nën kontrollin e afateve: {n} — skadenca nuk shfaqet në këto etiketa; shtypni etiketa me datë nga një njësi." },
        ["sr"] = new() { BulkTrackedSkipped = "Артикала под контролом рока трајања: {n} — на овим налепницама рок се не исписује; налепнице са датумом штампајте из јединице." },
        ["sv"] = new() { BulkTrackedSkipped = "Varor under hållbarhetskontroll: {n} — inget utgångsdatum skrivs ut på de här etiketterna; skriv ut daterade etiketter från en enhet." },
        ["th"] = new() { BulkTrackedSkipped = "สินค้าภายใต้การควบคุมอายุการเก็บรักษา: {n} — ฉลากเหล่านี้ไม่พิมพ์วันหมดอายุ พิมพ์ฉลากที่มีวันที่จากหน่วย" },
        ["tr"] = new() { BulkTrackedSkipped = "Raf ömrü kontrolü altındaki ürün sayısı: {n} — bu etiketlere son kullanma tarihi yazdırılmaz; tarihli etiketi birimden yazdırın." },
        ["uk"] = new() { BulkTrackedSkipped = "Товарів під контролем термінів: {n} — термін на ці етикетки не виводиться; датовану етикетку друкуйте від одиниці." },
        ["ur"] = new() { BulkTrackedSkipped = "میعاد کی نگرانی والے آئٹمز: {n} — ان لیبلز پر اختتامی تاریخ نہیں چھپتی؛ تاریخ والے لیبل یونٹ سے پرنٹ کریں۔" },
        ["uz"] = new() { BulkTrackedSkipped = "Muddat nazorati ostidagi mahsulotlar: {n} — bu etiketkalarda muddat chiqarilmaydi; sanali etiketkani birlikdan chop eting." },
        ["vi"] = new() { BulkTrackedSkipped = "Số mặt hàng đang kiểm soát hạn sử dụng: {n} — hạn dùng không in trên các tem này; hãy in tem có ngày từ đơn vị." },
        ["zh"] = new() { BulkTrackedSkipped = "受保质期管控的商品：{n}件——这些标签不会输出有效期；请从单元打印带日期的标签。" },
    };
}
