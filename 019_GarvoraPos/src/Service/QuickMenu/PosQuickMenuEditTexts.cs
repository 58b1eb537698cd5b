/*
 * Supplies the fixed user-facing strings of the quick-menu editor as one immutable bundle per
 * language, and picks a bundle for a caller's locale. The English texts are the default values of
 * the init-only properties, so the shared English instance is a plain parameterless construction.
 * Each other language is an object initializer that overwrites those defaults. A static
 * dictionary, keyed by lowercase two-letter codes, holds all bundles. ForLocale cuts a raw locale
 * string down to that key, maps three alias codes, and returns the stored instance or English,
 * while Fill is a separate ordinal helper that substitutes a {name} placeholder into any string.
 * Every bundle is built once during type initialization, and all callers receive those same
 * instances.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Service.QuickMenu
{
    /// <summary>Chrome for the quick-menu editor. </summary>
    public sealed record PosQuickMenuEditTexts
    {
        /// <summary>
        /// Each property initializer holds the English text, and a language block below that leaves
        /// a property unset keeps that English value instead of null. A new property therefore
        /// works for every locale as soon as its default exists, and its translations can be added
        /// block by block. The setters are init-only, so a bundle cannot change after it is
        /// constructed; a with-expression produces a modified copy and leaves the shared instance
        /// stored in the table untouched.
        /// </summary>
        public string QmEditTitle { get; init; } = "Set up quick menu";
        /// <summary>
        /// The limit of 24 is written into the literal text of every bundle rather than inserted
        /// through a placeholder and Fill. Changing the limit therefore means editing each
        /// translation by hand. The Bengali and Persian texts write the figure in their own digits,
        /// so searching the source for "24" will not find every copy. Nothing in this record checks
        /// or enforces the count; it only carries the message.
        /// </summary>
        public string QmMaxReached { get; init; } = "This tab already has 24 dishes — the maximum";

        /// <summary>
        /// The trailing "…" is the single ellipsis character, not three periods, both in the
        /// default and in each translation. Code or tests that compare or search for "..." will not
        /// match these strings.
        /// </summary>
        public string SearchPlaceholder { get; init; } = "Search dishes…";
        /// <summary>
        /// Like the other entries, this is a complete message with no {name} placeholder in any
        /// bundle. It can be shown as returned, without passing it through Fill first.
        /// </summary>
        public string NothingFound { get; init; } = "Nothing found";
        public string Uncategorized { get; init; } = "Uncategorized";

        public string TileOrderSaveError { get; init; } = "Failed to save the tile order. Check the connection and try again.";

        /// <summary>
        /// Translations of this short label vary widely in length, from two characters in the
        /// Japanese, Korean and Chinese bundles to a long single word in the Greek one. A layout
        /// that shows it should not size itself on the English width.
        /// </summary>
        public string ApDone { get; init; } = "Done";

        /// <summary>
        /// This is the English bundle, built with no initializer so it carries exactly the property
        /// defaults. It is also the fallback that ForLocale returns. Its position before ByLocale
        /// matters: static field initializers run in textual order, so En already holds its
        /// instance when the dictionary initializer stores it under "en". If this line moved below
        /// ByLocale, the "en" entry would hold null while the fallback path still returned a real
        /// object.
        /// </summary>
        private static readonly PosQuickMenuEditTexts En = new PosQuickMenuEditTexts();

        /// <summary>
        /// Maps a lowercase language code to its bundle. The ordinal comparer matches keys
        /// character for character and case-sensitively, which is why ForLocale lowercases its
        /// input and why every key here must stay lowercase; an entry added as "PT" could never be
        /// reached. The initializer assigns through the indexer, so a key written twice would
        /// silently keep the later bundle instead of throwing during type initialization, as Add
        /// would. Nothing in this type writes to the table after it is built.
        /// </summary>
        private static readonly Dictionary<string, PosQuickMenuEditTexts> ByLocale =
            new(StringComparer.Ordinal)
            {
                ["en"]  = En,

                ["ab"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Иқәцаны иҟоу мени аиқәыршәара",
                    QmMaxReached  = "Ариа 24 ачаҵәыра — еиҳау амаксимумуп",
                    SearchPlaceholder = "Ашәырқәа рышәҵа…",
                    NothingFound   = "Иԥшаам",
                    Uncategorized   = "Акатегориа злам",
                    TileOrderSaveError = "Аҳаскьынқәа рырхиара аиқәыршәара залмыршахеит. Аимадара шәаԥшаа, насгьы шәаҿаԥшла.",
                    ApDone          = "Иаҵоуп",
                },

                ["ar"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "إعداد القائمة السريعة",
                    QmMaxReached  = "هذه التبويبة تحتوي بالفعل على 24 طبقًا — الحد الأقصى",
                    SearchPlaceholder = "ابحث عن الأطباق…",
                    NothingFound   = "لم يتم العثور على شيء",
                    Uncategorized   = "غير مصنف",
                    TileOrderSaveError = "فشل في حفظ ترتيب البلاط. تحقق من الاتصال وحاول مرة أخرى.",
                    ApDone          = "تم",
                },

                ["az"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Tez menyunu qur",
                    QmMaxReached  = "Bu nişanda artıq 24 yemək var — maksimum",
                    SearchPlaceholder = "Yeməkləri axtar…",
                    NothingFound   = "Heç nə tapılmadı",
                    Uncategorized   = "Kateqoriyasız",
                    TileOrderSaveError = "Plitə sırasını saxlamaq alınmadı. Bağlantını yoxlayın və yenidən cəhd edin.",
                    ApDone          = "Hazır",
                },

                ["bg"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Настройка на бързо меню",
                    QmMaxReached  = "Този раздел вече има 24 ястия — максималният брой",
                    SearchPlaceholder = "Търсене на ястия…",
                    NothingFound   = "Нищо не е намерено",
                    Uncategorized   = "Некатегоризирано",
                    TileOrderSaveError = "Неуспешно запазване на реда на плочките. Проверете връзката и опитайте отново.",
                    ApDone          = "Готово",
                },

                ["bn"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "দ্রুত মেনু সেট আপ করুন",
                    QmMaxReached  = "এই ট্যাবে ইতিমধ্যে ২৪টি খাবার রয়েছে — সর্বাধিক",
                    SearchPlaceholder = "ডিশ অনুসন্ধান করুন…",
                    NothingFound   = "কিছুই পাওয়া যায়নি",
                    Uncategorized   = "বিভাগহীন",
                    TileOrderSaveError = "টাইল অর্ডার সংরক্ষণ করতে ব্যর্থ। সংযোগ পরীক্ষা করুন এবং আবার চেষ্টা করুন।",
                    ApDone          = "সম্পন্ন",
                },

                ["cs"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Nastavit rychlé menu",
                    QmMaxReached  = "Tato záložka již obsahuje 24 jídel — maximum",
                    SearchPlaceholder = "Hledat jídla…",
                    NothingFound   = "Nic nenalezeno",
                    Uncategorized   = "Nezařazeno",
                    TileOrderSaveError = "Nepodařilo se uložit pořadí dlaždic. Zkontrolujte připojení a zkuste to znovu.",
                    ApDone          = "Hotovo",
                },

                ["da"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Opsæt hurtigmenu",
                    QmMaxReached  = "Denne fane har allerede 24 retter — maksimum",
                    SearchPlaceholder = "Søg retter…",
                    NothingFound   = "Intet fundet",
                    Uncategorized   = "Ukategoriseret",
                    TileOrderSaveError = "Kunne ikke gemme flisernes rækkefølge. Tjek forbindelsen og prøv igen.",
                    ApDone          = "Færdig",
                },

                ["de"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Schnellmenü einrichten",
                    QmMaxReached  = "Dieser Tab hat bereits 24 Gerichte — das Maximum",
                    SearchPlaceholder = "Gerichte suchen…",
                    NothingFound   = "Nichts gefunden",
                    Uncategorized   = "Nicht kategorisiert",
                    TileOrderSaveError = "Fehler beim Speichern der Kachelreihenfolge. Verbindung überprüfen und erneut versuchen.",
                    ApDone          = "Fertig",
                },

                ["el"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Ρύθμιση γρήγορου μενού",
                    QmMaxReached  = "Αυτή η καρτέλα έχει ήδη 24 πιάτα — το μέγιστο",
                    SearchPlaceholder = "Αναζήτηση πιάτων…",
                    NothingFound   = "Δεν βρέθηκε τίποτα",
                    Uncategorized   = "Χωρίς κατηγορία",
                    TileOrderSaveError = "Αποτυχία αποθήκευσης της σειράς πλακιδίων. Ελέγξτε τη σύνδεση και δοκιμάστε ξανά.",
                    ApDone          = "Ολοκληρώθηκε",
                },

                ["es"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Configurar menú rápido",
                    QmMaxReached  = "Esta pestaña ya tiene 24 platos — el máximo",
                    SearchPlaceholder = "Buscar platos…",
                    NothingFound   = "No se encontró nada",
                    Uncategorized   = "Sin categoría",
                    TileOrderSaveError = "Error al guardar el orden de los mosaicos. Verifique la conexión e intente de nuevo.",
                    ApDone          = "Hecho",
                },

                ["fa"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "تنظیم منوی سریع",
                    QmMaxReached  = "این تب قبلاً ۲۴ غذا دارد — حداکثر",
                    SearchPlaceholder = "جستجوی غذاها…",
                    NothingFound   = "چیزی یافت نشد",
                    Uncategorized   = "دسته\u200Cبندی نشده",
                    TileOrderSaveError = "ذخیره ترتیب کاشی\u200Cها ناموفق بود. اتصال را بررسی کرده و دوباره تلاش کنید.",
                    ApDone          = "انجام شد",
                },

                ["fi"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Aseta pikavalikko",
                    QmMaxReached  = "Tässä välilehdessä on jo 24 ruokalajia — maksimi",
                    SearchPlaceholder = "Etsi ruokia…",
                    NothingFound   = "Ei löytynyt mitään",
                    Uncategorized   = "Luokittelematon",
                    TileOrderSaveError = "Laattojen järjestyksen tallennus epäonnistui. Tarkista yhteys ja yritä uudelleen.",
                    ApDone          = "Valmis",
                },

                ["fr"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Configurer le menu rapide",
                    QmMaxReached  = "Cet onglet contient déjà 24 plats — le maximum",
                    SearchPlaceholder = "Rechercher des plats…",
                    NothingFound   = "Rien trouvé",
                    Uncategorized   = "Non catégorisé",
                    TileOrderSaveError = "Échec de l'enregistrement de l'ordre des tuiles. Vérifiez la connexion et réessayez.",
                    ApDone          = "Terminé",
                },

                ["he"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "הגדר תפריט מהיר",
                    QmMaxReached  = "לכרטיסייה זו כבר יש 24 מנות — המקסימום",
                    SearchPlaceholder = "חפש מנות…",
                    NothingFound   = "לא נמצא דבר",
                    Uncategorized   = "לא מקוטלג",
                    TileOrderSaveError = "נכשל בשמירת סדר האריחים. בדוק את החיבור ונסה שוב.",
                    ApDone          = "בוצע",
                },

                ["hi"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "त्वरित मेनू सेट करें",
                    QmMaxReached  = "इस टैब में पहले से ही 24 व्यंजन हैं — अधिकतम",
                    SearchPlaceholder = "डिश खोजें…",
                    NothingFound   = "कुछ नहीं मिला",
                    Uncategorized   = "अवर्गीकृत",
                    TileOrderSaveError = "टाइल क्रम सहेजने में विफल। कनेक्शन जांचें और पुनः प्रयास करें।",
                    ApDone          = "समाप्त",
                },

                ["hr"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Postavite brzi izbornik",
                    QmMaxReached  = "Ova kartica već ima 24 jela — maksimum",
                    SearchPlaceholder = "Pretraži jela…",
                    NothingFound   = "Ništa nije pronađeno",
                    Uncategorized   = "Nekategorizirano",
                    TileOrderSaveError = "Neuspjelo spremanje redoslijeda pločica. Provjerite vezu i pokušajte ponovno.",
                    ApDone          = "Gotovo",
                },

                ["hu"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Gyorsmenü beállítása",
                    QmMaxReached  = "Ez a fül már 24 ételt tartalmaz — a maximum",
                    SearchPlaceholder = "Ételek keresése…",
                    NothingFound   = "Nincs találat",
                    Uncategorized   = "Nincs kategorizálva",
                    TileOrderSaveError = "Nem sikerült menteni a csempék sorrendjét. Ellenőrizze a kapcsolatot, és próbálja újra.",
                    ApDone          = "Kész",
                },

                ["hy"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Կարգավորել արագ մենյուն",
                    QmMaxReached  = "Այս ներդիրը արդեն ունի 24 ուտեստ՝ առավելագույնը",
                    SearchPlaceholder = "Որոնել ուտեստներ…",
                    NothingFound   = "Ոչինչ չի գտնվել",
                    Uncategorized   = "Անկարգավորված",
                    TileOrderSaveError = "Չհաջողվեց պահպանել սալիկների կարգը։ Ստուգեք կապը և կրկին փորձեք։",
                    ApDone          = "Կատարված է",
                },

                ["id"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Atur menu cepat",
                    QmMaxReached  = "Tab ini sudah memiliki 24 hidangan — maksimum",
                    SearchPlaceholder = "Cari hidangan…",
                    NothingFound   = "Tidak ditemukan",
                    Uncategorized   = "Tidak dikategorikan",
                    TileOrderSaveError = "Gagal menyimpan urutan ubin. Periksa koneksi dan coba lagi.",
                    ApDone          = "Selesai",
                },

                ["it"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Configura menu rapido",
                    QmMaxReached  = "Questa scheda ha già 24 piatti — il massimo",
                    SearchPlaceholder = "Cerca piatti…",
                    NothingFound   = "Nessun risultato",
                    Uncategorized   = "Non categorizzato",
                    TileOrderSaveError = "Impossibile salvare l'ordine dei riquadri. Controlla la connessione e riprova.",
                    ApDone          = "Fatto",
                },

                ["ja"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "クイックメニューを設定",
                    QmMaxReached  = "このタブにはすでに24品の料理があります — 最大数です",
                    SearchPlaceholder = "料理を検索…",
                    NothingFound   = "見つかりませんでした",
                    Uncategorized   = "未分類",
                    TileOrderSaveError = "タイルの順序の保存に失敗しました。接続を確認して再試行してください。",
                    ApDone          = "完了",
                },

                ["ka"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "სწრაფი მენიუს მორგება",
                    QmMaxReached  = "ამ ჩანართში უკვე 24 კერძია — ეს არის მაქსიმუმი",
                    SearchPlaceholder = "კერძების ძიება…",
                    NothingFound   = "ვერაფერი მოიძებნა",
                    Uncategorized   = "კატეგორიის გარეშე",
                    TileOrderSaveError = "ფილების თანმიმდევრობის შენახვა ვერ მოხერხდა. შეამოწმეთ კავშირი და სცადეთ თავიდან.",
                    ApDone          = "მზადაა",
                },

                ["kk"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Жылдам мәзірді орнату",
                    QmMaxReached  = "Бұл қойындыда қазірдің өзінде 24 тағам бар — максимум",
                    SearchPlaceholder = "Тамақтарды іздеу…",
                    NothingFound   = "Ештеңе табылмады",
                    Uncategorized   = "Санатталмаған",
                    TileOrderSaveError = "Плиткалардың ретін сақтау сәтсіз аяқталды. Байланысты тексеріп, қайтадан көріңіз.",
                    ApDone          = "Дайын",
                },

                ["ko"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "빠른 메뉴 설정",
                    QmMaxReached  = "이 탭에는 이미 최대 24개의 요리가 있습니다",
                    SearchPlaceholder = "요리 검색…",
                    NothingFound   = "찾을 수 없음",
                    Uncategorized   = "미분류",
                    TileOrderSaveError = "타일 순서를 저장하지 못했습니다. 연결을 확인하고 다시 시도하세요.",
                    ApDone          = "완료",
                },

                ["lt"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Nustatyti greitąjį meniu",
                    QmMaxReached  = "Šiame skirtuke jau yra 24 patiekalai — maksimalus skaičius",
                    SearchPlaceholder = "Ieškoti patiekalų…",
                    NothingFound   = "Nieko nerasta",
                    Uncategorized   = "Nekategorizuota",
                    TileOrderSaveError = "Nepavyko išsaugoti plytelių tvarkos. Patikrinkite ryšį ir bandykite dar kartą.",
                    ApDone          = "Atlikta",
                },

                ["mk"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Постави брзо мени",
                    QmMaxReached  = "Оваа табла веќе има 24 јадења — максимумот",
                    SearchPlaceholder = "Пребарувај јадења…",
                    NothingFound   = "Ништо не е пронајдено",
                    Uncategorized   = "Некатегоризирано",
                    TileOrderSaveError = "Неуспешно зачувување на редоследот на плочките. Проверете ја врската и обидете се повторно.",
                    ApDone          = "Готово",
                },

                ["ms"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Sediakan menu pantas",
                    QmMaxReached  = "Tab ini sudah ada 24 hidangan — maksimum",
                    SearchPlaceholder = "Cari hidangan…",
                    NothingFound   = "Tiada ditemui",
                    Uncategorized   = "Tidak berkategori",
                    TileOrderSaveError = "Gagal menyimpan susunan jubin. Semak sambungan dan cuba lagi.",
                    ApDone          = "Selesai",
                },

                ["mt"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Ikkonfigura l-menu rapidu",
                    QmMaxReached  = "Din it-tab diġà għandha 24 dixx — il-massimu",
                    SearchPlaceholder = "Fittex platti…",
                    NothingFound   = "Ma nstab xejn",
                    Uncategorized   = "Mhux kategorizzat",
                    TileOrderSaveError = "Ma setax jiġi ssejvjat l-ordni tal-madum. Iċċekkja l-konnessjoni u erġa' pprova.",
                    ApDone          = "Lest",
                },

                ["nl"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Snelmenu instellen",
                    QmMaxReached  = "Dit tabblad heeft al 24 gerechten — het maximum",
                    SearchPlaceholder = "Zoek gerechten…",
                    NothingFound   = "Niets gevonden",
                    Uncategorized   = "Niet gecategoriseerd",
                    TileOrderSaveError = "Kon de tegelvolgorde niet opslaan. Controleer de verbinding en probeer opnieuw.",
                    ApDone          = "Klaar",
                },

                ["no"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Sett opp hurtigmeny",
                    QmMaxReached  = "Denne fanen har allerede 24 retter — maksimum",
                    SearchPlaceholder = "Søk etter retter…",
                    NothingFound   = "Ingenting funnet",
                    Uncategorized   = "Uten kategori",
                    TileOrderSaveError = "Kunne ikke lagre flisrekkefølgen. Sjekk tilkoblingen og prøv igjen.",
                    ApDone          = "Ferdig",
                },

                ["pl"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Skonfiguruj szybkie menu",
                    QmMaxReached  = "Ta zakładka ma już 24 dania — maksymalna liczba",
                    SearchPlaceholder = "Szukaj dań…",
                    NothingFound   = "Nic nie znaleziono",
                    Uncategorized   = "Nieskategoryzowane",
                    TileOrderSaveError = "Nie udało się zapisać kolejności kafelków. Sprawdź połączenie i spróbuj ponownie.",
                    ApDone          = "Gotowe",
                },

                ["pt"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Configurar menu rápido",
                    QmMaxReached  = "Esta aba já tem 24 pratos — o máximo",
                    SearchPlaceholder = "Pesquisar pratos…",
                    NothingFound   = "Nada encontrado",
                    Uncategorized   = "Sem categoria",
                    TileOrderSaveError = "Falha ao salvar a ordem dos blocos. Verifique a conexão e tente novamente.",
                    ApDone          = "Concluído",
                },

                ["ro"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Configurează meniul rapid",
                    QmMaxReached  = "Acest tab are deja 24 de feluri de mâncare — maximul",
                    SearchPlaceholder = "Caută feluri de mâncare…",
                    NothingFound   = "Nimic găsit",
                    Uncategorized   = "Neclasificat",
                    TileOrderSaveError = "Nu s-a putut salva ordinea plăcilor. Verificați conexiunea și încercați din nou.",
                    ApDone          = "Gata",
                },

                ["ru"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Настроить быстрое меню",
                    QmMaxReached  = "На вкладке уже 24 блюда — это максимум",
                    SearchPlaceholder = "Поиск блюд…",
                    NothingFound   = "Ничего не найдено",
                    Uncategorized   = "Без категории",
                    TileOrderSaveError = "Не удалось сохранить порядок плиток. Проверьте соединение и попробуйте ещё раз.",
                    ApDone          = "Готово",
                },

                ["sq"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Konfiguro menynë e shpejtë",
                    QmMaxReached  = "Kjo skedë tashmë ka 24 pjata — maksimumi",
                    SearchPlaceholder = "Kërko pjata…",
                    NothingFound   = "Asgjë nuk u gjet",
                    Uncategorized   = "Pa kategori",
                    TileOrderSaveError = "Dështoi ruajtja e rendit të pllakave. Kontrolloni lidhjen dhe provoni përsëri.",
                    ApDone          = "Përfunduar",
                },

                ["sr"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Postavi brzi meni",
                    QmMaxReached  = "Ova kartica već ima 24 jela — maksimum",
                    SearchPlaceholder = "Pretraži jela…",
                    NothingFound   = "Ništa nije pronađeno",
                    Uncategorized   = "Nekategorizovano",
                    TileOrderSaveError = "Neuspešno čuvanje redosleda pločica. Proverite vezu i pokušajte ponovo.",
                    ApDone          = "Završeno",
                },

                ["sv"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Konfigurera snabbmeny",
                    QmMaxReached  = "Denna flik har redan 24 rätter — max",
                    SearchPlaceholder = "Sök rätter…",
                    NothingFound   = "Inget hittat",
                    Uncategorized   = "Okategoriserad",
                    TileOrderSaveError = "Kunde inte spara rutordningen. Kontrollera anslutningen och försök igen.",
                    ApDone          = "Klar",
                },

                ["th"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "ตั้งค่าเมนูด่วน",
                    QmMaxReached  = "แท็บนี้มี 24 จานแล้ว — สูงสุด",
                    SearchPlaceholder = "ค้นหาอาหาร…",
                    NothingFound   = "ไม่พบสิ่งใด",
                    Uncategorized   = "ไม่มีหมวดหมู่",
                    TileOrderSaveError = "ไม่สามารถบันทึกลำดับไทล์ได้ ตรวจสอบการเชื่อมต่อและลองอีกครั้ง",
                    ApDone          = "เสร็จสิ้น",
                },

                ["tr"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Hızlı menüyü ayarla",
                    QmMaxReached  = "Bu sekmede zaten 24 yemek var — maksimum",
                    SearchPlaceholder = "Yemekleri ara…",
                    NothingFound   = "Hiçbir şey bulunamadı",
                    Uncategorized   = "Kategori dışı",
                    TileOrderSaveError = "Döşeme sırası kaydedilemedi. Bağlantıyı kontrol edip tekrar deneyin.",
                    ApDone          = "Tamam",
                },

                ["uk"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Налаштувати швидке меню",
                    QmMaxReached  = "Ця вкладка вже має 24 страви — максимум",
                    SearchPlaceholder = "Пошук страв…",
                    NothingFound   = "Нічого не знайдено",
                    Uncategorized   = "Без категорії",
                    TileOrderSaveError = "Не вдалося зберегти порядок плиток. Перевірте з'єднання та спробуйте ще раз.",
                    ApDone          = "Готово",
                },

                ["ur"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "فوری مینو ترتیب دیں",
                    QmMaxReached  = "اس ٹیب میں پہلے ہی 24 ڈشز ہیں — زیادہ سے زیادہ",
                    SearchPlaceholder = "کھانے تلاش کریں…",
                    NothingFound   = "کچھ نہیں ملا",
                    Uncategorized   = "غیر زمرہ بند",
                    TileOrderSaveError = "ٹائل آرڈر محفوظ کرنے میں ناکام۔ کنکشن چیک کریں اور دوبارہ کوشش کریں۔",
                    ApDone          = "مکمل",
                },

                ["uz"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Tezkor menyuni sozlash",
                    QmMaxReached  = "Bu varaqda allaqachon 24 ta taom bor — maksimal",
                    SearchPlaceholder = "Taomlarni qidirish…",
                    NothingFound   = "Hech narsa topilmadi",
                    Uncategorized   = "Kategoriyasiz",
                    TileOrderSaveError = "Plitalar tartibini saqlab boʻlmadi. Ulanishni tekshiring va qayta urinib koʻring.",
                    ApDone          = "Bajarildi",
                },

                ["vi"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "Thiết lập menu nhanh",
                    QmMaxReached  = "Tab này đã có 24 món ăn — tối đa",
                    SearchPlaceholder = "Tìm món ăn…",
                    NothingFound   = "Không tìm thấy",
                    Uncategorized   = "Chưa phân loại",
                    TileOrderSaveError = "Không lưu được thứ tự ô. Kiểm tra kết nối và thử lại.",
                    ApDone          = "Hoàn tất",
                },

                ["zh"] = new PosQuickMenuEditTexts
                {
                    QmEditTitle   = "设置快速菜单",
                    QmMaxReached  = "此标签已包含24道菜—已达最大值",
                    SearchPlaceholder = "搜索菜品…",
                    NothingFound   = "未找到",
                    Uncategorized   = "未分类",
                    TileOrderSaveError = "保存图块顺序失败。检查连接并重试。",
                    ApDone          = "完成",
                },
            };

        /// <summary>Returns the bundle for <paramref name="locale"/>.</summary>
        public static PosQuickMenuEditTexts ForLocale(string locale)
        {
            // Null becomes "", surrounding whitespace is trimmed, the text is lowercased, and
            // everything from the first '-' or '_' onward is dropped. For example, " pt-BR " gives
            // "pt", "zh_Hant_TW" gives "zh" and "sr-Latn" gives "sr", so region and script never
            // pick a different bundle. Split always returns at least one element, even [""] for an
            // empty string, so [0] cannot go out of range. ToLowerInvariant keeps the result
            // independent of the current culture; under a Turkish culture, ToLower would turn "IT"
            // into "ıt" with a dotless i, which matches no key.
            var key = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
            // Folds three codes onto the keys the table actually uses: "iw" and "in" are the
            // withdrawn ISO 639 codes for Hebrew and Indonesian, and "nb", Norwegian Bokmål, is
            // served by the "no" bundle. The mapping runs after the split, so inputs such as
            // "nb-NO" or "iw_IL" are caught as well. Any other code, including the canonical "he",
            // "id" and "no", passes through unchanged.
            key = key switch { "nb" => "no", "iw" => "he", "in" => "id", _ => key };
            // A key that is not in the table, such as "xx", "" from a null or blank input, a
            // three-letter code like "fil", or the empty key left by a leading separator as in
            // "-de", returns the English instance instead of null or an exception. Callers
            // therefore never need a null check. The result is the shared instance stored in the
            // table, not a copy, and "en" itself resolves to the same En object, so both paths
            // return the same reference.
            return ByLocale.TryGetValue(key, out var b) ? b : En;
        }

        /// <summary>Replace a <c>{name}</c> placeholder in a template.</summary>
        public static string Fill(string s, string name, string value) =>
            s.Replace("{" + name + "}", value, StringComparison.Ordinal);
    }
}
