/*
 * Supplies the short fixed words for a search bar and for tiles that describe seated tables, as
 * one immutable record per language. Each property carries its English text as an initializer
 * default. A private static table keyed by lowercase two-letter language codes holds one instance
 * per language, and each entry is built with an object initializer that overrides only the
 * properties it names. ForLocale reduces whatever culture string it gets to its primary subtag,
 * folds three alias codes onto table keys, and returns the matching instance or the shared English
 * one. Callers receive shared instances, never copies, and never null.
 */
namespace Garvora.Pos.Taking;

/// <summary>
/// The fixed, localisable words around <see cref="PosOpenBillsComposer"/>'s
/// tiles — its find-a-seated-table bar and every tile chrome word
/// that shared the take screen's <c>PosBuildUi</c>. They
/// are here, not in <c>PosBuildUi</c>, only because <c>Garvora.Pos</c> cannot
/// reference an App project; <c>PosBuildUi</c> mirrors each by an
/// AOT-verifiable sentinel. Translated into every
/// curated-shell locale; anything else — a cashier's own tongue — reads as
/// English, the universal fallback.
/// </summary>
public sealed record PosOpenBillsTexts
{
    /// <summary>
    /// The English text here is the default for every instance, so a table entry that omits this or
    /// any other property shows English for it. The "ab" entry, for example, sets only Search,
    /// Clear and Nothing, so its two Describe lines, IdleSuffix and IdleBadge come out in English.
    /// A new property therefore needs only a default here to have words in every language. Each
    /// translation then has to be added entry by entry to replace that default.
    /// </summary>
    public string Search { get; init; } = "Find: number or name";

    /// <summary>
    /// Every property is init-only, so the table's instances cannot be changed once built. A caller
    /// that wants different words must copy with a with expression, which leaves untouched the
    /// shared instance that ForLocale hands to every other caller. Record value equality also means
    /// two instances with identical words compare equal even when they are different objects.
    /// </summary>
    public string Clear { get; init; } = "Clear";

    /// <summary>
    /// Nothing in this type formats, trims or substitutes; each string is returned exactly as
    /// written. This matters for the {seated} and {idle} tokens in DescribeOrder and
    /// DescribeServed. Every translation spells both tokens exactly as the defaults do, but not
    /// always in the same order or spacing. "ar" and several others put {idle} last, and "ja" sets
    /// both directly against the surrounding words with no spaces.
    /// </summary>
    public string Nothing { get; init; } = "Nothing found";

    /// <summary>"{seated} · {idle} since the last order" — the last order taken.</summary>
    public string DescribeOrder { get; init; } = "Seated {seated} · {idle} since the last order";

    /// <summary>"{seated} · {idle} since the last dish was served" — the kitchen's latest mark, when it is the later one.</summary>
    public string DescribeServed { get; init; } = "Seated {seated} · {idle} since the last dish was served";

    /// <summary>Appended to an inattentive meta line; begins disambiguated ("— table needs attention").</summary>
    public string IdleSuffix { get; init; } = " — table needs attention";

    /// <summary>An inattentive tile's whole label; begins disambiguated ("needs attention").</summary>
    public string IdleBadge { get; init; } = "needs attention";

    /// <summary>
    /// This instance is built with no initializer, so it holds only the English defaults. Its place
    /// above ByLocale matters because C# runs static field initializers in textual order, and
    /// ByLocale's "en" entry reads this field. Declared below the table, it would still be null
    /// when that entry is stored. It is also the single object ForLocale returns for any unknown
    /// code, so an "en" lookup and the fallback yield the same reference.
    /// </summary>
    public static readonly PosOpenBillsTexts En = new();

    /// <summary>
    /// Keyed by <c>UiLocaleCatalog</c>'s culture codes exactly. Secondary tongues
    /// with no translation, and every tongue the cashier writes that is not one of
    /// the curated locales' primary codes — "en_US", "de-AT", "zh-Hans" — fall back
    /// to <see cref="En"/>, resolved from its primary subtag first: the take
    /// screen is fail-open by design, no tongue may strand it.
    /// </summary>
    private static readonly Dictionary<string, PosOpenBillsTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ab"] = new PosOpenBillsTexts { Search = "Аԥшаара: аномер ма ахьӡ", Clear = "Ацқьара", Nothing = "Акгьы ԥшаам" },
        ["ar"] = new PosOpenBillsTexts { Search = "بحث: الرقم أو الاسم", Clear = "مسح", Nothing = "لم يُعثر على شيء", DescribeOrder = "جالسون {seated} · منذ آخر طلب {idle}", DescribeServed = "جالسون {seated} · منذ آخر طبق قُدّم {idle}", IdleSuffix = "— الطاولة تحتاج إلى انتباه", IdleBadge = "يتطلب الانتباه" },
        ["az"] = new PosOpenBillsTexts { Search = "Axtar: nömrə və ya ad", Clear = "Təmizlə", Nothing = "Heç nə tapılmadı", DescribeOrder = "Əyləşib: {seated} · son sifarişdən {idle}", DescribeServed = "Əyləşib: {seated} · son yemək veriləndən {idle}", IdleSuffix = "— stola diqqət lazımdır", IdleBadge = "Diqqət tələb edir" },
        ["bg"] = new PosOpenBillsTexts { Search = "Търсене: номер или име", Clear = "Изчисти", Nothing = "Нищо не е намерено", DescribeOrder = "Седят {seated} · {idle} от последната поръчка", DescribeServed = "Седят {seated} · {idle} от последното сервирано ястие", IdleSuffix = "— масата иска внимание", IdleBadge = "Изисква внимание" },
        ["bn"] = new PosOpenBillsTexts { Search = "খুঁজুন: নম্বর বা নাম", Clear = "মুছুন", Nothing = "কিছু পাওয়া যায়নি", DescribeOrder = "বসে আছেন {seated} · শেষ অর্ডারের পর {idle}", DescribeServed = "বসে আছেন {seated} · শেষ পদ পরিবেশনের পর {idle}", IdleSuffix = "— টেবিলে মনোযোগ দরকার", IdleBadge = "নজর দেওয়া প্রয়োজন" },
        ["cs"] = new PosOpenBillsTexts { Search = "Hledat: číslo nebo jméno", Clear = "Vymazat", Nothing = "Nic nenalezeno", DescribeOrder = "Sedí {seated} · {idle} od poslední objednávky", DescribeServed = "Sedí {seated} · {idle} od posledního podaného jídla", IdleSuffix = "— stůl potřebuje pozornost", IdleBadge = "Vyžaduje pozornost" },
        ["da"] = new PosOpenBillsTexts { Search = "Søg: nummer eller navn", Clear = "Ryd", Nothing = "Intet fundet", DescribeOrder = "Siddende {seated} · {idle} siden seneste ordre", DescribeServed = "Siddende {seated} · {idle} siden seneste serverede ret", IdleSuffix = "— bordet kræver opmærksomhed", IdleBadge = "Kræver opmærksomhed" },
        ["de"] = new PosOpenBillsTexts { Search = "Suchen: Nummer oder Name", Clear = "Leeren", Nothing = "Nichts gefunden", DescribeOrder = "Am Tisch {seated} · {idle} seit der letzten Bestellung", DescribeServed = "Am Tisch {seated} · {idle} seit dem zuletzt servierten Gericht", IdleSuffix = "— Tisch braucht Aufmerksamkeit", IdleBadge = "Braucht Aufmerksamkeit" },
        ["el"] = new PosOpenBillsTexts { Search = "Αναζήτηση: αριθμός ή όνομα", Clear = "Καθαρισμός", Nothing = "Δεν βρέθηκε τίποτα", DescribeOrder = "Κάθονται {seated} · {idle} από την τελευταία παραγγελία", DescribeServed = "Κάθονται {seated} · {idle} από το τελευταίο πιάτο που σερβιρίστηκε", IdleSuffix = "— το τραπέζι θέλει προσοχή", IdleBadge = "Απαιτείται προσοχή" },
        ["es"] = new PosOpenBillsTexts { Search = "Buscar: número o nombre", Clear = "Borrar", Nothing = "No se encontró nada", DescribeOrder = "En la mesa: {seated} · {idle} desde el último pedido", DescribeServed = "En la mesa: {seated} · {idle} desde el último plato servido", IdleSuffix = "— la mesa necesita atención", IdleBadge = "necesita atención" },
        ["fa"] = new PosOpenBillsTexts { Search = "جستجو: شماره یا نام", Clear = "پاک کردن", Nothing = "چیزی پیدا نشد", DescribeOrder = "نشسته\u200Cاند {seated} · از آخرین سفارش {idle}", DescribeServed = "نشسته\u200Cاند {seated} · از آخرین غذای سرو\u200Cشده {idle}", IdleSuffix = "— میز نیاز به توجه دارد", IdleBadge = "نیازمند توجه" },
        ["fi"] = new PosOpenBillsTexts { Search = "Hae: numero tai nimi", Clear = "Tyhjennä", Nothing = "Mitään ei löytynyt", DescribeOrder = "Istumassa {seated} · {idle} viimeisestä tilauksesta", DescribeServed = "Istumassa {seated} · {idle} viimeisestä tarjoillusta annoksesta", IdleSuffix = "— pöytä tarvitsee huomiota", IdleBadge = "Vaatii huomiota" },
        ["fr"] = new PosOpenBillsTexts { Search = "Rechercher : numéro ou nom", Clear = "Effacer", Nothing = "Aucun résultat", DescribeOrder = "Installés : {seated} · {idle} depuis la dernière commande", DescribeServed = "Installés : {seated} · {idle} depuis le dernier plat servi", IdleSuffix = "— table à surveiller", IdleBadge = "Nécessite une attention" },
        ["he"] = new PosOpenBillsTexts { Search = "חיפוש: מספר או שם", Clear = "ניקוי", Nothing = "לא נמצא דבר", DescribeOrder = "יושבים {seated} · {idle} מאז ההזמנה האחרונה", DescribeServed = "יושבים {seated} · {idle} מאז המנה האחרונה שהוגשה", IdleSuffix = "— השולחן דורש תשומת לב", IdleBadge = "דורש תשומת לב" },
        ["hi"] = new PosOpenBillsTexts { Search = "खोजें: नंबर या नाम", Clear = "साफ़ करें", Nothing = "कुछ नहीं मिला", DescribeOrder = "बैठे हैं {seated} · पिछले ऑर्डर के बाद {idle}", DescribeServed = "बैठे हैं {seated} · पिछला व्यंजन परोसे जाने के बाद {idle}", IdleSuffix = "— टेबल पर ध्यान चाहिए", IdleBadge = "ध्यान देने की आवश्यकता है" },
        ["hr"] = new PosOpenBillsTexts { Search = "Traži: broj ili ime", Clear = "Očisti", Nothing = "Ništa nije pronađeno", DescribeOrder = "Sjedi {seated} · {idle} od zadnje narudžbe", DescribeServed = "Sjedi {seated} · {idle} od zadnjeg posluženog jela", IdleSuffix = "— stol traži pažnju", IdleBadge = "Zahtijeva pažnju" },
        ["hu"] = new PosOpenBillsTexts { Search = "Keresés: szám vagy név", Clear = "Törlés", Nothing = "Nincs találat", DescribeOrder = "Ülnek: {seated} · {idle} az utolsó rendelés óta", DescribeServed = "Ülnek: {seated} · {idle} az utoljára felszolgált étel óta", IdleSuffix = "— az asztal figyelmet igényel", IdleBadge = "Figyelmet igényel" },
        ["hy"] = new PosOpenBillsTexts { Search = "Գտնել՝ համար կամ անուն", Clear = "Մաքրել", Nothing = "Ոչինչ չի գտնվել", DescribeOrder = "Նստած է {seated} · վերջին պատվերից {idle}", DescribeServed = "Նստած է {seated} · վերջին մատուցումից {idle}", IdleSuffix = "— սեղանը ուշադրություն է պահանջում", IdleBadge = "Պետք է ուշադրություն" },
        ["id"] = new PosOpenBillsTexts { Search = "Cari: nomor atau nama", Clear = "Hapus", Nothing = "Tidak ditemukan", DescribeOrder = "Duduk {seated} · {idle} sejak pesanan terakhir", DescribeServed = "Duduk {seated} · {idle} sejak hidangan terakhir disajikan", IdleSuffix = "— meja perlu perhatian", IdleBadge = "Perlu perhatian" },
        ["it"] = new PosOpenBillsTexts { Search = "Cerca: numero o nome", Clear = "Cancella", Nothing = "Nessun risultato", DescribeOrder = "Seduti {seated} · {idle} dall’ultimo ordine", DescribeServed = "Seduti {seated} · {idle} dall’ultimo piatto servito", IdleSuffix = "— tavolo da seguire", IdleBadge = "Richiede attenzione" },
        ["ja"] = new PosOpenBillsTexts { Search = "検索：番号または名前", Clear = "クリア", Nothing = "見つかりません", DescribeOrder = "着席{seated} · 最後の注文から{idle}", DescribeServed = "着席{seated} · 最後の提供から{idle}", IdleSuffix = "—テーブルに要対応", IdleBadge = "要確認" },
        ["ka"] = new PosOpenBillsTexts { Search = "ძებნა: ნომერი ან სახელი", Clear = "გასუფთავება", Nothing = "ვერაფერი მოიძებნა", DescribeOrder = "ზის {seated} · ბოლო შეკვეთიდან {idle}", DescribeServed = "ზის {seated} · ბოლო მიტანიდან {idle}", IdleSuffix = "— მაგიდას ყურადღება სჭირდება", IdleBadge = "საჭიროებს ყურადღებას" },
        ["kk"] = new PosOpenBillsTexts { Search = "Табу: нөмір немесе аты", Clear = "Тазалау", Nothing = "Ештеңе табылмады", DescribeOrder = "Отырғандар {seated} · соңғы тапсырыстан бері {idle}", DescribeServed = "Отырғандар {seated} · соңғы тағам берілгеннен бері {idle}", IdleSuffix = "— үстел назарсыз", IdleBadge = "Назар аударуды талап етеді" },
        ["ko"] = new PosOpenBillsTexts { Search = "찾기: 번호 또는 이름", Clear = "지우기", Nothing = "찾을 수 없음", DescribeOrder = "착석 {seated} · 마지막 주문 후 {idle}", DescribeServed = "착석 {seated} · 마지막 서빙 후 {idle}", IdleSuffix = "— 테이블 확인 필요", IdleBadge = "조치 필요" },
        ["lt"] = new PosOpenBillsTexts { Search = "Ieškoti: numeris arba vardas", Clear = "Išvalyti", Nothing = "Nieko nerasta", DescribeOrder = "Sėdi {seated} · {idle} nuo paskutinio užsakymo", DescribeServed = "Sėdi {seated} · {idle} nuo paskutinio patiekto patiekalo", IdleSuffix = "— stalui reikia dėmesio", IdleBadge = "Reikia dėmesio" },
        ["mk"] = new PosOpenBillsTexts { Search = "Најди: број или име", Clear = "Исчисти", Nothing = "Ништо не е пронајдено", DescribeOrder = "Седат {seated} · {idle} од последната нарачка", DescribeServed = "Седат {seated} · {idle} од последното послужено јадење", IdleSuffix = "— масата бара внимание", IdleBadge = "Потребно е внимание" },
        ["ms"] = new PosOpenBillsTexts { Search = "Cari: nombor atau nama", Clear = "Kosongkan", Nothing = "Tiada apa-apa ditemui", DescribeOrder = "Duduk {seated} · {idle} sejak pesanan terakhir", DescribeServed = "Duduk {seated} · {idle} sejak hidangan terakhir dihidang", IdleSuffix = "— meja perlu perhatian", IdleBadge = "Perlu perhatian" },
        ["mt"] = new PosOpenBillsTexts { Search = "Fittex: numru jew isem", Clear = "Ħassar", Nothing = "Ma nstab xejn", DescribeOrder = "Bilqiegħda {seated} · {idle} mill-aħħar ordni", DescribeServed = "Bilqiegħda {seated} · {idle} mill-aħħar platt servit", IdleSuffix = "— il-mejda teħtieġ attenzjoni", IdleBadge = "Jeħtieġ attenzjoni" },
        ["nl"] = new PosOpenBillsTexts { Search = "Zoeken: nummer of naam", Clear = "Wissen", Nothing = "Niets gevonden", DescribeOrder = "Aan tafel {seated} · {idle} sinds de laatste bestelling", DescribeServed = "Aan tafel {seated} · {idle} sinds het laatst geserveerde gerecht", IdleSuffix = "— tafel heeft aandacht nodig", IdleBadge = "Aandacht vereist" },
        ["no"] = new PosOpenBillsTexts { Search = "Søk: nummer eller navn", Clear = "Tøm", Nothing = "Ingenting funnet", DescribeOrder = "Sittende {seated} · {idle} siden siste bestilling", DescribeServed = "Sittende {seated} · {idle} siden siste servert rett", IdleSuffix = "— bordet trenger oppmerksomhet", IdleBadge = "Trenger oppmerksomhet" },
        ["pl"] = new PosOpenBillsTexts { Search = "Szukaj: numer lub nazwa", Clear = "Wyczyść", Nothing = "Nic nie znaleziono", DescribeOrder = "Przy stole {seated} · {idle} od ostatniego zamówienia", DescribeServed = "Przy stole {seated} · {idle} od ostatnio podanego dania", IdleSuffix = "— stolik wymaga uwagi", IdleBadge = "Wymaga uwagi" },
        ["pt"] = new PosOpenBillsTexts { Search = "Procurar: número ou nome", Clear = "Limpar", Nothing = "Nada encontrado", DescribeOrder = "Na mesa: {seated} · {idle} desde o último pedido", DescribeServed = "Na mesa: {seated} · {idle} desde o último prato servido", IdleSuffix = "— a mesa precisa de atenção", IdleBadge = "precisa de atenção" },
        ["ro"] = new PosOpenBillsTexts { Search = "Caută: număr sau nume", Clear = "Șterge", Nothing = "Nu s-a găsit nimic", DescribeOrder = "Așezați {seated} · {idle} de la ultima comandă", DescribeServed = "Așezați {seated} · {idle} de la ultimul preparat servit", IdleSuffix = "— masa necesită atenție", IdleBadge = "Necesită atenție" },
        ["ru"] = new PosOpenBillsTexts { Search = "Найти: номер или имя", Clear = "Очистить", Nothing = "Ничего не найдено", DescribeOrder = "Сидят {seated} · с последнего заказа {idle}", DescribeServed = "Сидят {seated} · с последней подачи {idle}", IdleSuffix = " — стол без внимания", IdleBadge = "без внимания" },
        ["sq"] = new PosOpenBillsTexts { Search = "Kërko: numri ose emri", Clear = "Pastro", Nothing = "Nuk u gjet asgjë", DescribeOrder = "Të ulur {seated} · {idle} nga porosia e fundit", DescribeServed = "Të ulur {seated} · {idle} nga pjata e fundit e shërbyer", IdleSuffix = "— tavolina ka nevojë për vëmendje", IdleBadge = "Kërkon vëmendje" },
        ["sr"] = new PosOpenBillsTexts { Search = "Пронађи: број или име", Clear = "Обриши", Nothing = "Ништа није пронађено", DescribeOrder = "Седи {seated} · {idle} од последње поруџбине", DescribeServed = "Седи {seated} · {idle} од последњег послуженог јела", IdleSuffix = "— сто тражи пажњу", IdleBadge = "Захтева пажњу" },
        ["sv"] = new PosOpenBillsTexts { Search = "Sök: nummer eller namn", Clear = "Rensa", Nothing = "Inget hittades", DescribeOrder = "Sittande {seated} · {idle} sedan senaste beställningen", DescribeServed = "Sittande {seated} · {idle} sedan senast serverade rätt", IdleSuffix = "— bordet behöver uppmärksamhet", IdleBadge = "Kräver åtgärd" },
        ["th"] = new PosOpenBillsTexts { Search = "ค้นหา: เลขที่หรือชื่อ", Clear = "ล้าง", Nothing = "ไม่พบรายการ", DescribeOrder = "นั่งอยู่ {seated} · {idle} นับจากออเดอร์ล่าสุด", DescribeServed = "นั่งอยู่ {seated} · {idle} นับจากการเสิร์ฟล่าสุด", IdleSuffix = "— โต๊ะต้องการความสนใจ", IdleBadge = "ต้องตรวจสอบ" },
        ["tr"] = new PosOpenBillsTexts { Search = "Bul: numara veya ad", Clear = "Temizle", Nothing = "Hiçbir şey bulunamadı", DescribeOrder = "Oturan {seated} · son siparişten bu yana {idle}", DescribeServed = "Oturan {seated} · son servisten bu yana {idle}", IdleSuffix = "— masa ilgi bekliyor", IdleBadge = "Dikkat gerektiriyor" },
        ["uk"] = new PosOpenBillsTexts { Search = "Знайти: номер або ім’я", Clear = "Очистити", Nothing = "Нічого не знайдено", DescribeOrder = "Сидять {seated} · з останнього замовлення {idle}", DescribeServed = "Сидять {seated} · з останньої подачі {idle}", IdleSuffix = "— стіл без уваги", IdleBadge = "Потребує уваги" },
        ["ur"] = new PosOpenBillsTexts { Search = "تلاش: نمبر یا نام", Clear = "صاف کریں", Nothing = "کچھ نہیں ملا", DescribeOrder = "بیٹھے ہیں {seated} · آخری آرڈر کے بعد {idle}", DescribeServed = "بیٹھے ہیں {seated} · آخری ڈش پیش کیے جانے کے بعد {idle}", IdleSuffix = "— میز پر توجہ درکار ہے", IdleBadge = "توجہ درکار ہے" },
        ["uz"] = new PosOpenBillsTexts { Search = "Topish: raqam yoki ism", Clear = "Tozalash", Nothing = "Hech narsa topilmadi", DescribeOrder = "O‘tirgan: {seated} · oxirgi buyurtmadan {idle}", DescribeServed = "O‘tirgan: {seated} · oxirgi taom berilganidan {idle}", IdleSuffix = "— stolga e’tibor kerak", IdleBadge = "Diqqat talab qiladi" },
        ["vi"] = new PosOpenBillsTexts { Search = "Tìm: số hoặc tên", Clear = "Xóa", Nothing = "Không tìm thấy", DescribeOrder = "Đang ngồi {seated} · {idle} kể từ đơn gần nhất", DescribeServed = "Đang ngồi {seated} · {idle} kể từ món được phục vụ gần nhất", IdleSuffix = "— bàn cần chú ý", IdleBadge = "Cần chú ý" },
        ["zh"] = new PosOpenBillsTexts { Search = "查找：单号或名称", Clear = "清除", Nothing = "未找到", DescribeOrder = "就座 {seated} · 距上次点单 {idle}", DescribeServed = "就座 {seated} · 距上次上菜 {idle}", IdleSuffix = "——餐桌需要关注", IdleBadge = "需要关注" },
    };

    /// <summary>
    /// The tongue's words under "en" fallback rules. The persisted culture is a
    /// culture TAG, never a culture name (NORMATIVE) — a cashier's "nb-NO",
    /// "pt-BR", "zh-Hans" resolve to their PRIMARY subtag's translation before
    /// any fallback, as the keyword tier does (PosArticleLabel.ForLocale). To
    /// Norwegian — retained secondary tongue — <c>no</c>'s words are Norwegian.
    /// </summary>
    public static PosOpenBillsTexts ForLocale(string? locale)
    {
        // Reduces the input to a lowercase primary subtag so it can match the table's lowercase
        // two-letter keys under the ordinal comparer. A null input becomes an empty string instead
        // of throwing, and surrounding spaces are dropped. ToLowerInvariant keeps the lowering
        // independent of the machine's culture, and splitting on either '-' or '_' accepts both
        // tag styles. Split always yields at least one element, so index 0 is always present. "
        // pt_BR " becomes "pt_br" and then "pt", and "zh-Hans" becomes "zh". Null or "" stays "",
        // which no key matches.
        var primary = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Rewrites three alternate primary codes to the keys the table uses. "nb-NO" reaches the
        // "no" entry via "nb", and "iw" and "in" reach "he" and "id". The rewrite runs after the
        // split, so the region or script part never affects it. Any other code, such as "nn",
        // passes through unchanged and is looked up as it is. The table holds each language under
        // one key only, so a further alias would go here rather than into the table.
        primary = primary switch { "nb" => "no", "iw" => "he", "in" => "id", _ => primary };
        // Only the primary subtag decides the result, so every region or script of a language
        // shares one entry. "zh-Hant" and "zh-Hans" both get "zh", and "de-AT" gets "de". A code
        // missing from the table, or an empty input, returns En rather than null or an exception,
        // so callers never need a null check on the result.
        return ByLocale.TryGetValue(primary, out var texts) ? texts : En;
    }
}
