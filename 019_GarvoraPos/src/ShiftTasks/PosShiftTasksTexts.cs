/*
 * Supplies the user-visible strings of the shift-tasks panel for each language and picks one set
 * from a locale tag. Each property has its English text as an initializer, and each locale entry
 * is built with new() plus an object initializer, so any property a locale leaves out keeps the
 * English text. ByLocale is built once, during type initialization. Its collection initializer
 * adds English and eight locales, then WithMore hands the same dictionary to AddLocalesArToKk and
 * AddLocalesKoToZh, which add the rest. ForLocale reduces a tag to its lowercase base language,
 * maps a few legacy codes and returns the matching shared instance or English. Fill then puts
 * values such as a date into the placeholders of the chosen string.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.ShiftTasks;

/// <summary>
/// Strings for the POS shift-tasks panel. Single source, no hardcoded text: English is the
/// base, the other locales override it, and every field falls back to English, so a locale with gaps still renders.
/// Built-in locales: <c>en</c>,
/// ru, ka, es, pt, de, fr, tr, uk, ar, az, bg, bn, cs, da, el, fa, fi, he, hi, hr, hu, hy, id, it, ja, kk, ko, lt, mk,
/// ms, mt, nl, no, pl, ro, sq, sr, sv, th, ur, uz, vi, zh. Placeholders such as <c>{name}</c> and <c>{date}</c> are
/// filled with <see cref="Fill"/>.
/// </summary>
public sealed record PosShiftTasksTexts
{
    /// <summary>
    /// Every text property is an init-only auto-property whose initializer is the English text. An
    /// instance made with new() and no object initializer is therefore the complete English set,
    /// and that is how En is built. In the entries below, Chip has the same text as Title.
    /// </summary>
    public string Chip { get; init; } = "Shift tasks";
    /// <summary>
    /// Kept separate from Chip, so a locale can give the chip and the heading different texts. The
    /// English default uses one text for both.
    /// </summary>
    public string Title { get; init; } = "Shift tasks";
    /// <summary>
    /// Plain sentence with no placeholder, so it is shown as it stands and needs no Fill call.
    /// </summary>
    public string Hint { get; init; } = "Today's tasks of this location. Tick a task when it's done.";
    /// <summary>
    /// Text for a list with no tasks. It has no placeholder.
    /// </summary>
    public string Empty { get; init; } = "No tasks for today.";
    /// <summary>
    /// The English default ends in the single ellipsis character U+2026 rather than three separate
    /// periods.
    /// </summary>
    public string Loading { get; init; } = "Loading…";
    /// <summary>
    /// Unlike Rejected, this text has no {code} placeholder, so it cannot show an error code.
    /// </summary>
    public string LoadFailed { get; init; } = "Couldn't load the tasks.";
    /// <summary>
    /// Uses an em dash as the separator between its two clauses. It has no placeholder, so it is
    /// used as it stands.
    /// </summary>
    public string NoAccess { get; init; } = "No access to the task board — ask the owner to open the Tasks section for you.";
    /// <summary>
    /// Describes the state where a previously loaded list is still shown while there is no
    /// connection, and ticking is off. Offline covers the case where there is no list to show yet.
    /// </summary>
    public string Stale { get; init; } = "No connection — showing the last loaded list; ticks are off until the connection is back.";
    /// <summary>
    /// Counterpart to Stale for a missing connection with no earlier list. It promises a load once
    /// the connection returns and says nothing about ticks.
    /// </summary>
    public string Offline { get; init; } = "No connection — the tasks will load when the connection is back.";
    /// <summary>
    /// In the English default this tag is lowercase, as are High, Doing and Blocked. None of these
    /// short tags has a placeholder.
    /// </summary>
    public string Overdue { get; init; } = "overdue";
    /// <summary>
    /// Carries {date}. Fill(Due, "date", "Mon") gives "due Mon". If the placeholder is never
    /// filled, the literal text {date} stays in the output.
    /// </summary>
    public string Due { get; init; } = "due {date}";
    /// <summary>
    /// Priority tag. Its English wording is "important", although the property is named High.
    /// </summary>
    public string High { get; init; } = "important";
    /// <summary>
    /// Status tag with no placeholder.
    /// </summary>
    public string Doing { get; init; } = "in progress";
    /// <summary>
    /// Status tag for the property named Blocked. Its English wording is "on hold".
    /// </summary>
    public string Blocked { get; init; } = "on hold";
    /// <summary>
    /// Says the task cannot be completed from this panel and must be finished on the site. It has
    /// no placeholder, unlike OpenSiteFailed, which carries the address.
    /// </summary>
    public string NeedsMore { get; init; } = "needs a photo or note — finish it on the site";
    /// <summary>
    /// Holds two placeholders, so it needs two Fill calls. Fill(Fill(DoneBy, "name", "N"), "time",
    /// "9:05") gives "done by N at 9:05". Because the calls run one after the other, a name value
    /// that itself contains "{time}" would be replaced by the second call.
    /// </summary>
    public string DoneBy { get; init; } = "done by {name} at {time}";
    /// <summary>
    /// Action text for marking a task done. Reopen is the reverse action.
    /// </summary>
    public string MarkDone { get; init; } = "Mark done";
    /// <summary>
    /// Action text that undoes MarkDone. It has no placeholder.
    /// </summary>
    public string Reopen { get; init; } = "Reopen";
    /// <summary>
    /// Carries {code}. Fill(Rejected, "code", "409") gives "The change was not saved (409).". The
    /// parentheses are part of the text, so the value passed in should be the bare code.
    /// </summary>
    public string Rejected { get; init; } = "The change was not saved ({code}).";
    /// <summary>
    /// Link or button text with no placeholder. NeedsMore and NoAccess point the user to the same
    /// site.
    /// </summary>
    public string OpenSite { get; init; } = "Open the board on the site";
    /// <summary>
    /// Carries {url}, which Fill replaces with the address so the user can open it by hand. Fill
    /// matches only the exact token "{url}", so braces elsewhere in the address value are left as
    /// they are.
    /// </summary>
    public string OpenSiteFailed { get; init; } = "Couldn't open the browser. Address: {url}";
    /// <summary>
    /// Plain action text with no placeholder.
    /// </summary>
    public string Close { get; init; } = "Close";
    /// <summary>
    /// Plain action text with no placeholder. It sits next to LoadFailed as its follow-up action.
    /// </summary>
    public string Retry { get; init; } = "Retry";

    /// <summary>
    /// Maps any locale tag to one of the shared instances in ByLocale, and a miss yields En, so the
    /// result is never null. The same base code always returns the same object, so all callers
    /// share it. Because the properties are init-only, a caller that wants a changed text has to
    /// copy the instance with a with expression.
    /// </summary>
    public static PosShiftTasksTexts ForLocale(string locale)
    {
        // Normalizes the tag: null becomes the empty string, whitespace is trimmed, letters are
        // lowered with invariant rules so the current culture has no effect, and everything from
        // the first '-' or '_' onward is dropped. " pt-BR " becomes "pt", "zh_Hant_TW" becomes
        // "zh", and null or "" becomes "". Split always returns at least one element, so [0]
        // exists even when there is no separator.
        var code = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Rewrites three legacy codes to the keys used in ByLocale: nb to no, iw to he and in to
        // id. This runs after the split, so "nb-NO" and "iw_IL" are mapped too. Codes not listed
        // here, such as nn, pass through unchanged and then miss the lookup.
        code = code switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            _ => code,
        };
        // Exact ordinal lookup on the normalized code. A miss, including the empty code, returns
        // En. For "xx-YY" the code is "xx", no key matches, and the English set is returned.
        return ByLocale.TryGetValue(code, out var texts) ? texts : En;
    }

    /// <summary>
    /// Replaces every occurrence of the name wrapped in braces with value. The comparison is
    /// ordinal, so the match is case-sensitive and independent of culture: Fill("due {date}",
    /// "Date", "x") changes nothing, because "{Date}" does not match "{date}". A string without the
    /// token comes back with the same content. It is a plain string operation, so it behaves the
    /// same for right-to-left and full-width texts as long as the token itself uses ASCII braces.
    /// </summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Lists the keys of ByLocale: "en" plus every entry added by the initializer, AddLocalesArToKk and
    /// AddLocalesKoToZh. Aliases such as "nb", "iw" and "in" are not keys, so they are not listed. Passing
    /// any listed key to ForLocale returns that key's own entry.
    /// </summary>
    public static IReadOnlyCollection<string> Locales => ByLocale.Keys;

    /// <summary>
    /// Must stay declared above ByLocale. Static field initializers run in textual order, and
    /// ByLocale's initializer reads En when it builds the "en" entry. If En were moved below, null
    /// would be stored under "en", and ForLocale("en") would return null. En is also the value
    /// returned on a lookup miss.
    /// </summary>
    private static readonly PosShiftTasksTexts En = new();

    /// <summary>
    /// Keys are compared ordinally and must be lowercase base codes with no region, because
    /// ForLocale normalizes to that form before the lookup. Both the index initializer here and the
    /// d[...] assignments in AddLocalesArToKk and AddLocalesKoToZh overwrite an existing key without throwing. If a
    /// code appears twice, the later assignment wins: AddLocalesKoToZh over AddLocalesArToKk, and both over the
    /// entries in this initializer.
    /// </summary>
    private static readonly Dictionary<string, PosShiftTasksTexts> ByLocale = WithMore(new(StringComparer.Ordinal)
    {
        ["en"] = En,

        ["ru"] = new()
        {
            Chip    = "Задачи смены",
            Title   = "Задачи смены",
            Hint    = "Задачи точки на сегодня. Отметьте задачу, когда она сделана.",
            Empty   = "На сегодня задач нет.",
            Loading = "Загрузка…",
            LoadFailed = "Не удалось загрузить задачи.",
            NoAccess = "Нет доступа к доске задач — попросите владельца открыть вам раздел «Задачи».",
            Stale   = "Нет связи — показан последний загруженный список; отметки выключены до возврата связи.",
            Offline = "Нет связи — задачи загрузятся, когда связь вернётся.",
            Overdue = "просрочено",
            Due     = "срок {date}",
            High    = "важно",
            Doing   = "в работе",
            Blocked = "приостановлено",
            NeedsMore = "нужно фото или заметка — завершите на сайте",
            DoneBy  = "сделал(а) {name} в {time}",
            MarkDone = "Отметить сделанной",
            Reopen  = "Вернуть",
            Rejected = "Изменение не сохранено ({code}).",
            OpenSite = "Открыть доску на сайте",
            OpenSiteFailed = "Не удалось открыть браузер. Адрес: {url}",
            Close   = "Закрыть",
            Retry   = "Повторить",
        },

        ["ka"] = new()
        {
            Chip    = "ცვლის დავალებები",
            Title   = "ცვლის დავალებები",
            Hint    = "ობიექტის დღევანდელი დავალებები. მონიშნეთ დავალება, როცა შესრულდება.",
            Empty   = "დღეისთვის დავალებები არ არის.",
            Loading = "იტვირთება…",
            LoadFailed = "დავალებები ვერ ჩაიტვირთა.",
            NoAccess = "დავალებების დაფაზე წვდომა არ გაქვთ — სთხოვეთ მფლობელს, გაგიხსნათ განყოფილება „დავალებები“.",
            Stale   = "კავშირი არ არის — ნაჩვენებია ბოლოს ჩატვირთული სია; მონიშვნები გამორთულია კავშირის აღდგენამდე.",
            Offline = "კავშირი არ არის — დავალებები ჩაიტვირთება, როცა კავშირი აღდგება.",
            Overdue = "ვადაგადაცილებული",
            Due     = "ვადა {date}",
            High    = "მნიშვნელოვანი",
            Doing   = "მიმდინარე",
            Blocked = "შეჩერებული",
            NeedsMore = "საჭიროა ფოტო ან შენიშვნა — დაასრულეთ საიტზე",
            DoneBy  = "შეასრულა {name}, {time}",
            MarkDone = "შესრულებულად მონიშვნა",
            Reopen  = "დაბრუნება",
            Rejected = "ცვლილება არ შეინახა ({code}).",
            OpenSite = "დაფის გახსნა საიტზე",
            OpenSiteFailed = "ბრაუზერი ვერ გაიხსნა. მისამართი: {url}",
            Close   = "დახურვა",
            Retry   = "ხელახლა",
        },

        ["es"] = new()
        {
            Chip    = "Tareas del turno",
            Title   = "Tareas del turno",
            Hint    = "Tareas de hoy de este local. Marque una tarea cuando esté hecha.",
            Empty   = "No hay tareas para hoy.",
            Loading = "Cargando…",
            LoadFailed = "No se pudieron cargar las tareas.",
            NoAccess = "Sin acceso al tablero de tareas: pida al propietario que le abra la sección Tareas.",
            Stale   = "Sin conexión: se muestra la última lista cargada; las marcas están desactivadas hasta que vuelva la conexión.",
            Offline = "Sin conexión: las tareas se cargarán cuando vuelva la conexión.",
            Overdue = "vencida",
            Due     = "vence {date}",
            High    = "importante",
            Doing   = "en curso",
            Blocked = "en pausa",
            NeedsMore = "requiere foto o nota: termínela en el sitio",
            DoneBy  = "hecha por {name} a las {time}",
            MarkDone = "Marcar como hecha",
            Reopen  = "Reabrir",
            Rejected = "El cambio no se guardó ({code}).",
            OpenSite = "Abrir el tablero en el sitio",
            OpenSiteFailed = "No se pudo abrir el navegador. Dirección: {url}",
            Close   = "Cerrar",
            Retry   = "Reintentar",
        },

        ["pt"] = new()
        {
            Chip    = "Tarefas do turno",
            Title   = "Tarefas do turno",
            Hint    = "Tarefas de hoje deste local. Marque a tarefa quando estiver feita.",
            Empty   = "Não há tarefas para hoje.",
            Loading = "Carregando…",
            LoadFailed = "Não foi possível carregar as tarefas.",
            NoAccess = "Sem acesso ao quadro de tarefas — peça ao proprietário para liberar a seção Tarefas.",
            Stale   = "Sem conexão — mostrando a última lista carregada; as marcações ficam desativadas até a conexão voltar.",
            Offline = "Sem conexão — as tarefas serão carregadas quando a conexão voltar.",
            Overdue = "atrasada",
            Due     = "prazo {date}",
            High    = "importante",
            Doing   = "em andamento",
            Blocked = "em espera",
            NeedsMore = "precisa de foto ou nota — conclua no site",
            DoneBy  = "feita por {name} às {time}",
            MarkDone = "Marcar como feita",
            Reopen  = "Reabrir",
            Rejected = "A alteração não foi salva ({code}).",
            OpenSite = "Abrir o quadro no site",
            OpenSiteFailed = "Não foi possível abrir o navegador. Endereço: {url}",
            Close   = "Fechar",
            Retry   = "Tentar de novo",
        },

        ["de"] = new()
        {
            Chip    = "Schichtaufgaben",
            Title   = "Schichtaufgaben",
            Hint    = "Heutige Aufgaben dieses Standorts. Haken Sie eine Aufgabe ab, wenn sie erledigt ist.",
            Empty   = "Für heute gibt es keine Aufgaben.",
            Loading = "Wird geladen…",
            LoadFailed = "Aufgaben konnten nicht geladen werden.",
            NoAccess = "Kein Zugriff auf das Aufgabenboard — bitten Sie den Inhaber, den Bereich Aufgaben freizugeben.",
            Stale   = "Keine Verbindung — die zuletzt geladene Liste wird gezeigt; Abhaken ist aus, bis die Verbindung zurück ist.",
            Offline = "Keine Verbindung — die Aufgaben werden geladen, sobald die Verbindung zurück ist.",
            Overdue = "überfällig",
            Due     = "fällig {date}",
            High    = "wichtig",
            Doing   = "in Arbeit",
            Blocked = "pausiert",
            NeedsMore = "braucht ein Foto oder eine Notiz — auf der Website abschließen",
            DoneBy  = "erledigt von {name} um {time}",
            MarkDone = "Als erledigt markieren",
            Reopen  = "Wieder öffnen",
            Rejected = "Die Änderung wurde nicht gespeichert ({code}).",
            OpenSite = "Board auf der Website öffnen",
            OpenSiteFailed = "Browser konnte nicht geöffnet werden. Adresse: {url}",
            Close   = "Schließen",
            Retry   = "Erneut versuchen",
        },

        ["fr"] = new()
        {
            Chip    = "Tâches du service",
            Title   = "Tâches du service",
            Hint    = "Tâches du jour de cet établissement. Cochez une tâche quand elle est faite.",
            Empty   = "Aucune tâche pour aujourd'hui.",
            Loading = "Chargement…",
            LoadFailed = "Impossible de charger les tâches.",
            NoAccess = "Pas d'accès au tableau des tâches — demandez au propriétaire de vous ouvrir la section Tâches.",
            Stale   = "Pas de connexion — la dernière liste chargée est affichée ; les coches sont désactivées jusqu'au retour de la connexion.",
            Offline = "Pas de connexion — les tâches se chargeront au retour de la connexion.",
            Overdue = "en retard",
            Due     = "échéance {date}",
            High    = "important",
            Doing   = "en cours",
            Blocked = "en attente",
            NeedsMore = "nécessite une photo ou une note — terminez-la sur le site",
            DoneBy  = "faite par {name} à {time}",
            MarkDone = "Marquer comme faite",
            Reopen  = "Rouvrir",
            Rejected = "La modification n'a pas été enregistrée ({code}).",
            OpenSite = "Ouvrir le tableau sur le site",
            OpenSiteFailed = "Impossible d'ouvrir le navigateur. Adresse : {url}",
            Close   = "Fermer",
            Retry   = "Réessayer",
        },

        ["tr"] = new()
        {
            Chip    = "Vardiya görevleri",
            Title   = "Vardiya görevleri",
            Hint    = "Bu şubenin bugünkü görevleri. Görev bitince işaretleyin.",
            Empty   = "Bugün için görev yok.",
            Loading = "Yükleniyor…",
            LoadFailed = "Görevler yüklenemedi.",
            NoAccess = "Görev panosuna erişiminiz yok — işletme sahibinden Görevler bölümünü açmasını isteyin.",
            Stale   = "Bağlantı yok — son yüklenen liste gösteriliyor; bağlantı gelene kadar işaretleme kapalı.",
            Offline = "Bağlantı yok — görevler bağlantı gelince yüklenecek.",
            Overdue = "gecikmiş",
            Due     = "son tarih {date}",
            High    = "önemli",
            Doing   = "devam ediyor",
            Blocked = "beklemede",
            NeedsMore = "fotoğraf veya not gerekli — sitede tamamlayın",
            DoneBy  = "{name} tarafından {time} saatinde yapıldı",
            MarkDone = "Yapıldı olarak işaretle",
            Reopen  = "Yeniden aç",
            Rejected = "Değişiklik kaydedilmedi ({code}).",
            OpenSite = "Panoyu sitede aç",
            OpenSiteFailed = "Tarayıcı açılamadı. Adres: {url}",
            Close   = "Kapat",
            Retry   = "Tekrar dene",
        },

        ["uk"] = new()
        {
            Chip    = "Завдання зміни",
            Title   = "Завдання зміни",
            Hint    = "Завдання точки на сьогодні. Позначте завдання, коли його виконано.",
            Empty   = "На сьогодні завдань немає.",
            Loading = "Завантаження…",
            LoadFailed = "Не вдалося завантажити завдання.",
            NoAccess = "Немає доступу до дошки завдань — попросіть власника відкрити вам розділ «Завдання».",
            Stale   = "Немає зв'язку — показано останній завантажений список; позначки вимкнено до повернення зв'язку.",
            Offline = "Немає зв'язку — завдання завантажаться, коли зв'язок повернеться.",
            Overdue = "прострочено",
            Due     = "термін {date}",
            High    = "важливо",
            Doing   = "у роботі",
            Blocked = "призупинено",
            NeedsMore = "потрібне фото або нотатка — завершіть на сайті",
            DoneBy  = "виконав(ла) {name} о {time}",
            MarkDone = "Позначити виконаним",
            Reopen  = "Повернути",
            Rejected = "Зміну не збережено ({code}).",
            OpenSite = "Відкрити дошку на сайті",
            OpenSiteFailed = "Не вдалося відкрити браузер. Адреса: {url}",
            Close   = "Закрити",
            Retry   = "Повторити",
        },
    });

    /// <summary>
    /// Takes the dictionary already filled by the collection initializer and adds the remaining
    /// locales to it in place. It returns that same instance, so the whole build fits inside one
    /// field initializer expression. It runs once, during type initialization. An exception here
    /// would surface as a TypeInitializationException the first time the type is used.
    /// </summary>
    private static Dictionary<string, PosShiftTasksTexts> WithMore(Dictionary<string, PosShiftTasksTexts> d)
    {
        // Runs before AddLocalesKoToZh. A code set in both would keep the AddLocalesKoToZh value.
        AddLocalesArToKk(d);
        // After this call the dictionary holds 44 distinct keys: en and eight locales from the
        // initializer, 18 from AddLocalesArToKk and 17 from AddLocalesKoToZh. No key is set twice,
        // so the overwrite order never replaces an entry.
        AddLocalesKoToZh(d);
        // Returns the argument itself rather than a copy, so ByLocale is the very dictionary the
        // initializer created, with its ordinal comparer.
        return d;
    }

    /// <summary>
    /// Adds 18 entries, ar through kk in alphabetical order, through the indexer, which inserts or
    /// overwrites and does not throw on an existing key. Each entry is a new instance that starts
    /// from the English defaults and then gets its properties from the object initializer.
    /// </summary>
    private static void AddLocalesArToKk(Dictionary<string, PosShiftTasksTexts> d)
    {
        // Arabic-script text, read right to left. The placeholders {date}, {name}, {time}, {code}
        // and {url} stay in ASCII inside it, so Fill finds them just as it does in the English
        // strings. Tags such as "ar-EG" or "ar_SA" reduce to "ar" and reach this entry.
        d["ar"] = new()
        {
            Chip    = "مهام الوردية",
            Title   = "مهام الوردية",
            Hint    = "مهام هذا الموقع لليوم. ضع علامة على المهمة عند إنجازها.",
            Empty   = "لا توجد مهام لليوم.",
            Loading = "جارٍ التحميل…",
            LoadFailed = "تعذّر تحميل المهام.",
            NoAccess = "لا يوجد وصول إلى لوحة المهام — اطلب من المالك فتح قسم المهام لك.",
            Stale   = "لا يوجد اتصال — تُعرض آخر قائمة محمّلة؛ العلامات معطّلة حتى عودة الاتصال.",
            Offline = "لا يوجد اتصال — ستُحمّل المهام عند عودة الاتصال.",
            Overdue = "متأخرة",
            Due     = "الموعد {date}",
            High    = "مهمة",
            Doing   = "قيد التنفيذ",
            Blocked = "معلّقة",
            NeedsMore = "تحتاج صورة أو ملاحظة — أكملها على الموقع",
            DoneBy  = "أنجزها {name} في {time}",
            MarkDone = "تم الإنجاز",
            Reopen  = "إعادة فتح",
            Rejected = "لم يُحفظ التغيير ({code}).",
            OpenSite = "فتح اللوحة على الموقع",
            OpenSiteFailed = "تعذّر فتح المتصفح. العنوان: {url}",
            Close   = "إغلاق",
            Retry   = "إعادة المحاولة",
        };

        // Here DoneBy attaches the suffix "-da" directly to {time}, so the filled value is
        // followed by that suffix with no space. Fill leaves the characters around the token as
        // they are. A tag such as "az-Latn-AZ" reduces to "az" and lands here.
        d["az"] = new()
        {
            Chip    = "Növbə tapşırıqları",
            Title   = "Növbə tapşırıqları",
            Hint    = "Bu məkanın bugünkü tapşırıqları. Tapşırıq bitəndə işarələyin.",
            Empty   = "Bu gün üçün tapşırıq yoxdur.",
            Loading = "Yüklənir…",
            LoadFailed = "Tapşırıqları yükləmək olmadı.",
            NoAccess = "Tapşırıq lövhəsinə giriş yoxdur — sahibdən Tapşırıqlar bölməsini sizin üçün açmasını xahiş edin.",
            Stale   = "Bağlantı yoxdur — son yüklənmiş siyahı göstərilir; bağlantı qayıdana qədər işarələmə söndürülüb.",
            Offline = "Bağlantı yoxdur — tapşırıqlar bağlantı qayıdanda yüklənəcək.",
            Overdue = "gecikib",
            Due     = "müddət {date}",
            High    = "vacib",
            Doing   = "icrada",
            Blocked = "dayandırılıb",
            NeedsMore = "foto və ya qeyd lazımdır — saytda tamamlayın",
            DoneBy  = "{name} {time}-da etdi",
            MarkDone = "Hazırdır",
            Reopen  = "Yenidən aç",
            Rejected = "Dəyişiklik saxlanmadı ({code}).",
            OpenSite = "Lövhəni saytda aç",
            OpenSiteFailed = "Brauzeri açmaq olmadı. Ünvan: {url}",
            Close   = "Bağla",
            Retry   = "Yenidən cəhd et",
        };

        // Chip and Title here have the same text as in the mk entry. The keys differ, so both
        // entries exist side by side and neither replaces the other.
        d["bg"] = new()
        {
            Chip    = "Задачи на смяната",
            Title   = "Задачи на смяната",
            Hint    = "Днешните задачи на обекта. Отметнете задачата, когато е готова.",
            Empty   = "Няма задачи за днес.",
            Loading = "Зареждане…",
            LoadFailed = "Задачите не се заредиха.",
            NoAccess = "Нямате достъп до таблото със задачи — помолете собственика да ви отвори раздел Задачи.",
            Stale   = "Няма връзка — показва се последният зареден списък; отметките са изключени до връщане на връзката.",
            Offline = "Няма връзка — задачите ще се заредят, когато връзката се върне.",
            Overdue = "просрочена",
            Due     = "срок {date}",
            High    = "важна",
            Doing   = "в процес",
            Blocked = "спряна",
            NeedsMore = "нужна е снимка или бележка — завършете на сайта",
            DoneBy  = "изпълнена от {name} в {time}",
            MarkDone = "Готово",
            Reopen  = "Върни",
            Rejected = "Промяната не е запазена ({code}).",
            OpenSite = "Отвори таблото на сайта",
            OpenSiteFailed = "Браузърът не се отвори. Адрес: {url}",
            Close   = "Затвори",
            Retry   = "Опитай отново",
        };

        // Rejected ends with the Bengali danda instead of a period, after the closing parenthesis
        // around {code}. Like the az entry, DoneBy joins a suffix to {time} with a hyphen.
        d["bn"] = new()
        {
            Chip    = "শিফটের কাজ",
            Title   = "শিফটের কাজ",
            Hint    = "এই লোকেশনের আজকের কাজ। কাজ শেষ হলে টিক দিন।",
            Empty   = "আজকের জন্য কোনো কাজ নেই।",
            Loading = "লোড হচ্ছে…",
            LoadFailed = "কাজ লোড করা যায়নি।",
            NoAccess = "কাজের বোর্ডে অ্যাক্সেস নেই — মালিককে কাজ বিভাগটি খুলে দিতে বলুন।",
            Stale   = "সংযোগ নেই — সর্বশেষ লোড করা তালিকা দেখানো হচ্ছে; সংযোগ না ফেরা পর্যন্ত টিক বন্ধ।",
            Offline = "সংযোগ নেই — সংযোগ ফিরলে কাজ লোড হবে।",
            Overdue = "মেয়াদোত্তীর্ণ",
            Due     = "নির্ধারিত {date}",
            High    = "গুরুত্বপূর্ণ",
            Doing   = "চলছে",
            Blocked = "স্থগিত",
            NeedsMore = "ছবি বা নোট দরকার — সাইটে শেষ করুন",
            DoneBy  = "{name} {time}-এ করেছেন",
            MarkDone = "সম্পন্ন",
            Reopen  = "আবার খুলুন",
            Rejected = "পরিবর্তন সংরক্ষিত হয়নি ({code})।",
            OpenSite = "সাইটে বোর্ড খুলুন",
            OpenSiteFailed = "ব্রাউজার খোলা যায়নি। ঠিকানা: {url}",
            Close   = "বন্ধ করুন",
            Retry   = "আবার চেষ্টা করুন",
        };

        // DoneBy starts with a label and a colon before {name}, so Fill(Fill(DoneBy, "name", "N"),
        // "time", "9:05") gives "hotovo: N v 9:05".
        d["cs"] = new()
        {
            Chip    = "Úkoly směny",
            Title   = "Úkoly směny",
            Hint    = "Dnešní úkoly této provozovny. Úkol odškrtněte, až bude hotový.",
            Empty   = "Na dnešek nejsou žádné úkoly.",
            Loading = "Načítání…",
            LoadFailed = "Úkoly se nepodařilo načíst.",
            NoAccess = "Nemáte přístup k nástěnce úkolů — požádejte majitele, ať vám otevře sekci Úkoly.",
            Stale   = "Bez připojení — zobrazen poslední načtený seznam; odškrtávání je vypnuté, dokud se připojení nevrátí.",
            Offline = "Bez připojení — úkoly se načtou, až se připojení vrátí.",
            Overdue = "po termínu",
            Due     = "termín {date}",
            High    = "důležité",
            Doing   = "probíhá",
            Blocked = "pozastaveno",
            NeedsMore = "chybí fotka nebo poznámka — dokončete na webu",
            DoneBy  = "hotovo: {name} v {time}",
            MarkDone = "Hotovo",
            Reopen  = "Vrátit",
            Rejected = "Změna nebyla uložena ({code}).",
            OpenSite = "Otevřít nástěnku na webu",
            OpenSiteFailed = "Prohlížeč se nepodařilo otevřít. Adresa: {url}",
            Close   = "Zavřít",
            Retry   = "Zkusit znovu",
        };

        // DoneBy puts "kl." before {time*}; with name N and time 9:05 it becomes "udført af N kl.
        // 9:05". A tag such as "da-DK" reduces to "da".
        d["da"] = new()
        {
            Chip    = "Vagtopgaver",
            Title   = "Vagtopgaver",
            Hint    = "Dagens opgaver for dette sted. Sæt flueben, når en opgave er udført.",
            Empty   = "Ingen opgaver i dag.",
            Loading = "Indlæser…",
            LoadFailed = "Opgaverne kunne ikke indlæses.",
            NoAccess = "Ingen adgang til opgavetavlen — bed ejeren om at åbne sektionen Opgaver for dig.",
            Stale   = "Ingen forbindelse — viser den senest indlæste liste; flueben er slået fra, til forbindelsen er tilbage.",
            Offline = "Ingen forbindelse — opgaverne indlæses, når forbindelsen er tilbage.",
            Overdue = "forfalden",
            Due     = "frist {date}",
            High    = "vigtig",
            Doing   = "i gang",
            Blocked = "sat på pause",
            NeedsMore = "kræver et foto eller en note — afslut på webstedet",
            DoneBy  = "udført af {name} kl. {time}",
            MarkDone = "Udført",
            Reopen  = "Genåbn",
            Rejected = "Ændringen blev ikke gemt ({code}).",
            OpenSite = "Åbn tavlen på webstedet",
            OpenSiteFailed = "Browseren kunne ikke åbnes. Adresse: {url}",
            Close   = "Luk",
            Retry   = "Prøv igen",
        };

        // Greek text, reached for example by "el-GR". Its Stale text joins its two clauses with a
        // raised dot, which Fill does not touch.
        d["el"] = new()
        {
            Chip    = "Εργασίες βάρδιας",
            Title   = "Εργασίες βάρδιας",
            Hint    = "Οι σημερινές εργασίες του καταστήματος. Σημειώστε μια εργασία όταν ολοκληρωθεί.",
            Empty   = "Δεν υπάρχουν εργασίες για σήμερα.",
            Loading = "Φόρτωση…",
            LoadFailed = "Δεν φορτώθηκαν οι εργασίες.",
            NoAccess = "Δεν έχετε πρόσβαση στον πίνακα εργασιών — ζητήστε από τον ιδιοκτήτη να σας ανοίξει την ενότητα Εργασίες.",
            Stale   = "Χωρίς σύνδεση — εμφανίζεται η τελευταία λίστα· οι σημειώσεις είναι ανενεργές μέχρι να επανέλθει η σύνδεση.",
            Offline = "Χωρίς σύνδεση — οι εργασίες θα φορτωθούν όταν επανέλθει η σύνδεση.",
            Overdue = "εκπρόθεσμη",
            Due     = "προθεσμία {date}",
            High    = "σημαντική",
            Doing   = "σε εξέλιξη",
            Blocked = "σε αναμονή",
            NeedsMore = "χρειάζεται φωτογραφία ή σημείωση — ολοκληρώστε στον ιστότοπο",
            DoneBy  = "έγινε από {name} στις {time}",
            MarkDone = "Ολοκληρώθηκε",
            Reopen  = "Επαναφορά",
            Rejected = "Η αλλαγή δεν αποθηκεύτηκε ({code}).",
            OpenSite = "Άνοιγμα πίνακα στον ιστότοπο",
            OpenSiteFailed = "Δεν άνοιξε ο περιηγητής. Διεύθυνση: {url}",
            Close   = "Κλείσιμο",
            Retry   = "Δοκιμάστε ξανά",
        };

        d["fa"] = new()
        {
            Chip    = "وظایف شیفت",
            Title   = "وظایف شیفت",
            Hint    = "وظایف امروز این شعبه. وقتی وظیفه انجام شد، تیک بزنید.",
            Empty   = "برای امروز وظیفه\u200Cای نیست.",
            Loading = "در حال بارگذاری…",
            LoadFailed = "وظایف بارگذاری نشدند.",
            NoAccess = "به تابلوی وظایف دسترسی ندارید — از مالک بخواهید بخش وظایف را برایتان باز کند.",
            Stale   = "اتصال برقرار نیست — آخرین فهرست بارگذاری\u200Cشده نمایش داده می\u200Cشود؛ تا برقراری اتصال تیک زدن غیرفعال است.",
            Offline = "اتصال برقرار نیست — وظایف پس از برقراری اتصال بارگذاری می\u200Cشوند.",
            Overdue = "گذشته از موعد",
            Due     = "موعد {date}",
            High    = "مهم",
            Doing   = "در حال انجام",
            Blocked = "متوقف",
            NeedsMore = "عکس یا یادداشت لازم است — در سایت تکمیل کنید",
            DoneBy  = "انجام\u200Cشده توسط {name} در {time}",
            MarkDone = "انجام شد",
            Reopen  = "بازگشایی",
            Rejected = "تغییر ذخیره نشد ({code}).",
            OpenSite = "باز کردن تابلو در سایت",
            OpenSiteFailed = "مرورگر باز نشد. نشانی: {url}",
            Close   = "بستن",
            Retry   = "تلاش دوباره",
        };

        // DoneBy puts "klo" before {time}, giving "teki N klo 9:05" for name N and time 9:05.
        d["fi"] = new()
        {
            Chip    = "Vuoron tehtävät",
            Title   = "Vuoron tehtävät",
            Hint    = "Tämän toimipisteen tämän päivän tehtävät. Kuittaa tehtävä, kun se on tehty.",
            Empty   = "Tälle päivälle ei ole tehtäviä.",
            Loading = "Ladataan…",
            LoadFailed = "Tehtävien lataus epäonnistui.",
            NoAccess = "Ei pääsyä tehtävätauluun — pyydä omistajaa avaamaan sinulle Tehtävät-osio.",
            Stale   = "Ei yhteyttä — näytetään viimeksi ladattu lista; kuittaukset ovat pois päältä, kunnes yhteys palaa.",
            Offline = "Ei yhteyttä — tehtävät latautuvat, kun yhteys palaa.",
            Overdue = "myöhässä",
            Due     = "määräaika {date}",
            High    = "tärkeä",
            Doing   = "työn alla",
            Blocked = "keskeytetty",
            NeedsMore = "tarvitsee kuvan tai muistiinpanon — viimeistele sivustolla",
            DoneBy  = "teki {name} klo {time}",
            MarkDone = "Tehty",
            Reopen  = "Avaa uudelleen",
            Rejected = "Muutosta ei tallennettu ({code}).",
            OpenSite = "Avaa taulu sivustolla",
            OpenSiteFailed = "Selaimen avaaminen epäonnistui. Osoite: {url}",
            Close   = "Sulje",
            Retry   = "Yritä uudelleen",
        };

        // Reached both by "he" and, through the mapping in ForLocale, by the legacy code "iw", so
        // "iw-IL" lands here too. DoneBy joins the prefix "ב-" to {time}, so the filled time
        // follows the hyphen directly.
        d["he"] = new()
        {
            Chip    = "משימות משמרת",
            Title   = "משימות משמרת",
            Hint    = "משימות היום של הסניף. סמנו משימה כשהיא בוצעה.",
            Empty   = "אין משימות להיום.",
            Loading = "טוען…",
            LoadFailed = "לא ניתן לטעון את המשימות.",
            NoAccess = "אין גישה ללוח המשימות — בקשו מהבעלים לפתוח לכם את מדור המשימות.",
            Stale   = "אין חיבור — מוצגת הרשימה האחרונה שנטענה; הסימון כבוי עד שהחיבור יחזור.",
            Offline = "אין חיבור — המשימות ייטענו כשהחיבור יחזור.",
            Overdue = "באיחור",
            Due     = "יעד {date}",
            High    = "חשוב",
            Doing   = "בביצוע",
            Blocked = "מושהה",
            NeedsMore = "נדרשת תמונה או הערה — השלימו באתר",
            DoneBy  = "בוצע על ידי {name} ב-{time}",
            MarkDone = "בוצע",
            Reopen  = "פתיחה מחדש",
            Rejected = "השינוי לא נשמר ({code}).",
            OpenSite = "פתיחת הלוח באתר",
            OpenSiteFailed = "לא ניתן לפתוח את הדפדפן. כתובת: {url}",
            Close   = "סגירה",
            Retry   = "נסו שוב",
        };

        // Rejected ends with the Devanagari danda after the {code} in parentheses. DoneBy has
        // {name} first and {time} second, as in English, with the verb at the end.
        d["hi"] = new()
        {
            Chip    = "शिफ्ट के काम",
            Title   = "शिफ्ट के काम",
            Hint    = "इस लोकेशन के आज के काम। काम पूरा होने पर टिक करें।",
            Empty   = "आज के लिए कोई काम नहीं है।",
            Loading = "लोड हो रहा है…",
            LoadFailed = "काम लोड नहीं हो सके।",
            NoAccess = "काम के बोर्ड तक पहुँच नहीं है — मालिक से अपने लिए काम अनुभाग खोलने को कहें।",
            Stale   = "कनेक्शन नहीं है — आख़िरी लोड की गई सूची दिख रही है; कनेक्शन लौटने तक टिक बंद हैं।",
            Offline = "कनेक्शन नहीं है — कनेक्शन लौटने पर काम लोड होंगे।",
            Overdue = "समय-सीमा पार",
            Due     = "समय-सीमा {date}",
            High    = "ज़रूरी",
            Doing   = "जारी",
            Blocked = "रोका गया",
            NeedsMore = "फ़ोटो या नोट चाहिए — साइट पर पूरा करें",
            DoneBy  = "{name} ने {time} पर किया",
            MarkDone = "पूरा हुआ",
            Reopen  = "फिर खोलें",
            Rejected = "बदलाव सहेजा नहीं गया ({code})।",
            OpenSite = "साइट पर बोर्ड खोलें",
            OpenSiteFailed = "ब्राउज़र नहीं खुल सका। पता: {url}",
            Close   = "बंद करें",
            Retry   = "फिर से कोशिश करें",
        };

        // Latin-script entry. DoneBy uses "obavio/la" with a slash, which gives "obavio/la N u
        // 9:05" after both Fill calls.
        d["hr"] = new()
        {
            Chip    = "Zadaci smjene",
            Title   = "Zadaci smjene",
            Hint    = "Današnji zadaci ove lokacije. Označite zadatak kad je obavljen.",
            Empty   = "Za danas nema zadataka.",
            Loading = "Učitavanje…",
            LoadFailed = "Zadaci se nisu učitali.",
            NoAccess = "Nemate pristup ploči zadataka — zamolite vlasnika da vam otvori odjeljak Zadaci.",
            Stale   = "Nema veze — prikazan je zadnji učitani popis; označavanje je isključeno dok se veza ne vrati.",
            Offline = "Nema veze — zadaci će se učitati kad se veza vrati.",
            Overdue = "kasni",
            Due     = "rok {date}",
            High    = "važno",
            Doing   = "u tijeku",
            Blocked = "na čekanju",
            NeedsMore = "potrebna je fotografija ili bilješka — dovršite na webu",
            DoneBy  = "obavio/la {name} u {time}",
            MarkDone = "Obavljeno",
            Reopen  = "Vrati",
            Rejected = "Promjena nije spremljena ({code}).",
            OpenSite = "Otvori ploču na webu",
            OpenSiteFailed = "Preglednik se nije otvorio. Adresa: {url}",
            Close   = "Zatvori",
            Retry   = "Pokušaj ponovno",
        };

        // DoneBy separates {name} and {time} with a comma and no preposition, giving "elvégezte:
        // N, 9:05".
        d["hu"] = new()
        {
            Chip    = "Műszak feladatai",
            Title   = "Műszak feladatai",
            Hint    = "Az egység mai feladatai. Pipálja ki a feladatot, ha elkészült.",
            Empty   = "Mára nincs feladat.",
            Loading = "Betöltés…",
            LoadFailed = "Nem sikerült betölteni a feladatokat.",
            NoAccess = "Nincs hozzáférése a feladattáblához — kérje meg a tulajdonost, hogy nyissa meg Önnek a Feladatok részt.",
            Stale   = "Nincs kapcsolat — a legutóbb betöltött lista látható; a pipálás ki van kapcsolva, amíg vissza nem tér a kapcsolat.",
            Offline = "Nincs kapcsolat — a feladatok betöltődnek, ha visszatér a kapcsolat.",
            Overdue = "lejárt",
            Due     = "határidő {date}",
            High    = "fontos",
            Doing   = "folyamatban",
            Blocked = "szüneteltetve",
            NeedsMore = "fotó vagy megjegyzés kell — fejezze be a weboldalon",
            DoneBy  = "elvégezte: {name}, {time}",
            MarkDone = "Kész",
            Reopen  = "Újranyitás",
            Rejected = "A módosítás nem lett mentve ({code}).",
            OpenSite = "Tábla megnyitása a weboldalon",
            OpenSiteFailed = "Nem sikerült megnyitni a böngészőt. Cím: {url}",
            Close   = "Bezárás",
            Retry   = "Újra",
        };

        // DoneBy joins hyphenated suffixes to both {name} and {time}, so each filled value is
        // followed at once by its suffix. In Due and OpenSiteFailed, an Armenian punctuation mark
        // comes right before the space that precedes the placeholder.
        d["hy"] = new()
        {
            Chip    = "Հերթափոխի առաջադրանքներ",
            Title   = "Հերթափոխի առաջադրանքներ",
            Hint    = "Այս կետի այսօրվա առաջադրանքները։ Նշեք առաջադրանքը, երբ այն կատարված է։",
            Empty   = "Այսօրվա համար առաջադրանքներ չկան։",
            Loading = "Բեռնվում է…",
            LoadFailed = "Չհաջողվեց բեռնել առաջադրանքները։",
            NoAccess = "Առաջադրանքների տախտակին մուտք չունեք — խնդրեք սեփականատիրոջը բացել ձեզ համար Առաջադրանքներ բաժինը։",
            Stale   = "Կապ չկա — ցուցադրվում է վերջին բեռնված ցանկը. նշումներն անջատված են, մինչև կապը վերականգնվի։",
            Offline = "Կապ չկա — առաջադրանքները կբեռնվեն, երբ կապը վերականգնվի։",
            Overdue = "ժամկետանց",
            Due     = "ժամկետ՝ {date}",
            High    = "կարևոր",
            Doing   = "ընթացքում",
            Blocked = "կասեցված",
            NeedsMore = "անհրաժեշտ է լուսանկար կամ նշում — ավարտեք կայքում",
            DoneBy  = "կատարեց {name}-ը {time}-ին",
            MarkDone = "Կատարված է",
            Reopen  = "Վերաբացել",
            Rejected = "Փոփոխությունը չի պահպանվել ({code})։",
            OpenSite = "Բացել տախտակը կայքում",
            OpenSiteFailed = "Չհաջողվեց բացել դիտարկիչը։ Հասցե՝ {url}",
            Close   = "Փակել",
            Retry   = "Կրկնել",
        };

        // Reached by "id" and, through the mapping in ForLocale, by the legacy code "in", so
        // "in-ID" lands here too. DoneBy uses "pukul" before {time}.
        d["id"] = new()
        {
            Chip    = "Tugas shift",
            Title   = "Tugas shift",
            Hint    = "Tugas lokasi ini untuk hari ini. Centang tugas setelah selesai.",
            Empty   = "Tidak ada tugas untuk hari ini.",
            Loading = "Memuat…",
            LoadFailed = "Gagal memuat tugas.",
            NoAccess = "Tidak ada akses ke papan tugas — minta pemilik membuka bagian Tugas untuk Anda.",
            Stale   = "Tidak ada koneksi — menampilkan daftar terakhir yang dimuat; centang nonaktif sampai koneksi kembali.",
            Offline = "Tidak ada koneksi — tugas akan dimuat setelah koneksi kembali.",
            Overdue = "terlambat",
            Due     = "tenggat {date}",
            High    = "penting",
            Doing   = "sedang dikerjakan",
            Blocked = "ditunda",
            NeedsMore = "perlu foto atau catatan — selesaikan di situs",
            DoneBy  = "diselesaikan {name} pukul {time}",
            MarkDone = "Selesai",
            Reopen  = "Buka lagi",
            Rejected = "Perubahan tidak disimpan ({code}).",
            OpenSite = "Buka papan di situs",
            OpenSiteFailed = "Gagal membuka browser. Alamat: {url}",
            Close   = "Tutup",
            Retry   = "Coba lagi",
        };

        // "it-CH" and "it-IT" both reduce to "it" and share this one instance. DoneBy gives "fatto
        // da N alle 9:05".
        d["it"] = new()
        {
            Chip    = "Compiti del turno",
            Title   = "Compiti del turno",
            Hint    = "I compiti di oggi di questo locale. Spunta un compito quando è fatto.",
            Empty   = "Nessun compito per oggi.",
            Loading = "Caricamento…",
            LoadFailed = "Impossibile caricare i compiti.",
            NoAccess = "Nessun accesso alla bacheca dei compiti — chiedi al titolare di aprirti la sezione Compiti.",
            Stale   = "Nessuna connessione — è mostrato l'ultimo elenco caricato; le spunte sono disattivate finché la connessione non torna.",
            Offline = "Nessuna connessione — i compiti si caricheranno quando la connessione torna.",
            Overdue = "in ritardo",
            Due     = "scadenza {date}",
            High    = "importante",
            Doing   = "in corso",
            Blocked = "in sospeso",
            NeedsMore = "serve una foto o una nota — completa sul sito",
            DoneBy  = "fatto da {name} alle {time}",
            MarkDone = "Fatto",
            Reopen  = "Riapri",
            Rejected = "La modifica non è stata salvata ({code}).",
            OpenSite = "Apri la bacheca sul sito",
            OpenSiteFailed = "Impossibile aprire il browser. Indirizzo: {url}",
            Close   = "Chiudi",
            Retry   = "Riprova",
        };

        // Rejected wraps {code} in full-width parentheses, and OpenSiteFailed puts a full-width
        // colon before {url}. The placeholder braces themselves are ASCII, so Fill still matches
        // them. DoneBy has no spaces: "{name}が{time}に完了" becomes "Nが9:05に完了".
        d["ja"] = new()
        {
            Chip    = "シフトのタスク",
            Title   = "シフトのタスク",
            Hint    = "この店舗の今日のタスクです。完了したらチェックしてください。",
            Empty   = "今日のタスクはありません。",
            Loading = "読み込み中…",
            LoadFailed = "タスクを読み込めませんでした。",
            NoAccess = "タスクボードへのアクセス権がありません — オーナーに「タスク」セクションを開放してもらってください。",
            Stale   = "接続がありません — 最後に読み込んだ一覧を表示しています。接続が戻るまでチェックはできません。",
            Offline = "接続がありません — 接続が戻るとタスクを読み込みます。",
            Overdue = "期限切れ",
            Due     = "期限 {date}",
            High    = "重要",
            Doing   = "対応中",
            Blocked = "保留中",
            NeedsMore = "写真またはメモが必要です — サイトで完了してください",
            DoneBy  = "{name}が{time}に完了",
            MarkDone = "完了",
            Reopen  = "再開",
            Rejected = "変更は保存されませんでした（{code}）。",
            OpenSite = "サイトでボードを開く",
            OpenSiteFailed = "ブラウザを開けませんでした。アドレス：{url}",
            Close   = "閉じる",
            Retry   = "再試行",
        };

        // Last entry added by AddLocalesArToKk. DoneBy puts {name} and {time} first, followed by
        // the rest of the sentence: "N 9:05 кезінде орындады".
        d["kk"] = new()
        {
            Chip    = "Ауысым тапсырмалары",
            Title   = "Ауысым тапсырмалары",
            Hint    = "Осы нүктенің бүгінгі тапсырмалары. Тапсырма орындалғанда белгілеңіз.",
            Empty   = "Бүгінге тапсырма жоқ.",
            Loading = "Жүктелуде…",
            LoadFailed = "Тапсырмаларды жүктеу мүмкін болмады.",
            NoAccess = "Тапсырмалар тақтасына қолжетімділік жоқ — иесінен Тапсырмалар бөлімін ашып беруін сұраңыз.",
            Stale   = "Байланыс жоқ — соңғы жүктелген тізім көрсетілген; байланыс қалпына келгенше белгілеу өшірулі.",
            Offline = "Байланыс жоқ — тапсырмалар байланыс қалпына келгенде жүктеледі.",
            Overdue = "мерзімі өткен",
            Due     = "мерзімі {date}",
            High    = "маңызды",
            Doing   = "орындалуда",
            Blocked = "тоқтатылған",
            NeedsMore = "фото немесе жазба керек — сайтта аяқтаңыз",
            DoneBy  = "{name} {time} кезінде орындады",
            MarkDone = "Орындалды",
            Reopen  = "Қайтару",
            Rejected = "Өзгеріс сақталмады ({code}).",
            OpenSite = "Тақтаны сайтта ашу",
            OpenSiteFailed = "Браузерді ашу мүмкін болмады. Мекенжай: {url}",
            Close   = "Жабу",
            Retry   = "Қайталау",
        };
    }

    /// <summary>
    /// Adds the locales from "ko" to "zh". It runs after AddLocalesArToKk, so any code also set there is
    /// replaced by the entry here.
    /// </summary>
    private static void AddLocalesKoToZh(Dictionary<string, PosShiftTasksTexts> d)
    {
        // Rejected has no space before the opening parenthesis around {code}, so Fill(Rejected,
        // "code", "409") ends in "않았습니다(409).". DoneBy puts a space and a word right after {name}.
        d["ko"] = new()
        {
            Chip    = "근무 업무",
            Title   = "근무 업무",
            Hint    = "이 매장의 오늘 업무입니다. 완료하면 체크하세요.",
            Empty   = "오늘 업무가 없습니다.",
            Loading = "불러오는 중…",
            LoadFailed = "업무를 불러오지 못했습니다.",
            NoAccess = "업무 보드에 접근할 수 없습니다 — 소유자에게 업무 섹션을 열어 달라고 요청하세요.",
            Stale   = "연결 없음 — 마지막으로 불러온 목록을 표시합니다. 연결이 돌아올 때까지 체크할 수 없습니다.",
            Offline = "연결 없음 — 연결이 돌아오면 업무를 불러옵니다.",
            Overdue = "기한 지남",
            Due     = "기한 {date}",
            High    = "중요",
            Doing   = "진행 중",
            Blocked = "보류",
            NeedsMore = "사진이나 메모가 필요합니다 — 사이트에서 완료하세요",
            DoneBy  = "{name} 님이 {time}에 완료",
            MarkDone = "완료",
            Reopen  = "다시 열기",
            Rejected = "변경 사항이 저장되지 않았습니다({code}).",
            OpenSite = "사이트에서 보드 열기",
            OpenSiteFailed = "브라우저를 열 수 없습니다. 주소: {url}",
            Close   = "닫기",
            Retry   = "다시 시도",
        };

        // DoneBy places {time} directly after {name}, separated only by a space: "atliko N 9:05".
        d["lt"] = new()
        {
            Chip    = "Pamainos užduotys",
            Title   = "Pamainos užduotys",
            Hint    = "Šios vietos šiandienos užduotys. Pažymėkite užduotį, kai ji atlikta.",
            Empty   = "Šiandien užduočių nėra.",
            Loading = "Įkeliama…",
            LoadFailed = "Nepavyko įkelti užduočių.",
            NoAccess = "Nėra prieigos prie užduočių lentos — paprašykite savininko atidaryti jums skyrių Užduotys.",
            Stale   = "Nėra ryšio — rodomas paskutinis įkeltas sąrašas; žymėjimas išjungtas, kol ryšys grįš.",
            Offline = "Nėra ryšio — užduotys įsikels, kai ryšys grįš.",
            Overdue = "vėluoja",
            Due     = "terminas {date}",
            High    = "svarbu",
            Doing   = "vykdoma",
            Blocked = "sustabdyta",
            NeedsMore = "reikia nuotraukos ar pastabos — užbaikite svetainėje",
            DoneBy  = "atliko {name} {time}",
            MarkDone = "Atlikta",
            Reopen  = "Grąžinti",
            Rejected = "Pakeitimas neišsaugotas ({code}).",
            OpenSite = "Atidaryti lentą svetainėje",
            OpenSiteFailed = "Nepavyko atidaryti naršyklės. Adresas: {url}",
            Close   = "Uždaryti",
            Retry   = "Bandyti dar kartą",
        };

        // Chip and Title match the text of the bg entry, but lookup by key keeps the two entries
        // apart. DoneBy uses "завршил/а" with a slash.
        d["mk"] = new()
        {
            Chip    = "Задачи на смената",
            Title   = "Задачи на смената",
            Hint    = "Денешните задачи на локацијата. Означете ја задачата кога е завршена.",
            Empty   = "Нема задачи за денес.",
            Loading = "Се вчитува…",
            LoadFailed = "Задачите не се вчитаа.",
            NoAccess = "Немате пристап до таблата со задачи — замолете го сопственикот да ви го отвори делот Задачи.",
            Stale   = "Нема врска — прикажан е последниот вчитан список; означувањето е исклучено додека врската не се врати.",
            Offline = "Нема врска — задачите ќе се вчитаат кога врската ќе се врати.",
            Overdue = "задоцнета",
            Due     = "рок {date}",
            High    = "важна",
            Doing   = "во тек",
            Blocked = "запрена",
            NeedsMore = "потребна е фотографија или белешка — завршете на сајтот",
            DoneBy  = "завршил/а {name} во {time}",
            MarkDone = "Завршено",
            Reopen  = "Врати",
            Rejected = "Промената не е зачувана ({code}).",
            OpenSite = "Отвори ја таблата на сајтот",
            OpenSiteFailed = "Прелистувачот не се отвори. Адреса: {url}",
            Close   = "Затвори",
            Retry   = "Обиди се повторно",
        };

        // Due has two words before {date}: "tarikh akhir {date}". MarkDone and Close have the same
        // text as in the id entry, but the two entries are separate objects.
        d["ms"] = new()
        {
            Chip    = "Tugasan syif",
            Title   = "Tugasan syif",
            Hint    = "Tugasan hari ini untuk lokasi ini. Tandakan tugasan apabila selesai.",
            Empty   = "Tiada tugasan untuk hari ini.",
            Loading = "Memuatkan…",
            LoadFailed = "Tidak dapat memuatkan tugasan.",
            NoAccess = "Tiada akses ke papan tugasan — minta pemilik membuka bahagian Tugasan untuk anda.",
            Stale   = "Tiada sambungan — senarai terakhir dimuatkan dipaparkan; tanda dimatikan sehingga sambungan pulih.",
            Offline = "Tiada sambungan — tugasan akan dimuatkan apabila sambungan pulih.",
            Overdue = "lewat",
            Due     = "tarikh akhir {date}",
            High    = "penting",
            Doing   = "sedang dibuat",
            Blocked = "ditangguhkan",
            NeedsMore = "perlu foto atau nota — selesaikan di laman web",
            DoneBy  = "diselesaikan oleh {name} pada {time}",
            MarkDone = "Selesai",
            Reopen  = "Buka semula",
            Rejected = "Perubahan tidak disimpan ({code}).",
            OpenSite = "Buka papan di laman web",
            OpenSiteFailed = "Tidak dapat membuka pelayar. Alamat: {url}",
            Close   = "Tutup",
            Retry   = "Cuba lagi",
        };

        // DoneBy joins the prefix "fil-" to {time}, so the time follows the hyphen. Several texts
        // contain ASCII apostrophes, which need no escaping inside a regular C# string literal.
        d["mt"] = new()
        {
            Chip    = "Kompiti tax-xift",
            Title   = "Kompiti tax-xift",
            Hint    = "Il-kompiti tal-lum ta' dan il-post. Immarka kompitu meta jitlesta.",
            Empty   = "M'hemmx kompiti għal-lum.",
            Loading = "Qed jitgħabba…",
            LoadFailed = "Il-kompiti ma tgħabbewx.",
            NoAccess = "M'għandekx aċċess għall-bord tal-kompiti — itlob lis-sid jiftaħlek it-taqsima tal-Kompiti.",
            Stale   = "M'hemmx konnessjoni — qed tintwera l-aħħar lista mgħobbija; il-marki mitfija sakemm terġa' lura l-konnessjoni.",
            Offline = "M'hemmx konnessjoni — il-kompiti jitgħabbew meta terġa' lura l-konnessjoni.",
            Overdue = "tard",
            Due     = "skadenza {date}",
            High    = "importanti",
            Doing   = "għaddej",
            Blocked = "sospiż",
            NeedsMore = "jeħtieġ ritratt jew nota — lestih fis-sit",
            DoneBy  = "lestieh {name} fil-{time}",
            MarkDone = "Lest",
            Reopen  = "Erġa' iftaħ",
            Rejected = "Il-bidla ma ġietx issejvjata ({code}).",
            OpenSite = "Iftaħ il-bord fis-sit",
            OpenSiteFailed = "Il-browser ma setax jinfetaħ. Indirizz: {url}",
            Close   = "Agħlaq",
            Retry   = "Erġa' pprova",
        };

        // DoneBy gives "gedaan door N om 9:05", and Due uses the word "deadline" before {date}. A
        // tag such as "nl-BE" reduces to "nl" and shares this entry.
        d["nl"] = new()
        {
            Chip    = "Dienstopdrachten",
            Title   = "Dienstopdrachten",
            Hint    = "De taken van vandaag voor deze vestiging. Vink een taak af als die klaar is.",
            Empty   = "Geen taken voor vandaag.",
            Loading = "Laden…",
            LoadFailed = "De taken konden niet worden geladen.",
            NoAccess = "Geen toegang tot het takenbord — vraag de eigenaar om het onderdeel Taken voor u te openen.",
            Stale   = "Geen verbinding — de laatst geladen lijst wordt getoond; afvinken staat uit tot de verbinding terug is.",
            Offline = "Geen verbinding — de taken worden geladen zodra de verbinding terug is.",
            Overdue = "te laat",
            Due     = "deadline {date}",
            High    = "belangrijk",
            Doing   = "bezig",
            Blocked = "gepauzeerd",
            NeedsMore = "foto of notitie nodig — rond af op de website",
            DoneBy  = "gedaan door {name} om {time}",
            MarkDone = "Klaar",
            Reopen  = "Heropenen",
            Rejected = "De wijziging is niet opgeslagen ({code}).",
            OpenSite = "Bord openen op de website",
            OpenSiteFailed = "De browser kon niet worden geopend. Adres: {url}",
            Close   = "Sluiten",
            Retry   = "Opnieuw proberen",
        };

        // Keyed "no". ForLocale maps "nb" here, so "nb-NO" resolves to this entry, while "nn" has
        // neither a mapping nor a key and gets English.
        d["no"] = new()
        {
            Chip    = "Vaktoppgaver",
            Title   = "Vaktoppgaver",
            Hint    = "Dagens oppgaver for dette stedet. Kryss av en oppgave når den er gjort.",
            Empty   = "Ingen oppgaver i dag.",
            Loading = "Laster…",
            LoadFailed = "Kunne ikke laste oppgavene.",
            NoAccess = "Ingen tilgang til oppgavetavlen — be eieren åpne seksjonen Oppgaver for deg.",
            Stale   = "Ingen tilkobling — viser sist lastede liste; avkrysning er av til tilkoblingen er tilbake.",
            Offline = "Ingen tilkobling — oppgavene lastes når tilkoblingen er tilbake.",
            Overdue = "forfalt",
            Due     = "frist {date}",
            High    = "viktig",
            Doing   = "pågår",
            Blocked = "satt på vent",
            NeedsMore = "trenger bilde eller notat — fullfør på nettstedet",
            DoneBy  = "gjort av {name} kl. {time}",
            MarkDone = "Ferdig",
            Reopen  = "Åpne igjen",
            Rejected = "Endringen ble ikke lagret ({code}).",
            OpenSite = "Åpne tavlen på nettstedet",
            OpenSiteFailed = "Kunne ikke åpne nettleseren. Adresse: {url}",
            Close   = "Lukk",
            Retry   = "Prøv igjen",
        };

        // DoneBy uses "wykonał(a)" with parentheses inside the sentence. Fill replaces only the
        // brace tokens, so these parentheses are kept as written.
        d["pl"] = new()
        {
            Chip    = "Zadania zmiany",
            Title   = "Zadania zmiany",
            Hint    = "Dzisiejsze zadania tego lokalu. Zaznacz zadanie, gdy jest wykonane.",
            Empty   = "Brak zadań na dziś.",
            Loading = "Ładowanie…",
            LoadFailed = "Nie udało się wczytać zadań.",
            NoAccess = "Brak dostępu do tablicy zadań — poproś właściciela o udostępnienie sekcji Zadania.",
            Stale   = "Brak połączenia — widać ostatnio wczytaną listę; zaznaczanie jest wyłączone do powrotu połączenia.",
            Offline = "Brak połączenia — zadania wczytają się, gdy połączenie wróci.",
            Overdue = "po terminie",
            Due     = "termin {date}",
            High    = "ważne",
            Doing   = "w toku",
            Blocked = "wstrzymane",
            NeedsMore = "potrzebne zdjęcie lub notatka — dokończ na stronie",
            DoneBy  = "wykonał(a) {name} o {time}",
            MarkDone = "Zrobione",
            Reopen  = "Przywróć",
            Rejected = "Zmiana nie została zapisana ({code}).",
            OpenSite = "Otwórz tablicę na stronie",
            OpenSiteFailed = "Nie udało się otworzyć przeglądarki. Adres: {url}",
            Close   = "Zamknij",
            Retry   = "Spróbuj ponownie",
        };

        // DoneBy gives "făcută de N la 9:05". A tag such as "ro-MD" reduces to "ro" and shares
        // this instance.
        d["ro"] = new()
        {
            Chip    = "Sarcinile turei",
            Title   = "Sarcinile turei",
            Hint    = "Sarcinile de azi ale locației. Bifați o sarcină când este gata.",
            Empty   = "Nu există sarcini pentru azi.",
            Loading = "Se încarcă…",
            LoadFailed = "Sarcinile nu s-au putut încărca.",
            NoAccess = "Nu aveți acces la panoul de sarcini — cereți proprietarului să vă deschidă secțiunea Sarcini.",
            Stale   = "Fără conexiune — se afișează ultima listă încărcată; bifarea este oprită până revine conexiunea.",
            Offline = "Fără conexiune — sarcinile se vor încărca la revenirea conexiunii.",
            Overdue = "întârziată",
            Due     = "termen {date}",
            High    = "importantă",
            Doing   = "în lucru",
            Blocked = "suspendată",
            NeedsMore = "necesită o fotografie sau o notă — finalizați pe site",
            DoneBy  = "făcută de {name} la {time}",
            MarkDone = "Gata",
            Reopen  = "Redeschide",
            Rejected = "Modificarea nu a fost salvată ({code}).",
            OpenSite = "Deschide panoul pe site",
            OpenSiteFailed = "Browserul nu s-a putut deschide. Adresă: {url}",
            Close   = "Închide",
            Retry   = "Reîncearcă",
        };

        // DoneBy gives "e kreu N në 9:05". NoAccess contains an ASCII apostrophe inside the
        // literal, which needs no escaping.
        d["sq"] = new()
        {
            Chip    = "Detyrat e turnit",
            Title   = "Detyrat e turnit",
            Hint    = "Detyrat e sotme të këtij vendi. Shënoni detyrën kur të jetë kryer.",
            Empty   = "Nuk ka detyra për sot.",
            Loading = "Duke u ngarkuar…",
            LoadFailed = "Detyrat nuk u ngarkuan.",
            NoAccess = "Nuk keni qasje në tabelën e detyrave — kërkojini pronarit t'ju hapë seksionin Detyrat.",
            Stale   = "Nuk ka lidhje — shfaqet lista e fundit e ngarkuar; shënimi është i fikur derisa të kthehet lidhja.",
            Offline = "Nuk ka lidhje — detyrat do të ngarkohen kur të kthehet lidhja.",
            Overdue = "me vonesë",
            Due     = "afati {date}",
            High    = "e rëndësishme",
            Doing   = "në punë",
            Blocked = "e pezulluar",
            NeedsMore = "duhet foto ose shënim — përfundojeni në sajt",
            DoneBy  = "e kreu {name} në {time}",
            MarkDone = "U krye",
            Reopen  = "Rihap",
            Rejected = "Ndryshimi nuk u ruajt ({code}).",
            OpenSite = "Hap tabelën në sajt",
            OpenSiteFailed = "Shfletuesi nuk u hap. Adresa: {url}",
            Close   = "Mbyll",
            Retry   = "Provo përsëri",
        };

        // Cyrillic entry. ForLocale drops the script subtag along with the rest of the tag, so
        // "sr-Latn-RS" also reduces to "sr" and gets this Cyrillic text.
        d["sr"] = new()
        {
            Chip    = "Задаци смене",
            Title   = "Задаци смене",
            Hint    = "Данашњи задаци овог објекта. Означите задатак када је урађен.",
            Empty   = "За данас нема задатака.",
            Loading = "Учитавање…",
            LoadFailed = "Задаци нису учитани.",
            NoAccess = "Немате приступ табли задатака — замолите власника да вам отвори одељак Задаци.",
            Stale   = "Нема везе — приказана је последња учитана листа; означавање је искључено док се веза не врати.",
            Offline = "Нема везе — задаци ће се учитати када се веза врати.",
            Overdue = "касни",
            Due     = "рок {date}",
            High    = "важно",
            Doing   = "у току",
            Blocked = "на чекању",
            NeedsMore = "потребна је фотографија или белешка — завршите на сајту",
            DoneBy  = "урадио/ла {name} у {time}",
            MarkDone = "Урађено",
            Reopen  = "Врати",
            Rejected = "Измена није сачувана ({code}).",
            OpenSite = "Отвори таблу на сајту",
            OpenSiteFailed = "Прегледач није отворен. Адреса: {url}",
            Close   = "Затвори",
            Retry   = "Покушај поново",
        };

        // Due puts a verb before {date}: "förfaller {date}". DoneBy puts "kl." before {time}.
        d["sv"] = new()
        {
            Chip    = "Passets uppgifter",
            Title   = "Passets uppgifter",
            Hint    = "Dagens uppgifter för den här platsen. Bocka av en uppgift när den är klar.",
            Empty   = "Inga uppgifter i dag.",
            Loading = "Läser in…",
            LoadFailed = "Det gick inte att läsa in uppgifterna.",
            NoAccess = "Ingen åtkomst till uppgiftstavlan — be ägaren att öppna avsnittet Uppgifter för dig.",
            Stale   = "Ingen anslutning — den senast inlästa listan visas; avbockning är av tills anslutningen är tillbaka.",
            Offline = "Ingen anslutning — uppgifterna läses in när anslutningen är tillbaka.",
            Overdue = "försenad",
            Due     = "förfaller {date}",
            High    = "viktig",
            Doing   = "pågår",
            Blocked = "pausad",
            NeedsMore = "behöver ett foto eller en anteckning — slutför på webbplatsen",
            DoneBy  = "gjord av {name} kl. {time}",
            MarkDone = "Klar",
            Reopen  = "Öppna igen",
            Rejected = "Ändringen sparades inte ({code}).",
            OpenSite = "Öppna tavlan på webbplatsen",
            OpenSiteFailed = "Det gick inte att öppna webbläsaren. Adress: {url}",
            Close   = "Stäng",
            Retry   = "Försök igen",
        };

        // Sentences here are separated by spaces rather than periods. Rejected ends with the
        // closing parenthesis around {code}, so Fill(Rejected, "code", "409") ends in "(409)" with
        // nothing after it.
        d["th"] = new()
        {
            Chip    = "งานประจำกะ",
            Title   = "งานประจำกะ",
            Hint    = "งานวันนี้ของสาขานี้ ทำเครื่องหมายเมื่องานเสร็จ",
            Empty   = "วันนี้ไม่มีงาน",
            Loading = "กำลังโหลด…",
            LoadFailed = "โหลดงานไม่ได้",
            NoAccess = "ไม่มีสิทธิ์เข้าถึงบอร์ดงาน — ขอให้เจ้าของเปิดส่วนงานให้คุณ",
            Stale   = "ไม่มีการเชื่อมต่อ — แสดงรายการที่โหลดล่าสุด ทำเครื่องหมายไม่ได้จนกว่าการเชื่อมต่อจะกลับมา",
            Offline = "ไม่มีการเชื่อมต่อ — งานจะโหลดเมื่อการเชื่อมต่อกลับมา",
            Overdue = "เลยกำหนด",
            Due     = "กำหนด {date}",
            High    = "สำคัญ",
            Doing   = "กำลังทำ",
            Blocked = "พักไว้",
            NeedsMore = "ต้องมีรูปหรือบันทึก — ทำให้เสร็จบนเว็บไซต์",
            DoneBy  = "{name} ทำเสร็จเมื่อ {time}",
            MarkDone = "เสร็จแล้ว",
            Reopen  = "เปิดใหม่",
            Rejected = "ไม่ได้บันทึกการเปลี่ยนแปลง ({code})",
            OpenSite = "เปิดบอร์ดบนเว็บไซต์",
            OpenSiteFailed = "เปิดเบราว์เซอร์ไม่ได้ ที่อยู่: {url}",
            Close   = "ปิด",
            Retry   = "ลองอีกครั้ง",
        };

        // Urdu text, written right to left. Rejected ends with an Urdu full stop after {code}.
        // DoneBy puts {name} and {time} before the verb, each followed by a postposition.
        d["ur"] = new()
        {
            Chip    = "شفٹ کے کام",
            Title   = "شفٹ کے کام",
            Hint    = "اس لوکیشن کے آج کے کام۔ کام مکمل ہونے پر نشان لگائیں۔",
            Empty   = "آج کے لیے کوئی کام نہیں۔",
            Loading = "لوڈ ہو رہا ہے…",
            LoadFailed = "کام لوڈ نہیں ہو سکے۔",
            NoAccess = "کاموں کے بورڈ تک رسائی نہیں — مالک سے کہیں کہ آپ کے لیے کاموں کا حصہ کھول دے۔",
            Stale   = "کنکشن نہیں — آخری لوڈ کی گئی فہرست دکھائی جا رہی ہے؛ کنکشن بحال ہونے تک نشان بند ہیں۔",
            Offline = "کنکشن نہیں — کنکشن بحال ہونے پر کام لوڈ ہوں گے۔",
            Overdue = "تاخیر شدہ",
            Due     = "آخری تاریخ {date}",
            High    = "اہم",
            Doing   = "جاری",
            Blocked = "روکا گیا",
            NeedsMore = "تصویر یا نوٹ درکار ہے — سائٹ پر مکمل کریں",
            DoneBy  = "{name} نے {time} پر کیا",
            MarkDone = "مکمل",
            Reopen  = "دوبارہ کھولیں",
            Rejected = "تبدیلی محفوظ نہیں ہوئی ({code})۔",
            OpenSite = "سائٹ پر بورڈ کھولیں",
            OpenSiteFailed = "براؤزر نہیں کھل سکا۔ پتہ: {url}",
            Close   = "بند کریں",
            Retry   = "دوبارہ کوشش کریں",
        };

        // Latin-script text with ASCII apostrophes. "uz-Cyrl" also reduces to "uz" and gets this
        // Latin text. DoneBy separates "da" from {time} with a space, unlike the hyphenated suffix
        // in the az entry.
        d["uz"] = new()
        {
            Chip    = "Smena vazifalari",
            Title   = "Smena vazifalari",
            Hint    = "Ushbu nuqtaning bugungi vazifalari. Vazifa bajarilganda belgilang.",
            Empty   = "Bugun uchun vazifa yo'q.",
            Loading = "Yuklanmoqda…",
            LoadFailed = "Vazifalarni yuklab bo'lmadi.",
            NoAccess = "Vazifalar taxtasiga kirish yo'q — egasidan siz uchun Vazifalar bo'limini ochishini so'rang.",
            Stale   = "Aloqa yo'q — oxirgi yuklangan ro'yxat ko'rsatilmoqda; aloqa tiklanguncha belgilash o'chirilgan.",
            Offline = "Aloqa yo'q — vazifalar aloqa tiklanganda yuklanadi.",
            Overdue = "muddati o'tgan",
            Due     = "muddat {date}",
            High    = "muhim",
            Doing   = "bajarilmoqda",
            Blocked = "to'xtatilgan",
            NeedsMore = "foto yoki izoh kerak — saytda yakunlang",
            DoneBy  = "{name} {time} da bajardi",
            MarkDone = "Bajarildi",
            Reopen  = "Qaytarish",
            Rejected = "O'zgarish saqlanmadi ({code}).",
            OpenSite = "Taxtani saytda ochish",
            OpenSiteFailed = "Brauzerni ochib bo'lmadi. Manzil: {url}",
            Close   = "Yopish",
            Retry   = "Qayta urinish",
        };

        // DoneBy puts {name} first: "N hoàn thành lúc 9:05".
        d["vi"] = new()
        {
            Chip    = "Việc trong ca",
            Title   = "Việc trong ca",
            Hint    = "Việc hôm nay của địa điểm này. Đánh dấu khi đã làm xong.",
            Empty   = "Hôm nay không có việc.",
            Loading = "Đang tải…",
            LoadFailed = "Không tải được danh sách việc.",
            NoAccess = "Không có quyền truy cập bảng công việc — hãy nhờ chủ cửa hàng mở mục Công việc cho bạn.",
            Stale   = "Không có kết nối — đang hiện danh sách tải gần nhất; tạm tắt đánh dấu cho đến khi có kết nối.",
            Offline = "Không có kết nối — danh sách việc sẽ tải khi có kết nối.",
            Overdue = "quá hạn",
            Due     = "hạn {date}",
            High    = "quan trọng",
            Doing   = "đang làm",
            Blocked = "tạm dừng",
            NeedsMore = "cần ảnh hoặc ghi chú — hoàn tất trên trang web",
            DoneBy  = "{name} hoàn thành lúc {time}",
            MarkDone = "Đã xong",
            Reopen  = "Mở lại",
            Rejected = "Thay đổi chưa được lưu ({code}).",
            OpenSite = "Mở bảng trên trang web",
            OpenSiteFailed = "Không mở được trình duyệt. Địa chỉ: {url}",
            Close   = "Đóng",
            Retry   = "Thử lại",
        };

        // Last entry added, and also the last key in alphabetical order. Both "zh-CN" and "zh-TW"
        // reduce to "zh", so both tags get these texts. As in the ja entry, Rejected and
        // OpenSiteFailed use full-width punctuation around the ASCII placeholders.
        d["zh"] = new()
        {
            Chip    = "班次任务",
            Title   = "班次任务",
            Hint    = "本门店今天的任务。完成后请勾选。",
            Empty   = "今天没有任务。",
            Loading = "加载中…",
            LoadFailed = "无法加载任务。",
            NoAccess = "无权访问任务看板 — 请让店主为您开放“任务”栏目。",
            Stale   = "无网络 — 显示的是最近加载的列表；网络恢复前无法勾选。",
            Offline = "无网络 — 网络恢复后将加载任务。",
            Overdue = "已逾期",
            Due     = "截止 {date}",
            High    = "重要",
            Doing   = "进行中",
            Blocked = "已暂停",
            NeedsMore = "需要照片或备注 — 请在网站上完成",
            DoneBy  = "{name} 于 {time} 完成",
            MarkDone = "完成",
            Reopen  = "重新打开",
            Rejected = "更改未保存（{code}）。",
            OpenSite = "在网站上打开看板",
            OpenSiteFailed = "无法打开浏览器。地址：{url}",
            Close   = "关闭",
            Retry   = "重试",
        };
    }
}
