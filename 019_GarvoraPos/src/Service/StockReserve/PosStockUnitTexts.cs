/*
 * Supplies the user-visible strings for checking stock at other locations, one immutable set per
 * language, with English as the fallback. A caller passes a locale tag to ForLocale. ForLocale
 * reduces it to a bare language code and returns the matching shared instance from a static
 * dictionary, or the English one when nothing matches. Templates such as CheckTitle, Here and More
 * carry named tokens that the caller then replaces with Fill. Each per-language entry overrides
 * only the properties it sets, and the rest keep their English initializer values, which is why
 * several languages show English unit labels.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Service.StockReserve;

/// <summary>
/// An init-only record, so once the static table is built no instance can be changed; `with` would
/// produce a separate copy rather than alter a shared entry. Each property initializer holds the
/// English text, and an object initializer in the table replaces only the properties it names.
/// Records compare by value, so two instances with identical strings are equal, even though
/// ForLocale hands out one reference per language.
/// </summary>
public sealed record PosStockUnitTexts
{
    /// <summary>
    /// The English set is the default constructor with every initializer untouched. It must stay
    /// declared above ByLocale because static field initializers run in textual order. If this line
    /// moved below, the "en" entry would be stored as null and ForLocale("en") would return null
    /// instead of English text.
    /// </summary>
    private static readonly PosStockUnitTexts En = new();

    /// <summary>
    /// Keys are lowercase bare language codes matched ordinally, which works only because ForLocale
    /// lowercases the tag and strips the region before the lookup. A key written as "pt-BR" or "PT"
    /// could never be reached. The index-initializer form assigns through the indexer, so a
    /// repeated key silently keeps the later entry rather than throwing. Nothing writes to the
    /// dictionary after the static initializer, so later calls only read it. An entry that omits a
    /// property shows the English value for it; for example, "fr" and "id" omit every unit label.
    /// </summary>
    private static readonly Dictionary<string, PosStockUnitTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ar"] = new()
        {
            Check = "الفروع الأخرى", CheckTitle = "مخزون «{name}» في الفروع الأخرى", Loading = "جارٍ فحص المخزون…",
            Here = "هنا: {qty}", Others = "في الفروع الأخرى:", NowhereElse = "غير متوفر في الفروع الأخرى",
            More = "و{n} أخرى", Untracked = "غير متتبَّع في المخزون", LoadError = "تعذّر فحص المخزون.", Retry = "إعادة المحاولة",
            Refresh = "تحديث", UnitPcs = "قطعة", UnitKg = "كغ", UnitG = "غ", UnitL = "ل", UnitMl = "مل",
        },
        ["az"] = new()
        {
            Check = "Digər filiallar", CheckTitle = "“{name}” qalığı digər filiallarda", Loading = "Qalıqlar yoxlanılır…",
            Here = "Burada: {qty}", Others = "Digər filiallarda:", NowhereElse = "Digər filiallarda yoxdur",
            More = "və daha {n}", Untracked = "Anbarda uçota alınmır", LoadError = "Qalıqları yoxlamaq mümkün olmadı.",
            Retry = "Yenidən cəhd et", Refresh = "Yenilə", UnitPcs = "ədəd", UnitKg = "kq", UnitG = "q",
        },
        ["bg"] = new()
        {
            Check = "Други обекти", CheckTitle = "Наличност на „{name}“ в други обекти", Loading = "Проверка на наличностите…",
            Here = "Тук: {qty}", Others = "В други обекти:", NowhereElse = "Няма наличност в други обекти",
            More = "и още {n}", Untracked = "Не се следи в склада", LoadError = "Наличностите не можаха да бъдат проверени.",
            Retry = "Опитай отново", Refresh = "Обнови", UnitPcs = "бр.", UnitKg = "кг", UnitG = "г", UnitL = "л", UnitMl = "мл",
        },
        ["bn"] = new()
        {
            Check = "অন্যান্য শাখা", CheckTitle = "অন্যান্য শাখায় “{name}”-এর স্টক", Loading = "স্টক যাচাই হচ্ছে…",
            Here = "এখানে: {qty}", Others = "অন্যান্য শাখায়:", NowhereElse = "অন্যান্য শাখায় স্টকে নেই",
            More = "আরও {n}টি", Untracked = "স্টকে ট্র্যাক করা হয় না", LoadError = "স্টক যাচাই করা যায়নি.",
            Retry = "আবার চেষ্টা করুন", Refresh = "রিফ্রেশ", UnitPcs = "পিস", UnitKg = "কেজি", UnitG = "গ্রাম",
            UnitL = "লি.", UnitMl = "মিলি",
        },
        ["cs"] = new()
        {
            Check = "Jiné provozovny", CheckTitle = "Zásoba „{name}“ v jiných provozovnách", Loading = "Kontrola zásob…",
            Here = "Zde: {qty}", Others = "V jiných provozovnách:", NowhereElse = "V jiných provozovnách není skladem",
            More = "a {n} dalších", Untracked = "Neeviduje se na skladě", LoadError = "Zásoby se nepodařilo zkontrolovat.",
            Retry = "Zkusit znovu", Refresh = "Obnovit", UnitPcs = "ks",
        },
        ["da"] = new()
        {
            Check = "Andre steder", CheckTitle = "Beholdning af »{name}« på andre steder", Loading = "Tjekker beholdning…",
            Here = "Her: {qty}", Others = "På andre steder:", NowhereElse = "Ikke på lager på andre steder",
            More = "og {n} mere", Untracked = "Ikke lagerført", LoadError = "Beholdningen kunne ikke tjekkes.",
            Retry = "Prøv igen", Refresh = "Opdater", UnitPcs = "stk",
        },
        ["de"] = new()
        {
            Check = "Andere Standorte", CheckTitle = "Bestand von „{name}“ an anderen Standorten", Loading = "Bestand wird geprüft…",
            Here = "Hier: {qty}", Others = "An anderen Standorten:", NowhereElse = "An anderen Standorten nicht auf Lager",
            More = "und {n} weitere", Untracked = "Bestand wird nicht geführt", LoadError = "Bestand konnte nicht geprüft werden.",
            Retry = "Erneut versuchen", Refresh = "Aktualisieren", UnitPcs = "Stk",
        },
        ["el"] = new()
        {
            Check = "Άλλα σημεία", CheckTitle = "Απόθεμα «{name}» σε άλλα σημεία", Loading = "Έλεγχος αποθέματος…",
            Here = "Εδώ: {qty}", Others = "Σε άλλα σημεία:", NowhereElse = "Δεν υπάρχει απόθεμα σε άλλα σημεία",
            More = "και {n} ακόμη", Untracked = "Δεν παρακολουθείται στο απόθεμα", LoadError = "Δεν ήταν δυνατός ο έλεγχος αποθέματος.",
            Retry = "Δοκιμάστε ξανά", Refresh = "Ανανέωση", UnitPcs = "τεμ", UnitKg = "κιλό", UnitG = "γρ", UnitL = "λ", UnitMl = "μλ",
        },
        ["es"] = new()
        {
            Check = "Otros locales", CheckTitle = "Existencias de «{name}» en otros locales", Loading = "Comprobando existencias…",
            Here = "Aquí: {qty}", Others = "En otros locales:", NowhereElse = "Sin existencias en otros locales",
            More = "y {n} más", Untracked = "Sin control de existencias", LoadError = "No se pudieron comprobar las existencias.",
            Retry = "Reintentar", Refresh = "Actualizar", UnitPcs = "uds",
        },
        ["fa"] = new()
        {
            Check = "شعبه\u200Cهای دیگر", CheckTitle = "موجودی «{name}» در شعبه\u200Cهای دیگر", Loading = "در حال بررسی موجودی…",
            Here = "اینجا: {qty}", Others = "در شعبه\u200Cهای دیگر:", NowhereElse = "در شعبه\u200Cهای دیگر موجود نیست",
            More = "و {n} مورد دیگر", Untracked = "در انبار پیگیری نمی\u200Cشود", LoadError = "بررسی موجودی ممکن نشد.",
            Retry = "تلاش دوباره", Refresh = "تازه\u200Cسازی", UnitPcs = "عدد", UnitKg = "کیلوگرم", UnitG = "گرم", UnitL = "لیتر", UnitMl = "میلی\u200Cلیتر",
        },
        ["fi"] = new()
        {
            Check = "Muut toimipisteet", CheckTitle = "Tuotteen ”{name}” saldo muissa toimipisteissä", Loading = "Tarkistetaan saldoa…",
            Here = "Täällä: {qty}", Others = "Muissa toimipisteissä:", NowhereElse = "Ei varastossa muissa toimipisteissä",
            More = "ja {n} muuta", Untracked = "Ei varastoseurannassa", LoadError = "Saldoa ei voitu tarkistaa.",
            Retry = "Yritä uudelleen", Refresh = "Päivitä", UnitPcs = "kpl",
        },
        ["fr"] = new()
        {
            Check = "Autres établissements", CheckTitle = "Stock de « {name} » dans les autres établissements", Loading = "Vérification du stock…",
            Here = "Ici : {qty}", Others = "Dans les autres établissements :", NowhereElse = "Pas en stock dans les autres établissements",
            More = "et {n} de plus", Untracked = "Stock non suivi", LoadError = "Impossible de vérifier le stock.",
            Retry = "Réessayer", Refresh = "Actualiser",
        },
        ["he"] = new()
        {
            Check = "סניפים אחרים", CheckTitle = "מלאי „{name}“ בסניפים אחרים", Loading = "בודק מלאי…",
            Here = "כאן: {qty}", Others = "בסניפים אחרים:", NowhereElse = "אין במלאי בסניפים אחרים",
            More = "ועוד {n}", Untracked = "לא מנוהל במלאי", LoadError = "לא ניתן לבדוק מלאי.",
            Retry = "נסו שוב", Refresh = "רענון", UnitPcs = "יח׳", UnitKg = "ק\"ג", UnitG = "גר׳", UnitL = "ל׳", UnitMl = "מ\"ל",
        },
        ["hi"] = new()
        {
            Check = "अन्य आउटलेट", CheckTitle = "अन्य आउटलेट में “{name}” का स्टॉक", Loading = "स्टॉक जाँचा जा रहा है…",
            Here = "यहाँ: {qty}", Others = "अन्य आउटलेट में:", NowhereElse = "अन्य आउटलेट में स्टॉक में नहीं है",
            More = "और {n} और", Untracked = "स्टॉक में ट्रैक नहीं होता", LoadError = "स्टॉक जाँचा नहीं जा सका.",
            Retry = "फिर कोशिश करें", Refresh = "ताज़ा करें", UnitPcs = "नग", UnitKg = "किग्रा", UnitG = "ग्रा", UnitL = "ली.", UnitMl = "मिली",
        },
        ["hr"] = new()
        {
            Check = "Druge lokacije", CheckTitle = "Zaliha „{name}“ na drugim lokacijama", Loading = "Provjera zaliha…",
            Here = "Ovdje: {qty}", Others = "Na drugim lokacijama:", NowhereElse = "Nema na zalihi na drugim lokacijama",
            More = "i još {n}", Untracked = "Ne vodi se na zalihi", LoadError = "Zalihe nije moguće provjeriti.",
            Retry = "Pokušaj ponovno", Refresh = "Osvježi", UnitPcs = "kom",
        },
        ["hu"] = new()
        {
            Check = "Más telephelyek", CheckTitle = "„{name}” készlete más telephelyeken", Loading = "Készlet ellenőrzése…",
            Here = "Itt: {qty}", Others = "Más telephelyeken:", NowhereElse = "Más telephelyeken nincs készleten",
            More = "és még {n}", Untracked = "Nem követett készlet", LoadError = "A készletet nem sikerült ellenőrizni.",
            Retry = "Újra", Refresh = "Frissítés", UnitPcs = "db",
        },
        ["hy"] = new()
        {
            Check = "Այլ կետերում", CheckTitle = "«{name}» մնացորդն այլ կետերում", Loading = "Մնացորդները ստուգվում են…",
            Here = "Այստեղ: {qty}", Others = "Այլ կետերում:", NowhereElse = "Այլ կետերում չկա", More = "և ևս {n}",
            Untracked = "Պահեստում չի հաշվառվում", LoadError = "Չհաջողվեց ստուգել մնացորդները.", Retry = "Կրկնել",
            Refresh = "Թարմացնել", UnitPcs = "հատ", UnitKg = "կգ", UnitG = "գ", UnitL = "լ", UnitMl = "մլ",
        },
        ["id"] = new()
        {
            Check = "Lokasi lain", CheckTitle = "Stok “{name}” di lokasi lain", Loading = "Memeriksa stok…",
            Here = "Di sini: {qty}", Others = "Di lokasi lain:", NowhereElse = "Tidak ada stok di lokasi lain",
            More = "dan {n} lainnya", Untracked = "Stok tidak dilacak", LoadError = "Tidak dapat memeriksa stok.",
            Retry = "Coba lagi", Refresh = "Segarkan",
        },
        ["it"] = new()
        {
            Check = "Altre sedi", CheckTitle = "Giacenza di «{name}» nelle altre sedi", Loading = "Controllo giacenze…",
            Here = "Qui: {qty}", Others = "Nelle altre sedi:", NowhereElse = "Non disponibile nelle altre sedi", More = "e altri {n}",
            Untracked = "Giacenza non monitorata", LoadError = "Impossibile controllare le giacenze.", Retry = "Riprova",
            Refresh = "Aggiorna", UnitPcs = "pz",
        },
        ["ja"] = new()
        {
            Check = "他の店舗", CheckTitle = "他の店舗での「{name}」の在庫", Loading = "在庫を確認中…",
            Here = "この店舗: {qty}", Others = "他の店舗:", NowhereElse = "他の店舗に在庫なし", More = "ほか{n}件",
            Untracked = "在庫管理の対象外", LoadError = "在庫を確認できませんでした。", Retry = "再試行", Refresh = "更新",
            UnitPcs = "個", UnitKg = "キログラム", UnitG = "グラム", UnitL = "リットル", UnitMl = "ミリリットル",
        },
        ["ka"] = new()
        {
            Check = "სხვა ობიექტებში", CheckTitle = "„{name}“ ნაშთი სხვა ობიექტებში", Loading = "ნაშთების შემოწმება…",
            Here = "აქ: {qty}", Others = "სხვა ობიექტებში:", NowhereElse = "სხვა ობიექტებში არ არის", More = "და კიდევ {n}",
            Untracked = "საწყობში არ ირიცხება", LoadError = "ნაშთების შემოწმება ვერ მოხერხდა.", Retry = "ხელახლა ცდა",
            Refresh = "განახლება", UnitPcs = "ც.", UnitKg = "კგ", UnitG = "გ", UnitL = "ლ", UnitMl = "მლ",
        },
        ["kk"] = new()
        {
            Check = "Басқа нүктелерде", CheckTitle = "«{name}» қалдығы басқа нүктелерде", Loading = "Қалдықтар тексерілуде…",
            Here = "Мұнда: {qty}", Others = "Басқа нүктелерде:", NowhereElse = "Басқа нүктелерде жоқ", More = "және тағы {n}",
            Untracked = "Қоймада есепке алынбайды", LoadError = "Қалдықтарды тексеру мүмкін болмады.", Retry = "Қайталау",
            Refresh = "Жаңарту", UnitPcs = "дана", UnitKg = "кг", UnitG = "г", UnitL = "л", UnitMl = "мл",
        },
        ["ko"] = new()
        {
            Check = "다른 매장", CheckTitle = "다른 매장의 “{name}” 재고", Loading = "재고 확인 중…", Here = "이 매장: {qty}",
            Others = "다른 매장:", NowhereElse = "다른 매장에 재고 없음", More = "외 {n}곳", Untracked = "재고 관리 안 함",
            LoadError = "재고를 확인하지 못했습니다.", Retry = "다시 시도", Refresh = "새로고침", UnitPcs = "개",
            UnitKg = "킬로그램", UnitG = "그램", UnitL = "리터", UnitMl = "밀리리터",
        },
        ["lt"] = new()
        {
            Check = "Kitos vietos", CheckTitle = "„{name}“ likutis kitose vietose", Loading = "Tikrinami likučiai…",
            Here = "Čia: {qty}", Others = "Kitose vietose:", NowhereElse = "Kitose vietose nėra", More = "ir dar {n}",
            Untracked = "Sandėlyje neapskaitoma", LoadError = "Nepavyko patikrinti likučių.", Retry = "Bandyti dar kartą",
            Refresh = "Atnaujinti", UnitPcs = "vnt.",
        },
        ["mk"] = new()
        {
            Check = "Други локации", CheckTitle = "Залиха на „{name}“ на други локации", Loading = "Проверка на залихи…",
            Here = "Тука: {qty}", Others = "На други локации:", NowhereElse = "Нема на залиха на други локации", More = "и уште {n}",
            Untracked = "Не се води на залиха", LoadError = "Не може да се проверат залихите.", Retry = "Обиди се повторно",
            Refresh = "Освежи", UnitPcs = "парч.", UnitKg = "кг", UnitG = "г", UnitL = "л", UnitMl = "мл",
        },
        ["ms"] = new()
        {
            Check = "Lokasi lain", CheckTitle = "Stok “{name}” di lokasi lain", Loading = "Menyemak stok…", Here = "Di sini: {qty}",
            Others = "Di lokasi lain:", NowhereElse = "Tiada stok di lokasi lain", More = "dan {n} lagi", Untracked = "Stok tidak dijejak",
            LoadError = "Tidak dapat menyemak stok.", Retry = "Cuba lagi", Refresh = "Muat semula", UnitPcs = "biji",
        },
        ["mt"] = new()
        {
            Check = "Postijiet oħra", CheckTitle = "Stokk ta’ “{name}” f’postijiet oħra", Loading = "Qed jiġi ċċekkjat l-istokk…",
            Here = "Hawn: {qty}", Others = "F’postijiet oħra:", NowhereElse = "Mhux fl-istokk f’postijiet oħra", More = "u {n} oħra",
            Untracked = "L-istokk mhux ittraċċat", LoadError = "Ma setax jiġi ċċekkjat l-istokk.", Retry = "Erġa’ pprova",
            Refresh = "Aġġorna", UnitPcs = "unità",
        },
        ["nl"] = new()
        {
            Check = "Andere vestigingen", CheckTitle = "Voorraad van „{name}” in andere vestigingen", Loading = "Voorraad controleren…",
            Here = "Hier: {qty}", Others = "In andere vestigingen:", NowhereElse = "Niet op voorraad in andere vestigingen", More = "en nog {n}",
            Untracked = "Voorraad niet bijgehouden", LoadError = "Voorraad kon niet worden gecontroleerd.", Retry = "Opnieuw proberen",
            Refresh = "Vernieuwen", UnitPcs = "st.",
        },
        ["no"] = new()
        {
            Check = "Andre steder", CheckTitle = "Beholdning av «{name}» på andre steder", Loading = "Sjekker beholdning…", Here = "Her: {qty}",
            Others = "På andre steder:", NowhereElse = "Ikke på lager på andre steder", More = "og {n} til", Untracked = "Ikke lagerført",
            LoadError = "Kunne ikke sjekke beholdningen.", Retry = "Prøv igjen", Refresh = "Oppdater", UnitPcs = "stk",
        },
        ["pl"] = new()
        {
            Check = "Inne punkty", CheckTitle = "Stan „{name}” w innych punktach", Loading = "Sprawdzanie stanów…", Here = "Tutaj: {qty}",
            Others = "W innych punktach:", NowhereElse = "Brak w innych punktach", More = "i jeszcze {n}", Untracked = "Bez ewidencji w magazynie",
            LoadError = "Nie udało się sprawdzić stanów.", Retry = "Ponów", Refresh = "Odśwież", UnitPcs = "szt.",
        },
        ["pt"] = new()
        {
            Check = "Outros estabelecimentos", CheckTitle = "Estoque de «{name}» em outros estabelecimentos", Loading = "Verificando o estoque…",
            Here = "Aqui: {qty}", Others = "Em outros estabelecimentos:", NowhereElse = "Sem estoque em outros estabelecimentos",
            More = "e mais {n}", Untracked = "Sem controle de estoque", LoadError = "Não foi possível verificar o estoque.",
            Retry = "Tentar novamente", Refresh = "Atualizar", UnitPcs = "un",
        },
        ["ro"] = new()
        {
            Check = "Alte locații", CheckTitle = "Stocul „{name}” în alte locații", Loading = "Se verifică stocul…", Here = "Aici: {qty}",
            Others = "În alte locații:", NowhereElse = "Nu este în stoc în alte locații", More = "și încă {n}",
            Untracked = "Stocul nu este urmărit", LoadError = "Nu s-a putut verifica stocul.", Retry = "Reîncearcă",
            Refresh = "Reîmprospătează", UnitPcs = "buc",
        },
        ["ru"] = new()
        {
            Check = "В других точках", CheckTitle = "Наличие «{name}» в других точках", Loading = "Проверяем остатки…", Here = "Здесь: {qty}",
            Others = "В других точках:", NowhereElse = "В других точках нет", More = "и ещё {n}", Untracked = "Товар не учитывается на складе",
            LoadError = "Не удалось проверить остатки.", Retry = "Повторить", Refresh = "Обновить", UnitPcs = "шт.", UnitKg = "кг", UnitG = "г",
            UnitL = "л", UnitMl = "мл",
        },
        ["sq"] = new()
        {
            Check = "Pika të tjera", CheckTitle = "Gjendja e “{name}” në pikat e tjera", Loading = "Po kontrollohet gjendja…", Here = "Këtu: {qty}",
            Others = "Në pikat e tjera:", NowhereElse = "Nuk ka në pikat e tjera", More = "dhe {n} të tjera", Untracked = "Nuk ndiqet në magazinë",
            LoadError = "Gjendja nuk u kontrollua.", Retry = "Provo përsëri", Refresh = "Rifresko", UnitPcs = "copë",
        },
        ["sr"] = new()
        {
            Check = "Друге локације", CheckTitle = "Залиха „{name}“ на другим локацијама", Loading = "Провера залиха…", Here = "Овде: {qty}",
            Others = "На другим локацијама:", NowhereElse = "Нема на залихи на другим локацијама", More = "и још {n}", Untracked = "Не води се на залихи",
            LoadError = "Није могуће проверити залихе.", Retry = "Покушај поново", Refresh = "Освежи", UnitPcs = "ком", UnitKg = "кг", UnitG = "г",
            UnitL = "л", UnitMl = "мл",
        },
        ["sv"] = new()
        {
            Check = "Andra platser", CheckTitle = "Lagersaldo för ”{name}” på andra platser", Loading = "Kontrollerar lagersaldo…",
            Here = "Här: {qty}", Others = "På andra platser:", NowhereElse = "Inte i lager på andra platser", More = "och {n} till",
            Untracked = "Lagerförs inte", LoadError = "Det gick inte att kontrollera lagersaldot.", Retry = "Försök igen", Refresh = "Uppdatera", UnitPcs = "st",
        },
        ["th"] = new()
        {
            Check = "สาขาอื่น", CheckTitle = "สต็อกของ “{name}” ในสาขาอื่น", Loading = "กำลังตรวจสอบสต็อก…", Here = "ที่นี่: {qty}",
            Others = "ในสาขาอื่น:", NowhereElse = "สาขาอื่นไม่มีสต็อก", More = "และอีก {n}", Untracked = "ไม่ติดตามสต็อก",
            LoadError = "ตรวจสอบสต็อกไม่ได้", Retry = "ลองอีกครั้ง", Refresh = "รีเฟรช", UnitPcs = "ชิ้น", UnitKg = "กก.", UnitG = "ก.", UnitL = "ลิตร",
            UnitMl = "มล.",
        },
        ["tr"] = new()
        {
            Check = "Diğer şubeler", CheckTitle = "“{name}” stoku diğer şubelerde", Loading = "Stok kontrol ediliyor…", Here = "Burada: {qty}",
            Others = "Diğer şubelerde:", NowhereElse = "Diğer şubelerde stokta yok", More = "ve {n} tane daha", Untracked = "Stokta takip edilmiyor",
            LoadError = "Stok kontrol edilemedi.", Retry = "Tekrar dene", Refresh = "Yenile", UnitPcs = "adet",
        },
        ["uk"] = new()
        {
            Check = "В інших локаціях", CheckTitle = "Наявність «{name}» в інших локаціях", Loading = "Перевіряємо залишки…", Here = "Тут: {qty}",
            Others = "В інших локаціях:", NowhereElse = "В інших локаціях немає", More = "і ще {n}", Untracked = "Товар не обліковується на складі",
            LoadError = "Не вдалося перевірити залишки.", Retry = "Повторити", Refresh = "Оновити", UnitPcs = "шт.", UnitKg = "кг", UnitG = "г",
            UnitL = "л", UnitMl = "мл",
        },
        ["ur"] = new()
        {
            Check = "دیگر مقامات", CheckTitle = "دیگر مقامات پر “{name}” کا اسٹاک", Loading = "اسٹاک چیک ہو رہا ہے…", Here = "یہاں: {qty}",
            Others = "دیگر مقامات پر:", NowhereElse = "دیگر مقامات پر اسٹاک میں نہیں", More = "اور {n} مزید", Untracked = "اسٹاک میں ٹریک نہیں ہوتا",
            LoadError = "اسٹاک چیک نہیں ہو سکا.", Retry = "دوبارہ کوشش کریں", Refresh = "ریفریش", UnitPcs = "عدد", UnitKg = "کلوگرام",
            UnitG = "گرام", UnitL = "لیٹر", UnitMl = "ملی لیٹر",
        },
        ["uz"] = new()
        {
            Check = "Boshqa filiallar", CheckTitle = "“{name}” qoldig‘i boshqa filiallarda", Loading = "Qoldiqlar tekshirilmoqda…",
            Here = "Bu yerda: {qty}", Others = "Boshqa filiallarda:", NowhereElse = "Boshqa filiallarda yo‘q", More = "va yana {n} ta",
            Untracked = "Omborda hisobga olinmaydi", LoadError = "Qoldiqlarni tekshirib bo‘lmadi.", Retry = "Qayta urinish",
            Refresh = "Yangilash", UnitPcs = "dona",
        },
        ["vi"] = new()
        {
            Check = "Điểm bán khác", CheckTitle = "Tồn kho “{name}” tại các điểm bán khác", Loading = "Đang kiểm tra tồn kho…",
            Here = "Tại đây: {qty}", Others = "Tại các điểm bán khác:", NowhereElse = "Các điểm bán khác không có hàng", More = "và {n} nữa",
            Untracked = "Không theo dõi tồn kho", LoadError = "Không thể kiểm tra tồn kho.", Retry = "Thử lại", Refresh = "Làm mới",
            UnitPcs = "cái",
        },
        ["zh"] = new()
        {
            Check = "其他门店", CheckTitle = "“{name}”在其他门店的库存", Loading = "正在查询库存…", Here = "本店：{qty}", Others = "其他门店：",
            NowhereElse = "其他门店无库存", More = "另有 {n} 家", Untracked = "不计库存", LoadError = "无法查询库存。", Retry = "重试",
            Refresh = "刷新", UnitPcs = "件", UnitKg = "千克", UnitG = "克", UnitL = "升", UnitMl = "毫升",
        },
    };

    /// <summary>
    /// Resolves any locale tag to a text set and never returns null while the table holds non-null
    /// entries, because null, empty or unknown input ends at En. Only the language part of the tag
    /// counts, so regional variants share one set; "pt-BR" and "pt-PT" both get the "pt" entry. The
    /// returned object is shared by all callers that ask for that language.
    /// </summary>
    public static PosStockUnitTexts ForLocale(string? locale)
    {
        // Normalizes in a fixed order: null becomes empty, surrounding whitespace is trimmed,
        // letters are lowered with invariant rules, and the text before the first '-' or '_' is
        // kept. Split always returns at least one element, so index 0 exists even for an empty
        // string. Trace: " zh_Hant_TW " becomes "zh_hant_tw" and then "zh". Invariant lowering
        // matters because lowering "IN" under Turkish culture rules would yield a dotless i and
        // miss the "in" alias. The switch then maps alternate codes: "nb" (Norwegian Bokmål) to
        // "no", and the legacy ISO codes "iw" and "in" to Hebrew and Indonesian.
        var language = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0] switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            var other => other,
        };
        // A miss falls back to English rather than throwing, so a tag such as "xx-YY" or an empty
        // string still yields usable strings. Trace: "nb-NO" becomes "nb", the switch turns it
        // into "no", and the lookup returns the Norwegian set.
        return ByLocale.TryGetValue(language, out var texts) ? texts : En;
    }

    /// <summary>
    /// Replaces a <c>{name}</c> placeholder — a literal rather than a format item, so it cannot
    /// collide with a <c>{0}</c> slot already in a template.
    /// </summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Short label with no token. The English default applies to unmatched locales and to any
    /// language entry that does not set it.
    /// </summary>
    public string Check { get; init; } = "Other locations";
    /// <summary>
    /// Title template containing a {name} token, substituted with Fill(texts.CheckTitle, "name",
    /// value). With "Milk" the English text becomes "Stock of “Milk” at other locations".
    /// Translations move the token wherever their grammar needs it, so no code may assume the token
    /// sits at a fixed position or that the quotes around it are the same in every language.
    /// </summary>
    public string CheckTitle { get; init; } = "Stock of “{name}” at other locations";
    /// <summary>
    /// Text without tokens, so it can be shown as is without passing through Fill.
    /// </summary>
    public string Loading { get; init; } = "Checking stock…";
    /// <summary>
    /// Template with a {qty} token, filled with Fill(texts.Here, "qty", value); with "5" the
    /// English result is "Here: 5". Fill replaces every occurrence of the token, and a string that
    /// lacks the token comes back unchanged.
    /// </summary>
    public string Here { get; init; } = "Here: {qty}";
    /// <summary>
    /// Each translation carries its own colon: "fr" puts a space before it and "zh" uses a
    /// full-width one. The colon therefore belongs to the string, not to any surrounding code.
    /// </summary>
    public string Others { get; init; } = "At other locations:";
    /// <summary>
    /// A complete sentence rather than a template; no token is expected in any translation.
    /// </summary>
    public string NowhereElse { get; init; } = "Not in stock at other locations";
    /// <summary>
    /// Template with an {n} token; Fill(texts.More, "n", "3") gives "and 3 more". Translations
    /// place the number freely, as in "ほか{n}件". No entry varies by count, so the same string serves
    /// 1 and 20.
    /// </summary>
    public string More { get; init; } = "and {n} more";
    /// <summary>
    /// Plain text with no token.
    /// </summary>
    public string Untracked { get; init; } = "Not tracked in stock";
    /// <summary>
    /// Plain text with no token. Translations end in their own punctuation: "。" for "ja" and "zh",
    /// and none for "th".
    /// </summary>
    public string LoadError { get; init; } = "Could not check stock.";
    /// <summary>
    /// Plain button-style label with no token.
    /// </summary>
    public string Retry { get; init; } = "Retry";
    /// <summary>
    /// Plain label with no token, separate from Retry so each can be translated on its own.
    /// </summary>
    public string Refresh { get; init; } = "Refresh";
    /// <summary>
    /// Unit labels are separate properties, so a language can override some and keep others. Pieces
    /// is the one most entries translate. "cs" sets only this unit, so a Czech weight still reads
    /// "kg", and "fr" and "id" set none, so they show "pcs".
    /// </summary>
    public string UnitPcs { get; init; } = "pcs";
    /// <summary>
    /// Kilogram label. "az" overrides kilograms and grams but not litres or millilitres, which
    /// leaves "l" and "ml" in English for that language.
    /// </summary>
    public string UnitKg { get; init; } = "kg";
    /// <summary>
    /// Gram label. In the table it is overridden by exactly the entries that also set UnitKg.
    /// </summary>
    public string UnitG { get; init; } = "g";
    /// <summary>
    /// Litre label. The English "l" remains for "az", "fr", "id" and every entry that sets only
    /// UnitPcs.
    /// </summary>
    public string UnitL { get; init; } = "l";
    /// <summary>
    /// Millilitre label. In the table it is set exactly where UnitL is, so a language gets both
    /// volume labels translated or neither.
    /// </summary>
    public string UnitMl { get; init; } = "ml";
}
