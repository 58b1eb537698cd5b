/*
 * Supplies the user-facing strings for a point-of-sale catalog search box in many languages, and
 * picks the box's empty-state prompt from a business type. Callers first reduce a locale tag to a
 * bare lower-case language key with Lang. ForLocale uses that key to return a shared, read-only
 * set of seven strings, and falls back to the English set. PlaceholderFor layers a
 * per-business-type table over that: a matching type gives its own prompt, and any other type
 * gives the locale set's default prompt. Both tables are static, filled once at type
 * initialization, and only read afterwards.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Host;

/// <summary>
/// What the POS catalog search box says, one set of user-facing strings per language.
///
/// The placeholder is picked from the business's vertical (beauty / retail / …) with the old
/// hospitality wording as the fallback — a workshop's searchable item is a service, not a dish.
/// </summary>
public sealed record PosCatalogSearchTexts
{
    /// <summary>Empty-box prompt. The default is the hospitality wording; a vertical-specific one
    /// comes from <see cref="PlaceholderFor"/>.</summary>
    public string Placeholder { get; init; } = "Search dishes or code…";

    /// <summary>Hint under a picked item. <c>{name}</c> → item name.</summary>
    public string EnterToAdd { get; init; } = "Enter — add {name}";

    /// <summary>Number of hits. <c>{n}</c> → count.</summary>
    public string Matches { get; init; } = "{n} found";

    /// <summary>More than one hit — pick a row. <c>{n}</c> → count.</summary>
    public string Choose { get; init; } = "{n} matches — choose an item";

    /// <summary>No hit at all. No placeholders.</summary>
    public string Nothing { get; init; } = "Nothing found";

    /// <summary>An item was added. <c>{name}</c> → item name.</summary>
    public string Added { get; init; } = "Added: {name}";

    /// <summary>The item can't be sold now. <c>{name}</c> → item name.</summary>
    public string Unavailable { get; init; } = "Not available now: {name}";

    /// <summary>
    /// English set built purely from the property initializers, so its text is the defaults
    /// declared above. It must stay declared before ByLocale, because static field initializers run
    /// in textual order. If the two were swapped, the "en" entry below would capture a still-null
    /// En, and ForLocale("en") would return null. ForLocale also returns this same instance for
    /// every unknown locale. Callers therefore share it and can only derive changed copies with a
    /// with-expression, since every property is init-only.
    /// </summary>
    public static readonly PosCatalogSearchTexts En = new();

    /// <summary>
    /// Keyed by the output of Lang, so keys must be lower-case bare language codes with no region.
    /// A key such as "pt-BR" or "Zh" would never be reached, because Lang strips the region and
    /// lowercases first. The comparer is ordinal, so matching is exact and does not depend on the
    /// current culture. Each entry is built with an object initializer, so any property an entry
    /// leaves out keeps its English default rather than becoming empty. Index-style initializers
    /// use the setter, so a duplicated key would silently keep the last value instead of throwing.
    /// The {name} and {n} tokens stay literal in these strings, and nothing in this type replaces
    /// them.
    /// </summary>
    private static readonly Dictionary<string, PosCatalogSearchTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ab"] = new() { Placeholder = "Ашәырқәа рышәҵа ма акод…", EnterToAdd = "Enter — ацҵара: {name}", Matches = "Иԥшаау: {n}", Choose = "Ееиԥшу: {n} — аԥозициа алышәх", Nothing = "Акгьы ԥшаам", Added = "Ацҵоуп: {name}", Unavailable = "Иахьа иҟаӡам: {name}" },
        ["ar"] = new() { Placeholder = "ابحث عن الأطباق أو الرمز…", EnterToAdd = "Enter — إضافة {name}", Matches = "تم العثور على {n}", Choose = "{n} تطابقات — اختر صنفًا", Nothing = "لم يُعثر على شيء", Added = "تمت الإضافة: {name}", Unavailable = "غير متاح الآن: {name}" },
        ["az"] = new() { Placeholder = "Yeməkləri axtar və ya kod…", EnterToAdd = "Enter — əlavə et: {name}", Matches = "{n} tapıldı", Choose = "{n} uyğunluq — mövqe seçin", Nothing = "Heç nə tapılmadı", Added = "Əlavə edildi: {name}", Unavailable = "Hazırda əlçatan deyil: {name}" },
        ["bg"] = new() { Placeholder = "Търсене на ястия или код…", EnterToAdd = "Enter — добави: {name}", Matches = "Намерени: {n}", Choose = "Съвпадения: {n} — изберете артикул", Nothing = "Нищо не е намерено", Added = "Добавено: {name}", Unavailable = "В момента не е налично: {name}" },
        ["bn"] = new() { Placeholder = "ডিশ অনুসন্ধান করুন বা কোড…", EnterToAdd = "Enter — যোগ করুন: {name}", Matches = "{n}টি পাওয়া গেছে", Choose = "{n}টি মিল — একটি আইটেম বেছে নিন", Nothing = "কিছু পাওয়া যায়নি", Added = "যোগ হয়েছে: {name}", Unavailable = "এখন পাওয়া যাচ্ছে না: {name}" },
        ["cs"] = new() { Placeholder = "Hledat jídla nebo kód…", EnterToAdd = "Enter — přidat: {name}", Matches = "Nalezeno: {n}", Choose = "Shod: {n} — vyberte položku", Nothing = "Nic nenalezeno", Added = "Přidáno: {name}", Unavailable = "Nyní nedostupné: {name}" },
        ["da"] = new() { Placeholder = "Søg retter eller kode…", EnterToAdd = "Enter — tilføj {name}", Matches = "{n} fundet", Choose = "{n} match — vælg en vare", Nothing = "Intet fundet", Added = "Tilføjet: {name}", Unavailable = "Ikke tilgængelig nu: {name}" },
        ["de"] = new() { Placeholder = "Gerichte suchen oder Code…", EnterToAdd = "Enter — hinzufügen: {name}", Matches = "{n} gefunden", Choose = "{n} Treffer — Artikel auswählen", Nothing = "Nichts gefunden", Added = "Hinzugefügt: {name}", Unavailable = "Derzeit nicht verfügbar: {name}" },
        ["el"] = new() { Placeholder = "Αναζήτηση πιάτων ή κωδικός…", EnterToAdd = "Enter — προσθήκη: {name}", Matches = "Βρέθηκαν {n}", Choose = "{n} αντιστοιχίες — επιλέξτε είδος", Nothing = "Δεν βρέθηκε τίποτα", Added = "Προστέθηκε: {name}", Unavailable = "Μη διαθέσιμο τώρα: {name}" },
        ["es"] = new() { Placeholder = "Buscar platos o código…", EnterToAdd = "Enter — añadir {name}", Matches = "{n} encontrados", Choose = "{n} coincidencias — elija un artículo", Nothing = "No se encontró nada", Added = "Añadido: {name}", Unavailable = "No disponible ahora: {name}" },
        ["fa"] = new() { Placeholder = "جستجوی غذاها یا کد…", EnterToAdd = "Enter — افزودن {name}", Matches = "{n} مورد پیدا شد", Choose = "{n} مورد مطابق — یک قلم را انتخاب کنید", Nothing = "چیزی پیدا نشد", Added = "افزوده شد: {name}", Unavailable = "اکنون در دسترس نیست: {name}" },
        ["fi"] = new() { Placeholder = "Etsi ruokia tai koodi…", EnterToAdd = "Enter — lisää {name}", Matches = "{n} löytyi", Choose = "{n} osumaa — valitse tuote", Nothing = "Mitään ei löytynyt", Added = "Lisätty: {name}", Unavailable = "Ei saatavilla nyt: {name}" },
        ["fr"] = new() { Placeholder = "Rechercher des plats ou code…", EnterToAdd = "Entrée — ajouter {name}", Matches = "{n} trouvés", Choose = "{n} correspondances — choisissez un article", Nothing = "Aucun résultat", Added = "Ajouté : {name}", Unavailable = "Indisponible pour le moment : {name}" },
        ["he"] = new() { Placeholder = "חפש מנות או קוד…", EnterToAdd = "Enter — הוספה: {name}", Matches = "נמצאו {n}", Choose = "{n} התאמות — בחרו פריט", Nothing = "לא נמצא דבר", Added = "נוסף: {name}", Unavailable = "לא זמין כעת: {name}" },
        ["hi"] = new() { Placeholder = "डिश खोजें या कोड…", EnterToAdd = "Enter — जोड़ें: {name}", Matches = "{n} मिले", Choose = "{n} मिलान — एक आइटम चुनें", Nothing = "कुछ नहीं मिला", Added = "जोड़ा गया: {name}", Unavailable = "अभी उपलब्ध नहीं: {name}" },
        ["hr"] = new() { Placeholder = "Pretraži jela ili šifra…", EnterToAdd = "Enter — dodaj: {name}", Matches = "Pronađeno: {n}", Choose = "Podudaranja: {n} — odaberite stavku", Nothing = "Ništa nije pronađeno", Added = "Dodano: {name}", Unavailable = "Trenutno nije dostupno: {name}" },
        ["hu"] = new() { Placeholder = "Ételek keresése vagy kód…", EnterToAdd = "Enter — hozzáadás: {name}", Matches = "{n} találat", Choose = "{n} egyezés — válasszon tételt", Nothing = "Nincs találat", Added = "Hozzáadva: {name}", Unavailable = "Most nem elérhető: {name}" },
        ["hy"] = new() { Placeholder = "Որոնել ուտեստներ կամ կոդ…", EnterToAdd = "Enter — ավելացնել՝ {name}", Matches = "Գտնվել է՝ {n}", Choose = "Համընկնումներ՝ {n} — ընտրեք դիրքը", Nothing = "Ոչինչ չի գտնվել", Added = "Ավելացվեց՝ {name}", Unavailable = "Այժմ հասանելի չէ՝ {name}" },
        ["id"] = new() { Placeholder = "Cari hidangan atau kode…", EnterToAdd = "Enter — tambah {name}", Matches = "{n} ditemukan", Choose = "{n} cocok — pilih item", Nothing = "Tidak ditemukan", Added = "Ditambahkan: {name}", Unavailable = "Tidak tersedia saat ini: {name}" },
        ["it"] = new() { Placeholder = "Cerca piatti o codice…", EnterToAdd = "Invio — aggiungi {name}", Matches = "{n} trovati", Choose = "{n} corrispondenze — scegli un articolo", Nothing = "Nessun risultato", Added = "Aggiunto: {name}", Unavailable = "Non disponibile ora: {name}" },
        ["ja"] = new() { Placeholder = "料理を検索 またはコード…", EnterToAdd = "Enter — 追加：{name}", Matches = "{n} 件", Choose = "{n} 件一致 — 商品を選択してください", Nothing = "見つかりません", Added = "追加しました：{name}", Unavailable = "現在販売できません：{name}" },
        ["ka"] = new() { Placeholder = "კერძების ძიება ან კოდი…", EnterToAdd = "Enter — დამატება: {name}", Matches = "ნაპოვნია: {n}", Choose = "რამდენიმე დამთხვევა ({n}) — აირჩიეთ პოზიცია", Nothing = "ვერაფერი მოიძებნა", Added = "დაემატა: {name}", Unavailable = "ახლა მიუწვდომელია: {name}" },
        ["kk"] = new() { Placeholder = "Тамақтарды іздеу немесе код…", EnterToAdd = "Enter — қосу: {name}", Matches = "Табылды: {n}", Choose = "Сәйкестік: {n} — позицияны таңдаңыз", Nothing = "Ештеңе табылмады", Added = "Қосылды: {name}", Unavailable = "Қазір қолжетімсіз: {name}" },
        ["ko"] = new() { Placeholder = "요리 검색 또는 코드…", EnterToAdd = "Enter — 추가: {name}", Matches = "{n}개 찾음", Choose = "{n}개 일치 — 상품을 선택하세요", Nothing = "찾을 수 없음", Added = "추가됨: {name}", Unavailable = "지금은 판매 불가: {name}" },
        ["lt"] = new() { Placeholder = "Ieškoti patiekalų arba kodas…", EnterToAdd = "Enter — pridėti: {name}", Matches = "Rasta: {n}", Choose = "Atitikmenų: {n} — pasirinkite prekę", Nothing = "Nieko nerasta", Added = "Pridėta: {name}", Unavailable = "Šiuo metu neprieinama: {name}" },
        ["mk"] = new() { Placeholder = "Пребарувај јадења или шифра…", EnterToAdd = "Enter — додај: {name}", Matches = "Пронајдено: {n}", Choose = "Совпаѓања: {n} — изберете ставка", Nothing = "Ништо не е пронајдено", Added = "Додадено: {name}", Unavailable = "Моментално недостапно: {name}" },
        ["ms"] = new() { Placeholder = "Cari hidangan atau kod…", EnterToAdd = "Enter — tambah {name}", Matches = "{n} ditemui", Choose = "{n} padanan — pilih item", Nothing = "Tiada apa-apa ditemui", Added = "Ditambah: {name}", Unavailable = "Tidak tersedia sekarang: {name}" },
        ["mt"] = new() { Placeholder = "Fittex platti jew kodiċi…", EnterToAdd = "Enter — żid {name}", Matches = "Instabu {n}", Choose = "{n} tqabbil — agħżel oġġett", Nothing = "Ma nstab xejn", Added = "Miżjud: {name}", Unavailable = "Mhux disponibbli issa: {name}" },
        ["nl"] = new() { Placeholder = "Zoek gerechten of code…", EnterToAdd = "Enter — toevoegen: {name}", Matches = "{n} gevonden", Choose = "{n} overeenkomsten — kies een artikel", Nothing = "Niets gevonden", Added = "Toegevoegd: {name}", Unavailable = "Nu niet beschikbaar: {name}" },
        ["no"] = new() { Placeholder = "Søk etter retter eller kode…", EnterToAdd = "Enter — legg til {name}", Matches = "{n} funnet", Choose = "{n} treff — velg en vare", Nothing = "Ingenting funnet", Added = "Lagt til: {name}", Unavailable = "Ikke tilgjengelig nå: {name}" },
        ["pl"] = new() { Placeholder = "Szukaj dań lub kod…", EnterToAdd = "Enter — dodaj: {name}", Matches = "Znaleziono: {n}", Choose = "Dopasowań: {n} — wybierz pozycję", Nothing = "Nic nie znaleziono", Added = "Dodano: {name}", Unavailable = "Teraz niedostępne: {name}" },
        ["pt"] = new() { Placeholder = "Pesquisar pratos ou código…", EnterToAdd = "Enter — adicionar {name}", Matches = "{n} encontrados", Choose = "{n} correspondências — escolha um item", Nothing = "Nada encontrado", Added = "Adicionado: {name}", Unavailable = "Indisponível agora: {name}" },
        ["ro"] = new() { Placeholder = "Caută feluri de mâncare sau cod…", EnterToAdd = "Enter — adaugă {name}", Matches = "{n} găsite", Choose = "{n} potriviri — alegeți un articol", Nothing = "Nu s-a găsit nimic", Added = "Adăugat: {name}", Unavailable = "Indisponibil acum: {name}" },
        ["ru"] = new() { Placeholder = "Поиск блюд или код…", EnterToAdd = "Enter — добавить: {name}", Matches = "Найдено: {n}", Choose = "Совпадений: {n} — выберите позицию", Nothing = "Ничего не найдено", Added = "Добавлено: {name}", Unavailable = "Сейчас недоступно: {name}" },
        ["sq"] = new() { Placeholder = "Kërko pjata ose kod…", EnterToAdd = "Enter — shto {name}", Matches = "U gjetën {n}", Choose = "{n} përputhje — zgjidhni një artikull", Nothing = "Nuk u gjet asgjë", Added = "U shtua: {name}", Unavailable = "Nuk ofrohet tani: {name}" },
        ["sr"] = new() { Placeholder = "Pretraži jela или шифра…", EnterToAdd = "Enter — додај: {name}", Matches = "Пронађено: {n}", Choose = "Поклапања: {n} — изаберите ставку", Nothing = "Ништа није пронађено", Added = "Додато: {name}", Unavailable = "Тренутно није доступно: {name}" },
        ["sv"] = new() { Placeholder = "Sök rätter eller kod…", EnterToAdd = "Enter — lägg till {name}", Matches = "{n} hittade", Choose = "{n} träffar — välj en artikel", Nothing = "Inget hittades", Added = "Tillagd: {name}", Unavailable = "Inte tillgänglig nu: {name}" },
        ["th"] = new() { Placeholder = "ค้นหาอาหาร หรือรหัส…", EnterToAdd = "Enter — เพิ่ม {name}", Matches = "พบ {n} รายการ", Choose = "ตรงกัน {n} รายการ — เลือกสินค้า", Nothing = "ไม่พบรายการ", Added = "เพิ่มแล้ว: {name}", Unavailable = "ไม่พร้อมขายตอนนี้: {name}" },
        ["tr"] = new() { Placeholder = "Yemekleri ara veya kod…", EnterToAdd = "Enter — ekle: {name}", Matches = "{n} sonuç", Choose = "{n} eşleşme — bir ürün seçin", Nothing = "Hiçbir şey bulunamadı", Added = "Eklendi: {name}", Unavailable = "Şu anda mevcut değil: {name}" },
        ["uk"] = new() { Placeholder = "Пошук страв або код…", EnterToAdd = "Enter — додати: {name}", Matches = "Знайдено: {n}", Choose = "Збігів: {n} — виберіть позицію", Nothing = "Нічого не знайдено", Added = "Додано: {name}", Unavailable = "Зараз недоступно: {name}" },
        ["ur"] = new() { Placeholder = "کھانے تلاش کریں یا کوڈ…", EnterToAdd = "Enter — شامل کریں: {name}", Matches = "{n} ملے", Choose = "{n} مماثل — ایک آئٹم منتخب کریں", Nothing = "کچھ نہیں ملا", Added = "شامل ہو گیا: {name}", Unavailable = "ابھی دستیاب نہیں: {name}" },
        ["uz"] = new() { Placeholder = "Taomlarni qidirish yoki kod…", EnterToAdd = "Enter — qo‘shish: {name}", Matches = "Topildi: {n}", Choose = "Mosliklar: {n} — mahsulotni tanlang", Nothing = "Hech narsa topilmadi", Added = "Qo‘shildi: {name}", Unavailable = "Hozir mavjud emas: {name}" },
        ["vi"] = new() { Placeholder = "Tìm món ăn hoặc mã…", EnterToAdd = "Enter — thêm {name}", Matches = "Tìm thấy {n}", Choose = "{n} kết quả — chọn một món", Nothing = "Không tìm thấy", Added = "Đã thêm: {name}", Unavailable = "Hiện không có sẵn: {name}" },
        ["zh"] = new() { Placeholder = "搜索菜品 或代码…", EnterToAdd = "回车 — 添加：{name}", Matches = "找到 {n} 项", Choose = "{n} 个匹配 — 请选择商品", Nothing = "未找到", Added = "已添加：{name}", Unavailable = "当前不可售：{name}" },
    };

    /// <summary>
    /// Outer keys are business types, matched against the trimmed, lower-cased value in
    /// PlaceholderFor. A type spelled differently, such as "booking-services" with a hyphen, finds
    /// no entry and falls through to the locale's default prompt. Each inner table is keyed by the
    /// same language codes as ByLocale and includes an "en" entry. PlaceholderFor reads that entry
    /// with the plain indexer as its last resort, so a new vertical without "en" would throw
    /// KeyNotFoundException for any language it lacks. The Persian strings keep U+200C, the
    /// zero-width non-joiner, as an escape so the invisible character survives editing.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> ByVertical = new(StringComparer.Ordinal)
    {
        ["beauty"] = new(StringComparer.Ordinal)
        {
            ["ab"] = "Search services ма акод…", ["ar"] = "بحث عن services أو الرمز…", ["az"] = "Axtarış: services və ya kod…", ["bg"] = "Търсене на services или код…",
            ["bn"] = "services খুঁজুন বা কোড…", ["cs"] = "Hledat services nebo kód…", ["da"] = "Søg efter services eller kode…", ["de"] = "Suchen: services oder Code…",
            ["el"] = "Αναζήτηση υπηρεσιών ή κωδικός…", ["en"] = "Search services or code…", ["es"] = "Buscar servicios o código…", ["fa"] = "services را جست\u200Cوجو کنید یا کد…",
            ["fi"] = "Hae: services tai koodi…", ["fr"] = "Rechercher : services ou code…", ["he"] = "חיפוש services או קוד…", ["hi"] = "services खोजें या कोड…",
            ["hr"] = "Pretraži services ili šifra…", ["hu"] = "services keresése vagy kód…", ["hy"] = "Որոնել՝ services կամ կոդ…", ["id"] = "Cari services atau kode…",
            ["it"] = "Cercare: services o codice…", ["ja"] = "servicesを検索 またはコード…", ["ka"] = "სერვისების ძიება ან კოდი…", ["kk"] = "services іздеу немесе код…",
            ["ko"] = "services 검색 또는 코드…", ["lt"] = "Ieškoti: services arba kodas…", ["mk"] = "Пребарајте services или шифра…", ["ms"] = "Cari services atau kod…",
            ["mt"] = "Fittex services jew kodiċi…", ["nl"] = "services zoeken of code…", ["no"] = "Søk etter services eller kode…", ["pl"] = "Szukaj: services lub kod…",
            ["pt"] = "Buscar serviços ou código…", ["ro"] = "Căutați services sau cod…", ["ru"] = "Поиск услуг или код…", ["sq"] = "Kërko services ose kod…",
            ["sr"] = "Претражи services или шифра…", ["sv"] = "Sök efter services eller kod…", ["th"] = "ค้นหาservices หรือรหัส…", ["tr"] = "Hizmet ara veya kod…",
            ["uk"] = "Пошук: services або код…", ["ur"] = "services تلاش کریں یا کوڈ…", ["uz"] = "servicesni qidirish yoki kod…", ["vi"] = "Tìm services hoặc mã…",
            ["zh"] = "搜索services 或代码…",
        },
        ["blog"] = new(StringComparer.Ordinal)
        {
            ["ab"] = "Search articles ма акод…", ["ar"] = "بحث عن articles أو الرمز…", ["az"] = "Axtarış: articles və ya kod…", ["bg"] = "Търсене на articles или код…",
            ["bn"] = "articles খুঁজুন বা কোড…", ["cs"] = "Hledat articles nebo kód…", ["da"] = "Søg efter articles eller kode…", ["de"] = "Suchen: articles oder Code…",
            ["el"] = "Αναζήτηση άρθρων ή κωδικός…", ["en"] = "Search articles or code…", ["es"] = "Buscar artículos o código…", ["fa"] = "articles را جست\u200Cوجو کنید یا کد…",
            ["fi"] = "Hae: articles tai koodi…", ["fr"] = "Rechercher : articles ou code…", ["he"] = "חיפוש articles או קוד…", ["hi"] = "articles खोजें या कोड…",
            ["hr"] = "Pretraži articles ili šifra…", ["hu"] = "articles keresése vagy kód…", ["hy"] = "Որոնել՝ articles կամ կոդ…", ["id"] = "Cari articles atau kode…",
            ["it"] = "Cercare: articles o codice…", ["ja"] = "articlesを検索 またはコード…", ["ka"] = "სტატიების ძიება ან კოდი…", ["kk"] = "articles іздеу немесе код…",
            ["ko"] = "articles 검색 또는 코드…", ["lt"] = "Ieškoti: articles arba kodas…", ["mk"] = "Пребарајте articles или шифра…", ["ms"] = "Cari articles atau kod…",
            ["mt"] = "Fittex articles jew kodiċi…", ["nl"] = "articles zoeken of code…", ["no"] = "Søk etter articles eller kode…", ["pl"] = "Szukaj: articles lub kod…",
            ["pt"] = "Buscar artigos ou código…", ["ro"] = "Căutați articles sau cod…", ["ru"] = "Поиск статей или код…", ["sq"] = "Kërko articles ose kod…",
            ["sr"] = "Претражи articles или шифра…", ["sv"] = "Sök efter articles eller kod…", ["th"] = "ค้นหาarticles หรือรหัส…", ["tr"] = "Makale ara veya kod…",
            ["uk"] = "Пошук: articles або код…", ["ur"] = "articles تلاش کریں یا کوڈ…", ["uz"] = "articlesni qidirish yoki kod…", ["vi"] = "Tìm articles hoặc mã…",
            ["zh"] = "搜索articles 或代码…",
        },
        ["booking_services"] = new(StringComparer.Ordinal)
        {
            ["ab"] = "Search services ма акод…", ["ar"] = "بحث عن services أو الرمز…", ["az"] = "Axtarış: services və ya kod…", ["bg"] = "Търсене на services или код…",
            ["bn"] = "services খুঁজুন বা কোড…", ["cs"] = "Hledat services nebo kód…", ["da"] = "Søg efter services eller kode…", ["de"] = "Suchen: services oder Code…",
            ["el"] = "Αναζήτηση υπηρεσιών ή κωδικός…", ["en"] = "Search services or code…", ["es"] = "Buscar servicios o código…", ["fa"] = "services را جست\u200Cوجو کنید یا کد…",
            ["fi"] = "Hae: services tai koodi…", ["fr"] = "Rechercher : services ou code…", ["he"] = "חיפוש services או קוד…", ["hi"] = "services खोजें या कोड…",
            ["hr"] = "Pretraži services ili šifra…", ["hu"] = "services keresése vagy kód…", ["hy"] = "Որոնել՝ services կամ կոդ…", ["id"] = "Cari services atau kode…",
            ["it"] = "Cercare: services o codice…", ["ja"] = "servicesを検索 またはコード…", ["ka"] = "სერვისების ძიება ან კოდი…", ["kk"] = "services іздеу немесе код…",
            ["ko"] = "services 검색 또는 코드…", ["lt"] = "Ieškoti: services arba kodas…", ["mk"] = "Пребарајте services или шифра…", ["ms"] = "Cari services atau kod…",
            ["mt"] = "Fittex services jew kodiċi…", ["nl"] = "services zoeken of code…", ["no"] = "Søk etter services eller kode…", ["pl"] = "Szukaj: services lub kod…",
            ["pt"] = "Buscar serviços ou código…", ["ro"] = "Căutați services sau cod…", ["ru"] = "Поиск услуг или код…", ["sq"] = "Kërko services ose kod…",
            ["sr"] = "Претражи services или шифра…", ["sv"] = "Sök efter services eller kod…", ["th"] = "ค้นหาservices หรือรหัส…", ["tr"] = "Hizmet ara veya kod…",
            ["uk"] = "Пошук: services або код…", ["ur"] = "services تلاش کریں یا کوڈ…", ["uz"] = "servicesni qidirish yoki kod…", ["vi"] = "Tìm services hoặc mã…",
            ["zh"] = "搜索services 或代码…",
        },
        ["chat"] = new(StringComparer.Ordinal)
        {
            ["ab"] = "Search services ма акод…", ["ar"] = "بحث عن services أو الرمز…", ["az"] = "Axtarış: services və ya kod…", ["bg"] = "Търсене на services или код…",
            ["bn"] = "services খুঁজুন বা কোড…", ["cs"] = "Hledat services nebo kód…", ["da"] = "Søg efter services eller kode…", ["de"] = "Suchen: services oder Code…",
            ["el"] = "Αναζήτηση υπηρεσιών ή κωδικός…", ["en"] = "Search services or code…", ["es"] = "Buscar servicios o código…", ["fa"] = "services را جست\u200Cوجو کنید یا کد…",
            ["fi"] = "Hae: services tai koodi…", ["fr"] = "Rechercher : services ou code…", ["he"] = "חיפוש services או קוד…", ["hi"] = "services खोजें या कोड…",
            ["hr"] = "Pretraži services ili šifra…", ["hu"] = "services keresése vagy kód…", ["hy"] = "Որոնել՝ services կամ կոդ…", ["id"] = "Cari services atau kode…",
            ["it"] = "Cercare: services o codice…", ["ja"] = "servicesを検索 またはコード…", ["ka"] = "სერვისების ძიება ან კოდი…", ["kk"] = "services іздеу немесе код…",
            ["ko"] = "services 검색 또는 코드…", ["lt"] = "Ieškoti: services arba kodas…", ["mk"] = "Пребарајте services или шифра…", ["ms"] = "Cari services atau kod…",
            ["mt"] = "Fittex services jew kodiċi…", ["nl"] = "services zoeken of code…", ["no"] = "Søk etter services eller kode…", ["pl"] = "Szukaj: services lub kod…",
            ["pt"] = "Buscar serviços ou código…", ["ro"] = "Căutați services sau cod…", ["ru"] = "Поиск услуг или код…", ["sq"] = "Kërko services ose kod…",
            ["sr"] = "Претражи services или шифра…", ["sv"] = "Sök efter services eller kod…", ["th"] = "ค้นหาservices หรือรหัส…", ["tr"] = "Hizmet ara veya kod…",
            ["uk"] = "Пошук: services або код…", ["ur"] = "services تلاش کریں یا کوڈ…", ["uz"] = "servicesni qidirish yoki kod…", ["vi"] = "Tìm services hoặc mã…",
            ["zh"] = "搜索services 或代码…",
        },
        ["corporate_site"] = new(StringComparer.Ordinal)
        {
            ["ab"] = "Search services ма акод…", ["ar"] = "بحث عن services أو الرمز…", ["az"] = "Axtarış: services və ya kod…", ["bg"] = "Търсене на services или код…",
            ["bn"] = "services খুঁজুন বা কোড…", ["cs"] = "Hledat services nebo kód…", ["da"] = "Søg efter services eller kode…", ["de"] = "Suchen: services oder Code…",
            ["el"] = "Αναζήτηση υπηρεσιών ή κωδικός…", ["en"] = "Search services or code…", ["es"] = "Buscar servicios o código…", ["fa"] = "services را جست\u200Cوجو کنید یا کد…",
            ["fi"] = "Hae: services tai koodi…", ["fr"] = "Rechercher : services ou code…", ["he"] = "חיפוש services או קוד…", ["hi"] = "services खोजें या कोड…",
            ["hr"] = "Pretraži services ili šifra…", ["hu"] = "services keresése vagy kód…", ["hy"] = "Որոնել՝ services կամ կոդ…", ["id"] = "Cari services atau kode…",
            ["it"] = "Cercare: services o codice…", ["ja"] = "servicesを検索 またはコード…", ["ka"] = "სერვისების ძიება ან კოდი…", ["kk"] = "services іздеу немесе код…",
            ["ko"] = "services 검색 또는 코드…", ["lt"] = "Ieškoti: services arba kodas…", ["mk"] = "Пребарајте services или шифра…", ["ms"] = "Cari services atau kod…",
            ["mt"] = "Fittex services jew kodiċi…", ["nl"] = "services zoeken of code…", ["no"] = "Søk etter services eller kode…", ["pl"] = "Szukaj: services lub kod…",
            ["pt"] = "Buscar serviços ou código…", ["ro"] = "Căutați services sau cod…", ["ru"] = "Поиск услуг или код…", ["sq"] = "Kërko services ose kod…",
            ["sr"] = "Претражи services или шифра…", ["sv"] = "Sök efter services eller kod…", ["th"] = "ค้นหาservices หรือรหัส…", ["tr"] = "Hizmet ara veya kod…",
            ["uk"] = "Пошук: services або код…", ["ur"] = "services تلاش کریں یا کوڈ…", ["uz"] = "servicesni qidirish yoki kod…", ["vi"] = "Tìm services hoặc mã…",
            ["zh"] = "搜索services 或代码…",
        },
        ["ecommerce"] = new(StringComparer.Ordinal)
        {
            ["ab"] = "Search products ма акод…", ["ar"] = "بحث عن products أو الرمز…", ["az"] = "Axtarış: products və ya kod…", ["bg"] = "Търсене на products или код…",
            ["bn"] = "products খুঁজুন বা কোড…", ["cs"] = "Hledat products nebo kód…", ["da"] = "Søg efter products eller kode…", ["de"] = "Suchen: products oder Code…",
            ["el"] = "Αναζήτηση προϊόντων ή κωδικός…", ["en"] = "Search products or code…", ["es"] = "Buscar productos o código…", ["fa"] = "products را جست\u200Cوجو کنید یا کد…",
            ["fi"] = "Hae: products tai koodi…", ["fr"] = "Rechercher : products ou code…", ["he"] = "חיפוש products או קוד…", ["hi"] = "products खोजें या कोड…",
            ["hr"] = "Pretraži products ili šifra…", ["hu"] = "products keresése vagy kód…", ["hy"] = "Որոնել՝ products կամ կոդ…", ["id"] = "Cari products atau kode…",
            ["it"] = "Cercare: products o codice…", ["ja"] = "productsを検索 またはコード…", ["ka"] = "პროდუქტების ძიება ან კოდი…", ["kk"] = "products іздеу немесе код…",
            ["ko"] = "products 검색 또는 코드…", ["lt"] = "Ieškoti: products arba kodas…", ["mk"] = "Пребарајте products или шифра…", ["ms"] = "Cari products atau kod…",
            ["mt"] = "Fittex products jew kodiċi…", ["nl"] = "products zoeken of code…", ["no"] = "Søk etter products eller kode…", ["pl"] = "Szukaj: products lub kod…",
            ["pt"] = "Buscar produtos ou código…", ["ro"] = "Căutați products sau cod…", ["ru"] = "Поиск товаров или код…", ["sq"] = "Kërko products ose kod…",
            ["sr"] = "Претражи products или шифра…", ["sv"] = "Sök efter products eller kod…", ["th"] = "ค้นหาproducts หรือรหัส…", ["tr"] = "Ürün ara veya kod…",
            ["uk"] = "Пошук: products або код…", ["ur"] = "products تلاش کریں یا کوڈ…", ["uz"] = "productsni qidirish yoki kod…", ["vi"] = "Tìm products hoặc mã…",
            ["zh"] = "搜索products 或代码…",
        },
        ["education"] = new(StringComparer.Ordinal)
        {
            ["ab"] = "Search courses ма акод…", ["ar"] = "بحث عن courses أو الرمز…", ["az"] = "Axtarış: courses və ya kod…", ["bg"] = "Търсене на courses или код…",
            ["bn"] = "courses খুঁজুন বা কোড…", ["cs"] = "Hledat courses nebo kód…", ["da"] = "Søg efter courses eller kode…", ["de"] = "Suchen: courses oder Code…",
            ["el"] = "Αναζήτηση προγραμμάτων ή κωδικός…", ["en"] = "Search courses or code…", ["es"] = "Buscar cursos o código…", ["fa"] = "courses را جست\u200Cوجو کنید یا کد…",
            ["fi"] = "Hae: courses tai koodi…", ["fr"] = "Rechercher : courses ou code…", ["he"] = "חיפוש courses או קוד…", ["hi"] = "courses खोजें या कोड…",
            ["hr"] = "Pretraži courses ili šifra…", ["hu"] = "courses keresése vagy kód…", ["hy"] = "Որոնել՝ courses կամ կոդ…", ["id"] = "Cari courses atau kode…",
            ["it"] = "Cercare: courses o codice…", ["ja"] = "coursesを検索 またはコード…", ["ka"] = "კურსების ძიება ან კოდი…", ["kk"] = "courses іздеу немесе код…",
            ["ko"] = "courses 검색 또는 코드…", ["lt"] = "Ieškoti: courses arba kodas…", ["mk"] = "Пребарајте courses или шифра…", ["ms"] = "Cari courses atau kod…",
            ["mt"] = "Fittex courses jew kodiċi…", ["nl"] = "courses zoeken of code…", ["no"] = "Søk etter courses eller kode…", ["pl"] = "Szukaj: courses lub kod…",
            ["pt"] = "Buscar cursos ou código…", ["ro"] = "Căutați courses sau cod…", ["ru"] = "Поиск курсов или код…", ["sq"] = "Kërko courses ose kod…",
            ["sr"] = "Претражи courses или шифра…", ["sv"] = "Sök efter courses eller kod…", ["th"] = "ค้นหาcourses หรือรหัส…", ["tr"] = "Kurs ara veya kod…",
            ["uk"] = "Пошук: courses або код…", ["ur"] = "courses تلاش کریں یا کوڈ…", ["uz"] = "coursesni qidirish yoki kod…", ["vi"] = "Tìm courses hoặc mã…",
            ["zh"] = "搜索courses 或代码…",
        },
        ["hotel"] = new(StringComparer.Ordinal)
        {
            ["ab"] = "Search services ма акод…", ["ar"] = "بحث عن services أو الرمز…", ["az"] = "Axtarış: services və ya kod…", ["bg"] = "Търсене на services или код…",
            ["bn"] = "services খুঁজুন বা কোড…", ["cs"] = "Hledat services nebo kód…", ["da"] = "Søg efter services eller kode…", ["de"] = "Suchen: services oder Code…",
            ["el"] = "Αναζήτηση υπηρεσιών ή κωδικός…", ["en"] = "Search services or code…", ["es"] = "Buscar servicios o código…", ["fa"] = "services را جست\u200Cوجو کنید یا کد…",
            ["fi"] = "Hae: services tai koodi…", ["fr"] = "Rechercher : services ou code…", ["he"] = "חיפוש services או קוד…", ["hi"] = "services खोजें या कोड…",
            ["hr"] = "Pretraži services ili šifra…", ["hu"] = "services keresése vagy kód…", ["hy"] = "Որոնել՝ services կամ կոդ…", ["id"] = "Cari services atau kode…",
            ["it"] = "Cercare: services o codice…", ["ja"] = "servicesを検索 またはコード…", ["ka"] = "სერვისების ძიება ან კოდი…", ["kk"] = "services іздеу немесе код…",
            ["ko"] = "services 검색 또는 코드…", ["lt"] = "Ieškoti: services arba kodas…", ["mk"] = "Пребарајте services или шифра…", ["ms"] = "Cari services atau kod…",
            ["mt"] = "Fittex services jew kodiċi…", ["nl"] = "services zoeken of code…", ["no"] = "Søk etter services eller kode…", ["pl"] = "Szukaj: services lub kod…",
            ["pt"] = "Buscar serviços ou código…", ["ro"] = "Căutați services sau cod…", ["ru"] = "Поиск услуг или код…", ["sq"] = "Kërko services ose kod…",
            ["sr"] = "Претражи services или шифра…", ["sv"] = "Sök efter services eller kod…", ["th"] = "ค้นหาservices หรือรหัส…", ["tr"] = "Hizmet ara veya kod…",
            ["uk"] = "Пошук: services або код…", ["ur"] = "services تلاش کریں یا کوڈ…", ["uz"] = "servicesni qidirish yoki kod…", ["vi"] = "Tìm services hoặc mã…",
            ["zh"] = "搜索services 或代码…",
        },
        ["pickup_point"] = new(StringComparer.Ordinal)
        {
            ["ab"] = "Search parcels ма акод…", ["ar"] = "بحث عن parcels أو الرمز…", ["az"] = "Axtarış: parcels və ya kod…", ["bg"] = "Търсене на parcels или код…",
            ["bn"] = "parcels খুঁজুন বা কোড…", ["cs"] = "Hledat parcels nebo kód…", ["da"] = "Søg efter parcels eller kode…", ["de"] = "Suchen: parcels oder Code…",
            ["el"] = "Αναζήτηση δεμάτων ή κωδικός…", ["en"] = "Search parcels or code…", ["es"] = "Buscar paquetes o código…", ["fa"] = "parcels را جست\u200Cوجو کنید یا کد…",
            ["fi"] = "Hae: parcels tai koodi…", ["fr"] = "Rechercher : parcels ou code…", ["he"] = "חיפוש parcels או קוד…", ["hi"] = "parcels खोजें या कोड…",
            ["hr"] = "Pretraži parcels ili šifra…", ["hu"] = "parcels keresése vagy kód…", ["hy"] = "Որոնել՝ parcels կամ կոդ…", ["id"] = "Cari parcels atau kode…",
            ["it"] = "Cercare: parcels o codice…", ["ja"] = "parcelsを検索 またはコード…", ["ka"] = "ამანათების ძიება ან კოდი…", ["kk"] = "parcels іздеу немесе код…",
            ["ko"] = "parcels 검색 또는 코드…", ["lt"] = "Ieškoti: parcels arba kodas…", ["mk"] = "Пребарајте parcels или шифра…", ["ms"] = "Cari parcels atau kod…",
            ["mt"] = "Fittex parcels jew kodiċi…", ["nl"] = "parcels zoeken of code…", ["no"] = "Søk etter parcels eller kode…", ["pl"] = "Szukaj: parcels lub kod…",
            ["pt"] = "Buscar pacotes ou código…", ["ro"] = "Căutați parcels sau cod…", ["ru"] = "Поиск посылок или код…", ["sq"] = "Kërko parcels ose kod…",
            ["sr"] = "Претражи parcels или шифра…", ["sv"] = "Sök efter parcels eller kod…", ["th"] = "ค้นหาparcels หรือรหัส…", ["tr"] = "Kargo ara veya kod…",
            ["uk"] = "Пошук: parcels або код…", ["ur"] = "parcels تلاش کریں یا کوڈ…", ["uz"] = "parcelsni qidirish yoki kod…", ["vi"] = "Tìm parcels hoặc mã…",
            ["zh"] = "搜索parcels 或代码…",
        },
        ["professional_services"] = new(StringComparer.Ordinal)
        {
            ["ab"] = "Search services ма акод…", ["ar"] = "بحث عن services أو الرمز…", ["az"] = "Axtarış: services və ya kod…", ["bg"] = "Търсене на services или код…",
            ["bn"] = "services খুঁজুন বা কোড…", ["cs"] = "Hledat services nebo kód…", ["da"] = "Søg efter services eller kode…", ["de"] = "Suchen: services oder Code…",
            ["el"] = "Αναζήτηση υπηρεσιών ή κωδικός…", ["en"] = "Search services or code…", ["es"] = "Buscar servicios o código…", ["fa"] = "services را جست\u200Cوجو کنید یا کد…",
            ["fi"] = "Hae: services tai koodi…", ["fr"] = "Rechercher : services ou code…", ["he"] = "חיפוש services או קוד…", ["hi"] = "services खोजें या कोड…",
            ["hr"] = "Pretraži services ili šifra…", ["hu"] = "services keresése vagy kód…", ["hy"] = "Որոնել՝ services կամ կոդ…", ["id"] = "Cari services atau kode…",
            ["it"] = "Cercare: services o codice…", ["ja"] = "servicesを検索 またはコード…", ["ka"] = "სერვისების ძიება ან კოდი…", ["kk"] = "services іздеу немесе код…",
            ["ko"] = "services 검색 또는 코드…", ["lt"] = "Ieškoti: services arba kodas…", ["mk"] = "Пребарајте services или шифра…", ["ms"] = "Cari services atau kod…",
            ["mt"] = "Fittex services jew kodiċi…", ["nl"] = "services zoeken of code…", ["no"] = "Søk etter services eller kode…", ["pl"] = "Szukaj: services lub kod…",
            ["pt"] = "Buscar serviços ou código…", ["ro"] = "Căutați services sau cod…", ["ru"] = "Поиск услуг или код…", ["sq"] = "Kërko services ose kod…",
            ["sr"] = "Претражи services или шифра…", ["sv"] = "Sök efter services eller kod…", ["th"] = "ค้นหาservices หรือรหัส…", ["tr"] = "Hizmet ara veya kod…",
            ["uk"] = "Пошук: services або код…", ["ur"] = "services تلاش کریں یا کوڈ…", ["uz"] = "servicesni qidirish yoki kod…", ["vi"] = "Tìm services hoặc mã…",
            ["zh"] = "搜索services 或代码…",
        },
        ["retail"] = new(StringComparer.Ordinal)
        {
            ["ab"] = "Search products ма акод…", ["ar"] = "بحث عن products أو الرمز…", ["az"] = "Axtarış: products və ya kod…", ["bg"] = "Търсене на products или код…",
            ["bn"] = "products খুঁজুন বা কোড…", ["cs"] = "Hledat products nebo kód…", ["da"] = "Søg efter products eller kode…", ["de"] = "Suchen: products oder Code…",
            ["el"] = "Αναζήτηση προϊόντων ή κωδικός…", ["en"] = "Search products or code…", ["es"] = "Buscar productos o código…", ["fa"] = "products را جست\u200Cوجو کنید یا کد…",
            ["fi"] = "Hae: products tai koodi…", ["fr"] = "Rechercher : products ou code…", ["he"] = "חיפוש products או קוד…", ["hi"] = "products खोजें या कोड…",
            ["hr"] = "Pretraži products ili šifra…", ["hu"] = "products keresése vagy kód…", ["hy"] = "Որոնել՝ products կամ կոդ…", ["id"] = "Cari products atau kode…",
            ["it"] = "Cercare: products o codice…", ["ja"] = "productsを検索 またはコード…", ["ka"] = "პროდუქტების ძიება ან კოდი…", ["kk"] = "products іздеу немесе код…",
            ["ko"] = "products 검색 또는 코드…", ["lt"] = "Ieškoti: products arba kodas…", ["mk"] = "Пребарајте products или шифра…", ["ms"] = "Cari products atau kod…",
            ["mt"] = "Fittex products jew kodiċi…", ["nl"] = "products zoeken of code…", ["no"] = "Søk etter products eller kode…", ["pl"] = "Szukaj: products lub kod…",
            ["pt"] = "Buscar produtos ou código…", ["ro"] = "Căutați products sau cod…", ["ru"] = "Поиск товаров или код…", ["sq"] = "Kërko products ose kod…",
            ["sr"] = "Претражи products или шифра…", ["sv"] = "Sök efter products eller kod…", ["th"] = "ค้นหาproducts หรือรหัส…", ["tr"] = "Ürün ara veya kod…",
            ["uk"] = "Пошук: products або код…", ["ur"] = "products تلاش کریں یا کوڈ…", ["uz"] = "productsni qidirish yoki kod…", ["vi"] = "Tìm products hoặc mã…",
            ["zh"] = "搜索products 或代码…",
        },
        ["widgets"] = new(StringComparer.Ordinal)
        {
            ["ab"] = "Search services ма акод…", ["ar"] = "بحث عن services أو الرمز…", ["az"] = "Axtarış: services və ya kod…", ["bg"] = "Търсене на services или код…",
            ["bn"] = "services খুঁজুন বা কোড…", ["cs"] = "Hledat services nebo kód…", ["da"] = "Søg efter services eller kode…", ["de"] = "Suchen: services oder Code…",
            ["el"] = "Αναζήτηση υπηρεσιών ή κωδικός…", ["en"] = "Search services or code…", ["es"] = "Buscar servicios o código…", ["fa"] = "services را جست\u200Cوجو کنید یا کد…",
            ["fi"] = "Hae: services tai koodi…", ["fr"] = "Rechercher : services ou code…", ["he"] = "חיפוש services או קוד…", ["hi"] = "services खोजें या कोड…",
            ["hr"] = "Pretraži services ili šifra…", ["hu"] = "services keresése vagy kód…", ["hy"] = "Որոնել՝ services կամ կոդ…", ["id"] = "Cari services atau kode…",
            ["it"] = "Cercare: services o codice…", ["ja"] = "servicesを検索 またはコード…", ["ka"] = "სერვისების ძიება ან კოდი…", ["kk"] = "services іздеу немесе код…",
            ["ko"] = "services 검색 또는 코드…", ["lt"] = "Ieškoti: services arba kodas…", ["mk"] = "Пребарајте services или шифра…", ["ms"] = "Cari services atau kod…",
            ["mt"] = "Fittex services jew kodiċi…", ["nl"] = "services zoeken of code…", ["no"] = "Søk etter services eller kode…", ["pl"] = "Szukaj: services lub kod…",
            ["pt"] = "Buscar serviços ou código…", ["ro"] = "Căutați services sau cod…", ["ru"] = "Поиск услуг или код…", ["sq"] = "Kërko services ose kod…",
            ["sr"] = "Претражи services или шифра…", ["sv"] = "Sök efter services eller kod…", ["th"] = "ค้นหาservices หรือรหัส…", ["tr"] = "Hizmet ara veya kod…",
            ["uk"] = "Пошук: services або код…", ["ur"] = "services تلاش کریں یا کوڈ…", ["uz"] = "servicesni qidirish yoki kod…", ["vi"] = "Tìm services hoặc mã…",
            ["zh"] = "搜索services 或代码…",
        },
    };

    /// <summary>The lower-cased two-letter subtag of a locale: <c>nb</c> → <c>no</c>, and the
    /// legacy <c>iw</c> / <c>in</c> → <c>he</c> / <c>id</c>; <c>pt-BR</c> / <c>zh_CN</c> → their
    /// base (one string per language, not per region/script).</summary>
    public static string Lang(string locale) =>
        ((locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0]) switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            { } l => l,
        };

    /// <summary>The resolved language's set, falling back to English — so an uncatalogued
    /// locale never leaves the box empty.</summary>
    public static PosCatalogSearchTexts ForLocale(string locale)
        => ByLocale.TryGetValue(Lang(locale), out var t) ? t : En;

    /// <summary>The placeholder for a business vertical, in the requested language, falling back
    /// to the vertical's English line, then to the language's hospitality wording.</summary>
    public static string PlaceholderFor(string locale, string? businessType)
    {
        // Lang maps null to an empty string, trims the locale, lowercases it and cuts it at the
        // first '-' or '_', then renames nb, iw and in. For example, "nb-NO" becomes "no" and "
        // pt_BR " becomes "pt". A null or blank locale gives "", which matches no table key and so
        // lands on the English fallbacks. The result is also passed to ForLocale, which runs Lang
        // again. This is harmless because Lang returns its own outputs unchanged: "no", "he" and
        // "id" are not remapped again.
        var lang = Lang(locale);
        // The business type is optional. Null and whitespace both collapse to "", which the next
        // line treats as having no vertical. ToLowerInvariant keeps the key culture-independent;
        // under a Turkish current culture, plain ToLower would turn "RETAIL" into a string with a
        // dotless ı that matches no key. Only surrounding whitespace and letter case are
        // normalized, so inner spaces or punctuation must already match the table keys exactly.
        var bt = (businessType ?? "").Trim().ToLowerInvariant();
        // There are three outcomes, tried in order. First, the vertical is known and has the
        // language: ("de-AT", "Retail") gives "Suchen: products oder Code…". Second, the vertical
        // is known but the language is missing: ("xx", "retail") falls back to the vertical's "en"
        // line, "Search products or code…". Third, the vertical is empty or unknown: ("de",
        // "restaurant") returns ForLocale("de").Placeholder, the hospitality prompt "Gerichte
        // suchen oder Code…". (null, null) takes the third path twice over and ends at the English
        // default "Search dishes or code…". The Length check short-circuits, so an empty type
        // never reaches the lookup.
        return bt.Length > 0 && ByVertical.TryGetValue(bt, out var byLang)
            ? byLang.TryGetValue(lang, out var ph) ? ph : byLang["en"]
            : ForLocale(lang).Placeholder;
    }
}
