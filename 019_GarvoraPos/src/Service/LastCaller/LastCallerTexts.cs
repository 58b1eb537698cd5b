/*
 * Supplies the text of the incoming-calls window, one fixed set of strings per language, plus two
 * helpers that pick a set and fill in its placeholders. ForLocale cuts a locale tag down to its
 * base language and maps a few older codes onto the current keys. It then returns a shared
 * instance from a static table, or the English set if nothing matches. Each set starts as a full
 * English copy from the parameterless constructor, and a language entry's object initializer then
 * overwrites only the properties it lists. Callers pick a set once, read its properties, and pass
 * the few strings that hold "{n}", "{line}" or "{name}" through Fill.
 */
using System.Collections.Generic;

namespace Garvora.Pos.Service.LastCaller;

/// <summary>Строки UI окна «Входящие звонки»: последние звонки из журнала звонков точки;
/// выбор звонящего открывает чек с его именем и телефоном (для доставки — ещё и с последним
/// адресом). Язык выбирается по тегу локали, по умолчанию англ. с фолбэком; плейсхолдеры
/// <c>{имя}</c> подставляет <see cref="Fill"/>.</summary>
public sealed record LastCallerTexts
{
    /// <summary>
    /// Built by the parameterless constructor alone, so it holds only the English strings. It
    /// serves as the "en" entry and as the fallback ForLocale returns for unknown tags. Static
    /// field initializers run in the order they are written, so this field must stay above
    /// ByLocale. The dictionary initializer reads En, and if the two were swapped it would read the
    /// still-null field and store null under "en". Every caller that falls back gets this same
    /// object. Because the properties are init-only, no caller can change it, and a caller that
    /// wants different wording can make a copy with a with-expression.
    /// </summary>
    private static readonly LastCallerTexts En = new();

    private static readonly Dictionary<string, LastCallerTexts> ByLocale = new(System.StringComparer.Ordinal)
    {
        // ── English (default; fallback for unknown UI languages) ───────────────────
        ["en"] = En,

        // ── العربية (Arabic) ───────────────────────────────────────────────────────
        ["ar"] = new LastCallerTexts
        {
            Cmd = "المتصل → طلب", CmdHint = "فاتورة جديدة باسم المتصل ورقم هاتفه من مكالمة واردة",
            Title = "المكالمات الواردة",
            Intro = "مكالمات آخر 3 ساعات من سجل مكالمات الفرع. اختر المتصل — تُفتح الفاتورة باسمه ورقم هاتفه؛ وفي التوصيل مع آخر عنوان أيضًا.",
            Loading = "جارٍ تحميل المكالمات…",
            Empty = "لا توجد مكالمات واردة برقم خلال آخر 3 ساعات. تظهر المكالمات هنا عند ربط نظام هاتف الفرع.",
            LoadFailed = "تعذّر تحميل سجل المكالمات.", Retry = "إعادة المحاولة", Close = "إغلاق",
            Live = "على الخط", MinutesAgo = "قبل {n} د", JustNow = "الآن",
            Line = "الخط {line}", FirstCall = "أول مكالمة", OrdersCount = "طلبات: {n}", TakenBy = "استلمه {name}",
            Ordered = "تم تقديم الطلب", ModePickup = "🥡 سفري", ModeAttach = "🧾 فاتورة جديدة",
            ReplaceTitle = "بدء فاتورة جديدة؟",
            ReplaceConfirm = "في الفاتورة الحالية أصناف غير محفوظة — ستضيع.",
            ReplaceOk = "فاتورة جديدة",
            StartedToast = "فاتورة المكالمة: {name}",
            ModeDelivery = "🛵 توصيل",
            NoAddressToast = "لا يوجد عنوان توصيل سابق لهذا الرقم — أدخله في الفاتورة",
            NoJournal = "لا يوجد سجل مكالمات للفرع: نظام الهاتف غير متصل أو ليس لحسابك وصول إلى المكالمات.",
            Offline = "لا يوجد اتصال — سجل المكالمات متاح عبر الإنترنت فقط.",
            PcIntro = "مكالمات آخر 3 ساعات من سجل مكالمات الفرع. اختر المتصل — تُفتح فاتورة جديدة باسمه ورقم هاتفه.",
        },

        // ── Azərbaycan dili (Azerbaijani) ──────────────────────────────────────────
        ["az"] = new LastCallerTexts
        {
            Cmd = "Zəng edən → sifariş", CmdHint = "Daxil olan zəngin adı və telefonu ilə yeni çek",
            Title = "Daxil olan zənglər",
            Intro = "Filialın zəng jurnalından son 3 saatın zəngləri. Zəng edəni seçin — çek onun adı və telefonu ilə açılacaq; çatdırılma üçün həm də son ünvanla.",
            Loading = "Zənglər yüklənir…",
            Empty = "Son 3 saatda nömrəli daxil olan zəng yoxdur. Filialın telefoniyası qoşulduqda zənglər burada görünür.",
            LoadFailed = "Zəng jurnalını yükləmək alınmadı.", Retry = "Yenidən cəhd et", Close = "Bağla",
            Live = "xəttdə", MinutesAgo = "{n} dəq əvvəl", JustNow = "indicə",
            Line = "xətt {line}", FirstCall = "İlk zəng", OrdersCount = "{n} sifariş", TakenBy = "{name} qəbul edib",
            Ordered = "Sifariş rəsmiləşdirildi", ModePickup = "🥡 Özü ilə", ModeAttach = "🧾 Yeni çek",
            ReplaceTitle = "Yeni çek başlansın?",
            ReplaceConfirm = "Cari çekdə saxlanmamış mövqelər var — onlar itəcək.",
            ReplaceOk = "Yeni çek",
            StartedToast = "Zəng üzrə çek: {name}",
            ModeDelivery = "🛵 Çatdırılma",
            NoAddressToast = "Bu nömrənin əvvəlki çatdırılma ünvanı yoxdur — onu çekdə daxil edin",
            NoJournal = "Filialın zəng jurnalı yoxdur: telefoniya qoşulmayıb və ya hesabınızın zənglərə girişi yoxdur.",
            Offline = "Bağlantı yoxdur — zəng jurnalı yalnız onlayn əlçatandır.",
            PcIntro = "Filialın zəng jurnalından son 3 saatın zəngləri. Zəng edəni seçin — onun adı və telefonu ilə yeni çek açılacaq.",
        },

        // ── Български (Bulgarian) ──────────────────────────────────────────────────
        ["bg"] = new LastCallerTexts
        {
            Cmd = "Обаждащ се → поръчка", CmdHint = "Нова сметка с името и телефона от входящо обаждане",
            Title = "Входящи обаждания",
            Intro = "Обаждания от последните 3 часа от дневника на обажданията на обекта. Изберете обаждащия се — сметката се отваря с неговото име и телефон; при доставка и с последния адрес.",
            Loading = "Зареждане на обажданията…",
            Empty = "Няма входящи обаждания с номер през последните 3 часа. Обажданията се появяват тук, когато телефонията на обекта е свързана.",
            LoadFailed = "Дневникът на обажданията не можа да се зареди.", Retry = "Опитай отново", Close = "Затвори",
            Live = "на линия", MinutesAgo = "преди {n} мин", JustNow = "току-що",
            Line = "линия {line}", FirstCall = "Първо обаждане", OrdersCount = "поръчки: {n}", TakenBy = "приета от {name}",
            Ordered = "Поръчката е направена", ModePickup = "🥡 За вкъщи", ModeAttach = "🧾 Нова сметка",
            ReplaceTitle = "Да се започне ли нова сметка?",
            ReplaceConfirm = "Текущата сметка има незаписани позиции — те ще бъдат загубени.",
            ReplaceOk = "Нова сметка",
            StartedToast = "Сметка за обаждането: {name}",
            ModeDelivery = "🛵 Доставка",
            NoAddressToast = "За този номер няма предишен адрес за доставка — въведете го в сметката",
            NoJournal = "Обектът няма дневник на обажданията: телефонията не е свързана или профилът ви няма достъп до обажданията.",
            Offline = "Няма връзка — дневникът на обажданията е достъпен само онлайн.",
            PcIntro = "Обаждания от последните 3 часа от дневника на обажданията на обекта. Изберете обаждащия се — отваря се нова сметка с неговото име и телефон.",
        },

        // ── বাংলা (Bengali) ────────────────────────────────────────────────────────
        ["bn"] = new LastCallerTexts
        {
            Cmd = "কলার → অর্ডার", CmdHint = "আগত কলের নাম ও ফোনসহ নতুন বিল",
            Title = "আগত কল",
            Intro = "শাখার কল লগ থেকে শেষ ৩ ঘণ্টার কল। কলারকে বেছে নিন — বিল তাঁর নাম ও ফোনসহ খুলবে; ডেলিভারির ক্ষেত্রে শেষ ঠিকানাসহও।",
            Loading = "কল লোড হচ্ছে…",
            Empty = "শেষ ৩ ঘণ্টায় নম্বরসহ কোনো আগত কল নেই। শাখার ফোন সিস্টেম যুক্ত হলে কল এখানে দেখা যাবে।",
            LoadFailed = "কল লগ লোড করা যায়নি।", Retry = "আবার চেষ্টা করুন", Close = "বন্ধ করুন",
            Live = "লাইনে", MinutesAgo = "{n} মিনিট আগে", JustNow = "এইমাত্র",
            Line = "লাইন {line}", FirstCall = "প্রথম কল", OrdersCount = "{n}টি অর্ডার", TakenBy = "নিয়েছেন {name}",
            Ordered = "অর্ডার দেওয়া হয়েছে", ModePickup = "🥡 টেকঅ্যাওয়ে", ModeAttach = "🧾 নতুন বিল",
            ReplaceTitle = "নতুন বিল শুরু করবেন?",
            ReplaceConfirm = "বর্তমান বিলে সংরক্ষণ না করা আইটেম আছে — সেগুলো হারিয়ে যাবে।",
            ReplaceOk = "নতুন বিল",
            StartedToast = "কলের জন্য বিল: {name}",
            ModeDelivery = "🛵 ডেলিভারি",
            NoAddressToast = "এই নম্বরের আগের ডেলিভারি ঠিকানা নেই — বিলে লিখে দিন",
            NoJournal = "শাখার কোনো কল লগ নেই: ফোন সিস্টেম যুক্ত নয় অথবা আপনার অ্যাকাউন্টের কলে অ্যাক্সেস নেই।",
            Offline = "সংযোগ নেই — কল লগ শুধু অনলাইনে পাওয়া যায়।",
            PcIntro = "শাখার কল লগ থেকে শেষ ৩ ঘণ্টার কল। কলারকে বেছে নিন — তাঁর নাম ও ফোনসহ নতুন বিল খুলবে।",
        },

        // ── Čeština (Czech) ────────────────────────────────────────────────────────
        ["cs"] = new LastCallerTexts
        {
            Cmd = "Volající → objednávka", CmdHint = "Nový účet se jménem a telefonem příchozího hovoru",
            Title = "Příchozí hovory",
            Intro = "Hovory za poslední 3 hodiny z protokolu hovorů provozovny. Vyberte volajícího — účet se otevře s jeho jménem a telefonem; u rozvozu také s poslední adresou.",
            Loading = "Načítání hovorů…",
            Empty = "Za poslední 3 hodiny nejsou žádné příchozí hovory s číslem. Hovory se zde objeví, až bude k provozovně připojena telefonie.",
            LoadFailed = "Protokol hovorů se nepodařilo načíst.", Retry = "Zkusit znovu", Close = "Zavřít",
            Live = "na lince", MinutesAgo = "před {n} min", JustNow = "právě teď",
            Line = "linka {line}", FirstCall = "První hovor", OrdersCount = "objednávek: {n}", TakenBy = "přijato: {name}",
            Ordered = "Objednávka zadána", ModePickup = "🥡 S sebou", ModeAttach = "🧾 Nový účet",
            ReplaceTitle = "Zahájit nový účet?",
            ReplaceConfirm = "Aktuální účet obsahuje neuložené položky — budou ztraceny.",
            ReplaceOk = "Nový účet",
            StartedToast = "Účet k hovoru: {name}",
            ModeDelivery = "🛵 Rozvoz",
            NoAddressToast = "K tomuto číslu není dřívější adresa doručení — zadejte ji v účtu",
            NoJournal = "Provozovna nemá protokol hovorů: telefonie není připojena nebo váš účet nemá přístup k hovorům.",
            Offline = "Bez připojení — protokol hovorů je dostupný jen online.",
            PcIntro = "Hovory za poslední 3 hodiny z protokolu hovorů provozovny. Vyberte volajícího — otevře se nový účet s jeho jménem a telefonem.",
        },

        // ── Dansk (Danish) ─────────────────────────────────────────────────────────
        ["da"] = new LastCallerTexts
        {
            Cmd = "Opkalder → bestilling", CmdHint = "En ny bon med navn og telefon fra et indgående opkald",
            Title = "Indgående opkald",
            Intro = "Opkald de seneste 3 timer fra stedets opkaldslog. Vælg opkalderen — bonen åbnes med navn og telefon; ved levering også med seneste adresse.",
            Loading = "Indlæser opkald…",
            Empty = "Ingen indgående opkald med nummer de seneste 3 timer. Opkald vises her, når stedets telefonsystem er tilsluttet.",
            LoadFailed = "Opkaldsloggen kunne ikke indlæses.", Retry = "Prøv igen", Close = "Luk",
            Live = "på linjen", MinutesAgo = "for {n} min. siden", JustNow = "lige nu",
            Line = "linje {line}", FirstCall = "Første opkald", OrdersCount = "{n} bestillinger", TakenBy = "Taget af {name}",
            Ordered = "Bestilling afgivet", ModeAttach = "🧾 Ny bon",
            ReplaceTitle = "Start en ny bon?",
            ReplaceConfirm = "Den aktuelle bon har ugemte varer — de går tabt.",
            ReplaceOk = "Ny bon",
            StartedToast = "Bon til opkaldet: {name}",
            ModeDelivery = "🛵 Levering",
            NoAddressToast = "Ingen tidligere leveringsadresse for nummeret — skriv den ind på bonen",
            NoJournal = "Stedet har ingen opkaldslog: telefonsystemet er ikke tilsluttet, eller din konto har ikke adgang til opkald.",
            Offline = "Ingen forbindelse — opkaldsloggen er kun tilgængelig online.",
            PcIntro = "Opkald de seneste 3 timer fra stedets opkaldslog. Vælg opkalderen — en ny bon åbnes med navn og telefon.",
        },

        // ── Deutsch (German) ───────────────────────────────────────────────────────
        ["de"] = new LastCallerTexts
        {
            Cmd = "Anrufer → Bestellung", CmdHint = "Ein neuer Bon mit Name und Telefonnummer eines eingehenden Anrufs",
            Title = "Eingehende Anrufe",
            Intro = "Anrufe der letzten 3 Stunden aus dem Anrufprotokoll des Standorts. Wählen Sie den Anrufer — der Bon öffnet sich mit Name und Telefonnummer; bei Lieferung zusätzlich mit der letzten Adresse.",
            Loading = "Anrufe werden geladen…",
            Empty = "Keine eingehenden Anrufe mit Nummer in den letzten 3 Stunden. Anrufe erscheinen hier, sobald die Telefonanlage des Standorts verbunden ist.",
            LoadFailed = "Das Anrufprotokoll konnte nicht geladen werden.", Retry = "Erneut versuchen", Close = "Schließen",
            Live = "in der Leitung", MinutesAgo = "vor {n} Min.", JustNow = "gerade eben",
            Line = "Leitung {line}", FirstCall = "Erster Anruf", OrdersCount = "{n} Bestellungen", TakenBy = "angenommen von {name}",
            Ordered = "Bestellung aufgegeben", ModePickup = "🥡 Zum Mitnehmen", ModeAttach = "🧾 Neuer Bon",
            ReplaceTitle = "Neuen Bon beginnen?",
            ReplaceConfirm = "Der aktuelle Bon enthält ungespeicherte Positionen — sie gehen verloren.",
            ReplaceOk = "Neuer Bon",
            StartedToast = "Bon zum Anruf: {name}",
            ModeDelivery = "🛵 Lieferung",
            NoAddressToast = "Für diese Nummer gibt es keine frühere Lieferadresse — tragen Sie sie im Bon ein",
            NoJournal = "Der Standort hat kein Anrufprotokoll: Telefonie ist nicht verbunden oder das Konto hat keinen Zugriff auf Anrufe.",
            Offline = "Keine Verbindung — das Anrufprotokoll ist nur online verfügbar.",
            PcIntro = "Anrufe der letzten 3 Stunden aus dem Anrufprotokoll des Standorts. Anrufer wählen — ein neuer Bon mit Name und Telefon öffnet sich.",
        },

        // ── Ελληνικά (Greek) ───────────────────────────────────────────────────────
        ["el"] = new LastCallerTexts
        {
            Cmd = "Καλών → παραγγελία", CmdHint = "Νέο δελτίο με το όνομα και το τηλέφωνο μιας εισερχόμενης κλήσης",
            Title = "Εισερχόμενες κλήσεις",
            Intro = "Κλήσεις των τελευταίων 3 ωρών από το αρχείο κλήσεων του καταστήματος. Επιλέξτε τον καλούντα — το δελτίο ανοίγει με το όνομα και το τηλέφωνό του· για ντελίβερι και με την τελευταία διεύθυνση.",
            Loading = "Φόρτωση κλήσεων…",
            Empty = "Δεν υπάρχουν εισερχόμενες κλήσεις με αριθμό τις τελευταίες 3 ώρες. Οι κλήσεις εμφανίζονται εδώ όταν συνδεθεί το τηλεφωνικό σύστημα του καταστήματος.",
            LoadFailed = "Δεν ήταν δυνατή η φόρτωση του αρχείου κλήσεων.", Retry = "Δοκιμάστε ξανά", Close = "Κλείσιμο",
            Live = "στη γραμμή", MinutesAgo = "πριν από {n} λ.", JustNow = "μόλις τώρα",
            Line = "γραμμή {line}", FirstCall = "Πρώτη κλήση", OrdersCount = "{n} παραγγελίες", TakenBy = "ελήφθη από {name}",
            Ordered = "Η παραγγελία καταχωρίστηκε", ModePickup = "🥡 Πακέτο", ModeAttach = "🧾 Νέο δελτίο",
            ReplaceTitle = "Έναρξη νέου δελτίου;",
            ReplaceConfirm = "Το τρέχον δελτίο έχει μη αποθηκευμένα είδη — θα χαθούν.",
            ReplaceOk = "Νέο δελτίο",
            StartedToast = "Δελτίο για την κλήση: {name}",
            ModeDelivery = "🛵 Ντελίβερι",
            NoAddressToast = "Δεν υπάρχει προηγούμενη διεύθυνση παράδοσης για αυτόν τον αριθμό — καταχωρίστε την στο δελτίο",
            NoJournal = "Το κατάστημα δεν έχει αρχείο κλήσεων: το τηλεφωνικό σύστημα δεν είναι συνδεδεμένο ή ο λογαριασμός σας δεν έχει πρόσβαση στις κλήσεις.",
            Offline = "Δεν υπάρχει σύνδεση — το αρχείο κλήσεων είναι διαθέσιμο μόνο online.",
            PcIntro = "Κλήσεις των τελευταίων 3 ωρών από το αρχείο κλήσεων του καταστήματος. Επιλέξτε τον καλούντα — ανοίγει νέο δελτίο με το όνομα και το τηλέφωνό του.",
        },

        // ── Español (Spanish) ──────────────────────────────────────────────────────
        ["es"] = new LastCallerTexts
        {
            Cmd = "Llamante → pedido", CmdHint = "Un ticket nuevo con el nombre y el teléfono de una llamada entrante",
            Title = "Llamadas entrantes",
            Intro = "Llamadas de las últimas 3 horas del registro de llamadas del local. Elija al llamante — el ticket se abre con su nombre y teléfono; en reparto, también con la última dirección.",
            Loading = "Cargando llamadas…",
            Empty = "No hay llamadas entrantes con número en las últimas 3 horas. Las llamadas aparecen aquí cuando el sistema telefónico del local está conectado.",
            LoadFailed = "No se pudo cargar el registro de llamadas.", Retry = "Reintentar", Close = "Cerrar",
            Live = "en línea", MinutesAgo = "hace {n} min", JustNow = "ahora mismo",
            Line = "línea {line}", FirstCall = "Primera llamada", OrdersCount = "{n} pedidos", TakenBy = "tomado por {name}",
            Ordered = "Pedido realizado", ModePickup = "🥡 Para llevar", ModeAttach = "🧾 Nuevo ticket",
            ReplaceTitle = "¿Iniciar un ticket nuevo?",
            ReplaceConfirm = "El ticket actual tiene artículos sin guardar — se perderán.",
            ReplaceOk = "Nuevo ticket",
            StartedToast = "Ticket de la llamada: {name}",
            ModeDelivery = "🛵 Reparto",
            NoAddressToast = "Este número no tiene dirección de reparto anterior — introdúzcala en el ticket",
            NoJournal = "El local no tiene registro de llamadas: la telefonía no está conectada o tu cuenta no tiene acceso a las llamadas.",
            Offline = "Sin conexión — el registro de llamadas solo está disponible en línea.",
            PcIntro = "Llamadas de las últimas 3 horas del registro del local. Elige a quien llamó: se abre un ticket nuevo con su nombre y teléfono.",
        },

        // ── فارسی (Persian / Farsi) ────────────────────────────────────────────────
        ["fa"] = new LastCallerTexts
        {
            Cmd = "تماس\u200Cگیرنده → سفارش", CmdHint = "فیش جدید با نام و تلفن یک تماس ورودی",
            Title = "تماس\u200Cهای ورودی",
            Intro = "تماس\u200Cهای 3 ساعت اخیر از گزارش تماس\u200Cهای شعبه. تماس\u200Cگیرنده را انتخاب کنید — فیش با نام و تلفن او باز می\u200Cشود؛ برای ارسال، با آخرین نشانی هم.",
            Loading = "در حال بارگذاری تماس\u200Cها…",
            Empty = "در 3 ساعت اخیر تماس ورودی با شماره\u200Cای نیست. وقتی تلفن شعبه وصل شود، تماس\u200Cها اینجا نمایش داده می\u200Cشوند.",
            LoadFailed = "بارگذاری گزارش تماس\u200Cها ممکن نشد.", Retry = "تلاش دوباره", Close = "بستن",
            Live = "روی خط", MinutesAgo = "{n} دقیقه پیش", JustNow = "همین الان",
            Line = "خط {line}", FirstCall = "اولین تماس", OrdersCount = "{n} سفارش", TakenBy = "دریافت\u200Cکننده: {name}",
            Ordered = "سفارش ثبت شد", ModePickup = "🥡 بیرون\u200Cبر", ModeAttach = "🧾 فیش جدید",
            ReplaceTitle = "فیش جدید شروع شود؟",
            ReplaceConfirm = "در فیش فعلی موارد ذخیره\u200Cنشده هست — از بین می\u200Cروند.",
            ReplaceOk = "فیش جدید",
            StartedToast = "فیش تماس: {name}",
            ModeDelivery = "🛵 ارسال",
            NoAddressToast = "برای این شماره نشانی ارسال قبلی نیست — آن را در فیش وارد کنید",
            NoJournal = "این شعبه گزارش تماس ندارد: تلفن وصل نیست یا حساب شما به تماس\u200Cها دسترسی ندارد.",
            Offline = "اتصال برقرار نیست — گزارش تماس\u200Cها فقط آنلاین در دسترس است.",
            PcIntro = "تماس\u200Cهای 3 ساعت اخیر از گزارش تماس\u200Cهای شعبه. تماس\u200Cگیرنده را انتخاب کنید — فیش جدیدی با نام و تلفن او باز می\u200Cشود.",
        },

        // ── Suomi (Finnish) ────────────────────────────────────────────────────────
        ["fi"] = new LastCallerTexts
        {
            Cmd = "Soittaja → tilaus", CmdHint = "Uusi kuitti saapuvan puhelun nimellä ja puhelinnumerolla",
            Title = "Saapuvat puhelut",
            Intro = "Viimeisen 3 tunnin puhelut toimipisteen puhelulokista. Valitse soittaja — kuitti avautuu hänen nimellään ja numerollaan; kotiinkuljetuksessa myös viimeisellä osoitteella.",
            Loading = "Ladataan puheluita…",
            Empty = "Viimeisen 3 tunnin aikana ei ole saapuvia puheluita numerolla. Puhelut näkyvät tässä, kun toimipisteen puhelinjärjestelmä on yhdistetty.",
            LoadFailed = "Puhelulokin lataaminen epäonnistui.", Retry = "Yritä uudelleen", Close = "Sulje",
            Live = "linjalla", MinutesAgo = "{n} min sitten", JustNow = "juuri nyt",
            Line = "linja {line}", FirstCall = "Ensimmäinen puhelu", OrdersCount = "{n} tilausta", TakenBy = "ottanut {name}",
            Ordered = "Tilaus tehty", ModePickup = "🥡 Noudettavaksi", ModeAttach = "🧾 Uusi kuitti",
            ReplaceTitle = "Aloitetaanko uusi kuitti?",
            ReplaceConfirm = "Nykyisessä kuitissa on tallentamattomia rivejä — ne menetetään.",
            ReplaceOk = "Uusi kuitti",
            StartedToast = "Kuitti puhelulle: {name}",
            ModeDelivery = "🛵 Kotiinkuljetus",
            NoAddressToast = "Tällä numerolla ei ole aiempaa toimitusosoitetta — kirjoita se kuittiin",
            NoJournal = "Toimipisteellä ei ole puhelulokia: puhelinjärjestelmää ei ole yhdistetty tai tililläsi ei ole pääsyä puheluihin.",
            Offline = "Ei yhteyttä — puheluloki on käytettävissä vain verkossa.",
            PcIntro = "Viimeisen 3 tunnin puhelut toimipisteen puhelulokista. Valitse soittaja — uusi kuitti avautuu hänen nimellään ja numerollaan.",
        },

        // ── Français (French) ──────────────────────────────────────────────────────
        ["fr"] = new LastCallerTexts
        {
            Cmd = "Appelant → commande", CmdHint = "Un nouveau ticket avec le nom et le téléphone d’un appel entrant",
            Title = "Appels entrants",
            Intro = "Appels des 3 dernières heures du journal d’appels de l’établissement. Choisissez l’appelant — le ticket s’ouvre avec son nom et son téléphone ; en livraison, aussi avec la dernière adresse.",
            Loading = "Chargement des appels…",
            Empty = "Aucun appel entrant avec numéro au cours des 3 dernières heures. Les appels apparaissent ici lorsque le système téléphonique de l’établissement est connecté.",
            LoadFailed = "Impossible de charger le journal d’appels.", Retry = "Réessayer", Close = "Fermer",
            Live = "en ligne", MinutesAgo = "il y a {n} min", JustNow = "à l’instant",
            Line = "ligne {line}", FirstCall = "Premier appel", OrdersCount = "{n} commandes", TakenBy = "pris par {name}",
            Ordered = "Commande passée", ModePickup = "🥡 À emporter", ModeAttach = "🧾 Nouveau ticket",
            ReplaceTitle = "Commencer un nouveau ticket ?",
            ReplaceConfirm = "Le ticket en cours contient des articles non enregistrés — ils seront perdus.",
            ReplaceOk = "Nouveau ticket",
            StartedToast = "Ticket de l’appel : {name}",
            ModeDelivery = "🛵 Livraison",
            NoAddressToast = "Aucune adresse de livraison précédente pour ce numéro — saisissez-la dans le ticket",
            NoJournal = "Le point de vente n’a pas de journal d’appels : la téléphonie n’est pas connectée ou le compte n’a pas accès aux appels.",
            Offline = "Pas de connexion — le journal d’appels n’est disponible qu’en ligne.",
            PcIntro = "Appels des 3 dernières heures du journal du point de vente. Choisissez l’appelant : un nouveau ticket s’ouvre avec son nom et son téléphone.",
        },

        // ── עברית (Hebrew) ─────────────────────────────────────────────────────────
        ["he"] = new LastCallerTexts
        {
            Cmd = "מתקשר → הזמנה", CmdHint = "חשבון חדש עם שם וטלפון של שיחה נכנסת",
            Title = "שיחות נכנסות",
            Intro = "שיחות 3 השעות האחרונות מיומן השיחות של הסניף. בחרו את המתקשר — החשבון ייפתח עם שמו וטלפונו; במשלוח גם עם הכתובת האחרונה.",
            Loading = "טוען שיחות…",
            Empty = "אין שיחות נכנסות עם מספר ב-3 השעות האחרונות. שיחות יופיעו כאן כשמערכת הטלפוניה של הסניף מחוברת.",
            LoadFailed = "לא ניתן לטעון את יומן השיחות.", Retry = "נסו שוב", Close = "סגירה",
            Live = "על הקו", MinutesAgo = "לפני {n} דק׳", JustNow = "ממש עכשיו",
            Line = "קו {line}", FirstCall = "שיחה ראשונה", OrdersCount = "{n} הזמנות", TakenBy = "נלקח על ידי {name}",
            Ordered = "ההזמנה בוצעה", ModePickup = "🥡 טייק אוויי", ModeAttach = "🧾 חשבון חדש",
            ReplaceTitle = "להתחיל חשבון חדש?",
            ReplaceConfirm = "בחשבון הנוכחי יש פריטים שלא נשמרו — הם יאבדו.",
            ReplaceOk = "חשבון חדש",
            StartedToast = "חשבון לשיחה: {name}",
            ModeDelivery = "🛵 משלוח",
            NoAddressToast = "אין כתובת משלוח קודמת למספר הזה — הזינו אותה בחשבון",
            NoJournal = "לסניף אין יומן שיחות: מערכת הטלפוניה לא מחוברת או שלחשבון שלך אין גישה לשיחות.",
            Offline = "אין חיבור — יומן השיחות זמין רק במצב מקוון.",
            PcIntro = "שיחות 3 השעות האחרונות מיומן השיחות של הסניף. בחרו את המתקשר — ייפתח חשבון חדש עם שמו וטלפונו.",
        },

        // ── हिन्दी (Hindi) ─────────────────────────────────────────────────────────
        ["hi"] = new LastCallerTexts
        {
            Cmd = "कॉल करने वाला → ऑर्डर", CmdHint = "आने वाली कॉल के नाम और फ़ोन के साथ नया बिल",
            Title = "आने वाली कॉल",
            Intro = "पिछले 3 घंटे की कॉल, आउटलेट के कॉल लॉग से। कॉल करने वाले को चुनें — बिल उसके नाम और फ़ोन के साथ खुलेगा; डिलीवरी के लिए पिछले पते के साथ भी।",
            Loading = "कॉल लोड हो रही हैं…",
            Empty = "पिछले 3 घंटे में नंबर वाली कोई आने वाली कॉल नहीं है। आउटलेट का फ़ोन सिस्टम जुड़ने पर कॉल यहाँ दिखेंगी।",
            LoadFailed = "कॉल लॉग लोड नहीं हो सका।", Retry = "फिर कोशिश करें", Close = "बंद करें",
            Live = "लाइन पर", MinutesAgo = "{n} मिनट पहले", JustNow = "अभी-अभी",
            Line = "लाइन {line}", FirstCall = "पहली कॉल", OrdersCount = "{n} ऑर्डर", TakenBy = "{name} ने लिया",
            Ordered = "ऑर्डर दे दिया गया", ModePickup = "🥡 टेकअवे", ModeAttach = "🧾 नया बिल",
            ReplaceTitle = "नया बिल शुरू करें?",
            ReplaceConfirm = "मौजूदा बिल में बिना सेव किए आइटम हैं — वे खो जाएँगे।",
            ReplaceOk = "नया बिल",
            StartedToast = "कॉल के लिए बिल: {name}",
            ModeDelivery = "🛵 डिलीवरी",
            NoAddressToast = "इस नंबर का पहले का डिलीवरी पता नहीं है — बिल में दर्ज करें",
            NoJournal = "आउटलेट का कोई कॉल लॉग नहीं है: फ़ोन सिस्टम जुड़ा नहीं है या आपके खाते को कॉल तक पहुँच नहीं है।",
            Offline = "कनेक्शन नहीं है — कॉल लॉग केवल ऑनलाइन उपलब्ध है।",
            PcIntro = "पिछले 3 घंटे की कॉल, आउटलेट के कॉल लॉग से। कॉल करने वाले को चुनें — उसके नाम और फ़ोन के साथ नया बिल खुलेगा।",
        },

        // ── Hrvatski (Croatian) ────────────────────────────────────────────────────
        ["hr"] = new LastCallerTexts
        {
            Cmd = "Pozivatelj → narudžba", CmdHint = "Novi račun s imenom i telefonom dolaznog poziva",
            Title = "Dolazni pozivi",
            Intro = "Pozivi u posljednja 3 sata iz zapisnika poziva lokacije. Odaberite pozivatelja — račun se otvara s njegovim imenom i telefonom; za dostavu i s posljednjom adresom.",
            Loading = "Učitavanje poziva…",
            Empty = "Nema dolaznih poziva s brojem u posljednja 3 sata. Pozivi se pojavljuju ovdje kad je telefonija lokacije povezana.",
            LoadFailed = "Zapisnik poziva nije moguće učitati.", Retry = "Pokušaj ponovno", Close = "Zatvori",
            Live = "na liniji", MinutesAgo = "prije {n} min", JustNow = "upravo sada",
            Line = "linija {line}", FirstCall = "Prvi poziv", OrdersCount = "narudžbi: {n}", TakenBy = "preuzeto: {name}",
            Ordered = "Narudžba zaprimljena", ModePickup = "🥡 Za van", ModeAttach = "🧾 Novi račun",
            ReplaceTitle = "Započeti novi račun?",
            ReplaceConfirm = "Trenutni račun ima nespremljene stavke — bit će izgubljene.",
            ReplaceOk = "Novi račun",
            StartedToast = "Račun za poziv: {name}",
            ModeDelivery = "🛵 Dostava",
            NoAddressToast = "Za ovaj broj nema prethodne adrese dostave — upišite je u račun",
            NoJournal = "Lokacija nema zapisnik poziva: telefonija nije povezana ili vaš račun nema pristup pozivima.",
            Offline = "Nema veze — zapisnik poziva dostupan je samo online.",
            PcIntro = "Pozivi u posljednja 3 sata iz zapisnika poziva lokacije. Odaberite pozivatelja — otvara se novi račun s njegovim imenom i telefonom.",
        },

        // ── Magyar (Hungarian) ─────────────────────────────────────────────────────
        ["hu"] = new LastCallerTexts
        {
            Cmd = "Hívó → rendelés", CmdHint = "Új számla a bejövő hívás nevével és telefonszámával",
            Title = "Bejövő hívások",
            Intro = "Az elmúlt 3 óra hívásai a hely híváslistájából. Válassza ki a hívót — a számla az ő nevével és telefonszámával nyílik meg; kiszállításnál az utolsó címmel is.",
            Loading = "Hívások betöltése…",
            Empty = "Az elmúlt 3 órában nincs számmal rendelkező bejövő hívás. A hívások akkor jelennek meg itt, ha a hely telefonrendszere csatlakoztatva van.",
            LoadFailed = "A híváslistát nem sikerült betölteni.", Retry = "Újra", Close = "Bezárás",
            Live = "vonalban", MinutesAgo = "{n} perccel ezelőtt", JustNow = "az imént",
            Line = "{line}. vonal", FirstCall = "Első hívás", OrdersCount = "{n} rendelés", TakenBy = "felvette: {name}",
            Ordered = "Rendelés leadva", ModePickup = "🥡 Elvitel", ModeAttach = "🧾 Új számla",
            ReplaceTitle = "Új számlát indít?",
            ReplaceConfirm = "Az aktuális számlán mentetlen tételek vannak — elvesznek.",
            ReplaceOk = "Új számla",
            StartedToast = "Számla a híváshoz: {name}",
            ModeDelivery = "🛵 Kiszállítás",
            NoAddressToast = "Ehhez a számhoz nincs korábbi szállítási cím — írja be a számlán",
            NoJournal = "A helynek nincs híváslistája: a telefonrendszer nincs csatlakoztatva, vagy a fiókjának nincs hozzáférése a hívásokhoz.",
            Offline = "Nincs kapcsolat — a híváslista csak online érhető el.",
            PcIntro = "Az elmúlt 3 óra hívásai a hely híváslistájából. Válassza ki a hívót — új számla nyílik az ő nevével és telefonszámával.",
        },

        // ── Հայերեն (Armenian) ─────────────────────────────────────────────────────
        ["hy"] = new LastCallerTexts
        {
            Cmd = "Զանգահարող → պատվեր", CmdHint = "Նոր կտրոն մուտքային զանգի անունով և հեռախոսով",
            Title = "Մուտքային զանգեր",
            Intro = "Վերջին 3 ժամվա զանգերը հաստատության զանգերի մատյանից: Ընտրեք զանգահարողին — կտրոնը կբացվի նրա անունով ու հեռախոսով, առաքման դեպքում՝ նաև վերջին հասցեով։",
            Loading = "Զանգերը բեռնվում են…",
            Empty = "Վերջին 3 ժամում համարով մուտքային զանգեր չկան: Զանգերը կհայտնվեն այստեղ, երբ հաստատությանը հեռախոսակապ միանա։",
            LoadFailed = "Չհաջողվեց բեռնել զանգերի մատյանը։", Retry = "Կրկնել", Close = "Փակել",
            Live = "գծում է", MinutesAgo = "{n} ր առաջ", JustNow = "հենց նոր",
            Line = "գիծ {line}", FirstCall = "Առաջին զանգ", OrdersCount = "{n} պատվեր", TakenBy = "ընդունել է {name}-ը",
            Ordered = "Պատվերը ձևակերպված է", ModePickup = "🥡 Իր հետ տանելու", ModeAttach = "🧾 Նոր կտրոն",
            ReplaceTitle = "Սկսե՞լ նոր կտրոն։",
            ReplaceConfirm = "Ընթացիկ կտրոնում չպահված դիրքեր կան — դրանք կկորեն։",
            ReplaceOk = "Նոր կտրոն",
            StartedToast = "Կտրոն զանգի համար: {name}",
            ModeDelivery = "🛵 Առաքում",
            NoAddressToast = "Այս համարի համար նախորդ առաքման հասցե չկա — մուտքագրեք այն կտրոնում",
            NoJournal = "Հաստատությունը զանգերի մատյան չունի. հեռախոսակապը միացված չէ, կամ ձեր հաշիվը զանգերին հասանելիություն չունի։",
            Offline = "Կապ չկա — զանգերի մատյանը հասանելի է միայն առցանց։",
            PcIntro = "Վերջին 3 ժամվա զանգերը հաստատության զանգերի մատյանից։ Ընտրեք զանգահարողին — կբացվի նոր կտրոն նրա անունով ու հեռախոսով։",
        },

        // ── Indonesia (Indonesian) ─────────────────────────────────────────────────
        ["id"] = new LastCallerTexts
        {
            Cmd = "Penelepon → pesanan", CmdHint = "Tiket baru dengan nama dan telepon dari panggilan masuk",
            Title = "Panggilan masuk",
            Intro = "Panggilan 3 jam terakhir dari log panggilan lokasi. Pilih penelepon — tiket terbuka dengan nama dan teleponnya; untuk pengantaran juga dengan alamat terakhir.",
            Loading = "Memuat panggilan…",
            Empty = "Tidak ada panggilan masuk bernomor dalam 3 jam terakhir. Panggilan muncul di sini saat sistem telepon lokasi terhubung.",
            LoadFailed = "Log panggilan tidak dapat dimuat.", Retry = "Coba lagi", Close = "Tutup",
            Live = "sedang tersambung", MinutesAgo = "{n} mnt lalu", JustNow = "baru saja",
            Line = "saluran {line}", FirstCall = "Panggilan pertama", OrdersCount = "{n} pesanan", TakenBy = "diambil oleh {name}",
            Ordered = "Pesanan dibuat", ModePickup = "🥡 Bawa pulang", ModeAttach = "🧾 Tiket baru",
            ReplaceTitle = "Mulai tiket baru?",
            ReplaceConfirm = "Tiket saat ini memiliki item yang belum disimpan — item itu akan hilang.",
            ReplaceOk = "Tiket baru",
            StartedToast = "Tiket untuk panggilan: {name}",
            ModeDelivery = "🛵 Pengantaran",
            NoAddressToast = "Belum ada alamat pengantaran sebelumnya untuk nomor ini — isi di tiket",
            NoJournal = "Lokasi tidak memiliki log panggilan: sistem telepon belum terhubung atau akun Anda tidak punya akses ke panggilan.",
            Offline = "Tidak ada koneksi — log panggilan hanya tersedia saat online.",
            PcIntro = "Panggilan 3 jam terakhir dari log panggilan lokasi. Pilih penelepon — tiket baru terbuka dengan nama dan teleponnya.",
        },

        // ── Italiano (Italian) ─────────────────────────────────────────────────────
        ["it"] = new LastCallerTexts
        {
            Cmd = "Chi chiama → ordine", CmdHint = "Un nuovo scontrino con nome e telefono di una chiamata in arrivo",
            Title = "Chiamate in arrivo",
            Intro = "Chiamate delle ultime 3 ore dal registro chiamate della sede. Scelga chi ha chiamato — lo scontrino si apre con nome e telefono; per la consegna anche con l’ultimo indirizzo.",
            Loading = "Caricamento chiamate…",
            Empty = "Nessuna chiamata in arrivo con numero nelle ultime 3 ore. Le chiamate compaiono qui quando il sistema telefonico della sede è collegato.",
            LoadFailed = "Impossibile caricare il registro chiamate.", Retry = "Riprova", Close = "Chiudi",
            Live = "in linea", MinutesAgo = "{n} min fa", JustNow = "proprio ora",
            Line = "linea {line}", FirstCall = "Prima chiamata", OrdersCount = "{n} ordini", TakenBy = "preso da {name}",
            Ordered = "Ordine effettuato", ModePickup = "🥡 Da asporto", ModeAttach = "🧾 Nuovo scontrino",
            ReplaceTitle = "Iniziare un nuovo scontrino?",
            ReplaceConfirm = "Lo scontrino attuale contiene voci non salvate — andranno perse.",
            ReplaceOk = "Nuovo scontrino",
            StartedToast = "Scontrino per la chiamata: {name}",
            ModeDelivery = "🛵 Consegna",
            NoAddressToast = "Nessun indirizzo di consegna precedente per questo numero — va inserito nello scontrino",
            NoJournal = "Il punto vendita non ha un registro chiamate: la telefonia non è collegata o l’account non ha accesso alle chiamate.",
            Offline = "Nessuna connessione — il registro chiamate è disponibile solo online.",
            PcIntro = "Chiamate delle ultime 3 ore dal registro del punto vendita. Scegli chi ha chiamato: si apre un nuovo scontrino con nome e telefono.",
        },

        // ── 日本語 (Japanese) ──────────────────────────────────────────────────────
        ["ja"] = new LastCallerTexts
        {
            Cmd = "発信者 → 注文", CmdHint = "着信の名前と電話番号が入った新規伝票",
            Title = "着信",
            Intro = "店舗の通話履歴から直近3時間の通話。発信者を選択すると、名前と電話番号が入った伝票が開きます。デリバリーの場合は前回の住所も入ります。",
            Loading = "通話を読み込み中…",
            Empty = "直近3時間に番号付きの着信はありません。店舗の電話システムが接続されると、ここに通話が表示されます。",
            LoadFailed = "通話履歴を読み込めませんでした。", Retry = "再試行", Close = "閉じる",
            Live = "通話中", MinutesAgo = "{n}分前", JustNow = "たった今",
            Line = "回線{line}", FirstCall = "初めての通話", OrdersCount = "注文{n}件", TakenBy = "担当: {name}",
            Ordered = "注文を受け付けました", ModePickup = "🥡 テイクアウト", ModeAttach = "🧾 新規伝票",
            ReplaceTitle = "新しい伝票を開始しますか？",
            ReplaceConfirm = "現在の伝票に未保存の項目があります — 失われます。",
            ReplaceOk = "新規伝票",
            StartedToast = "通話の伝票: {name}",
            ModeDelivery = "🛵 デリバリー",
            NoAddressToast = "この番号には過去の配達先住所がありません — 伝票に入力してください",
            NoJournal = "この店舗には通話履歴がありません。電話システムが接続されていないか、アカウントに通話へのアクセス権がありません。",
            Offline = "接続がありません。通話履歴はオンラインでのみ利用できます。",
            PcIntro = "店舗の通話履歴から直近3時間の通話。発信者を選択すると、名前と電話番号が入った新しい伝票が開きます。",
        },

        // ── ქართული (Georgian) ─────────────────────────────────────────────────────
        ["ka"] = new LastCallerTexts
        {
            Cmd = "დამრეკი → შეკვეთა", CmdHint = "ახალი ჩეკი შემომავალი ზარის სახელითა და ტელეფონით",
            Title = "შემომავალი ზარები",
            Intro = "ბოლო 3 საათის ზარები ობიექტის ზარების ჟურნალიდან. აირჩიეთ დამრეკი — ჩეკი გაიხსნება მისი სახელითა და ტელეფონით, მიტანისთვის კი ბოლო მისამართითაც.",
            Loading = "ზარები იტვირთება…",
            Empty = "ბოლო 3 საათში ნომრიანი შემომავალი ზარები არ არის. ზარები აქ გამოჩნდება, როცა ობიექტს ტელეფონია დაუკავშირდება.",
            LoadFailed = "ზარების ჟურნალის ჩატვირთვა ვერ მოხერხდა.", Retry = "ხელახლა ცდა", Close = "დახურვა",
            Live = "ხაზზეა", MinutesAgo = "{n} წთ-ის წინ", JustNow = "ახლახან",
            Line = "ხაზი {line}", FirstCall = "პირველი ზარი", OrdersCount = "{n} შეკვეთა", TakenBy = "მიიღო {name}",
            Ordered = "შეკვეთა გაფორმდა", ModePickup = "🥡 წასაღებად", ModeAttach = "🧾 ახალი ჩეკი",
            ReplaceTitle = "დავიწყოთ ახალი ჩეკი?",
            ReplaceConfirm = "მიმდინარე ჩეკში შეუნახავი პოზიციებია — ისინი დაიკარგება.",
            ReplaceOk = "ახალი ჩეკი",
            StartedToast = "ჩეკი ზარის მიხედვით: {name}",
            ModeDelivery = "🛵 მიტანა",
            NoAddressToast = "ამ ნომერს წინა მისამართი არ აქვს — ჩეკში ჩაწერეთ",
            NoJournal = "წერტილს ზარების ჟურნალი არ აქვს: ტელეფონია არ არის დაკავშირებული ან ზარებზე წვდომა არ გაქვთ.",
            Offline = "კავშირი არ არის — ზარების ჟურნალი მხოლოდ ონლაინ არის ხელმისაწვდომი.",
            PcIntro = "ბოლო 3 საათის ზარები წერტილის ჟურნალიდან. აირჩიეთ აბონენტი — გაიხსნება ახალი ჩეკი მისი სახელითა და ტელეფონით.",
        },

        // ── Қазақша (Kazakh) ───────────────────────────────────────────────────────
        ["kk"] = new LastCallerTexts
        {
            Cmd = "Қоңырау шалушы → тапсырыс", CmdHint = "Кіріс қоңыраудың аты мен телефоны бар жаңа чек",
            Title = "Кіріс қоңыраулар",
            Intro = "Локацияның қоңыраулар журналынан соңғы 3 сағаттағы қоңыраулар. Қоңырау шалушыны таңдаңыз — чек оның аты мен телефонымен ашылады, жеткізу үшін соңғы мекенжаймен де.",
            Loading = "Қоңыраулар жүктелуде…",
            Empty = "Соңғы 3 сағатта нөмірі бар кіріс қоңыраулар жоқ. Қоңыраулар локацияға телефония қосылғанда осында пайда болады.",
            LoadFailed = "Қоңыраулар журналын жүктеу мүмкін болмады.", Retry = "Қайталау", Close = "Жабу",
            Live = "желіде", MinutesAgo = "{n} мин бұрын", JustNow = "жаңа ғана",
            Line = "желі {line}", FirstCall = "Алғашқы қоңырау", OrdersCount = "тапсырыс: {n}", TakenBy = "Алған: {name}",
            Ordered = "Тапсырыс рәсімделді", ModePickup = "🥡 Өзімен алып кету", ModeAttach = "🧾 Жаңа чек",
            ReplaceTitle = "Жаңа чек бастау керек пе?",
            ReplaceConfirm = "Ағымдағы чекте сақталмаған позициялар бар — олар жоғалады.",
            ReplaceOk = "Жаңа чек",
            StartedToast = "Қоңырау бойынша чек: {name}",
            ModeDelivery = "🛵 Жеткізу",
            NoAddressToast = "Бұл нөмірдің бұрынғы жеткізу мекенжайы жоқ — оны чекке енгізіңіз",
            NoJournal = "Локацияда қоңыраулар журналы жоқ: телефония қосылмаған немесе аккаунтыңыздың қоңырауларға қолжетімділігі жоқ.",
            Offline = "Байланыс жоқ — қоңыраулар журналы тек онлайн қолжетімді.",
            PcIntro = "Локацияның қоңыраулар журналынан соңғы 3 сағаттағы қоңыраулар. Қоңырау шалушыны таңдаңыз — оның аты мен телефонымен жаңа чек ашылады.",
        },

        // ── 한국어 (Korean) ────────────────────────────────────────────────────────
        ["ko"] = new LastCallerTexts
        {
            Cmd = "발신자 → 주문", CmdHint = "수신 전화의 이름과 전화번호가 담긴 새 전표",
            Title = "수신 전화",
            Intro = "매장 통화 기록의 최근 3시간 통화입니다. 발신자를 선택하면 이름과 전화번호가 담긴 전표가 열리고, 배달이면 마지막 주소도 함께 입력됩니다.",
            Loading = "통화 불러오는 중…",
            Empty = "최근 3시간 동안 번호가 있는 수신 전화가 없습니다. 매장 전화 시스템이 연결되면 통화가 여기에 표시됩니다.",
            LoadFailed = "통화 기록을 불러오지 못했습니다.", Retry = "다시 시도", Close = "닫기",
            Live = "통화 중", MinutesAgo = "{n}분 전", JustNow = "방금",
            Line = "회선 {line}", FirstCall = "첫 통화", OrdersCount = "주문 {n}건", TakenBy = "{name} 접수",
            Ordered = "주문 완료", ModePickup = "🥡 포장", ModeAttach = "🧾 새 전표",
            ReplaceTitle = "새 전표를 시작할까요?",
            ReplaceConfirm = "현재 전표에 저장되지 않은 항목이 있습니다 — 사라집니다.",
            ReplaceOk = "새 전표",
            StartedToast = "통화 전표: {name}",
            ModeDelivery = "🛵 배달",
            NoAddressToast = "이 번호에는 이전 배달 주소가 없습니다 — 전표에 입력하세요",
            NoJournal = "이 매장에는 통화 기록이 없습니다. 전화 시스템이 연결되지 않았거나 계정에 통화 접근 권한이 없습니다.",
            Offline = "연결 없음 — 통화 기록은 온라인에서만 볼 수 있습니다.",
            PcIntro = "매장 통화 기록의 최근 3시간 통화입니다. 발신자를 선택하면 이름과 전화번호가 담긴 새 전표가 열립니다.",
        },

        // ── Lietuvių (Lithuanian) ──────────────────────────────────────────────────
        ["lt"] = new LastCallerTexts
        {
            Cmd = "Skambintojas → užsakymas", CmdHint = "Naujas čekis su įeinančio skambučio vardu ir telefonu",
            Title = "Gaunami skambučiai",
            Intro = "Paskutinių 3 valandų skambučiai iš vietos skambučių žurnalo. Pasirinkite skambintoją — čekis atsidaro su jo vardu ir telefonu; pristatymui dar ir su paskutiniu adresu.",
            Loading = "Įkeliami skambučiai…",
            Empty = "Per paskutines 3 valandas gaunamų skambučių su numeriu nėra. Skambučiai čia pasirodo, kai prie vietos prijungta telefonija.",
            LoadFailed = "Nepavyko įkelti skambučių žurnalo.", Retry = "Bandyti dar kartą", Close = "Uždaryti",
            Live = "kalba", MinutesAgo = "prieš {n} min.", JustNow = "ką tik",
            Line = "linija {line}", FirstCall = "Pirmas skambutis", OrdersCount = "užsakymų: {n}", TakenBy = "priėmė {name}",
            Ordered = "Užsakymas pateiktas", ModePickup = "🥡 Išsinešti", ModeAttach = "🧾 Naujas čekis",
            ReplaceTitle = "Pradėti naują čekį?",
            ReplaceConfirm = "Dabartiniame čekyje yra neišsaugotų pozicijų — jos bus prarastos.",
            ReplaceOk = "Naujas čekis",
            StartedToast = "Čekis pagal skambutį: {name}",
            ModeDelivery = "🛵 Pristatymas",
            NoAddressToast = "Šiam numeriui ankstesnio pristatymo adreso nėra — įrašykite jį čekyje",
            NoJournal = "Vieta neturi skambučių žurnalo: telefonija neprijungta arba jūsų paskyra neturi prieigos prie skambučių.",
            Offline = "Nėra ryšio — skambučių žurnalas pasiekiamas tik prisijungus.",
            PcIntro = "Paskutinių 3 valandų skambučiai iš vietos skambučių žurnalo. Pasirinkite skambintoją — atsidarys naujas čekis su jo vardu ir telefonu.",
        },

        // ── Македонски (Macedonian) ────────────────────────────────────────────────
        ["mk"] = new LastCallerTexts
        {
            Cmd = "Повикувач → нарачка", CmdHint = "Нова сметка со име и телефон од дојдовен повик",
            Title = "Дојдовни повици",
            Intro = "Повици од последните 3 часа од дневникот на повици на локацијата. Изберете го повикувачот — сметката се отвора со неговото име и телефон; за достава и со последната адреса.",
            Loading = "Се вчитуваат повиците…",
            Empty = "Нема дојдовни повици со број во последните 3 часа. Повиците се појавуваат тука кога телефонијата на локацијата е поврзана.",
            LoadFailed = "Не успеа вчитувањето на дневникот на повици.", Retry = "Обиди се повторно", Close = "Затвори",
            Live = "на линија", MinutesAgo = "пред {n} мин", JustNow = "токму сега",
            Line = "линија {line}", FirstCall = "Прв повик", OrdersCount = "нарачки: {n}", TakenBy = "прифатено од {name}",
            Ordered = "Нарачката е поставена", ModePickup = "🥡 За носење", ModeAttach = "🧾 Нова сметка",
            ReplaceTitle = "Да се започне нова сметка?",
            ReplaceConfirm = "Тековната сметка има незачувани ставки — ќе се изгубат.",
            ReplaceOk = "Нова сметка",
            StartedToast = "Сметка за повикот: {name}",
            ModeDelivery = "🛵 Достава",
            NoAddressToast = "За овој број нема претходна адреса за достава — внесете ја во сметката",
            NoJournal = "Локацијата нема дневник на повици: телефонијата не е поврзана или вашата сметка нема пристап до повиците.",
            Offline = "Нема врска — дневникот на повици е достапен само онлајн.",
            PcIntro = "Повици од последните 3 часа од дневникот на повици на локацијата. Изберете го повикувачот — се отвора нова сметка со неговото име и телефон.",
        },

        // ── Bahasa Melayu (Malay) ──────────────────────────────────────────────────
        ["ms"] = new LastCallerTexts
        {
            Cmd = "Pemanggil → pesanan", CmdHint = "Tiket baharu dengan nama dan telefon panggilan masuk",
            Title = "Panggilan masuk",
            Intro = "Panggilan 3 jam terakhir daripada log panggilan lokasi. Pilih pemanggil — tiket dibuka dengan nama dan telefonnya; untuk penghantaran juga dengan alamat terakhir.",
            Loading = "Memuatkan panggilan…",
            Empty = "Tiada panggilan masuk bernombor dalam 3 jam terakhir. Panggilan muncul di sini apabila sistem telefon lokasi disambungkan.",
            LoadFailed = "Log panggilan tidak dapat dimuatkan.", Retry = "Cuba lagi", Close = "Tutup",
            Live = "dalam talian", MinutesAgo = "{n} min lalu", JustNow = "sebentar tadi",
            Line = "talian {line}", FirstCall = "Panggilan pertama", OrdersCount = "{n} pesanan", TakenBy = "diambil oleh {name}",
            Ordered = "Pesanan dibuat", ModePickup = "🥡 Bawa pulang", ModeAttach = "🧾 Tiket baharu",
            ReplaceTitle = "Mulakan tiket baharu?",
            ReplaceConfirm = "Tiket semasa mempunyai item yang belum disimpan — item itu akan hilang.",
            ReplaceOk = "Tiket baharu",
            StartedToast = "Tiket untuk panggilan: {name}",
            ModeDelivery = "🛵 Penghantaran",
            NoAddressToast = "Tiada alamat penghantaran terdahulu untuk nombor ini — masukkan dalam tiket",
            NoJournal = "Lokasi tiada log panggilan: sistem telefon tidak disambungkan atau akaun anda tiada akses kepada panggilan.",
            Offline = "Tiada sambungan — log panggilan hanya tersedia dalam talian.",
            PcIntro = "Panggilan 3 jam terakhir daripada log panggilan lokasi. Pilih pemanggil — tiket baharu dibuka dengan nama dan telefonnya.",
        },

        // ── Malti (Maltese) ────────────────────────────────────────────────────────
        ["mt"] = new LastCallerTexts
        {
            Cmd = "Min iċempel → ordni", CmdHint = "Biljett ġdid bl-isem u t-telefon ta’ sejħa dieħla",
            Title = "Sejħiet dieħlin",
            Intro = "Sejħiet tal-aħħar 3 sigħat mir-reġistru tas-sejħiet tal-post. Agħżel min ċempel — il-biljett jinfetaħ bl-isem u t-telefon tiegħu; għat-twassil ukoll bl-aħħar indirizz.",
            Loading = "Qed jitgħabbew is-sejħiet…",
            Empty = "L-ebda sejħa dieħla b’numru fl-aħħar 3 sigħat. Is-sejħiet jidhru hawn meta s-sistema tat-telefon tal-post tkun mqabbda.",
            LoadFailed = "Ir-reġistru tas-sejħiet ma setax jitgħabba.", Retry = "Erġa’ pprova", Close = "Agħlaq",
            Live = "fuq il-linja", MinutesAgo = "{n} min ilu", JustNow = "għadu kif",
            Line = "linja {line}", FirstCall = "L-ewwel sejħa", OrdersCount = "{n} ordnijiet", TakenBy = "meħud minn {name}",
            Ordered = "Ordni mqiegħda", ModePickup = "🥡 Biex tieħu miegħek", ModeAttach = "🧾 Biljett ġdid",
            ReplaceTitle = "Tibda biljett ġdid?",
            ReplaceConfirm = "Il-biljett attwali fih oġġetti mhux issejvjati — se jintilfu.",
            ReplaceOk = "Biljett ġdid",
            StartedToast = "Biljett għas-sejħa: {name}",
            ModeDelivery = "🛵 Twassil",
            NoAddressToast = "M’hemm l-ebda indirizz ta’ twassil preċedenti għal dan in-numru — daħħlu fil-biljett",
            NoJournal = "Il-post m’għandux reġistru tas-sejħiet: is-sistema tat-telefon mhix imqabbda jew il-kont tiegħek m’għandux aċċess għas-sejħiet.",
            Offline = "M’hemmx konnessjoni — ir-reġistru tas-sejħiet huwa disponibbli biss online.",
            PcIntro = "Sejħiet tal-aħħar 3 sigħat mir-reġistru tas-sejħiet tal-post. Agħżel min ċempel — jinfetaħ biljett ġdid bl-isem u t-telefon tiegħu.",
        },

        // ── Nederlands (Dutch) ─────────────────────────────────────────────────────
        ["nl"] = new LastCallerTexts
        {
            Cmd = "Beller → bestelling", CmdHint = "Een nieuwe bon met naam en telefoonnummer van een inkomend gesprek",
            Title = "Inkomende gesprekken",
            Intro = "Gesprekken van de afgelopen 3 uur uit het gesprekslogboek van de vestiging. Kies de beller — de bon opent met naam en telefoonnummer; bij bezorging ook met het laatste adres.",
            Loading = "Gesprekken laden…",
            Empty = "Geen inkomende gesprekken met nummer in de afgelopen 3 uur. Gesprekken verschijnen hier zodra het telefoonsysteem van de vestiging is gekoppeld.",
            LoadFailed = "Het gesprekslogboek kon niet worden geladen.", Retry = "Opnieuw proberen", Close = "Sluiten",
            Live = "aan de lijn", MinutesAgo = "{n} min geleden", JustNow = "zojuist",
            Line = "lijn {line}", FirstCall = "Eerste gesprek", OrdersCount = "{n} bestellingen", TakenBy = "aangenomen door {name}",
            Ordered = "Bestelling geplaatst", ModePickup = "🥡 Afhaal", ModeAttach = "🧾 Nieuwe bon",
            ReplaceTitle = "Een nieuwe bon beginnen?",
            ReplaceConfirm = "De huidige bon bevat niet-opgeslagen items — die gaan verloren.",
            ReplaceOk = "Nieuwe bon",
            StartedToast = "Bon voor het gesprek: {name}",
            ModeDelivery = "🛵 Bezorging",
            NoAddressToast = "Geen eerder bezorgadres voor dit nummer — vul het in op de bon",
            NoJournal = "De vestiging heeft geen gesprekslogboek: het telefoonsysteem is niet gekoppeld of je account heeft geen toegang tot gesprekken.",
            Offline = "Geen verbinding — het gesprekslogboek is alleen online beschikbaar.",
            PcIntro = "Gesprekken van de afgelopen 3 uur uit het gesprekslogboek van de vestiging. Kies de beller — er opent een nieuwe bon met naam en telefoonnummer.",
        },

        // ── Norsk bokmål (Norwegian) ───────────────────────────────────────────────
        ["no"] = new LastCallerTexts
        {
            Cmd = "Innringer → bestilling", CmdHint = "En ny bong med navn og telefon fra en innkommende samtale",
            Title = "Innkommende samtaler",
            Intro = "Samtaler de siste 3 timene fra samtaleloggen til stedet. Velg innringeren — bongen åpnes med navn og telefon; ved levering også med siste adresse.",
            Loading = "Laster samtaler…",
            Empty = "Ingen innkommende samtaler med nummer de siste 3 timene. Samtaler vises her når stedets telefonsystem er koblet til.",
            LoadFailed = "Kunne ikke laste samtaleloggen.", Retry = "Prøv igjen", Close = "Lukk",
            Live = "på linjen", MinutesAgo = "for {n} min siden", JustNow = "akkurat nå",
            Line = "linje {line}", FirstCall = "Første samtale", OrdersCount = "{n} bestillinger", TakenBy = "Tatt av {name}",
            Ordered = "Bestilling lagt inn", ModeAttach = "🧾 Ny bong",
            ReplaceTitle = "Starte en ny bong?",
            ReplaceConfirm = "Gjeldende bong har ulagrede linjer — de går tapt.",
            ReplaceOk = "Ny bong",
            StartedToast = "Bong for samtalen: {name}",
            ModeDelivery = "🛵 Levering",
            NoAddressToast = "Ingen tidligere leveringsadresse for dette nummeret — skriv den inn på bongen",
            NoJournal = "Stedet har ingen samtalelogg: telefonsystemet er ikke koblet til, eller kontoen din har ikke tilgang til samtaler.",
            Offline = "Ingen forbindelse — samtaleloggen er bare tilgjengelig på nett.",
            PcIntro = "Samtaler de siste 3 timene fra samtaleloggen til stedet. Velg innringeren — en ny bong åpnes med navn og telefon.",
        },

        // ── Polski (Polish) ────────────────────────────────────────────────────────
        ["pl"] = new LastCallerTexts
        {
            Cmd = "Dzwoniący → zamówienie", CmdHint = "Nowy rachunek z imieniem i telefonem z połączenia przychodzącego",
            Title = "Połączenia przychodzące",
            Intro = "Połączenia z ostatnich 3 godzin z dziennika połączeń lokalu. Wybierz dzwoniącego — rachunek otworzy się z jego imieniem i telefonem; przy dostawie także z ostatnim adresem.",
            Loading = "Wczytywanie połączeń…",
            Empty = "Brak połączeń przychodzących z numerem w ciągu ostatnich 3 godzin. Połączenia pojawią się tutaj po podłączeniu telefonii lokalu.",
            LoadFailed = "Nie udało się wczytać dziennika połączeń.", Retry = "Ponów", Close = "Zamknij",
            Live = "na linii", MinutesAgo = "{n} min temu", JustNow = "przed chwilą",
            Line = "linia {line}", FirstCall = "Pierwszy telefon", OrdersCount = "zamówień: {n}", TakenBy = "przyjęte przez: {name}",
            Ordered = "Zamówienie złożone", ModePickup = "🥡 Na wynos", ModeAttach = "🧾 Nowy rachunek",
            ReplaceTitle = "Zacząć nowy rachunek?",
            ReplaceConfirm = "W bieżącym rachunku są niezapisane pozycje — zostaną utracone.",
            ReplaceOk = "Nowy rachunek",
            StartedToast = "Rachunek do połączenia: {name}",
            ModeDelivery = "🛵 Dostawa",
            NoAddressToast = "Brak poprzedniego adresu dostawy dla tego numeru — wpisz go w rachunku",
            NoJournal = "Punkt nie ma dziennika połączeń: telefonia nie jest podłączona albo konto nie ma dostępu do połączeń.",
            Offline = "Brak połączenia — dziennik połączeń jest dostępny tylko online.",
            PcIntro = "Połączenia z ostatnich 3 godzin z dziennika punktu. Wybierz dzwoniącego — otworzy się nowy rachunek z jego imieniem i telefonem.",
        },

        // ── Português (Portuguese) ─────────────────────────────────────────────────
        ["pt"] = new LastCallerTexts
        {
            Cmd = "Quem ligou → pedido", CmdHint = "Um novo ticket com o nome e o telefone de uma chamada recebida",
            Title = "Chamadas recebidas",
            Intro = "Chamadas das últimas 3 horas do registro de chamadas do estabelecimento. Escolha quem ligou — o ticket abre com o nome e o telefone; na entrega, também com o último endereço.",
            Loading = "Carregando chamadas…",
            Empty = "Nenhuma chamada recebida com número nas últimas 3 horas. As chamadas aparecem aqui quando o sistema telefônico do estabelecimento está conectado.",
            LoadFailed = "Não foi possível carregar o registro de chamadas.", Retry = "Tentar novamente", Close = "Fechar",
            Live = "na linha", MinutesAgo = "há {n} min", JustNow = "agora mesmo",
            Line = "linha {line}", FirstCall = "Primeira chamada", OrdersCount = "{n} pedidos", TakenBy = "atendido por {name}",
            Ordered = "Pedido realizado", ModePickup = "🥡 Para viagem", ModeAttach = "🧾 Novo ticket",
            ReplaceTitle = "Iniciar um novo ticket?",
            ReplaceConfirm = "O ticket atual tem itens não salvos — eles serão perdidos.",
            ReplaceOk = "Novo ticket",
            StartedToast = "Ticket da chamada: {name}",
            ModeDelivery = "🛵 Entrega",
            NoAddressToast = "Este número não tem endereço de entrega anterior — informe-o no ticket",
            NoJournal = "O local não tem registro de chamadas: a telefonia não está conectada ou sua conta não tem acesso às chamadas.",
            Offline = "Sem conexão — o registro de chamadas só está disponível online.",
            PcIntro = "Chamadas das últimas 3 horas do registro do local. Escolha quem ligou: abre-se uma nova comanda com o nome e o telefone.",
        },

        // ── Română (Romanian) ──────────────────────────────────────────────────────
        ["ro"] = new LastCallerTexts
        {
            Cmd = "Apelant → comandă", CmdHint = "Un bon nou cu numele și telefonul unui apel primit",
            Title = "Apeluri primite",
            Intro = "Apelurile din ultimele 3 ore din jurnalul de apeluri al locației. Alegeți apelantul — bonul se deschide cu numele și telefonul lui; pentru livrare și cu ultima adresă.",
            Loading = "Se încarcă apelurile…",
            Empty = "Nu sunt apeluri primite cu număr în ultimele 3 ore. Apelurile apar aici când sistemul telefonic al locației este conectat.",
            LoadFailed = "Nu s-a putut încărca jurnalul de apeluri.", Retry = "Reîncearcă", Close = "Închide",
            Live = "la telefon", MinutesAgo = "acum {n} min", JustNow = "chiar acum",
            Line = "linia {line}", FirstCall = "Primul apel", OrdersCount = "{n} comenzi", TakenBy = "preluat de {name}",
            Ordered = "Comandă plasată", ModePickup = "🥡 La pachet", ModeAttach = "🧾 Bon nou",
            ReplaceTitle = "Începeți un bon nou?",
            ReplaceConfirm = "Bonul curent are articole nesalvate — acestea se vor pierde.",
            ReplaceOk = "Bon nou",
            StartedToast = "Bon pentru apel: {name}",
            ModeDelivery = "🛵 Livrare",
            NoAddressToast = "Numărul nu are o adresă de livrare anterioară — introduceți-o în bon",
            NoJournal = "Locația nu are jurnal de apeluri: sistemul telefonic nu este conectat sau contul dvs. nu are acces la apeluri.",
            Offline = "Fără conexiune — jurnalul de apeluri este disponibil doar online.",
            PcIntro = "Apelurile din ultimele 3 ore din jurnalul de apeluri al locației. Alegeți apelantul — se deschide un bon nou cu numele și telefonul lui.",
        },

        // ── Русский (Russian) ──────────────────────────────────────────────────────
        ["ru"] = new LastCallerTexts
        {
            Cmd = "Звонящий → заказ", CmdHint = "Новый чек с именем и телефоном входящего звонка",
            Title = "Входящие звонки",
            Intro = "Звонки за 3 часа из журнала звонков точки. Выберите звонящего — чек откроется с его именем и телефоном, для доставки ещё и с последним адресом.",
            Loading = "Загружаю звонки…",
            Empty = "За 3 часа входящих с номером нет. Звонки появляются здесь, когда к точке подключена телефония.",
            LoadFailed = "Не удалось загрузить журнал звонков.", Retry = "Повторить", Close = "Закрыть",
            Live = "на линии", MinutesAgo = "{n} мин назад", JustNow = "только что",
            Line = "линия {line}", FirstCall = "Первый звонок", OrdersCount = "заказов: {n}", TakenBy = "взял(а) {name}",
            Ordered = "Заказ оформлен", ModePickup = "🥡 С собой", ModeAttach = "🧾 Новый чек",
            ReplaceTitle = "Начать новый чек?",
            ReplaceConfirm = "В текущем чеке есть несохранённые позиции — они пропадут.",
            ReplaceOk = "Новый чек",
            StartedToast = "Чек по звонку: {name}",
            ModeDelivery = "🛵 Доставка",
            NoAddressToast = "Прошлого адреса доставки у номера нет — впишите его в чеке",
            NoJournal = "У точки нет журнала звонков: телефония не подключена или у входа нет доступа к звонкам.",
            Offline = "Нет связи — журнал звонков доступен только онлайн.",
            PcIntro = "Звонки за последние 3 часа из журнала звонков точки. Выберите звонящего — откроется новый чек с его именем и телефоном.",
        },

        // ── Shqip (Albanian) ───────────────────────────────────────────────────────
        ["sq"] = new LastCallerTexts
        {
            Cmd = "Telefonuesi → porosi", CmdHint = "Një çek i ri me emrin dhe telefonin e një thirrjeje hyrëse",
            Title = "Thirrjet hyrëse",
            Intro = "Thirrjet e 3 orëve të fundit nga regjistri i thirrjeve të pikës. Zgjidhni telefonuesin — çeku hapet me emrin dhe telefonin e tij; për dërgesë edhe me adresën e fundit.",
            Loading = "Po ngarkohen thirrjet…",
            Empty = "Nuk ka thirrje hyrëse me numër në 3 orët e fundit. Thirrjet shfaqen këtu kur sistemi telefonik i pikës është i lidhur.",
            LoadFailed = "Regjistri i thirrjeve nuk u ngarkua.", Retry = "Provo përsëri", Close = "Mbyll",
            Live = "në linjë", MinutesAgo = "{n} min më parë", JustNow = "tani",
            Line = "linja {line}", FirstCall = "Thirrja e parë", OrdersCount = "{n} porosi", TakenBy = "e mori {name}",
            Ordered = "Porosia u krye", ModePickup = "🥡 Për me vete", ModeAttach = "🧾 Çek i ri",
            ReplaceTitle = "Të nisë një çek i ri?",
            ReplaceConfirm = "Çeku aktual ka artikuj të paruajtur — ata do të humbasin.",
            ReplaceOk = "Çek i ri",
            StartedToast = "Çeku për thirrjen: {name}",
            ModeDelivery = "🛵 Dërgesë",
            NoAddressToast = "Ky numër nuk ka adresë të mëparshme dërgese — shkruajeni në çek",
            NoJournal = "Pika nuk ka regjistër thirrjesh: sistemi telefonik nuk është i lidhur ose llogaria juaj nuk ka qasje te thirrjet.",
            Offline = "Nuk ka lidhje — regjistri i thirrjeve është i disponueshëm vetëm online.",
            PcIntro = "Thirrjet e 3 orëve të fundit nga regjistri i thirrjeve të pikës. Zgjidhni telefonuesin — hapet një çek i ri me emrin dhe telefonin e tij.",
        },

        // ── Српски (Serbian — Cyrillic UI) ─────────────────────────────────────────
        ["sr"] = new LastCallerTexts
        {
            Cmd = "Позивалац → наруџбина", CmdHint = "Нови рачун са именом и телефоном долазног позива",
            Title = "Долазни позиви",
            Intro = "Позиви из последња 3 сата из евиденције позива локације. Изаберите позиваоца — рачун се отвара са његовим именом и телефоном; за доставу и са последњом адресом.",
            Loading = "Учитавање позива…",
            Empty = "Нема долазних позива са бројем у последња 3 сата. Позиви се појављују овде када је телефонија локације повезана.",
            LoadFailed = "Није могуће учитати евиденцију позива.", Retry = "Покушај поново", Close = "Затвори",
            Live = "на линији", MinutesAgo = "пре {n} мин", JustNow = "управо сада",
            Line = "линија {line}", FirstCall = "Први позив", OrdersCount = "наруџбина: {n}", TakenBy = "преузето: {name}",
            Ordered = "Наруџбина је направљена", ModePickup = "🥡 За понети", ModeAttach = "🧾 Нови рачун",
            ReplaceTitle = "Започети нови рачун?",
            ReplaceConfirm = "Тренутни рачун има несачуване ставке — биће изгубљене.",
            ReplaceOk = "Нови рачун",
            StartedToast = "Рачун за позив: {name}",
            ModeDelivery = "🛵 Достава",
            NoAddressToast = "За овај број нема претходне адресе доставе — унесите је у рачун",
            NoJournal = "Локација нема евиденцију позива: телефонија није повезана или ваш налог нема приступ позивима.",
            Offline = "Нема везе — евиденција позива доступна је само онлајн.",
            PcIntro = "Позиви из последња 3 сата из евиденције позива локације. Изаберите позиваоца — отвара се нов рачун са његовим именом и телефоном.",
        },

        // ── Svenska (Swedish) ──────────────────────────────────────────────────────
        ["sv"] = new LastCallerTexts
        {
            Cmd = "Uppringare → beställning", CmdHint = "En ny nota med namn och telefon från ett inkommande samtal",
            Title = "Inkommande samtal",
            Intro = "Samtal från de senaste 3 timmarna ur platsens samtalslogg. Välj uppringaren — notan öppnas med namn och telefon; vid leverans även med senaste adress.",
            Loading = "Läser in samtal…",
            Empty = "Inga inkommande samtal med nummer de senaste 3 timmarna. Samtal visas här när platsens telefonsystem är anslutet.",
            LoadFailed = "Det gick inte att läsa in samtalsloggen.", Retry = "Försök igen", Close = "Stäng",
            Live = "i linjen", MinutesAgo = "för {n} min sedan", JustNow = "nyss",
            Line = "linje {line}", FirstCall = "Första samtalet", OrdersCount = "{n} beställningar", TakenBy = "tagen av {name}",
            Ordered = "Beställning lagd", ModePickup = "🥡 Avhämtning", ModeAttach = "🧾 Ny nota",
            ReplaceTitle = "Starta en ny nota?",
            ReplaceConfirm = "Den aktuella notan har osparade rader — de går förlorade.",
            ReplaceOk = "Ny nota",
            StartedToast = "Nota för samtalet: {name}",
            ModeDelivery = "🛵 Leverans",
            NoAddressToast = "Ingen tidigare leveransadress för numret — skriv in den på notan",
            NoJournal = "Platsen har ingen samtalslogg: telefonsystemet är inte anslutet eller ditt konto har inte åtkomst till samtal.",
            Offline = "Ingen anslutning — samtalsloggen är bara tillgänglig online.",
            PcIntro = "Samtal från de senaste 3 timmarna ur platsens samtalslogg. Välj uppringaren — en ny nota öppnas med namn och telefon.",
        },

        // ── ไทย (Thai) ─────────────────────────────────────────────────────────────
        ["th"] = new LastCallerTexts
        {
            Cmd = "ผู้โทร → ออเดอร์", CmdHint = "บิลใหม่พร้อมชื่อและเบอร์โทรของสายเรียกเข้า",
            Title = "สายเรียกเข้า",
            Intro = "สายใน 3 ชั่วโมงล่าสุดจากบันทึกการโทรของสาขา เลือกผู้โทร — บิลจะเปิดพร้อมชื่อและเบอร์โทร ส่วนการจัดส่งจะมีที่อยู่ล่าสุดด้วย",
            Loading = "กำลังโหลดสาย…",
            Empty = "ใน 3 ชั่วโมงล่าสุดไม่มีสายเรียกเข้าที่มีเบอร์ สายจะแสดงที่นี่เมื่อเชื่อมต่อระบบโทรศัพท์ของสาขา",
            LoadFailed = "โหลดบันทึกการโทรไม่ได้", Retry = "ลองอีกครั้ง", Close = "ปิด",
            Live = "กำลังสนทนา", MinutesAgo = "{n} นาทีที่แล้ว", JustNow = "เมื่อสักครู่",
            Line = "สาย {line}", FirstCall = "สายแรก", OrdersCount = "{n} ออเดอร์", TakenBy = "รับโดย {name}",
            Ordered = "สั่งออเดอร์แล้ว", ModePickup = "🥡 ซื้อกลับ", ModeAttach = "🧾 บิลใหม่",
            ReplaceTitle = "เริ่มบิลใหม่?",
            ReplaceConfirm = "บิลปัจจุบันมีรายการที่ยังไม่บันทึก — จะหายไป",
            ReplaceOk = "บิลใหม่",
            StartedToast = "บิลของสาย: {name}",
            ModeDelivery = "🛵 จัดส่ง",
            NoAddressToast = "เบอร์นี้ไม่มีที่อยู่จัดส่งเดิม — กรอกในบิล",
            NoJournal = "สาขานี้ไม่มีบันทึกการโทร: ยังไม่ได้เชื่อมต่อระบบโทรศัพท์ หรือบัญชีของคุณไม่มีสิทธิ์เข้าถึงการโทร",
            Offline = "ไม่มีการเชื่อมต่อ — บันทึกการโทรใช้ได้เฉพาะตอนออนไลน์",
            PcIntro = "สายใน 3 ชั่วโมงล่าสุดจากบันทึกการโทรของสาขา เลือกผู้โทร — บิลใหม่จะเปิดพร้อมชื่อและเบอร์โทร",
        },

        // ── Türkçe (Turkish) ───────────────────────────────────────────────────────
        ["tr"] = new LastCallerTexts
        {
            Cmd = "Arayan → sipariş", CmdHint = "Gelen aramanın adı ve telefonuyla yeni talep",
            Title = "Gelen aramalar",
            Intro = "Son 3 saatin aramaları, şubenin arama günlüğünden. Arayanı seçin — talep adı ve telefonuyla açılır; teslimatta ayrıca son adresle.",
            Loading = "Aramalar yükleniyor…",
            Empty = "Son 3 saatte numaralı gelen arama yok. Şubenin telefon sistemi bağlandığında aramalar burada görünür.",
            LoadFailed = "Arama günlüğü yüklenemedi.", Retry = "Tekrar dene", Close = "Kapat",
            Live = "hatta", MinutesAgo = "{n} dk önce", JustNow = "az önce",
            Line = "satır {line}", FirstCall = "İlk arama", OrdersCount = "{n} sipariş", TakenBy = "{name} aldı",
            Ordered = "Sipariş alındı", ModePickup = "🥡 Paket", ModeAttach = "🧾 Yeni talep",
            ReplaceTitle = "Yeni talep başlatılsın mı?",
            ReplaceConfirm = "Mevcut talepte kaydedilmemiş kalemler var — kaybolacaklar.",
            ReplaceOk = "Yeni talep",
            StartedToast = "Arama için talep: {name}",
            ModeDelivery = "🛵 Teslimat",
            NoAddressToast = "Bu numaranın geçmiş teslimat adresi yok — talepte girin",
            NoJournal = "Noktanın arama kaydı yok: telefon sistemi bağlı değil veya hesabın aramalara erişimi yok.",
            Offline = "Bağlantı yok — arama kaydı yalnızca çevrimiçi kullanılabilir.",
            PcIntro = "Noktanın arama kaydından son 3 saatin aramaları. Arayanı seçin — adı ve telefonuyla yeni bir fiş açılır.",
        },

        // ── Українська (Ukrainian) ─────────────────────────────────────────────────
        ["uk"] = new LastCallerTexts
        {
            Cmd = "Абонент → замовлення", CmdHint = "Новий чек з іменем і телефоном вхідного дзвінка",
            Title = "Вхідні дзвінки",
            Intro = "Дзвінки за 3 години з журналу дзвінків локації. Оберіть абонента — чек відкриється з його іменем і телефоном, для доставки ще й з останньою адресою.",
            Loading = "Завантажую дзвінки…",
            Empty = "За 3 години вхідних з номером немає. Дзвінки з’являються тут, коли до локації підключено телефонію.",
            LoadFailed = "Не вдалося завантажити журнал дзвінків.", Retry = "Повторити", Close = "Закрити",
            Live = "на лінії", MinutesAgo = "{n} хв тому", JustNow = "щойно",
            Line = "лінія {line}", FirstCall = "Перший дзвінок", OrdersCount = "замовлень: {n}", TakenBy = "прийнято: {name}",
            Ordered = "Замовлення оформлено", ModePickup = "🥡 З собою", ModeAttach = "🧾 Новий чек",
            ReplaceTitle = "Почати новий чек?",
            ReplaceConfirm = "У поточному чеку є незбережені позиції — вони зникнуть.",
            ReplaceOk = "Новий чек",
            StartedToast = "Чек за дзвінком: {name}",
            ModeDelivery = "🛵 Доставка",
            NoAddressToast = "Минулої адреси доставки в номера немає — впишіть її в чеку",
            NoJournal = "У точки немає журналу дзвінків: телефонію не підключено або вхід не має доступу до дзвінків.",
            Offline = "Немає зв’язку — журнал дзвінків доступний лише онлайн.",
            PcIntro = "Дзвінки за останні 3 години з журналу дзвінків точки. Виберіть абонента — відкриється новий чек з його ім’ям і телефоном.",
        },

        // ── اردو (Urdu) ────────────────────────────────────────────────────────────
        ["ur"] = new LastCallerTexts
        {
            Cmd = "کال کرنے والا → آرڈر", CmdHint = "آنے والی کال کے نام اور فون کے ساتھ نیا بل",
            Title = "آنے والی کالیں",
            Intro = "مقام کے کال لاگ سے آخری 3 گھنٹوں کی کالیں۔ کال کرنے والے کو منتخب کریں — بل اس کے نام اور فون کے ساتھ کھلے گا؛ ڈیلیوری کے لیے آخری پتے کے ساتھ بھی۔",
            Loading = "کالیں لوڈ ہو رہی ہیں…",
            Empty = "آخری 3 گھنٹوں میں نمبر والی کوئی آنے والی کال نہیں۔ مقام کا فون سسٹم جڑنے پر کالیں یہاں نظر آئیں گی۔",
            LoadFailed = "کال لاگ لوڈ نہیں ہو سکا۔", Retry = "دوبارہ کوشش کریں", Close = "بند کریں",
            Live = "لائن پر", MinutesAgo = "{n} منٹ پہلے", JustNow = "ابھی ابھی",
            Line = "لائن {line}", FirstCall = "پہلی کال", OrdersCount = "{n} آرڈر", TakenBy = "{name} نے لیا",
            Ordered = "آرڈر دے دیا گیا", ModePickup = "🥡 ٹیک اوے", ModeAttach = "🧾 نیا بل",
            ReplaceTitle = "نیا بل شروع کریں؟",
            ReplaceConfirm = "موجودہ بل میں غیر محفوظ آئٹمز ہیں — وہ ضائع ہو جائیں گے۔",
            ReplaceOk = "نیا بل",
            StartedToast = "کال کا بل: {name}",
            ModeDelivery = "🛵 ڈیلیوری",
            NoAddressToast = "اس نمبر کا پہلے کا ڈیلیوری پتا نہیں ہے — بل میں درج کریں",
            NoJournal = "مقام کا کوئی کال لاگ نہیں: فون سسٹم جڑا نہیں یا آپ کے اکاؤنٹ کو کالوں تک رسائی نہیں۔",
            Offline = "کنکشن نہیں — کال لاگ صرف آن لائن دستیاب ہے۔",
            PcIntro = "مقام کے کال لاگ سے آخری 3 گھنٹوں کی کالیں۔ کال کرنے والے کو منتخب کریں — اس کے نام اور فون کے ساتھ نیا بل کھلے گا۔",
        },

        // ── O‘zbekcha (Uzbek — UI language "uz-Latn") ──────────────────────────────
        ["uz"] = new LastCallerTexts
        {
            Cmd = "Qo‘ng‘iroq qiluvchi → buyurtma", CmdHint = "Kiruvchi qo‘ng‘iroqning ismi va telefoni bilan yangi chek",
            Title = "Kiruvchi qo‘ng‘iroqlar",
            Intro = "Filialning qo‘ng‘iroqlar jurnalidan oxirgi 3 soatdagi qo‘ng‘iroqlar. Qo‘ng‘iroq qiluvchini tanlang — chek uning ismi va telefoni bilan ochiladi; yetkazib berish uchun oxirgi manzil bilan ham.",
            Loading = "Qo‘ng‘iroqlar yuklanmoqda…",
            Empty = "Oxirgi 3 soatda raqamli kiruvchi qo‘ng‘iroqlar yo‘q. Filialga telefoniya ulanganda qo‘ng‘iroqlar shu yerda ko‘rinadi.",
            LoadFailed = "Qo‘ng‘iroqlar jurnalini yuklab bo‘lmadi.", Retry = "Qayta urinish", Close = "Yopish",
            Live = "liniyada", MinutesAgo = "{n} daq oldin", JustNow = "hozirgina",
            Line = "liniya {line}", FirstCall = "Birinchi qo‘ng‘iroq", OrdersCount = "{n} ta buyurtma", TakenBy = "qabul qildi: {name}",
            Ordered = "Buyurtma rasmiylashtirildi", ModePickup = "🥡 Olib ketish", ModeAttach = "🧾 Yangi chek",
            ReplaceTitle = "Yangi chek boshlansinmi?",
            ReplaceConfirm = "Joriy chekda saqlanmagan pozitsiyalar bor — ular yo‘qoladi.",
            ReplaceOk = "Yangi chek",
            StartedToast = "Qo‘ng‘iroq bo‘yicha chek: {name}",
            ModeDelivery = "🛵 Yetkazib berish",
            NoAddressToast = "Bu raqam uchun avvalgi yetkazib berish manzili yo‘q — uni chekka kiriting",
            NoJournal = "Filialda qo‘ng‘iroqlar jurnali yo‘q: telefoniya ulanmagan yoki hisobingizda qo‘ng‘iroqlarga kirish yo‘q.",
            Offline = "Aloqa yo‘q — qo‘ng‘iroqlar jurnali faqat onlayn mavjud.",
            PcIntro = "Filialning qo‘ng‘iroqlar jurnalidan oxirgi 3 soatdagi qo‘ng‘iroqlar. Qo‘ng‘iroq qiluvchini tanlang — uning ismi va telefoni bilan yangi chek ochiladi.",
        },

        // ── Tiếng Việt (Vietnamese) ────────────────────────────────────────────────
        ["vi"] = new LastCallerTexts
        {
            Cmd = "Người gọi → đơn hàng", CmdHint = "Phiếu mới với tên và số điện thoại của cuộc gọi đến",
            Title = "Cuộc gọi đến",
            Intro = "Các cuộc gọi trong 3 giờ qua từ nhật ký cuộc gọi của cơ sở. Chọn người gọi — phiếu mở ra với tên và số điện thoại; với giao hàng thì có thêm địa chỉ gần nhất.",
            Loading = "Đang tải cuộc gọi…",
            Empty = "Không có cuộc gọi đến có số trong 3 giờ qua. Cuộc gọi sẽ hiện ở đây khi hệ thống điện thoại của cơ sở được kết nối.",
            LoadFailed = "Không tải được nhật ký cuộc gọi.", Retry = "Thử lại", Close = "Đóng",
            Live = "đang gọi", MinutesAgo = "{n} phút trước", JustNow = "vừa xong",
            Line = "đường dây {line}", FirstCall = "Cuộc gọi đầu tiên", OrdersCount = "{n} đơn hàng", TakenBy = "do {name} nhận",
            Ordered = "Đã đặt đơn hàng", ModePickup = "🥡 Mang đi", ModeAttach = "🧾 Phiếu mới",
            ReplaceTitle = "Bắt đầu phiếu mới?",
            ReplaceConfirm = "Phiếu hiện tại có món chưa lưu — sẽ bị mất.",
            ReplaceOk = "Phiếu mới",
            StartedToast = "Phiếu cho cuộc gọi: {name}",
            ModeDelivery = "🛵 Giao hàng",
            NoAddressToast = "Số này chưa có địa chỉ giao hàng trước đây — hãy nhập vào phiếu",
            NoJournal = "Cơ sở chưa có nhật ký cuộc gọi: hệ thống điện thoại chưa được kết nối hoặc tài khoản của bạn không có quyền truy cập cuộc gọi.",
            Offline = "Không có kết nối — nhật ký cuộc gọi chỉ dùng được khi trực tuyến.",
            PcIntro = "Các cuộc gọi trong 3 giờ qua từ nhật ký cuộc gọi của cơ sở. Chọn người gọi — phiếu mới sẽ mở ra với tên và số điện thoại.",
        },

        // ── 简体中文 (Simplified Chinese) ──────────────────────────────────────────
        ["zh"] = new LastCallerTexts
        {
            Cmd = "来电者→订单", CmdHint = "带有来电姓名和电话的新单据",
            Title = "来电",
            Intro = "门店通话记录中近3小时的来电。选择来电者——单据将带着其姓名和电话打开；外送时还会带上上次的地址。",
            Loading = "正在加载来电…",
            Empty = "近3小时内没有带号码的来电。门店电话系统接入后，来电会显示在这里。",
            LoadFailed = "无法加载通话记录。", Retry = "重试", Close = "关闭",
            Live = "通话中", MinutesAgo = "{n}分钟前", JustNow = "刚刚",
            Line = "线路{line}", FirstCall = "首次来电", OrdersCount = "{n}个订单", TakenBy = "由{name}接单",
            Ordered = "订单已提交", ModePickup = "🥡 外带", ModeAttach = "🧾 新单据",
            ReplaceTitle = "新建单据？",
            ReplaceConfirm = "当前单据有未保存的菜品——将会丢失。",
            ReplaceOk = "新单据",
            StartedToast = "来电单据：{name}",
            ModeDelivery = "🛵 外送",
            NoAddressToast = "该号码没有以往的外送地址——请在单据中填写",
            NoJournal = "该门店没有通话记录：电话系统未接入，或您的账户无权访问通话。",
            Offline = "无网络连接——通话记录仅在线可用。",
            PcIntro = "门店通话记录中近3小时的来电。选择来电者——将打开一张带有其姓名和电话的新单据。",
        },
    };

    /// <summary>
    /// Each public property is backed by one private readonly field, 28 in all, written only
    /// through the matching init accessor, which C# allows for readonly fields. So every set is
    /// fixed once its constructor and object initializer finish, and callers cannot change the
    /// shared instances in ByLocale through the properties. Record equality compares these fields,
    /// so two separate sets holding the same strings compare equal. Adding a string takes four
    /// edits: a field here, a property with an init accessor below, an English assignment in the
    /// constructor, and translations in the locale blocks. A field the constructor skips stays
    /// null.
    /// </summary>
    private readonly string
            cmd, cmdHint, title, intro, loading, empty, loadFailed, retry, close,
            live, minutesAgo, justNow, line, firstCall, ordersCount, takenBy, ordered,
            modePickup, modeAttach, replaceTitle, replaceConfirm, replaceOk, startedToast,
            modeDelivery, noAddressToast, noJournal, offline, pcIntro;

    /// <summary>Подпись команды: «звонящий → заказ».</summary>
    public string Cmd { get => cmd; init => cmd = value; }
    /// <summary>Подсказка к команде.</summary>
    public string CmdHint { get => cmdHint; init => cmdHint = value; }
    /// <summary>Заголовок окна.</summary>
    public string Title { get => title; init => title = value; }
    /// <summary>Пояснение под заголовком.</summary>
    public string Intro { get => intro; init => intro = value; }
    /// <summary>Состояние загрузки.</summary>
    public string Loading { get => loading; init => loading = value; }
    /// <summary>Пустое состояние — звонков с номером за 3 часа нет.</summary>
    public string Empty { get => empty; init => empty = value; }
    /// <summary>Ошибка загрузки журнала звонков.</summary>
    public string LoadFailed { get => loadFailed; init => loadFailed = value; }
    /// <summary>Кнопка повторной загрузки.</summary>
    public string Retry { get => retry; init => retry = value; }
    /// <summary>Кнопка закрытия окна.</summary>
    public string Close { get => close; init => close = value; }

    /// <summary>Бейдж «звонок сейчас идёт» на строке.</summary>
    public string Live { get => live; init => live = value; }
    /// <summary>Недавность строки в минутах: "{n}" — минуты.</summary>
    public string MinutesAgo { get => minutesAgo; init => minutesAgo = value; }
    /// <summary>Недавность меньше минуты.</summary>
    public string JustNow { get => justNow; init => justNow = value; }
    /// <summary>Подпись линии: "{line}" — номер линии.</summary>
    public string Line { get => line; init => line = value; }
    /// <summary>Пометка «первый звонок».</summary>
    public string FirstCall { get => firstCall; init => firstCall = value; }
    /// <summary>Число заказов: "{n}".</summary>
    public string OrdersCount { get => ordersCount; init => ordersCount = value; }
    /// <summary>Кто принял звонок: "{name}".</summary>
    public string TakenBy { get => takenBy; init => takenBy = value; }
    /// <summary>Пометка: заказ оформлен.</summary>
    public string Ordered { get => ordered; init => ordered = value; }
    /// <summary>Режим «с собой».</summary>
    public string ModePickup { get => modePickup; init => modePickup = value; }
    /// <summary>Режим «новый чек».</summary>
    public string ModeAttach { get => modeAttach; init => modeAttach = value; }
    /// <summary>Подтверждение замены текущего чека новым: заголовок.</summary>
    public string ReplaceTitle { get => replaceTitle; init => replaceTitle = value; }
    /// <summary>Подтверждение замены текущего чека новым: пояснение.</summary>
    public string ReplaceConfirm { get => replaceConfirm; init => replaceConfirm = value; }
    /// <summary>Подтверждение замены: кнопка подтверждения.</summary>
    public string ReplaceOk { get => replaceOk; init => replaceOk = value; }
    /// <summary>Уведомление: открыт чек по звонку — "{name}".</summary>
    public string StartedToast { get => startedToast; init => startedToast = value; }
    /// <summary>Режим «доставка».</summary>
    public string ModeDelivery { get => modeDelivery; init => modeDelivery = value; }
    /// <summary>Уведомление: у номера нет прошлого адреса доставки — адрес вводится в чеке.</summary>
    public string NoAddressToast { get => noAddressToast; init => noAddressToast = value; }
    /// <summary>У точки нет журнала звонков: телефония не подключена или нет доступа к звонкам.
    /// Отличается от <see cref="LoadFailed"/> и <see cref="Offline"/>.</summary>
    public string NoJournal { get => noJournal; init => noJournal = value; }
    /// <summary>Нет связи: журнал звонков доступен только онлайн.
    /// Отличается от <see cref="LoadFailed"/>.</summary>
    public string Offline { get => offline; init => offline = value; }

    /// <summary>Вариант пояснения без упоминания адреса доставки: открывается новый чек
    /// с именем и телефоном звонящего.</summary>
    public string PcIntro { get => pcIntro; init => pcIntro = value; }

    /// <summary>Тексты под локаль: берётся первый сегмент тега ("en-US" → "en"), без
    /// совпадения — англ. фолбэк, без исключений.</summary>
    public static LastCallerTexts ForLocale(string locale)
    {
        var baseTag = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Legacy language-subtag aliases → the canonical ByLocale key.
        baseTag = baseTag switch { "nb" => "no", "iw" => "he", "in" => "id", _ => baseTag };
        // Looks up the normalized, alias-mapped base tag. The alias step runs after the split, so
        // "nb-NO" becomes "nb", then "no", and finds the Norwegian set, while "iw-IL" reaches
        // Hebrew and "in-ID" reaches Indonesian. Any miss returns En, which is the same object
        // stored under "en". That covers the empty result of a null or blank tag and any language
        // not in the table, such as "xx-YY". So the method never throws and never returns null.
        // Script and region subtags never choose a different set: "sr-Latn" gets the "sr" strings
        // and "zh-TW" gets the "zh" ones.
        return ByLocale.TryGetValue(baseTag, out var t) ? t : En;
    }

    /// <summary>Подстановка плейсхолдера: <c>"{n}"</c> → значение (порядковое сравнение).</summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, System.StringComparison.Ordinal);

    /// <summary>Штатный набор (англ.).</summary>
    public LastCallerTexts()
    {
        // The constructor assigns every property, so new() yields a complete English set. The
        // locale entries depend on this, because their object initializers run afterwards and
        // overwrite only what they name. The constructor sets the properties rather than the
        // fields, going through the init accessors, which a constructor may call. The "→" arrow in
        // this label recurs in each translated Cmd, between the word for caller and the word for
        // order.
        Cmd = "Caller → order";
        // Like most strings in the set, this hint holds no placeholder, so passing it to Fill
        // would return the same text: Replace finds no token and substitutes nothing.
        CmdHint = "A new ticket with the name and phone of an incoming call";
        // In the English set exactly five strings carry a placeholder: MinutesAgo, Line,
        // OrdersCount, TakenBy and StartedToast. The title and every other label are plain text
        // used as written.
        Title = "Incoming calls";
        // Intro mentions the delivery address, while PcIntro, assigned last, leaves it out. Both
        // of them, and Empty, state the three-hour window as fixed wording. Nothing in this type
        // computes that window, so changing the period means editing these three strings in the
        // constructor and in each locale entry that repeats the figure.
        Intro = "Calls of the last 3 hours from the location call log. Pick the caller — the ticket opens with their name and phone; for delivery also with the last address.";
        // The trailing "…" is a single ellipsis character, not three dots. The string has no
        // placeholder, so it can be used without Fill.
        Loading = "Loading calls…";
        // Empty covers a log that loaded but held no incoming call with a number in the window.
        // NoJournal, LoadFailed and Offline cover a missing log, a failed load and no connection,
        // so each of the four conditions has its own message.
        Empty = "No incoming calls with a number in the last 3 hours. Calls appear here when the location phone system is connected.";
        // Unlike NoJournal and Offline, this text names no cause. It sits next to Retry, and the
        // locale entries set the two, plus Close, on a single initializer line.
        LoadFailed = "Could not load the call log.";
        // A plain button label with no placeholder. Translations vary in form, such as an
        // imperative or a noun, but none of them needs Fill.
        Retry = "Retry";
        // Last of the window-level labels. The strings from here down are row badges, order-mode
        // labels, the replace-ticket confirmation and toasts.
        Close = "Close";

        // A short status phrase with no placeholder. It is independent of MinutesAgo and JustNow
        // and is not combined with them here.
        Live = "on the line";
        // The "{n}" token sits in a different place in each language: English "{n} min ago",
        // German "vor {n} Min.", Japanese "{n}分前". Fill replaces the literal token using ordinal
        // matching, so Fill(MinutesAgo, "n", "5") gives "5 min ago" in English and "vor 5 Min." in
        // German. Tokens are plain text, not string.Format items, so braces need no escaping and a
        // missing value raises no format error. A translation that changed the token would show it
        // unreplaced. A null value removes the token, as string.Replace does, and a null source
        // string makes Fill throw NullReferenceException.
        MinutesAgo = "{n} min ago";
        // Holds no "{n}". It stands in place of MinutesAgo rather than inside it, and Fill does
        // not choose between the two; it only substitutes tokens in whichever string it is given.
        JustNow = "just now";
        Line = "line {line}";
        // A plain marker with no placeholder, which can be used as written.
        FirstCall = "First call";
        // Uses the same "{n}" token as MinutesAgo, so Fill(OrdersCount, "n", "3") gives "3
        // orders". The Russian entry puts the count after a colon, giving "заказов: 3". The count
        // is inserted as whatever string the caller passes; Fill does no number formatting.
        OrdersCount = "{n} orders";
        // Fill(TakenBy, "name", "Sam") gives "taken by Sam". The value is spliced in exactly where
        // the token sits, with no added spaces, so the Armenian "{name}-ը" attaches its suffix
        // directly to the name. Fill replaces every occurrence, and each string here holds the
        // token once.
        TakenBy = "taken by {name}";
        // A fixed status marker with no placeholder.
        Ordered = "Order placed";
        // The emoji is part of the string, not added separately. A locale entry that leaves
        // ModePickup out keeps this exact English label, emoji included, because the constructor
        // value is never overwritten.
        ModePickup = "🥡 Takeaway";
        // Paired with ReplaceOk below: in English the button repeats this label's wording without
        // the emoji.
        ModeAttach = "🧾 New ticket";
        // Together with ReplaceConfirm and ReplaceOk this forms one confirmation: a question, a
        // note that unsaved items will be lost, and a confirm button. None of the three holds a
        // placeholder.
        ReplaceTitle = "Start a new ticket?";
        // States the consequence, that unsaved items are lost. ReplaceTitle asks the question and
        // ReplaceOk confirms.
        ReplaceConfirm = "The current ticket has unsaved items — they will be lost.";
        // The confirm button text. In English it matches ModeAttach minus the emoji; the
        // translations keep the same pairing.
        ReplaceOk = "New ticket";
        // Uses the same "{name}" token as TakenBy, so one call, Fill(StartedToast, "name", value),
        // works here too: "Ticket for the call: Sam".
        StartedToast = "Ticket for the call: {name}";
        // The emoji is part of the label, like ModePickup's. NoAddressToast is the related message
        // for a number with no earlier delivery address.
        ModeDelivery = "🛵 Delivery";
        // Contains no placeholder: the message tells the user to type the address into the ticket
        // and does not name the number.
        NoAddressToast = "No past delivery address for this number — enter it in the ticket";
        // Names both possible causes, an unconnected phone system or missing access, in one
        // message, because the string alone cannot tell them apart.
        NoJournal = "The location has no call log: the phone system is not connected or your account has no access to calls.";
        // States that the log needs a connection. It has no placeholder and, like the other
        // messages, is used as written.
        Offline = "No connection — the call log is available only online.";
        // Last assignment in the constructor. A property added to this type needs its English
        // value assigned here too; otherwise it stays null for English and for every locale entry
        // that does not set it.
        PcIntro = "Calls of the last 3 hours from the location call log. Pick the caller — a new ticket opens with their name and phone.";
    }
}
