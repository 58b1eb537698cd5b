/*
 * Supplies the labels, hints and messages of a cash-counting screen in one language at a time.
 * Each init-only property holds one text with an English default, and a static table maps
 * lowercase primary language subtags to records whose object initializers override those defaults.
 * ForLocale reduces a locale string such as "de-AT" to its primary subtag, rewrites a few aliases,
 * and returns the matching record or the shared English one. Fill is a separate helper that
 * substitutes a named {token}; only CountAria and NoTable carry one. All records are built once
 * during type initialization and handed out shared, so no caller gets its own copy.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Money;

/// <summary>
/// The counting screen's words, in English and 43 more languages, so a
/// clerk in Arabic counts bills and coins in Arabic. <see cref="Fill"/>
/// substitutes the <c>{n}</c> and <c>{cur}</c> placeholders with their values.
/// </summary>
public sealed record CashCountTexts
{
    /// <summary>
    /// English default, and also the fallback for every translation. Each record in ByLocale
    /// overrides only the properties named in its own initializer. Any property an entry leaves
    /// unassigned keeps the English text given here, with no error at build or run time. A new
    /// property added to this record therefore shows English in all 43 other languages until each
    /// entry assigns it.
    /// </summary>
    public string Bills { get; init; } = "Banknotes";
    /// <summary>
    /// Counterpart of Bills. Like every property here it is init-only, so once a record is built
    /// this text can't be reassigned. A changed variant can only be made as a copy with a
    /// with-expression, which leaves the shared instance in the table untouched.
    /// </summary>
    public string Coins { get; init; } = "Coins";
    /// <summary>
    /// The slash in this text is literal punctuation, not a placeholder. Fill only reacts to a name
    /// wrapped in braces, so the text can be displayed as is.
    /// </summary>
    public string Rest { get; init; } = "Other / small change";
    /// <summary>
    /// Explanatory text for Rest. It contains no {…} token, so passing it through Fill with any
    /// name returns it unchanged.
    /// </summary>
    public string RestHint { get; init; } = "Coins and notes not listed above, as one amount";
    /// <summary>
    /// Plain label with no placeholder. Because records have value equality over all properties,
    /// changing this default also changes equality results for every entry that does not set its
    /// own Total.
    /// </summary>
    public string Total { get; init; } = "Total";
    /// <summary>
    /// Contains the {n} token, which Fill replaces. For example, Fill(texts.CountAria, "n", "5")
    /// yields "Number of 5". The token sits at different positions across translations (first in
    /// the Japanese text, last in the English one), so callers must substitute it rather than
    /// append to the text. A translation that drops or respells the token comes back from Fill
    /// unchanged, because the match is exact and ordinal.
    /// </summary>
    public string CountAria { get; init; } = "Number of {n}";
    /// <summary>
    /// Text for lowering a count by one; the counterpart of Plus. It holds no placeholder, and the
    /// step of one exists only in the wording, not in any value this record carries.
    /// </summary>
    public string Minus { get; init; } = "One less";
    /// <summary>
    /// Text for raising a count by one; the counterpart of Minus. Like Minus, it is a fixed string
    /// with no token to fill.
    /// </summary>
    public string Plus { get; init; } = "One more";
    /// <summary>
    /// Manual and ByDenomination name the two alternative ways the texts describe: typing one sum,
    /// or counting per banknote and coin. NoTable's message points the user to the first of these.
    /// </summary>
    public string Manual { get; init; } = "Enter the amount";
    /// <summary>
    /// Counterpart of Manual. A plain string with no placeholder.
    /// </summary>
    public string ByDenomination { get; init; } = "Count by banknotes and coins";
    /// <summary>
    /// Plain label with no placeholder. Like the other texts, it only stays English in an entry
    /// whose initializer does not assign it.
    /// </summary>
    public string Clear { get; init; } = "Clear";
    /// <summary>
    /// Contains the {cur} token. For example, Fill(texts.NoTable, "cur", "EUR") gives "No banknote
    /// list for EUR yet — enter the amount." The name passed to Fill is "cur" without braces,
    /// because Fill adds them itself. Passing "{cur}" would search for "{{cur}}", find nothing, and
    /// return the text with the raw token still in it.
    /// </summary>
    public string NoTable { get; init; } = "No banknote list for {cur} yet — enter the amount.";
    /// <summary>
    /// This record only supplies the message text. Nothing in this type checks any input or decides
    /// what counts as a whole number.
    /// </summary>
    public string Invalid { get; init; } = "Enter whole numbers of banknotes and coins";
    /// <summary>
    /// Title for the per-denomination count of the opening float. ClosingCount is its counterpart
    /// for counted cash. Neither carries a placeholder.
    /// </summary>
    public string OpeningCount { get; init; } = "Opening float by denomination";
    /// <summary>
    /// Counterpart of OpeningCount. Like every default above, it is what any entry below shows when
    /// its initializer leaves ClosingCount out.
    /// </summary>
    public string ClosingCount { get; init; } = "Counted cash by denomination";

    /// <summary>
    /// Holds the all-defaults English record. It is declared before ByLocale on purpose: static
    /// field initializers run in textual order, so En already exists when ByLocale's initializer
    /// stores it under "en". If the two declarations were swapped, "en" would map to null, and
    /// ForLocale("en") would return null instead of the English texts. The same instance also
    /// serves as the fallback in ForLocale, so every English result is this one shared object.
    /// </summary>
    private static readonly CashCountTexts En = new();

    /// <summary>For a locale, or the English texts when unsupported.</summary>
    public static CashCountTexts ForLocale(string? locale)
    {
        // Reduces any locale string to its primary subtag. Null becomes the empty string, then the
        // text is trimmed, lowercased with invariant casing so the current culture can't change
        // the result, and cut at the first '-' or '_'. Split always returns at least one element,
        // so index 0 is safe even for empty input. For example, " PT-br " becomes "pt",
        // "zh_Hant_TW" becomes "zh", and null or "" becomes "", which matches no key and falls
        // back to English.
        var tag = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Rewrites three tags that name a language under a different code than the table's key.
        // "nb" maps to the "no" entry, and the legacy ISO 639 codes "iw" and "in" map to "he" and
        // "id". No other tag is rewritten, so a tag that is neither listed here nor a key in
        // ByLocale gets the English texts. For example, "nb-NO" becomes "nb", then "no", and
        // returns the Norwegian record.
        tag = tag switch { "nb" => "no", "iw" => "he", "in" => "id", _ => tag };
        // Unknown tags never throw; they return the shared English record. A match returns the
        // very instance stored in ByLocale, so repeated calls for the same language yield the same
        // object. Any derived variant a caller needs must be made with a with-expression, not by
        // changing the returned record.
        return ByLocale.TryGetValue(tag, out var texts) ? texts : En;
    }

    /// <summary>Replaces <c>{name}</c> with its value; literal otherwise.</summary>
    public static string Fill(string s, string name, string value)
        => s.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Keys are compared ordinally and must be the lowercase primary subtags that ForLocale
    /// produces. A key written with capitals or with a region suffix would never be found. The
    /// entries use indexer assignment rather than Add, so a duplicated key silently keeps the later
    /// record instead of failing at type initialization. The whole table and every record in it are
    /// built once, the first time the type is initialized, and are then shared by all callers.
    /// </summary>
    private static readonly Dictionary<string, CashCountTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ar"] = new()
        {
            Bills = "الأوراق النقدية", Coins = "العملات المعدنية", Rest = "أخرى / فكة",
            RestHint = "عملات معدنية وأوراق نقدية غير مذكورة أعلاه، بمبلغ واحد",
            Total = "الإجمالي", CountAria = "عدد {n}", Minus = "واحدة أقل", Plus = "واحدة أكثر",
            Manual = "إدخال المبلغ", ByDenomination = "العدّ حسب الأوراق النقدية والعملات",
            Clear = "مسح",
            NoTable = "لا توجد قائمة أوراق نقدية للعملة {cur} بعد — أدخل المبلغ.",
            Invalid = "أدخل أعدادًا صحيحة من الأوراق النقدية والعملات",
            OpeningCount = "الفكة الافتتاحية حسب الفئة", ClosingCount = "النقد المعدود حسب الفئة",
        },
        ["az"] = new()
        {
            Bills = "Əskinaslar", Coins = "Sikkələr", Rest = "Digər / xırda pul",
            RestHint = "Yuxarıda sadalanmayan sikkə və əskinaslar, bir məbləğ kimi",
            Total = "Cəmi", CountAria = "{n} sayı", Minus = "Birini azalt", Plus = "Birini artır",
            Manual = "Məbləği daxil edin", ByDenomination = "Əskinas və sikkələrlə say", Clear = "Təmizlə",
            NoTable = "{cur} üçün hələ əskinas siyahısı yoxdur — məbləği daxil edin.",
            Invalid = "Əskinas və sikkələrin tam sayını daxil edin",
            OpeningCount = "Nominallar üzrə açılış xırdası", ClosingCount = "Nominallar üzrə sayılmış nağd pul",
        },
        ["bg"] = new()
        {
            Bills = "Банкноти", Coins = "Монети", Rest = "Други / дребни",
            RestHint = "Монети и банкноти, които ги няма по-горе, като една сума",
            Total = "Общо", CountAria = "Брой: {n}", Minus = "С една по-малко",
            Plus = "С една повече", Manual = "Въведете сума", ByDenomination = "Преброй по банкноти и монети",
            Clear = "Изчисти", NoTable = "За {cur} още няма списък с банкноти — въведете сума.",
            Invalid = "Въведете цели числа за банкноти и монети",
            OpeningCount = "Начални дребни по номинал", ClosingCount = "Преброени пари в брой по номинал",
        },
        ["bn"] = new()
        {
            Bills = "নোট", Coins = "কয়েন", Rest = "অন্যান্য / খুচরা",
            RestHint = "উপরে তালিকাভুক্ত নয় এমন কয়েন ও নোট, এক অঙ্কে",
            Total = "মোট", CountAria = "{n}-এর সংখ্যা", Minus = "একটি কম", Plus = "একটি বেশি",
            Manual = "পরিমাণ লিখুন", ByDenomination = "নোট ও কয়েন অনুযায়ী গুনুন", Clear = "সরান",
            NoTable = "{cur}-এর জন্য এখনও নোটের তালিকা নেই — পরিমাণ লিখুন।",
            Invalid = "নোট ও কয়েনের পূর্ণসংখ্যা লিখুন",
            OpeningCount = "মূল্যমান অনুযায়ী শুরুর খুচরা", ClosingCount = "মূল্যমান অনুযায়ী গোনা নগদ",
        },
        ["cs"] = new()
        {
            Bills = "Bankovky", Coins = "Mince", Rest = "Ostatní / drobné",
            RestHint = "Mince a bankovky, které nejsou uvedeny výše, jednou částkou",
            Total = "Celkem", CountAria = "Počet: {n}", Minus = "O jednu méně", Plus = "O jednu více",
            Manual = "Zadat částku", ByDenomination = "Spočítat podle bankovek a mincí", Clear = "Zrušit",
            NoTable = "Pro {cur} zatím není seznam bankovek — zadejte částku.",
            Invalid = "Zadejte celé počty bankovek a mincí",
            OpeningCount = "Počáteční hotovost podle nominálů", ClosingCount = "Přepočítaná hotovost podle nominálů",
        },
        ["da"] = new()
        {
            Bills = "Sedler", Coins = "Mønter", Rest = "Andet / småpenge",
            RestHint = "Mønter og sedler, der ikke er nævnt ovenfor, som ét beløb",
            Total = "I alt", CountAria = "Antal {n}", Minus = "Én færre", Plus = "Én mere",
            Manual = "Indtast beløbet", ByDenomination = "Tæl efter sedler og mønter", Clear = "Ryd",
            NoTable = "Der er endnu ingen seddelliste for {cur} — indtast beløbet.",
            Invalid = "Indtast hele tal for sedler og mønter",
            OpeningCount = "Startkassebeholdning pr. pålydende", ClosingCount = "Talt kontant pr. pålydende",
        },
        ["de"] = new()
        {
            Bills = "Banknoten", Coins = "Münzen", Rest = "Sonstiges / Kleingeld",
            RestHint = "Münzen und Scheine, die oben nicht aufgeführt sind, als ein Betrag",
            Total = "Gesamt", CountAria = "Anzahl {n}", Minus = "Eines weniger", Plus = "Eines mehr",
            Manual = "Betrag eingeben", ByDenomination = "Nach Banknoten und Münzen zählen",
            Clear = "Zurücksetzen",
            NoTable = "Für {cur} gibt es noch keine Banknotenliste — geben Sie den Betrag ein.",
            Invalid = "Geben Sie ganze Zahlen für Banknoten und Münzen ein",
            OpeningCount = "Wechselgeldbestand zu Schichtbeginn nach Stückelung",
            ClosingCount = "Gezähltes Bargeld nach Stückelung",
        },
        ["el"] = new()
        {
            Bills = "Χαρτονομίσματα", Coins = "Κέρματα", Rest = "Άλλα / ψιλά",
            RestHint = "Κέρματα και χαρτονομίσματα που δεν αναφέρονται παραπάνω, ως ένα ποσό",
            Total = "Σύνολο", CountAria = "Πλήθος {n}", Minus = "Ένα λιγότερο", Plus = "Ένα περισσότερο",
            Manual = "Εισαγωγή ποσού", ByDenomination = "Καταμέτρηση ανά χαρτονομίσματα και κέρματα",
            Clear = "Εκκαθάριση",
            NoTable = "Δεν υπάρχει ακόμη λίστα χαρτονομισμάτων για {cur} — εισαγάγετε το ποσό.",
            Invalid = "Εισαγάγετε ακέραιο πλήθος χαρτονομισμάτων και κερμάτων",
            OpeningCount = "Αρχικά ψιλά ανά ονομαστική αξία", ClosingCount = "Καταμετρημένα μετρητά ανά ονομαστική αξία",
        },
        ["es"] = new()
        {
            Bills = "Billetes", Coins = "Monedas", Rest = "Otros / cambio suelto",
            RestHint = "Monedas y billetes que no figuran arriba, como un solo importe",
            CountAria = "Cantidad de {n}", Minus = "Uno menos", Plus = "Uno más",
            Manual = "Introducir el importe", ByDenomination = "Contar por billetes y monedas", Clear = "Borrar",
            NoTable = "Aún no hay lista de billetes para {cur} — introduzca el importe.",
            Invalid = "Introduzca números enteros de billetes y monedas",
            OpeningCount = "Fondo de caja inicial por denominaciones",
            ClosingCount = "Efectivo contado por denominaciones",
        },
        ["fa"] = new()
        {
            Bills = "اسکناس‌ها", Coins = "سکه‌ها", Rest = "سایر / پول خرد",
            RestHint = "سکه‌ها و اسکناس‌هایی که در بالا نیستند، به‌صورت یک مبلغ",
            Total = "جمع", CountAria = "تعداد {n}", Minus = "یکی کمتر", Plus = "یکی بیشتر",
            Manual = "وارد کردن مبلغ", ByDenomination = "شمارش بر اساس اسکناس و سکه", Clear = "پاک کردن",
            NoTable = "هنوز فهرست اسکناس برای {cur} نیست — مبلغ را وارد کنید.",
            Invalid = "تعداد اسکناس‌ها و سکه‌ها را به‌صورت عدد صحیح وارد کنید",
            OpeningCount = "خرد اولیه بر حسب مبلغ اسکناس", ClosingCount = "وجه نقد شمرده‌شده بر حسب مبلغ اسکناس",
        },
        ["fi"] = new()
        {
            Bills = "Setelit", Coins = "Kolikot", Rest = "Muut / pikkuraha",
            RestHint = "Kolikot ja setelit, joita ei ole yllä, yhtenä summana",
            Total = "Yhteensä", CountAria = "{n}: määrä", Minus = "Yksi vähemmän", Plus = "Yksi lisää",
            Manual = "Syötä summa", ByDenomination = "Laske seteleiden ja kolikoiden mukaan",
            Clear = "Tyhjennä", NoTable = "Valuutalle {cur} ei ole vielä seteliluetteloa — syötä summa.",
            Invalid = "Syötä seteleiden ja kolikoiden määrät kokonaislukuina",
            OpeningCount = "Avauskassa nimellisarvoittain", ClosingCount = "Lasketut käteiset nimellisarvoittain",
        },
        ["fr"] = new()
        {
            Bills = "Billets", Coins = "Pièces", Rest = "Autres / petite monnaie",
            RestHint = "Pièces et billets non listés ci-dessus, en un seul montant",
            CountAria = "Nombre de {n}", Minus = "Un de moins", Plus = "Un de plus",
            Manual = "Saisir le montant", ByDenomination = "Compter par billets et pièces", Clear = "Effacer",
            NoTable = "Pas encore de liste de billets pour {cur} — saisissez le montant.",
            Invalid = "Saisissez des nombres entiers de billets et de pièces",
            OpeningCount = "Fonds de caisse initial par valeur", ClosingCount = "Espèces comptées par valeur",
        },
        ["he"] = new()
        {
            Bills = "שטרות", Coins = "מטבעות", Rest = "אחר / עודף",
            RestHint = "מטבעות ושטרות שלא מופיעים למעלה, כסכום אחד",
            Total = "סה״כ", CountAria = "כמות של {n}", Minus = "אחד פחות", Plus = "אחד יותר",
            Manual = "הזנת הסכום", ByDenomination = "ספירה לפי שטרות ומטבעות", Clear = "נקה",
            NoTable = "עדיין אין רשימת שטרות עבור {cur} — יש להזין את הסכום.",
            Invalid = "יש להזין מספרים שלמים של שטרות ומטבעות",
            OpeningCount = "עודף פתיחה לפי ערך", ClosingCount = "מזומן שנספר לפי ערך",
        },
        ["hi"] = new()
        {
            Bills = "नोट", Coins = "सिक्के", Rest = "अन्य / छुट्टे",
            RestHint = "ऊपर सूचीबद्ध न किए गए सिक्के और नोट, एक राशि के रूप में",
            Total = "कुल", CountAria = "{n} की संख्या", Minus = "एक कम", Plus = "एक ज़्यादा",
            Manual = "राशि दर्ज करें", ByDenomination = "नोटों और सिक्कों के अनुसार गिनें", Clear = "साफ़ करें",
            NoTable = "{cur} के लिए अभी नोटों की सूची नहीं है — राशि दर्ज करें।",
            Invalid = "नोटों और सिक्कों की पूर्ण संख्या दर्ज करें",
            OpeningCount = "मूल्यवर्ग के अनुसार शुरुआती छुट्टे", ClosingCount = "मूल्यवर्ग के अनुसार गिना गया नकद",
        },
        ["hr"] = new()
        {
            Bills = "Novčanice", Coins = "Kovanice", Rest = "Ostalo / sitniš",
            RestHint = "Kovanice i novčanice koje nisu navedene gore, kao jedan iznos",
            Total = "Ukupno", CountAria = "Broj: {n}", Minus = "Jedna manje", Plus = "Jedna više",
            Manual = "Unesite iznos", ByDenomination = "Prebroji po novčanicama i kovanicama",
            Clear = "Ukloni", NoTable = "Za {cur} još nema popisa novčanica — unesite iznos.",
            Invalid = "Unesite cijele brojeve novčanica i kovanica",
            OpeningCount = "Početni sitniš po apoenima", ClosingCount = "Prebrojana gotovina po apoenima",
        },
        ["hu"] = new()
        {
            Bills = "Bankjegyek", Coins = "Érmék", Rest = "Egyéb / aprópénz",
            RestHint = "A fent nem szereplő érmék és bankjegyek egy összegben",
            Total = "Összesen", CountAria = "{n} darabszáma", Minus = "Eggyel kevesebb",
            Plus = "Eggyel több", Manual = "Összeg megadása", ByDenomination = "Számolás bankjegyek és érmék szerint",
            Clear = "Törlés",
            NoTable = "{cur} pénznemhez még nincs bankjegylista — adja meg az összeget.",
            Invalid = "Egész számot adjon meg a bankjegyekhez és érmékhez",
            OpeningCount = "Nyitó aprópénz címletenként", ClosingCount = "Megszámolt készpénz címletenként",
        },
        ["hy"] = new()
        {
            Bills = "Թղթադրամներ", Coins = "Մետաղադրամներ", Rest = "Այլ / մանր գումար",
            RestHint = "Վերևում չնշված մետաղադրամներ և թղթադրամներ՝ մեկ գումարով",
            Total = "Ընդամենը", CountAria = "Քանակ՝ {n}", Minus = "Մեկով պակաս", Plus = "Մեկով ավելի",
            Manual = "Մուտքագրել գումարը", ByDenomination = "Հաշվել ըստ թղթադրամների և մետաղադրամների",
            Clear = "Մաքրել",
            NoTable = "{cur} արժույթի համար թղթադրամների ցանկ դեռ չկա — մուտքագրեք գումարը։",
            Invalid = "Մուտքագրեք թղթադրամների և մետաղադրամների ամբողջ թվեր",
            OpeningCount = "Բացման մանրադրամ ըստ անվանական արժեքի",
            ClosingCount = "Հաշված կանխիկ ըստ անվանական արժեքի",
        },
        ["id"] = new()
        {
            Bills = "Uang kertas", Coins = "Koin", Rest = "Lainnya / uang receh",
            RestHint = "Koin dan uang kertas yang tidak tercantum di atas, sebagai satu jumlah",
            CountAria = "Jumlah {n}", Minus = "Kurangi satu", Plus = "Tambah satu",
            Manual = "Masukkan jumlah", ByDenomination = "Hitung menurut uang kertas dan koin", Clear = "Hapus",
            NoTable = "Belum ada daftar uang kertas untuk {cur} — masukkan jumlah.",
            Invalid = "Masukkan bilangan bulat untuk uang kertas dan koin",
            OpeningCount = "Uang kembalian awal per pecahan", ClosingCount = "Uang tunai terhitung per pecahan",
        },
        ["it"] = new()
        {
            Bills = "Banconote", Coins = "Monete", Rest = "Altro / spiccioli",
            RestHint = "Monete e banconote non elencate sopra, come importo unico",
            Total = "Totale", CountAria = "Quantità di {n}", Minus = "Uno in meno", Plus = "Uno in più",
            Manual = "Inserire l’importo", ByDenomination = "Contare per banconote e monete", Clear = "Rimuovi",
            NoTable = "Non c’è ancora un elenco di banconote per {cur} — inserisca l’importo.",
            Invalid = "Inserisca numeri interi di banconote e monete",
            OpeningCount = "Fondo cassa iniziale per taglio", ClosingCount = "Contante contato per taglio",
        },
        ["ja"] = new()
        {
            Bills = "紙幣", Coins = "硬貨", Rest = "その他 / 小銭",
            RestHint = "上に載っていない硬貨と紙幣を、まとめて1つの金額で",
            Total = "合計", CountAria = "{n}の枚数", Minus = "1つ減らす", Plus = "1つ増やす",
            Manual = "金額を入力", ByDenomination = "紙幣と硬貨で数える", Clear = "クリア",
            NoTable = "{cur}の紙幣リストはまだありません — 金額を入力してください。",
            Invalid = "紙幣と硬貨の枚数は整数で入力してください",
            OpeningCount = "額面ごとの開始時釣銭", ClosingCount = "額面ごとの集計現金",
        },
        ["ka"] = new()
        {
            Bills = "ბანკნოტები", Coins = "მონეტები", Rest = "სხვა / წვრილი ფული",
            RestHint = "ზემოთ ჩამოუთვლელი მონეტები და ბანკნოტები ერთი თანხით",
            Total = "ჯამი", CountAria = "რაოდენობა: {n}", Minus = "ერთით ნაკლები", Plus = "ერთით მეტი",
            Manual = "თანხის შეყვანა", ByDenomination = "დათვლა ბანკნოტებისა და მონეტების მიხედვით",
            Clear = "გასუფთავება",
            NoTable = "ვალუტისთვის {cur} ბანკნოტების სია ჯერ არ არის — შეიყვანეთ თანხა.",
            Invalid = "შეიყვანეთ ბანკნოტებისა და მონეტების მთელი რიცხვი",
            OpeningCount = "საწყისი ხურდა ნომინალების მიხედვით", ClosingCount = "დათვლილი ნაღდი ფული ნომინალების მიხედვით",
        },
        ["kk"] = new()
        {
            Bills = "Купюралар", Coins = "Монеталар", Rest = "Басқа / ұсақ ақша",
            RestHint = "Жоғарыда жоқ монеталар мен купюралар, бір сомамен",
            Total = "Барлығы", CountAria = "{n} саны", Minus = "Біреуге азайту", Plus = "Біреуге көбейту",
            Manual = "Соманы енгізу", ByDenomination = "Купюралар мен монеталар бойынша санау",
            Clear = "Алып тастау",
            NoTable = "{cur} үшін купюралар тізімі әлі жоқ — соманы енгізіңіз.",
            Invalid = "Купюралар мен монеталардың бүтін санын енгізіңіз",
            OpeningCount = "Номиналдар бойынша ашылу ұсақ ақшасы", ClosingCount = "Номиналдар бойынша қайта санау",
        },
        ["ko"] = new()
        {
            Bills = "지폐", Coins = "동전", Rest = "기타 / 잔돈",
            RestHint = "위에 없는 동전과 지폐를 한 금액으로",
            Total = "합계", CountAria = "{n} 수량", Minus = "하나 줄이기", Plus = "하나 늘리기",
            Manual = "금액 입력", ByDenomination = "지폐와 동전으로 세기", Clear = "지우기",
            NoTable = "{cur}의 지폐 목록이 아직 없습니다 — 금액을 입력하세요.",
            Invalid = "지폐와 동전은 정수로 입력하세요",
            OpeningCount = "액면가별 시작 잔돈", ClosingCount = "액면가별 집계 현금",
        },
        ["lt"] = new()
        {
            Bills = "Banknotai", Coins = "Monetos", Rest = "Kita / smulkūs pinigai",
            RestHint = "Aukščiau neišvardytos monetos ir banknotai, viena suma",
            Total = "Iš viso", CountAria = "{n} kiekis", Minus = "Vienu mažiau", Plus = "Vienu daugiau",
            Manual = "Įvesti sumą", ByDenomination = "Skaičiuoti pagal banknotus ir monetas",
            Clear = "Išvalyti",
            NoTable = "{cur} dar nėra banknotų sąrašo — įveskite sumą.",
            Invalid = "Įveskite sveikus banknotų ir monetų skaičius",
            OpeningCount = "Pradinė kasa pagal nominalus", ClosingCount = "Suskaičiuoti grynieji pagal nominalus",
        },
        ["mk"] = new()
        {
            Bills = "Банкноти", Coins = "Монети", Rest = "Друго / ситни пари",
            RestHint = "Монети и банкноти што ги нема погоре, како еден износ",
            Total = "Вкупно", CountAria = "Број на {n}", Minus = "Една помалку", Plus = "Една повеќе",
            Manual = "Внесете износ", ByDenomination = "Пресметај по банкноти и монети", Clear = "Исчисти",
            NoTable = "За {cur} уште нема список на банкноти — внесете износ.",
            Invalid = "Внесете цели броеви на банкноти и монети",
            OpeningCount = "Почетни ситни пари по апоени", ClosingCount = "Изброена готовина по апоени",
        },
        ["ms"] = new()
        {
            Bills = "Wang kertas", Coins = "Syiling", Rest = "Lain-lain / wang kecil",
            RestHint = "Syiling dan wang kertas yang tidak disenaraikan di atas, sebagai satu jumlah",
            Total = "Jumlah", CountAria = "Bilangan {n}", Minus = "Kurang satu", Plus = "Lebih satu",
            Manual = "Masukkan jumlah", ByDenomination = "Kira mengikut wang kertas dan syiling", Clear = "Kosongkan",
            NoTable = "Belum ada senarai wang kertas untuk {cur} — masukkan jumlah.",
            Invalid = "Masukkan nombor bulat bagi wang kertas dan syiling",
            OpeningCount = "Wang kecil permulaan mengikut denominasi", ClosingCount = "Tunai dikira mengikut denominasi",
        },
        ["mt"] = new()
        {
            Bills = "Noti", Coins = "Muniti", Rest = "Oħrajn / flus żgħar",
            RestHint = "Muniti u noti li mhumiex elenkati hawn fuq, bħala ammont wieħed",
            CountAria = "Numru ta’ {n}", Minus = "Wieħed anqas", Plus = "Wieħed iżjed",
            Manual = "Daħħal l-ammont", ByDenomination = "Għodd skont in-noti u l-muniti", Clear = "Neħħi",
            NoTable = "Għad m’hemmx lista ta’ noti għal {cur} — daħħal l-ammont.",
            Invalid = "Daħħal numri sħaħ ta’ noti u muniti",
            OpeningCount = "Flus żgħar tal-ftuħ skont id-denominazzjoni",
            ClosingCount = "Flus kontanti magħduda skont id-denominazzjoni",
        },
        ["nl"] = new()
        {
            Bills = "Bankbiljetten", Coins = "Munten", Rest = "Overig / kleingeld",
            RestHint = "Munten en biljetten die hierboven niet staan, als één bedrag",
            Total = "Totaal", CountAria = "Aantal {n}", Minus = "Eén minder", Plus = "Eén meer",
            Manual = "Bedrag invoeren", ByDenomination = "Tellen op biljetten en munten", Clear = "Wissen",
            NoTable = "Er is nog geen biljettenlijst voor {cur} — voer het bedrag in.",
            Invalid = "Voer hele aantallen biljetten en munten in",
            OpeningCount = "Beginkas per coupure", ClosingCount = "Getelde contanten per coupure",
        },
        ["no"] = new()
        {
            Bills = "Sedler", Coins = "Mynter", Rest = "Annet / småpenger",
            RestHint = "Mynter og sedler som ikke står ovenfor, som ett beløp",
            Total = "Totalt", CountAria = "Antall {n}", Minus = "Én færre", Plus = "Én til",
            Manual = "Skriv inn beløpet", ByDenomination = "Tell etter sedler og mynter", Clear = "Fjern",
            NoTable = "Det finnes ennå ingen seddelliste for {cur} — skriv inn beløpet.",
            Invalid = "Skriv inn hele tall for sedler og mynter",
            OpeningCount = "Vekslepenger ved åpning per pålydende", ClosingCount = "Telt kontanter per pålydende",
        },
        ["pl"] = new()
        {
            Bills = "Banknoty", Coins = "Monety", Rest = "Inne / drobne",
            RestHint = "Monety i banknoty, których nie ma wyżej, jedną kwotą",
            Total = "Razem", CountAria = "Liczba: {n}", Minus = "O jeden mniej", Plus = "O jeden więcej",
            Manual = "Wprowadź kwotę", ByDenomination = "Policz według banknotów i monet", Clear = "Wyczyść",
            NoTable = "Dla {cur} nie ma jeszcze listy banknotów — wprowadź kwotę.",
            Invalid = "Wprowadź całkowitą liczbę banknotów i monet",
            OpeningCount = "Kwota początkowa w kasie według nominałów",
            ClosingCount = "Przeliczona gotówka według nominałów",
        },
        ["pt"] = new()
        {
            Bills = "Cédulas", Coins = "Moedas", Rest = "Outros / trocados",
            RestHint = "Moedas e cédulas não listadas acima, em um único valor",
            CountAria = "Quantidade de {n}", Minus = "Um a menos", Plus = "Um a mais",
            Manual = "Inserir o valor", ByDenomination = "Contar por cédulas e moedas", Clear = "Limpar",
            NoTable = "Ainda não há lista de cédulas para {cur} — insira o valor.",
            Invalid = "Insira números inteiros de cédulas e moedas",
            OpeningCount = "Fundo de troco inicial por valor", ClosingCount = "Dinheiro contado por valor",
        },
        ["ro"] = new()
        {
            Bills = "Bancnote", Coins = "Monede", Rest = "Altele / mărunțiș",
            RestHint = "Monede și bancnote care nu sunt enumerate mai sus, ca o singură sumă",
            CountAria = "Număr de {n}", Minus = "Cu unul mai puțin", Plus = "Cu unul mai mult",
            Manual = "Introduceți suma", ByDenomination = "Numără după bancnote și monede", Clear = "Șterge",
            NoTable = "Încă nu există listă de bancnote pentru {cur} — introduceți suma.",
            Invalid = "Introduceți numere întregi de bancnote și monede",
            OpeningCount = "Fond de casă inițial pe valori", ClosingCount = "Numerar numărat pe valori",
        },
        ["ru"] = new()
        {
            Bills = "Купюры", Coins = "Монеты", Rest = "Прочее / мелочь",
            RestHint = "Монеты и купюры, которых нет выше, одной суммой",
            Total = "Итого", CountAria = "Количество, номинал {n}", Minus = "На одну меньше",
            Plus = "На одну больше", Manual = "Ввести сумму", ByDenomination = "Посчитать по купюрам и монетам",
            Clear = "Очистить", NoTable = "Для {cur} пока нет списка купюр — введите сумму.",
            Invalid = "Введите целое число купюр и монет",
            OpeningCount = "Размен по номиналам", ClosingCount = "Пересчёт по номиналам",
        },
        ["sq"] = new()
        {
            Bills = "Kartëmonedha", Coins = "Monedha", Rest = "Të tjera / pará të vogla",
            RestHint = "Monedhat dhe kartëmonedhat që nuk janë renditur më sipër, si një shumë",
            Total = "Totali", CountAria = "Numri i {n}", Minus = "Një më pak", Plus = "Një më shumë",
            Manual = "Vendos shumën", ByDenomination = "Numëro sipas kartëmonedhave dhe monedhave", Clear = "Pastro",
            NoTable = "Ende nuk ka listë kartëmonedhash për {cur} — vendosni shumën.",
            Invalid = "Vendosni numra të plotë kartëmonedhash dhe monedhash",
            OpeningCount = "Kusuri fillestar sipas kupyrave", ClosingCount = "Para të numëruara sipas kupyrave",
        },
        ["sr"] = new()
        {
            Bills = "Новчанице", Coins = "Новчићи", Rest = "Остало / ситниш",
            RestHint = "Новчићи и новчанице којих нема изнад, једним износом",
            Total = "Укупно", CountAria = "Број: {n}", Minus = "Једна мање", Plus = "Једна више",
            Manual = "Унесите износ", ByDenomination = "Пребројај по новчаницама и новчићима",
            Clear = "Уклони", NoTable = "За {cur} још нема списка новчаница — унесите износ.",
            Invalid = "Унесите цео број новчаница и новчића",
            OpeningCount = "Почетни ситниш по апоенима", ClosingCount = "Пребројан кеш по апоенима",
        },
        ["sv"] = new()
        {
            Bills = "Sedlar", Coins = "Mynt", Rest = "Övrigt / växel",
            RestHint = "Mynt och sedlar som inte finns ovan, som ett belopp",
            Total = "Totalt", CountAria = "Antal {n}", Minus = "En färre", Plus = "En till",
            Manual = "Ange beloppet", ByDenomination = "Räkna efter sedlar och mynt", Clear = "Rensa",
            NoTable = "Det finns ännu ingen sedellista för {cur} — ange beloppet.",
            Invalid = "Ange heltal för sedlar och mynt",
            OpeningCount = "Ingångsväxel per valör", ClosingCount = "Räknade kontanter per valör",
        },
        ["th"] = new()
        {
            Bills = "ธนบัตร", Coins = "เหรียญ", Rest = "อื่น ๆ / เศษเหรียญ",
            RestHint = "เหรียญและธนบัตรที่ไม่อยู่ในรายการด้านบน รวมเป็นยอดเดียว",
            Total = "รวม", CountAria = "จำนวน {n}", Minus = "ลดลงหนึ่ง", Plus = "เพิ่มขึ้นหนึ่ง",
            Manual = "กรอกจำนวนเงิน", ByDenomination = "นับตามธนบัตรและเหรียญ", Clear = "ล้าง",
            NoTable = "ยังไม่มีรายการธนบัตรสำหรับ {cur} — กรอกจำนวนเงิน",
            Invalid = "กรอกจำนวนธนบัตรและเหรียญเป็นจำนวนเต็ม",
            OpeningCount = "เงินทอนเริ่มต้นแยกตามชนิดราคา", ClosingCount = "เงินสดที่นับแยกตามชนิดราคา",
        },
        ["tr"] = new()
        {
            Bills = "Banknotlar", Coins = "Madeni paralar", Rest = "Diğer / bozuk para",
            RestHint = "Yukarıda listelenmeyen madeni paralar ve banknotlar, tek tutar olarak",
            Total = "Toplam", CountAria = "{n} adedi", Minus = "Bir eksik", Plus = "Bir fazla",
            Manual = "Tutarı girin", ByDenomination = "Banknot ve madeni paraya göre say", Clear = "Temizle",
            NoTable = "{cur} için henüz banknot listesi yok — tutarı girin.",
            Invalid = "Banknot ve madeni paraların tam sayısını girin",
            OpeningCount = "Nominal değere göre açılış bozukluğu", ClosingCount = "Nominal değere göre sayılan nakit",
        },
        ["uk"] = new()
        {
            Bills = "Купюри", Coins = "Монети", Rest = "Інше / дрібниця",
            RestHint = "Монети й купюри, яких немає вище, однією сумою",
            Total = "Разом", CountAria = "Кількість, номінал {n}", Minus = "На одну менше",
            Plus = "На одну більше", Manual = "Ввести суму", ByDenomination = "Порахувати за купюрами та монетами",
            Clear = "Зняти", NoTable = "Для {cur} поки немає списку купюр — введіть суму.",
            Invalid = "Введіть ціле число купюр і монет",
            OpeningCount = "Розмін за номіналами", ClosingCount = "Перерахунок за номіналами",
        },
        ["ur"] = new()
        {
            Bills = "نوٹ", Coins = "سکے", Rest = "دیگر / ریزگاری",
            RestHint = "اوپر درج نہ کیے گئے سکے اور نوٹ، ایک رقم کی صورت میں",
            Total = "کل", CountAria = "{n} کی تعداد", Minus = "ایک کم", Plus = "ایک زیادہ",
            Manual = "رقم درج کریں", ByDenomination = "نوٹوں اور سکوں کے حساب سے گنیں", Clear = "صاف کریں",
            NoTable = "{cur} کے لیے ابھی نوٹوں کی فہرست نہیں ہے — رقم درج کریں۔",
            Invalid = "نوٹوں اور سکوں کی مکمل تعداد درج کریں",
            OpeningCount = "مالیت کے لحاظ سے ابتدائی ریزگاری", ClosingCount = "مالیت کے لحاظ سے گنی ہوئی نقدی",
        },
        ["uz"] = new()
        {
            Bills = "Qog‘oz pullar", Coins = "Tangalar", Rest = "Boshqa / mayda pul",
            RestHint = "Yuqorida ko‘rsatilmagan tanga va qog‘oz pullar, bitta summa sifatida",
            Total = "Jami", CountAria = "{n} soni", Minus = "Bittaga kamaytirish", Plus = "Bittaga oshirish",
            Manual = "Summani kiritish", ByDenomination = "Qog‘oz pul va tangalar bo‘yicha sanash",
            Clear = "Tozalash",
            NoTable = "{cur} uchun hozircha qog‘oz pullar ro‘yxati yo‘q — summani kiriting.",
            Invalid = "Qog‘oz pul va tangalarning butun sonini kiriting",
            OpeningCount = "Nominallar bo‘yicha boshlang‘ich mayda pul", ClosingCount = "Nominallar bo‘yicha sanalgan naqd pul",
        },
        ["vi"] = new()
        {
            Bills = "Tiền giấy", Coins = "Tiền xu", Rest = "Khác / tiền lẻ",
            RestHint = "Tiền xu và tiền giấy không có trong danh sách trên, nhập một tổng",
            Total = "Tổng", CountAria = "Số lượng {n}", Minus = "Bớt một", Plus = "Thêm một",
            Manual = "Nhập số tiền", ByDenomination = "Đếm theo tiền giấy và tiền xu", Clear = "Xóa",
            NoTable = "Chưa có danh sách tiền giấy cho {cur} — hãy nhập số tiền.",
            Invalid = "Nhập số nguyên cho tiền giấy và tiền xu",
            OpeningCount = "Tiền lẻ đầu ca theo mệnh giá", ClosingCount = "Tiền mặt đã đếm theo mệnh giá",
        },
        ["zh"] = new()
        {
            Bills = "纸币", Coins = "硬币", Rest = "其他/零钱",
            RestHint = "上方未列出的硬币和纸币，合计为一笔金额",
            Total = "合计", CountAria = "{n}的数量", Minus = "减少一个", Plus = "增加一个",
            Manual = "输入金额", ByDenomination = "按纸币和硬币清点", Clear = "清除",
            NoTable = "{cur}暂无纸币列表——请输入金额。",
            Invalid = "请输入纸币和硬币的整数数量",
            OpeningCount = "按面额的开班备用金", ClosingCount = "按面额清点的现金",
        },
    };
}
