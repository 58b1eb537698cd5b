/*
 * Resolves a locale string to a set of four price-tag review texts and fills the placeholder in
 * them. A static table maps two-letter language keys to instances built with object initializers.
 * The property initializers supply the English texts, which serve both as the default instance and
 * as the value of any property an entry leaves unset. ForLocale turns the caller's locale into a
 * bare lowercase language key, maps a few legacy codes and looks the key up, returning the English
 * instance when nothing matches. Callers then pass one of the returned texts to Fill with a
 * placeholder name and value, such as a card count for {n}. Instances are shared and set only at
 * construction, so no state carries over between calls.
 */
namespace Garvora.Pos.Service.LabelPrint;

/// <summary>
/// Localised review notes shown before printing price tags; {n} is replaced
/// by a card count. Unknown locales fall back to English.
/// </summary>
public sealed record PosLabelPriceNoteTexts
{
    /// <summary>
    /// The English instance sets no properties, so each property keeps its English initializer
    /// value. It is both the table's "en" entry and the fallback ForLocale returns for unknown or
    /// empty keys. It must stay declared above ByLocale, because static field initializers run in
    /// textual order. If it were moved below, the "en" entry would capture null, and
    /// ForLocale("en") would return null despite its non-nullable return type.
    /// </summary>
    private static readonly PosLabelPriceNoteTexts En = new();

    /// <summary>
    /// Keys are bare lowercase language codes with no region part. The comparer is ordinal and
    /// case-sensitive, so lookups match only because ForLocale lowercases and trims the key first.
    /// Entries use index initializers, which call the indexer setter, so a repeated key would
    /// silently replace the earlier entry instead of throwing. Each text keeps the literal token
    /// {n} where the count belongs, because Fill matches it ordinally and will not find a
    /// translated or reshaped token. An entry that omits a property gets the English default rather
    /// than null.
    /// </summary>
    private static readonly Dictionary<string, PosLabelPriceNoteTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ar"] = new() { LabelsOverrideNote = "بسعر خاص: {n} (يظهر «*» بجانب السعر على البطاقة)", LabelsStaleNote = "{n}: في بطاقة المخزون سعر قديم يختلف عن الكتالوج — تطبع البطاقة سعر الكتالوج مثل نقطة البيع.", LabelsCatalogFailed = "تعذّرت قراءة الكتالوج — تُطبع البطاقات بأسعار بطاقات المخزون.", Review = "مراجعة" },
        ["az"] = new() { LabelsOverrideNote = "Xüsusi qiymətli: {n} (etiketdə qiymətin yanında “*”)", LabelsStaleNote = "{n}: anbar kartında kataloqdan fərqli köhnə qiymət var — etiket kassa kimi kataloq qiymətini çap edir.", LabelsCatalogFailed = "Kataloq oxunmadı — etiketlər anbar kartlarındakı qiymətlərlə çap olunur.", Review = "Nəzərdən keçir" },
        ["bg"] = new() { LabelsOverrideNote = "Със собствена цена: {n} (на етикета цената е с „*“)", LabelsStaleNote = "{n}: в складовата карта има стара цена, различна от каталога — етикетът печата цената от каталога, както касата.", LabelsCatalogFailed = "Каталогът не може да се прочете — етикетите се печатат по цените от складовите карти.", Review = "Прегледай" },
        ["bn"] = new() { LabelsOverrideNote = "নিজস্ব দামসহ: {n} (ট্যাগে দামের পাশে “*”)", LabelsStaleNote = "{n}: স্টক কার্ডে ক্যাটালগ থেকে আলাদা পুরনো দাম আছে — ট্যাগে ক্যাটালগের দামই ছাপা হয়, POS-এর মতো।", LabelsCatalogFailed = "ক্যাটালগ পড়া যায়নি — ট্যাগ স্টক কার্ডের দামে ছাপা হবে।", Review = "পর্যালোচনা" },
        ["cs"] = new() { LabelsOverrideNote = "S vlastní cenou: {n} (na cenovce má cena „*“)", LabelsStaleNote = "{n}: skladová karta má starou cenu odlišnou od katalogu — cenovka tiskne cenu z katalogu, stejně jako pokladna.", LabelsCatalogFailed = "Katalog se nepodařilo načíst — cenovky se tisknou s cenami ze skladových karet.", Review = "Zkontrolovat" },
        ["da"] = new() { LabelsOverrideNote = "Med egen pris: {n} (prisen har »*« på skiltet)", LabelsStaleNote = "{n}: lagerkortet har en gammel pris, der afviger fra kataloget — skiltet udskriver katalogprisen, ligesom kassen.", LabelsCatalogFailed = "Kataloget kunne ikke læses — skilte udskrives med priserne fra lagerkortene.", Review = "Gennemgå" },
        ["de"] = new() { LabelsOverrideNote = "Mit eigenem Preis: {n} (auf dem Schild mit „*“)", LabelsStaleNote = "{n}: Die Lagerkarte hat einen alten, vom Katalog abweichenden Preis — das Schild druckt den Katalogpreis, wie die Kasse.", LabelsCatalogFailed = "Der Katalog konnte nicht gelesen werden — Schilder werden mit den Preisen der Lagerkarten gedruckt.", Review = "Prüfen" },
        ["el"] = new() { LabelsOverrideNote = "Με ιδία τιμή: {n} (στην ετικέτα η τιμή έχει «*»)", LabelsStaleNote = "{n}: η καρτέλα αποθήκης έχει παλιά τιμή διαφορετική από τον κατάλογο — η ετικέτα εκτυπώνει την τιμή καταλόγου, όπως το ταμείο.", LabelsCatalogFailed = "Δεν ήταν δυνατή η ανάγνωση του καταλόγου — οι ετικέτες εκτυπώνονται με τις τιμές των καρτελών αποθήκης.", Review = "Εξέταση" },
        ["es"] = new() { LabelsOverrideNote = "Con precio propio: {n} (en la etiqueta el precio lleva «*»)", LabelsStaleNote = "{n}: la ficha de almacén tiene un precio antiguo distinto del catálogo — la etiqueta imprime el precio del catálogo, igual que el TPV.", LabelsCatalogFailed = "No se pudo leer el catálogo — las etiquetas se imprimen con los precios de las fichas de almacén.", Review = "Revisar" },
        ["fa"] = new() { LabelsOverrideNote = "با قیمت اختصاصی: {n} (روی برچسب کنار قیمت «*» است)", LabelsStaleNote = "{n}: کارت انبار قیمت قدیمیِ متفاوت از کاتالوگ دارد — برچسب قیمت کاتالوگ را چاپ می\u200Cکند، مثل صندوق.", LabelsCatalogFailed = "کاتالوگ خوانده نشد — برچسب\u200Cها با قیمت کارت\u200Cهای انبار چاپ می\u200Cشوند.", Review = "بررسی" },
        ["fi"] = new() { LabelsOverrideNote = "Oma hinta: {n} (hintalapussa hinnan perässä ”*”)", LabelsStaleNote = "{n}: varastokortissa on vanha, luettelosta poikkeava hinta — hintalappu tulostaa luettelon hinnan, kuten kassakin.", LabelsCatalogFailed = "Luetteloa ei voitu lukea — hintalaput tulostetaan varastokorttien hinnoilla.", Review = "Tarkista" },
        ["fr"] = new() { LabelsOverrideNote = "Avec prix propre : {n} (le prix porte « * » sur l’étiquette)", LabelsStaleNote = "{n} : la fiche de stock a un ancien prix différent du catalogue — l’étiquette imprime le prix du catalogue, comme la caisse.", LabelsCatalogFailed = "Impossible de lire le catalogue — les étiquettes sont imprimées avec les prix des fiches de stock.", Review = "Examiner" },
        ["he"] = new() { LabelsOverrideNote = "עם מחיר עצמאי: {n} (בתווית יש „*“ ליד המחיר)", LabelsStaleNote = "{n}: בכרטיס המלאי יש מחיר ישן השונה מהקטלוג — התווית מדפיסה את מחיר הקטלוג, כמו הקופה.", LabelsCatalogFailed = "לא ניתן היה לקרוא את הקטלוג — התוויות מודפסות במחירי כרטיסי המלאי.", Review = "סקירה" },
        ["hi"] = new() { LabelsOverrideNote = "अपने मूल्य के साथ: {n} (टैग पर मूल्य के आगे “*”)", LabelsStaleNote = "{n}: स्टॉक कार्ड में कैटलॉग से अलग पुराना मूल्य है — टैग पर कैटलॉग मूल्य छपता है, जैसा POS पर।", LabelsCatalogFailed = "कैटलॉग पढ़ा नहीं जा सका — टैग स्टॉक कार्ड के मूल्यों से छपते हैं।", Review = "जाँचें" },
        ["hr"] = new() { LabelsOverrideNote = "S vlastitom cijenom: {n} (na oznaci cijena ima „*“)", LabelsStaleNote = "{n}: skladišna kartica ima staru cijenu različitu od kataloga — oznaka ispisuje cijenu iz kataloga, kao i blagajna.", LabelsCatalogFailed = "Katalog nije moguće pročitati — oznake se ispisuju s cijenama iz skladišnih kartica.", Review = "Pregledaj" },
        ["hu"] = new() { LabelsOverrideNote = "Saját árral: {n} (az árcédulán az ár mellett „*” áll)", LabelsStaleNote = "{n}: a raktárkártyán a katalógustól eltérő régi ár szerepel — az árcédula a katalógusárat nyomtatja, akárcsak a pénztár.", LabelsCatalogFailed = "A katalógust nem sikerült beolvasni — az árcédulák a raktárkártyák árával nyomtatódnak.", Review = "Áttekintés" },
        ["hy"] = new() { LabelsOverrideNote = "Սեփական գնով՝ {n} (գնապիտակի վրա գինը «*» ունի)", LabelsStaleNote = "{n}: պահեստի քարտում կատալոգից տարբեր հին գին կա — գնապիտակը տպում է կատալոգի գինը, ինչպես դրամարկղը։", LabelsCatalogFailed = "Կատալոգը չհաջողվեց կարդալ — գնապիտակները տպվում են պահեստի քարտերի գներով։", Review = "Վերանայել" },
        ["id"] = new() { LabelsOverrideNote = "Dengan harga sendiri: {n} (di label harga bertanda “*”)", LabelsStaleNote = "{n}: kartu stok memiliki harga lama yang berbeda dari katalog — label mencetak harga katalog, sama seperti kasir.", LabelsCatalogFailed = "Katalog tidak dapat dibaca — label dicetak dengan harga dari kartu stok.", Review = "Tinjau" },
        ["it"] = new() { LabelsOverrideNote = "Con prezzo proprio: {n} (sul cartellino il prezzo ha «*»)", LabelsStaleNote = "{n}: la scheda di magazzino ha un vecchio prezzo diverso dal catalogo — il cartellino stampa il prezzo del catalogo, come la cassa.", LabelsCatalogFailed = "Impossibile leggere il catalogo — i cartellini vengono stampati con i prezzi delle schede di magazzino.", Review = "Esamina" },
        ["ja"] = new() { LabelsOverrideNote = "独自価格あり：{n}（値札では価格に「*」付き）", LabelsStaleNote = "{n}：在庫カードにカタログと異なる旧価格があります——値札はレジと同じくカタログ価格を印刷します。", LabelsCatalogFailed = "カタログを読み込めませんでした——値札は在庫カードの価格で印刷されます。", Review = "確認" },
        ["ka"] = new() { LabelsOverrideNote = "საკუთარი ფასით: {n} (ეტიკეტზე ფასს „*“ აქვს)", LabelsStaleNote = "{n}: საწყობის ბარათში კატალოგისგან განსხვავებული ძველი ფასია — ეტიკეტი კატალოგის ფასს ბეჭდავს, სალაროსავით.", LabelsCatalogFailed = "კატალოგის წაკითხვა ვერ მოხერხდა — ეტიკეტები საწყობის ბარათების ფასებით იბეჭდება.", Review = "გადასინჯვა" },
        ["kk"] = new() { LabelsOverrideNote = "Өз бағасымен: {n} (жапсырмада бағаның жанында «*»)", LabelsStaleNote = "{n}: қойма карточкасында каталогтан өзгеше ескі баға бар — жапсырма кассадағыдай каталог бағасын басып шығарады.", LabelsCatalogFailed = "Каталог оқылмады — жапсырмалар қойма карточкаларындағы бағамен басылады.", Review = "Қарап шығу" },
        ["ko"] = new() { LabelsOverrideNote = "자체 가격 있음: {n}(가격표의 가격에 “*” 표시)", LabelsStaleNote = "{n}: 재고 카드에 카탈로그와 다른 이전 가격이 있습니다 — 가격표는 계산대와 같이 카탈로그 가격을 인쇄합니다.", LabelsCatalogFailed = "카탈로그를 읽지 못했습니다 — 가격표는 재고 카드 가격으로 인쇄됩니다.", Review = "검토" },
        ["lt"] = new() { LabelsOverrideNote = "Su sava kaina: {n} (etiketėje kaina su “*”)", LabelsStaleNote = "{n}: sandėlio kortelėje sena kaina, besiskirianti nuo katalogo — etiketė spausdina katalogo kainą, kaip ir kasa.", LabelsCatalogFailed = "Nepavyko perskaityti katalogo — etiketės spausdinamos pagal sandėlio kortelių kainas.", Review = "Peržiūrėti" },
        ["mk"] = new() { LabelsOverrideNote = "Со сопствена цена: {n} (на етикетата цената има „*“)", LabelsStaleNote = "{n}: картичката на магацинот има стара цена различна од каталогот — етикетата ја печати цената од каталогот, како и касата.", LabelsCatalogFailed = "Каталогот не може да се прочита — етикетите се печатат со цените од картичките на магацинот.", Review = "Прегледај" },
        ["ms"] = new() { LabelsOverrideNote = "Dengan harga sendiri: {n} (pada label, harga bertanda “*”)", LabelsStaleNote = "{n}: kad stok mempunyai harga lama yang berbeza daripada katalog — label mencetak harga katalog, sama seperti POS.", LabelsCatalogFailed = "Katalog tidak dapat dibaca — label dicetak dengan harga daripada kad stok.", Review = "Semak" },
        ["mt"] = new() { LabelsOverrideNote = "B’prezz proprju: {n} (fuq it-tikketta l-prezz għandu “*”)", LabelsStaleNote = "{n}: il-karta tal-ħażna għandha prezz antik differenti mill-katalgu — it-tikketta tipprinta l-prezz tal-katalgu, bħall-kaxxa.", LabelsCatalogFailed = "Il-katalgu ma setax jinqara — it-tikketti jiġu stampati bil-prezzijiet tal-kartijiet tal-ħażna.", Review = "Irrevedi" },
        ["nl"] = new() { LabelsOverrideNote = "Met eigen prijs: {n} (op het kaartje staat „*” bij de prijs)", LabelsStaleNote = "{n}: de voorraadkaart heeft een oude prijs die afwijkt van de catalogus — het kaartje drukt de catalogusprijs af, net als de kassa.", LabelsCatalogFailed = "De catalogus kon niet worden gelezen — kaartjes worden gedrukt met de prijzen van de voorraadkaarten.", Review = "Beoordelen" },
        ["no"] = new() { LabelsOverrideNote = "Med egen pris: {n} (prisen har «*» på prislappen)", LabelsStaleNote = "{n}: lagerkortet har en gammel pris som avviker fra katalogen — prislappen skriver ut katalogprisen, som kassen.", LabelsCatalogFailed = "Kunne ikke lese katalogen — prislapper skrives ut med prisene fra lagerkortene.", Review = "Gjennomgå" },
        ["pl"] = new() { LabelsOverrideNote = "Z ceną własną: {n} (na metce cena ma „*”)", LabelsStaleNote = "{n}: karta magazynowa ma starą cenę inną niż w katalogu — metka drukuje cenę z katalogu, tak jak kasa.", LabelsCatalogFailed = "Nie udało się odczytać katalogu — metki drukują ceny z kart magazynowych.", Review = "Przejrzyj" },
        ["pt"] = new() { LabelsOverrideNote = "Com preço próprio: {n} (na etiqueta o preço leva «*»)", LabelsStaleNote = "{n}: a ficha de estoque tem um preço antigo diferente do catálogo — a etiqueta imprime o preço do catálogo, como o caixa.", LabelsCatalogFailed = "Não foi possível ler o catálogo — as etiquetas são impressas com os preços das fichas de estoque.", Review = "Revisar" },
        ["ro"] = new() { LabelsOverrideNote = "Cu preț propriu: {n} (pe etichetă prețul are „*”)", LabelsStaleNote = "{n}: fișa de stoc are un preț vechi diferit de catalog — eticheta tipărește prețul din catalog, ca și casa.", LabelsCatalogFailed = "Catalogul nu a putut fi citit — etichetele se tipăresc cu prețurile din fișele de stoc.", Review = "Revizuiește" },
        ["ru"] = new() { LabelsOverrideNote = "Со своей ценой: {n} (на ценнике у цены «*»)", LabelsStaleNote = "{n}: в карточке склада старая цена, отличная от каталога — на ценнике печатается цена каталога, как на кассе.", LabelsCatalogFailed = "Каталог не прочитался — ценники печатаются по ценам карточек склада.", Review = "Разобрать" },
        ["sq"] = new() { LabelsOverrideNote = "Me çmim të veçantë: {n} (në etiketë çmimi ka “*”)", LabelsStaleNote = "{n}: karta e magazinës ka një çmim të vjetër ndryshe nga katalogu — etiketa printon çmimin e katalogut, si arka.", LabelsCatalogFailed = "Katalogu nuk u lexua — etiketat printohen me çmimet e kartave të magazinës.", Review = "Shqyrto" },
        ["sr"] = new() { LabelsOverrideNote = "Са сопственом ценом: {n} (на ознаци цена има „*“)", LabelsStaleNote = "{n}: картица складишта има стару цену различиту од каталога — ознака штампа цену из каталога, као и каса.", LabelsCatalogFailed = "Каталог није могао да се прочита — ознаке се штампају са ценама из картица складишта.", Review = "Прегледај" },
        ["sv"] = new() { LabelsOverrideNote = "Med eget pris: {n} (priset har ”*” på prislappen)", LabelsStaleNote = "{n}: lagerkortet har ett gammalt pris som skiljer sig från katalogen — prislappen skriver ut katalogpriset, precis som kassan.", LabelsCatalogFailed = "Katalogen kunde inte läsas — prislappar skrivs ut med priserna från lagerkorten.", Review = "Granska" },
        ["th"] = new() { LabelsOverrideNote = "มีราคาเฉพาะ: {n} (บนป้ายมี “*” ที่ราคา)", LabelsStaleNote = "{n}: การ์ดสต็อกมีราคาเก่าที่ต่างจากแคตตาล็อก — ป้ายพิมพ์ราคาแคตตาล็อก เหมือนกับ POS", LabelsCatalogFailed = "อ่านแคตตาล็อกไม่ได้ — ป้ายพิมพ์ด้วยราคาจากการ์ดสต็อก", Review = "ตรวจสอบ" },
        ["tr"] = new() { LabelsOverrideNote = "Özel fiyatlı: {n} (etiketteki fiyatta “*”)", LabelsStaleNote = "{n}: stok kartında katalogdan farklı eski bir fiyat var — etiket, kasada olduğu gibi katalog fiyatını basar.", LabelsCatalogFailed = "Katalog okunamadı — etiketler stok kartlarındaki fiyatlarla basılır.", Review = "İncele" },
        ["uk"] = new() { LabelsOverrideNote = "Зі своєю ціною: {n} (на цінніку біля ціни «*»)", LabelsStaleNote = "{n}: у картці складу стара ціна, відмінна від каталогу — цінник друкує ціну каталогу, як каса.", LabelsCatalogFailed = "Каталог не прочитався — цінники друкуються за цінами карток складу.", Review = "Розібрати" },
        ["ur"] = new() { LabelsOverrideNote = "اپنی قیمت کے ساتھ: {n} (ٹیگ پر قیمت کے ساتھ “*”)", LabelsStaleNote = "{n}: اسٹاک کارڈ میں کیٹلاگ سے مختلف پرانی قیمت ہے — ٹیگ پر کیٹلاگ کی قیمت چھپتی ہے، جیسے POS پر۔", LabelsCatalogFailed = "کیٹلاگ پڑھا نہیں جا سکا — ٹیگ اسٹاک کارڈ کی قیمتوں سے چھپتے ہیں۔", Review = "جائزہ لیں" },
        ["uz"] = new() { LabelsOverrideNote = "Oʻz narxi bilan: {n} (yorliqda narx yonida “*” bor)", LabelsStaleNote = "{n}: ombor kartochkasida katalogdan farq qiladigan eski narx bor — yorliq kassadagidek katalog narxini bosadi.", LabelsCatalogFailed = "Katalogni oʻqib boʻlmadi — yorliqlar ombor kartochkalaridagi narxlar bilan bosiladi.", Review = "Koʻrib chiqish" },
        ["vi"] = new() { LabelsOverrideNote = "Có giá riêng: {n} (trên nhãn giá có dấu “*”)", LabelsStaleNote = "{n}: thẻ kho có giá cũ khác danh mục — nhãn in giá danh mục, giống POS.", LabelsCatalogFailed = "Không đọc được danh mục — nhãn được in theo giá trong thẻ kho.", Review = "Xem xét" },
        ["zh"] = new() { LabelsOverrideNote = "有自定义价格：{n}（价签上价格带“*”）", LabelsStaleNote = "{n}：库存卡中有与目录不同的旧价格——价签与收银台一样打印目录价格。", LabelsCatalogFailed = "无法读取目录——价签按库存卡价格打印。", Review = "查看" },
    };

    /// <summary>
    /// Accepts forms such as "de", "pt-BR", "zh_Hant" or padded and upper-case variants. A null or
    /// unrecognised locale gives the English set. The returned instance is shared by every caller
    /// for that language. Because the type is a record with init-only properties, callers cannot
    /// change it; a caller that needs different wording can derive a copy with a with expression,
    /// leaving the table untouched.
    /// </summary>
    public static PosLabelPriceNoteTexts ForLocale(string locale)
    {
        // Null becomes an empty string, surrounding whitespace is dropped, and letters are lowered
        // with invariant rules, so a current culture such as Turkish, with its dotless i, cannot
        // alter the key. Only the part before the first '-' or '_' is kept. Split always returns
        // at least one element, so index 0 exists even for an empty string. Trace: " PT-br " gives
        // "pt-br", then "pt". An input like "-fr" yields an empty key and so falls back to
        // English.
        string key = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Some codes name a language stored under another key: nb, the Norwegian Bokmål code, is
        // stored as no, and the legacy codes iw and in map to he and id. This mapping runs after
        // the split, so "iw-IL" becomes "iw" and then "he", and "IN" becomes "in" and then "id".
        // Every other key passes through unchanged, so adding an alias means adding an arm here as
        // well as keeping the target key in the table.
        key = key switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            _ => key,
        };
        // A found key returns its entry. Anything else, including an empty key or a three-letter
        // code absent from the table, returns the shared English instance. Example: "sv_SE"
        // becomes "sv", which is found; "gsw" is not found, so the caller gets English.
        return ByLocale.TryGetValue(key, out PosLabelPriceNoteTexts? t) ? t : En;
    }

    /// <summary>{n} counts cards printed with their own price.</summary>
    public string LabelsOverrideNote { get; init; } = "{n} with an own price (marked * on the tag)";

    /// <summary>{n} counts cards whose stock-card price differs from the catalog.</summary>
    public string LabelsStaleNote { get; init; } = "{n}: the stock card has an old price different from the catalog — the tag prints the catalog price, same as the POS.";

    /// <summary>The catalog read failed; the tags still print the stock-card prices.</summary>
    public string LabelsCatalogFailed { get; init; } = "Could not read the catalog — tags print the stock card prices.";

    /// <summary>Review action label.</summary>
    public string Review { get; init; } = "Review";

    /// <summary>
    /// Replaces every occurrence of the given name wrapped in braces, compared ordinally. For
    /// example, Fill(texts.LabelsStaleNote, "n", "3") turns "{n}: the stock card…" into "3: the
    /// stock card…". The method is static and uses no instance state, so it works on any string,
    /// and the caller must format the number itself. A text without the token, such as Review,
    /// comes back unchanged, and a misspelt name leaves the braces visible in the output. A null s
    /// throws NullReferenceException, because Replace is called on it.
    /// </summary>
    public static string Fill(string s, string name, string value)
        => s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
