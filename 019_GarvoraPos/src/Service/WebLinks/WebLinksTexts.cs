/*
 * Supplies the user-facing text for the links screen and its editor as one immutable record per
 * language. Each property starts with an English default, and each language set only overrides the
 * properties it names in its object initializer. Unset properties therefore keep their English
 * text. For example, the "ab" set overrides only four strings, while "da", "de", "mt", "nl" and
 * "pt" keep the English Cmd and Title. ForLocale reduces a caller's locale tag to a lowercase base
 * language and looks it up in a static table built once when the type is initialised. Fill then
 * puts a value into the {domain}, {n} or {url} placeholder of the three template strings,
 * replacing every occurrence ordinally and leaving the text unchanged when the token is absent.
 */
namespace Garvora.Pos.Service.WebLinks;

/// <summary>
/// Every visible string of the Links webview, localised into the bundled languages.
/// English is the complete fallback: any string missing in a language falls back to English.
/// </summary>
public sealed record WebLinksTexts
{
    /// <summary>Command name template's localised counterpart ("Links").</summary>
    public string Cmd { get; init; } = "Links";

    /// <summary>Command hint template's localised counterpart.</summary>
    public string CmdHint { get; init; } = "Pages for staff: opening checklist, supplier menu";

    /// <summary>Page title.</summary>
    public string Title { get; init; } = "Links";

    /// <summary>Shown while the location and link data are loading.</summary>
    public string Loading { get; init; } = "Loading links…";

    /// <summary>Empty state: no links configured and not editing.</summary>
    public string Empty { get; init; } = "No links yet.";

    /// <summary>Hint under the empty state (admin sees an edit button).</summary>
    public string EmptyEditHint { get; init; } = "Add a page and the domains it may come from.";

    /// <summary>Edit-mode button label on the read view.</summary>
    public string Configure { get; init; } = "Set up links";

    /// <summary>Back-to-links button in edit mode.</summary>
    public string Back { get; init; } = "All links";

    /// <summary>Button that opens the page in the external browser.</summary>
    public string OpenExternal { get; init; } = "Open in browser";

    /// <summary>Shown when an address is not on the location's allowed list.</summary>
    public string Blocked { get; init; } = "This address is not on the location’s allowed list — it will not open.";

    /// <summary>Edit view title (branch-link administration).</summary>
    public string EditTitle { get; init; } = "Links of the location";

    /// <summary>Domain-list field label.</summary>
    public string DomainsLabel { get; init; } = "Allowed domains";

    /// <summary>Domain-list field hint: one per line + the matching rule + https only.</summary>
    public string DomainsHint { get; init; } = "One per line, e.g. docs.example.com. A domain allows its subdomains too. Only https pages open.";

    /// <summary>Section label for the "buttons" table.</summary>
    public string LinksLabel { get; init; } = "Buttons";

    /// <summary>Per-row button label field.</summary>
    public string LinkLabel { get; init; } = "Button label";

    /// <summary>Per-row URL field.</summary>
    public string LinkUrl { get; init; } = "Page address (https://…)";

    /// <summary>Add-button row action.</summary>
    public string AddLink { get; init; } = "Add link";

    /// <summary>Remove-button row action.</summary>
    public string RemoveLink { get; init; } = "Remove";

    /// <summary>Save button.</summary>
    public string Save { get; init; } = "Save";

    /// <summary>Saving status.</summary>
    public string Saving { get; init; } = "Saving…";

    /// <summary>Saved status.</summary>
    public string Saved { get; init; } = "Links saved";

    /// <summary>Save failure.</summary>
    public string SaveFailed { get; init; } = "Could not save the links";

    /// <summary>Cancel button (back without saving).</summary>
    public string Cancel { get; init; } = "Cancel";

    /// <summary>Validation: not a URL at all.</summary>
    public string ErrInvalid { get; init; } = "Not a web address";

    /// <summary>Validation: not https.</summary>
    public string ErrNotHttps { get; init; } = "Only https:// addresses";

    /// <summary>Validation: user-info in the URL.</summary>
    public string ErrCredentials { get; init; } = "No login or password in the address";

    /// <summary>Validation: target host not in the allowed domains.</summary>
    public string ErrDomain { get; init; } = "Domain is not on the allowed list";

    /// <summary>Validation: empty label.</summary>
    public string ErrLabel { get; init; } = "Enter a label";

    /// <summary>Validation: bad domain entry; {domain} = the entry.</summary>
    public string ErrDomainBad { get; init; } = "Not a domain: {domain}";

    /// <summary>Per-list cap notice; {n} = max rows.</summary>
    public string LimitLinks { get; init; } = "Up to {n} links";

    /// <summary>Status after the external browser was asked to open.</summary>
    public string Opened { get; init; } = "Opened in the browser";

    /// <summary>Status when the external browser could not even be launched; {url} = the link.</summary>
    public string OpenFailed { get; init; } = "Could not open the browser. Address: {url}";

    /// <summary>No-connection notice: the last saved links are shown.</summary>
    public string Offline { get; init; } = "No connection — the last saved links are shown; the page may not load.";

    /// <summary>Load failure in a still-online shell.</summary>
    public string ReadFailed { get; init; } = "Could not load the links. Check the connection.";

    /// <summary>Picks the texts for a locale by tag ("pt-BR", "nb" …) by its base language,
    /// mapping the spellings nb→no, iw→he and in→id.</summary>
    /// <param name="locale">Locale tag, may be null.</param>
    /// <returns>The matching language set, English when nothing matches.</returns>
    public static WebLinksTexts ForLocale(string locale)
    {
        // A null locale becomes an empty string before Trim, so the method never throws on null.
        // Split always yields at least one element, so taking [0] is valid even for "", which then
        // matches no key and falls back to English. ToLowerInvariant avoids culture-dependent
        // casing, such as the Turkish dotless i. Without it, "IT" lowercased under a Turkish
        // culture would not equal the ordinal key "it". Worked examples: " pt-BR " gives "pt-br",
        // then "pt"; "EN_us" gives "en"; "zh-Hant-TW" gives "zh". Every region or script variant
        // of a language shares that language's single set.
        var tag = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Older or alternative ISO 639 codes are rewritten to the keys the table uses. "nb"
        // (Norwegian Bokmål) maps to the "no" set, and the legacy "iw" and "in" map to "he" and
        // "id". Only these three are rewritten, so a tag such as "nn" finds no entry and gets
        // English. The mapping runs after the region suffix is removed, so "nb-NO" becomes "nb"
        // and then "no", and "iw-IL" becomes "iw" and then "he".
        tag = tag switch { "nb" => "no", "iw" => "he", "in" => "id", _ => tag };
        // Returns the shared static instance, not a copy, and the same object comes back on every
        // call for a given language. Sharing is sound because every property is init-only, so
        // nothing can change a set after construction. A caller that needs a variant must derive
        // one with a with-expression. Any tag without a table entry, including the empty tag from
        // null or blank input, gets the English instance.
        return ByLocale.TryGetValue(tag, out var texts) ? texts : En;
    }

    /// <summary>Substitutes a {token} parameter into a template string.</summary>
    /// <param name="s">Template.</param>
    /// <param name="name">Token name without braces.</param>
    /// <param name="value">Replacement text.</param>
    /// <returns>Template with the token replaced.</returns>
    public static string Fill(string s, string name, string value)
        => s.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// This holds the English set built entirely from the property defaults. It must stay declared
    /// above ByLocale because static field initialisers run in textual order. If it were moved
    /// below, the ["en"] entry would capture null, and ForLocale("en") would return null instead of
    /// the English texts.
    /// </summary>
    private static readonly WebLinksTexts En = new();

    /// <summary>
    /// The keys are compared ordinally, so they must be lowercase base-language codes to match the
    /// tag produced by ForLocale; an uppercase or region-qualified key could never be found. Each
    /// entry uses an indexer assignment rather than Add, so a repeated key would silently replace
    /// the earlier set instead of throwing during type initialisation. The table is private and
    /// never changed after it is built. Each language set starts from new WebLinksTexts, so any
    /// property it omits shows English on screen. A partly translated language therefore mixes the
    /// two, as "ab" does for all but its four status strings.
    /// </summary>
    private static readonly Dictionary<string, WebLinksTexts> ByLocale = new(StringComparer.Ordinal) {
        ["en"] = En,
        ["ab"] = new WebLinksTexts {
            Opened = "Абраузер аҟны иаатуп", OpenFailed = "Абраузер аартра ауам. Аҭыԥ: {url}",
            Offline = "Аимадара ыҟам — иҵәаху аҵыхәтәантәи азхьарԥшқәа ыҟоуп; адаҟьа аадмырԥшыр ҟалоит.",
            ReadFailed = "Азхьарԥшқәа рыдәылгара ауам. Аимадара гәашәҭ.",
        },
        ["ar"] = new WebLinksTexts {
            Cmd = "الروابط", CmdHint = "صفحات للموظفين: قائمة التحقق للافتتاح، قائمة طعام المورّد",
            Title = "الروابط", Loading = "جارٍ تحميل الروابط…", Empty = "لا توجد روابط بعد.",
            EmptyEditHint = "أضف صفحة والنطاقات التي يجوز فتحها منها.", Configure = "إعداد الروابط",
            Back = "كل الروابط", OpenExternal = "فتح في المتصفح", Blocked = "هذا العنوان ليس في القائمة المسموح بها للفرع — لن يُفتح.",
            EditTitle = "روابط الفرع", DomainsLabel = "النطاقات المسموح بها",
            DomainsHint = "واحد في كل سطر، مثل docs.example.com. يسمح النطاق بنطاقاته الفرعية أيضًا. تُفتح صفحات https فقط.",
            LinksLabel = "الأزرار", LinkLabel = "تسمية الزر", LinkUrl = "عنوان الصفحة (https://…)",
            AddLink = "إضافة رابط", RemoveLink = "إزالة", Save = "حفظ", Saving = "جارٍ الحفظ…",
            Saved = "تم حفظ الروابط", SaveFailed = "تعذّر حفظ الروابط", Cancel = "إلغاء",
            ErrInvalid = "ليس عنوان ويب", ErrNotHttps = "عناوين https:// فقط", ErrCredentials = "بدون اسم مستخدم أو كلمة مرور في العنوان",
            ErrDomain = "النطاق ليس في القائمة المسموح بها", ErrLabel = "أدخل تسمية", ErrDomainBad = "ليس نطاقًا: {domain}",
            LimitLinks = "حتى {n} رابطًا", Opened = "فُتح في المتصفح",
            OpenFailed = "تعذّر فتح المتصفح. العنوان: {url}", Offline = "لا يوجد اتصال — تُعرض آخر الروابط المحفوظة؛ قد لا تُحمَّل الصفحة.",
            ReadFailed = "تعذّر تحميل الروابط. تحقق من الاتصال.",
        },
        ["az"] = new WebLinksTexts {
            Cmd = "Keçidlər", CmdHint = "Əməkdaşlar üçün səhifələr: açılış siyahısı, təchizatçı menyusu",
            Title = "Keçidlər", Loading = "Keçidlər yüklənir…", Empty = "Hələ keçid yoxdur.",
            EmptyEditHint = "Səhifə və onun açıla biləcəyi domenləri əlavə edin.", Configure = "Keçidləri tənzimlə",
            Back = "Bütün keçidlər", OpenExternal = "Brauzerdə aç", Blocked = "Bu ünvan məkanın icazə verilən siyahısında yoxdur — açılmayacaq.",
            EditTitle = "Obyektin keçidləri", DomainsLabel = "İcazə verilən domenlər",
            DomainsHint = "Hər sətirdə bir dənə, məsələn docs.example.com. Domen onun subdomenlərinə də icazə verir. Yalnız https səhifələri açılır.",
            LinksLabel = "Düymələr", LinkLabel = "Düymənin yazısı", LinkUrl = "Səhifə ünvanı (https://…)",
            AddLink = "Keçid əlavə et", RemoveLink = "Çıxar", Save = "Yadda saxla", Saving = "Saxlanılır…",
            Saved = "Keçidlər saxlanıldı", SaveFailed = "Keçidləri saxlamaq mümkün olmadı", Cancel = "Ləğv et",
            ErrInvalid = "Veb ünvan deyil", ErrNotHttps = "Yalnız https:// ünvanları", ErrCredentials = "Ünvanda login və parol olmasın",
            ErrDomain = "Domen icazə verilən siyahıda yoxdur", ErrLabel = "Yazı daxil edin", ErrDomainBad = "Domen deyil: {domain}",
            LimitLinks = "Ən çoxu {n} keçid", Opened = "Brauzerdə açıldı",
            OpenFailed = "Brauzeri açmaq mümkün olmadı. Ünvan: {url}", Offline = "Əlaqə yoxdur — son saxlanılan keçidlər göstərilir; səhifə yüklənməyə bilər.",
            ReadFailed = "Keçidləri yükləmək mümkün olmadı. Əlaqəni yoxlayın.",
        },
        ["bg"] = new WebLinksTexts {
            Cmd = "Връзки", CmdHint = "Страници за персонала: контролен списък за отваряне, меню на доставчика",
            Title = "Връзки", Loading = "Зареждане на връзките…", Empty = "Все още няма връзки.",
            EmptyEditHint = "Добавете страница и домейните, от които може да се отваря.", Configure = "Настрой връзките",
            Back = "Всички връзки", OpenExternal = "Отвори в браузъра", Blocked = "Този адрес не е в списъка с разрешени на обекта — няма да се отвори.",
            EditTitle = "Връзки на обекта", DomainsLabel = "Разрешени домейни",
            DomainsHint = "По един на ред, напр. docs.example.com. Домейнът разрешава и своите поддомейни. Отварят се само https страници.",
            LinksLabel = "Бутони", LinkLabel = "Надпис на бутона", LinkUrl = "Адрес на страницата (https://…)",
            AddLink = "Добави връзка", RemoveLink = "Премахни", Save = "Запази", Saving = "Запазване…",
            Saved = "Връзките са запазени", SaveFailed = "Връзките не можаха да се запазят", Cancel = "Отказ",
            ErrInvalid = "Не е уеб адрес", ErrNotHttps = "Само адреси https://", ErrCredentials = "Без потребителско име и парола в адреса",
            ErrDomain = "Домейнът не е в списъка с разрешени", ErrLabel = "Въведете надпис", ErrDomainBad = "Не е домейн: {domain}",
            LimitLinks = "Не повече от {n} връзки", Opened = "Отворено в браузъра",
            OpenFailed = "Браузърът не можа да се отвори. Адрес: {url}", Offline = "Няма интернет — показани са последните запазени връзки; страницата може да не се зареди.",
            ReadFailed = "Връзките не можаха да се заредят. Проверете интернета.",
        },
        ["bn"] = new WebLinksTexts {
            Cmd = "লিংক", CmdHint = "কর্মীদের জন্য পৃষ্ঠা: খোলার চেকলিস্ট, সরবরাহকারীর মেনু",
            Title = "লিংক", Loading = "লিংক লোড হচ্ছে…", Empty = "এখনও কোনো লিংক নেই.",
            EmptyEditHint = "একটি পৃষ্ঠা এবং যেসব ডোমেন থেকে সেটি খোলা যাবে সেগুলো যোগ করুন।", Configure = "লিংক সেট করুন",
            Back = "সব লিংক", OpenExternal = "ব্রাউজারে খুলুন", Blocked = "এই ঠিকানা শাখার অনুমোদিত তালিকায় নেই — এটি খুলবে না।",
            EditTitle = "আউটলেটের লিংক", DomainsLabel = "অনুমোদিত ডোমেন",
            DomainsHint = "প্রতি লাইনে একটি, যেমন docs.example.com। একটি ডোমেন তার সাবডোমেনকেও অনুমতি দেয়। শুধু https পৃষ্ঠা খোলে।",
            LinksLabel = "বোতাম", LinkLabel = "বোতামের লেবেল", LinkUrl = "পেজের ঠিকানা (https://…)",
            AddLink = "লিংক যোগ করুন", RemoveLink = "সরান", Save = "সংরক্ষণ করুন", Saving = "সংরক্ষণ হচ্ছে…",
            Saved = "লিংক সংরক্ষিত হয়েছে", SaveFailed = "লিঙ্কগুলো সংরক্ষণ করা যায়নি", Cancel = "বাতিল",
            ErrInvalid = "এটি ওয়েব ঠিকানা নয়", ErrNotHttps = "শুধু https:// ঠিকানা", ErrCredentials = "ঠিকানায় লগইন বা পাসওয়ার্ড নয়",
            ErrDomain = "ডোমেন অনুমোদিত তালিকায় নেই", ErrLabel = "একটি লেবেল লিখুন", ErrDomainBad = "এটি ডোমেন নয়: {domain}",
            LimitLinks = "সর্বোচ্চ {n}টি লিংক", Opened = "ব্রাউজারে খোলা হয়েছে",
            OpenFailed = "ব্রাউজার খোলা যায়নি। ঠিকানা: {url}", Offline = "সংযোগ নেই — শেষ সংরক্ষিত লিংক দেখানো হচ্ছে; পেজ লোড নাও হতে পারে।",
            ReadFailed = "লিংক লোড করা যায়নি। সংযোগ পরীক্ষা করুন।",
        },
        ["cs"] = new WebLinksTexts {
            Cmd = "Odkazy", CmdHint = "Stránky pro personál: otevírací checklist, nabídka dodavatele",
            Title = "Odkazy", Loading = "Načítání odkazů…", Empty = "Zatím žádné odkazy.",
            EmptyEditHint = "Přidejte stránku a domény, ze kterých se smí otevřít.", Configure = "Nastavit odkazy",
            Back = "Všechny odkazy", OpenExternal = "Otevřít v prohlížeči", Blocked = "Tato adresa není na seznamu povolených provozovny — neotevře se.",
            EditTitle = "Odkazy provozovny", DomainsLabel = "Povolené domény",
            DomainsHint = "Jedna na řádek, např. docs.example.com. Doména povoluje i své subdomény. Otevírají se jen stránky https.",
            LinksLabel = "Tlačítka", LinkLabel = "Popisek tlačítka", LinkUrl = "Adresa stránky (https://…)",
            AddLink = "Přidat odkaz", RemoveLink = "Odebrat", Save = "Uložit", Saving = "Ukládání…",
            Saved = "Odkazy uloženy", SaveFailed = "Odkazy se nepodařilo uložit", Cancel = "Zrušit",
            ErrInvalid = "Není to webová adresa", ErrNotHttps = "Pouze adresy https://",
            ErrCredentials = "Bez přihlašovacího jména a hesla v adrese", ErrDomain = "Doména není na seznamu povolených",
            ErrLabel = "Zadejte popisek", ErrDomainBad = "Není to doména: {domain}", LimitLinks = "Nejvýše {n} odkazů",
            Opened = "Otevřeno v prohlížeči", OpenFailed = "Prohlížeč se nepodařilo otevřít. Adresa: {url}",
            Offline = "Bez připojení — zobrazují se naposledy uložené odkazy; stránka se nemusí načíst.",
            ReadFailed = "Odkazy se nepodařilo načíst. Zkontrolujte připojení.",
        },
        ["da"] = new WebLinksTexts {
            CmdHint = "Sider til personalet: åbningstjekliste, leverandørens menu", Loading = "Indlæser links…",
            Empty = "Ingen links endnu.", EmptyEditHint = "Tilføj en side og de domæner, den må åbnes fra.",
            Configure = "Opsæt links", Back = "Alle links", OpenExternal = "Åbn i browseren", Blocked = "Adressen er ikke på stedets tilladte liste — den åbnes ikke.",
            EditTitle = "Stedets links", DomainsLabel = "Tilladte domæner",
            DomainsHint = "Én pr. linje, f.eks. docs.example.com. Et domæne tillader også sine underdomæner. Kun https-sider åbnes.",
            LinksLabel = "Knapper", LinkLabel = "Knaptekst", LinkUrl = "Sidens adresse (https://…)",
            AddLink = "Tilføj link", RemoveLink = "Fjern", Save = "Gem", Saving = "Gemmer…", Saved = "Links gemt",
            SaveFailed = "Linkene kunne ikke gemmes", Cancel = "Annuller", ErrInvalid = "Ikke en webadresse",
            ErrNotHttps = "Kun https://-adresser", ErrCredentials = "Intet login eller kodeord i adressen",
            ErrDomain = "Domænet er ikke på den tilladte liste", ErrLabel = "Indtast en tekst",
            ErrDomainBad = "Ikke et domæne: {domain}", LimitLinks = "Op til {n} links",
            Opened = "Åbnet i browseren", OpenFailed = "Browseren kunne ikke åbnes. Adresse: {url}",
            Offline = "Ingen forbindelse — de senest gemte links vises; siden indlæses måske ikke.",
            ReadFailed = "Linkene kunne ikke indlæses. Tjek forbindelsen.",
        },
        ["de"] = new WebLinksTexts {
            CmdHint = "Seiten für das Personal: Eröffnungscheckliste, Lieferantenmenü", Loading = "Links werden geladen…",
            Empty = "Noch keine Links.", EmptyEditHint = "Fügen Sie eine Seite und die Domains hinzu, von denen sie geöffnet werden darf.",
            Configure = "Links einrichten", Back = "Alle Links", OpenExternal = "Im Browser öffnen", Blocked = "Diese Adresse steht nicht auf der Liste erlaubter Adressen des Standorts — sie wird nicht geöffnet.",
            EditTitle = "Links des Standorts", DomainsLabel = "Erlaubte Domains",
            DomainsHint = "Eine pro Zeile, z. B. docs.example.com. Eine Domain erlaubt auch ihre Subdomains. Es werden nur https-Seiten geöffnet.",
            LinksLabel = "Schaltflächen", LinkLabel = "Beschriftung der Schaltfläche", LinkUrl = "Seitenadresse (https://…)",
            AddLink = "Link hinzufügen", RemoveLink = "Entfernen", Save = "Speichern", Saving = "Wird gespeichert…",
            Saved = "Links gespeichert", SaveFailed = "Die Links konnten nicht gespeichert werden", Cancel = "Abbrechen",
            ErrInvalid = "Keine Webadresse", ErrNotHttps = "Nur https://-Adressen", ErrCredentials = "Kein Login und kein Passwort in der Adresse",
            ErrDomain = "Domain steht nicht auf der Liste erlaubter Domains", ErrLabel = "Beschriftung eingeben", ErrDomainBad = "Keine Domain: {domain}",
            LimitLinks = "Bis zu {n} Links", Opened = "Im Browser geöffnet",
            OpenFailed = "Browser konnte nicht geöffnet werden. Adresse: {url}", Offline = "Keine Verbindung — die zuletzt gespeicherten Links werden gezeigt; die Seite lädt evtl. nicht.",
            ReadFailed = "Links konnten nicht geladen werden. Verbindung prüfen.",
        },
        ["el"] = new WebLinksTexts {
            Cmd = "Σύνδεσμοι", CmdHint = "Σελίδες για το προσωπικό: λίστα ελέγχου ανοίγματος, μενού προμηθευτή",
            Title = "Σύνδεσμοι", Loading = "Φόρτωση συνδέσμων…", Empty = "Δεν υπάρχουν ακόμη σύνδεσμοι.",
            EmptyEditHint = "Προσθέστε μια σελίδα και τους τομείς από τους οποίους επιτρέπεται να προέρχεται.",
            Configure = "Ρύθμιση συνδέσμων", Back = "Όλοι οι σύνδεσμοι", OpenExternal = "Άνοιγμα στο πρόγραμμα περιήγησης", Blocked = "Η διεύθυνση δεν υπάρχει στη λίστα επιτρεπόμενων του καταστήματος — δεν θα ανοίξει.",
            EditTitle = "Σύνδεσμοι του καταστήματος", DomainsLabel = "Επιτρεπόμενα domain",
            DomainsHint = "Μία ανά γραμμή, π.χ. docs.example.com. Ένας τομέας επιτρέπει και τους υποτομείς του. Ανοίγουν μόνο σελίδες https.",
            LinksLabel = "Κουμπιά", LinkLabel = "Ετικέτα κουμπιού", LinkUrl = "Διεύθυνση σελίδας (https://…)",
            AddLink = "Προσθήκη συνδέσμου", RemoveLink = "Αφαίρεση", Save = "Αποθήκευση", Saving = "Αποθήκευση…",
            Saved = "Οι σύνδεσμοι αποθηκεύτηκαν", SaveFailed = "Δεν ήταν δυνατή η αποθήκευση των συνδέσμων", Cancel = "Ακύρωση",
            ErrInvalid = "Δεν είναι διεύθυνση ιστού", ErrNotHttps = "Μόνο διευθύνσεις https://",
            ErrCredentials = "Χωρίς όνομα χρήστη και κωδικό στη διεύθυνση", ErrDomain = "Ο τομέας δεν υπάρχει στη λίστα επιτρεπόμενων",
            ErrLabel = "Εισαγάγετε ετικέτα", ErrDomainBad = "Δεν είναι domain: {domain}", LimitLinks = "Έως {n} σύνδεσμοι",
            Opened = "Άνοιξε στο πρόγραμμα περιήγησης",
            OpenFailed = "Δεν ήταν δυνατό να ανοίξει το πρόγραμμα περιήγησης. Διεύθυνση: {url}", Offline = "Χωρίς σύνδεση — εμφανίζονται οι τελευταίοι αποθηκευμένοι σύνδεσμοι· η σελίδα ίσως δεν φορτώσει.",
            ReadFailed = "Δεν ήταν δυνατή η φόρτωση των συνδέσμων. Ελέγξτε τη σύνδεση.",
        },
        ["es"] = new WebLinksTexts {
            Cmd = "Enlaces", CmdHint = "Páginas para el personal: lista de apertura, menú del proveedor",
            Title = "Enlaces", Loading = "Cargando enlaces…", Empty = "Aún no hay enlaces.",
            EmptyEditHint = "Añada una página y los dominios desde los que puede abrirse.", Configure = "Configurar enlaces",
            Back = "Todos los enlaces", OpenExternal = "Abrir en el navegador", Blocked = "Esta dirección no está en la lista permitida del local — no se abrirá.",
            EditTitle = "Enlaces del local", DomainsLabel = "Dominios permitidos",
            DomainsHint = "Una por línea, p. ej. docs.example.com. Un dominio permite también sus subdominios. Solo se abren páginas https.",
            LinksLabel = "Botones", LinkLabel = "Texto del botón", LinkUrl = "Dirección de la página (https://…)",
            AddLink = "Añadir enlace", RemoveLink = "Quitar", Save = "Guardar", Saving = "Guardando…",
            Saved = "Enlaces guardados", SaveFailed = "No se pudieron guardar los enlaces", Cancel = "Cancelar",
            ErrInvalid = "No es una dirección web", ErrNotHttps = "Solo direcciones https://",
            ErrCredentials = "Sin usuario ni contraseña en la dirección", ErrDomain = "El dominio no está en la lista permitida",
            ErrLabel = "Escriba una etiqueta", ErrDomainBad = "No es un dominio: {domain}", LimitLinks = "Hasta {n} enlaces",
            Opened = "Abierto en el navegador",
            OpenFailed = "No se pudo abrir el navegador. Dirección: {url}", Offline = "Sin conexión: se muestran los últimos enlaces guardados; la página puede no cargarse.",
            ReadFailed = "No se pudieron cargar los enlaces. Revisa la conexión.",
        },
        ["fa"] = new WebLinksTexts {
            Cmd = "پیوندها", CmdHint = "صفحه\u200Cها برای کارکنان: فهرست بازگشایی، منوی تأمین\u200Cکننده",
            Title = "پیوندها", Loading = "در حال بارگیری پیوندها…", Empty = "هنوز پیوندی نیست.",
            EmptyEditHint = "یک صفحه و دامنه\u200Cهایی را که می\u200Cتوان آن را از آن\u200Cها باز کرد اضافه کنید.", Configure = "تنظیم پیوندها",
            Back = "همهٔ پیوندها", OpenExternal = "باز کردن در مرورگر", Blocked = "این نشانی در فهرست مجاز شعبه نیست — باز نمی\u200Cشود.",
            EditTitle = "پیوندهای شعبه", DomainsLabel = "دامنه\u200Cهای مجاز",
            DomainsHint = "در هر خط یک مورد، مثلاً docs.example.com. دامنه زیردامنه\u200Cهایش را هم مجاز می\u200Cکند. فقط صفحه\u200Cهای https باز می\u200Cشوند.",
            LinksLabel = "دکمه\u200Cها", LinkLabel = "برچسب دکمه", LinkUrl = "نشانی صفحه (https://…)",
            AddLink = "افزودن پیوند", RemoveLink = "حذف", Save = "ذخیره", Saving = "در حال ذخیره…",
            Saved = "پیوندها ذخیره شدند", SaveFailed = "ذخیره پیوندها ممکن نشد", Cancel = "لغو",
            ErrInvalid = "نشانی وب نیست", ErrNotHttps = "فقط نشانی\u200Cهای https://", ErrCredentials = "نام کاربری و گذرواژه در نشانی نباشد",
            ErrDomain = "دامنه در فهرست مجاز نیست", ErrLabel = "برچسب را وارد کنید", ErrDomainBad = "دامنه نیست: {domain}",
            LimitLinks = "حداکثر {n} پیوند", Opened = "در مرورگر باز شد",
            OpenFailed = "مرورگر باز نشد. نشانی: {url}", Offline = "اتصال برقرار نیست — آخرین پیوندهای ذخیره\u200Cشده نمایش داده می\u200Cشوند؛ ممکن است صفحه بارگذاری نشود.",
            ReadFailed = "پیوندها بارگذاری نشدند. اتصال را بررسی کنید.",
        },
        ["fi"] = new WebLinksTexts {
            Cmd = "Linkit", CmdHint = "Sivuja henkilökunnalle: avauksen tarkistuslista, toimittajan menu",
            Title = "Linkit", Loading = "Ladataan linkkejä…", Empty = "Ei vielä linkkejä.",
            EmptyEditHint = "Lisää sivu ja verkkotunnukset, joista se saa avautua.", Configure = "Määritä linkit",
            Back = "Kaikki linkit", OpenExternal = "Avaa selaimessa", Blocked = "Osoite ei ole toimipisteen sallittujen luettelossa — se ei aukea.",
            EditTitle = "Toimipisteen linkit", DomainsLabel = "Sallitut verkkotunnukset",
            DomainsHint = "Yksi per rivi, esim. docs.example.com. Verkkotunnus sallii myös aliverkkotunnuksensa. Vain https-sivut avautuvat.",
            LinksLabel = "Painikkeet", LinkLabel = "Painikkeen teksti", LinkUrl = "Sivun osoite (https://…)",
            AddLink = "Lisää linkki", RemoveLink = "Poista", Save = "Tallenna", Saving = "Tallennetaan…",
            Saved = "Linkit tallennettu", SaveFailed = "Linkkejä ei voitu tallentaa", Cancel = "Peruuta",
            ErrInvalid = "Ei ole verkko-osoite", ErrNotHttps = "Vain https://-osoitteet", ErrCredentials = "Ei käyttäjätunnusta tai salasanaa osoitteessa",
            ErrDomain = "Verkkotunnus ei ole sallittujen luettelossa", ErrLabel = "Kirjoita teksti", ErrDomainBad = "Ei ole verkkotunnus: {domain}",
            LimitLinks = "Enintään {n} linkkiä", Opened = "Avattu selaimessa",
            OpenFailed = "Selainta ei voitu avata. Osoite: {url}", Offline = "Ei yhteyttä — näytetään viimeksi tallennetut linkit; sivu ei ehkä lataudu.",
            ReadFailed = "Linkkejä ei voitu ladata. Tarkista yhteys.",
        },
        ["fr"] = new WebLinksTexts {
            Cmd = "Liens", CmdHint = "Pages pour le personnel : liste d’ouverture, menu du fournisseur",
            Title = "Liens", Loading = "Chargement des liens…", Empty = "Aucun lien pour l’instant.",
            EmptyEditHint = "Ajoutez une page et les domaines depuis lesquels elle peut s’ouvrir.", Configure = "Configurer les liens",
            Back = "Tous les liens", OpenExternal = "Ouvrir dans le navigateur", Blocked = "Cette adresse ne figure pas dans la liste autorisée de l’établissement — elle ne s’ouvrira pas.",
            EditTitle = "Liens de l’établissement", DomainsLabel = "Domaines autorisés",
            DomainsHint = "Un par ligne, p. ex. docs.example.com. Un domaine autorise aussi ses sous-domaines. Seules les pages https s’ouvrent.",
            LinksLabel = "Boutons", LinkLabel = "Libellé du bouton", LinkUrl = "Adresse de la page (https://…)",
            AddLink = "Ajouter un lien", RemoveLink = "Retirer", Save = "Enregistrer", Saving = "Enregistrement…",
            Saved = "Liens enregistrés", SaveFailed = "Impossible d’enregistrer les liens", Cancel = "Annuler",
            ErrInvalid = "Ce n’est pas une adresse web", ErrNotHttps = "Uniquement les adresses https://",
            ErrCredentials = "Pas d’identifiant ni de mot de passe dans l’adresse", ErrDomain = "Le domaine ne figure pas dans la liste autorisée",
            ErrLabel = "Saisissez un libellé", ErrDomainBad = "Ce n’est pas un domaine : {domain}", LimitLinks = "{n} liens maximum",
            Opened = "Ouvert dans le navigateur",
            OpenFailed = "Impossible d’ouvrir le navigateur. Adresse : {url}", Offline = "Pas de connexion — les derniers liens enregistrés sont affichés ; la page peut ne pas se charger.",
            ReadFailed = "Impossible de charger les liens. Vérifiez la connexion.",
        },
        ["he"] = new WebLinksTexts {
            Cmd = "קישורים", CmdHint = "דפים לצוות: רשימת פתיחה, תפריט הספק", Title = "קישורים",
            Loading = "טוענים קישורים…", Empty = "אין עדיין קישורים.", EmptyEditHint = "הוסיפו דף ואת הדומיינים שמהם אפשר לפתוח אותו.",
            Configure = "הגדרת קישורים", Back = "כל הקישורים", OpenExternal = "פתיחה בדפדפן", Blocked = "הכתובת אינה ברשימה המותרת של הסניף — היא לא תיפתח.",
            EditTitle = "קישורי הסניף", DomainsLabel = "דומיינים מותרים",
            DomainsHint = "אחד בכל שורה, למשל docs.example.com. דומיין מתיר גם את תתי-הדומיינים שלו. נפתחים רק דפי https.",
            LinksLabel = "כפתורים", LinkLabel = "תווית הכפתור", LinkUrl = "כתובת הדף (https://…)",
            AddLink = "הוספת קישור", RemoveLink = "הסרה", Save = "שמירה", Saving = "שומר…",
            Saved = "הקישורים נשמרו", SaveFailed = "לא ניתן היה לשמור את הקישורים", Cancel = "ביטול",
            ErrInvalid = "זו לא כתובת אינטרנט", ErrNotHttps = "כתובות https:// בלבד", ErrCredentials = "בלי שם משתמש וסיסמה בכתובת",
            ErrDomain = "הדומיין אינו ברשימה המותרת", ErrLabel = "הזינו תווית", ErrDomainBad = "זה לא דומיין: {domain}",
            LimitLinks = "עד {n} קישורים", Opened = "נפתח בדפדפן",
            OpenFailed = "לא ניתן לפתוח את הדפדפן. כתובת: {url}", Offline = "אין חיבור — מוצגים הקישורים האחרונים שנשמרו; ייתכן שהדף לא ייטען.",
            ReadFailed = "לא ניתן לטעון את הקישורים. בדקו את החיבור.",
        },
        ["hi"] = new WebLinksTexts {
            Cmd = "लिंक", CmdHint = "कर्मचारियों के लिए पेज: खोलने की चेकलिस्ट, सप्लायर का मेनू",
            Title = "लिंक", Loading = "लिंक लोड हो रहे हैं…", Empty = "अभी कोई लिंक नहीं.",
            EmptyEditHint = "एक पेज और वे डोमेन जोड़ें जिनसे उसे खोला जा सकता है।", Configure = "लिंक सेट करें",
            Back = "सभी लिंक", OpenExternal = "ब्राउज़र में खोलें", Blocked = "यह पता स्थान की अनुमत सूची में नहीं है — यह नहीं खुलेगा।",
            EditTitle = "आउटलेट के लिंक", DomainsLabel = "अनुमत डोमेन",
            DomainsHint = "हर पंक्ति में एक, जैसे docs.example.com। डोमेन अपने सबडोमेन को भी अनुमति देता है। केवल https पेज खुलते हैं।",
            LinksLabel = "बटन", LinkLabel = "बटन का लेबल", LinkUrl = "पेज का पता (https://…)",
            AddLink = "लिंक जोड़ें", RemoveLink = "हटाएँ", Save = "सहेजें", Saving = "सहेजा जा रहा है…",
            Saved = "लिंक सहेजे गए", SaveFailed = "लिंक सहेजे नहीं जा सके", Cancel = "रद्द करें",
            ErrInvalid = "यह वेब पता नहीं है", ErrNotHttps = "केवल https:// पते", ErrCredentials = "पते में लॉगिन या पासवर्ड न हो",
            ErrDomain = "डोमेन अनुमत सूची में नहीं है", ErrLabel = "लेबल दर्ज करें", ErrDomainBad = "यह डोमेन नहीं है: {domain}",
            LimitLinks = "अधिकतम {n} लिंक", Opened = "ब्राउज़र में खोला गया",
            OpenFailed = "ब्राउज़र नहीं खुल सका। पता: {url}", Offline = "कनेक्शन नहीं है — आख़िरी सहेजे गए लिंक दिखाए जा रहे हैं; पेज शायद लोड न हो।",
            ReadFailed = "लिंक लोड नहीं हो सके। कनेक्शन जाँचें।",
        },
        ["hr"] = new WebLinksTexts {
            Cmd = "Poveznice", CmdHint = "Stranice za osoblje: popis za otvaranje, jelovnik dobavljača",
            Title = "Poveznice", Loading = "Učitavanje poveznica…", Empty = "Još nema poveznica.",
            EmptyEditHint = "Dodajte stranicu i domene s kojih se smije otvoriti.", Configure = "Postavi poveznice",
            Back = "Sve poveznice", OpenExternal = "Otvori u pregledniku", Blocked = "Ta adresa nije na popisu dopuštenih lokacije — neće se otvoriti.",
            EditTitle = "Poveznice lokacije", DomainsLabel = "Dopuštene domene",
            DomainsHint = "Jedna po retku, npr. docs.example.com. Domena dopušta i svoje poddomene. Otvaraju se samo https stranice.",
            LinksLabel = "Gumbi", LinkLabel = "Oznaka gumba", LinkUrl = "Adresa stranice (https://…)",
            AddLink = "Dodaj poveznicu", RemoveLink = "Ukloni", Save = "Spremi", Saving = "Spremanje…",
            Saved = "Poveznice spremljene", SaveFailed = "Nije moguće spremiti poveznice", Cancel = "Odustani",
            ErrInvalid = "Nije web-adresa", ErrNotHttps = "Samo adrese https://", ErrCredentials = "Bez prijave i lozinke u adresi",
            ErrDomain = "Domene nema na popisu dopuštenih", ErrLabel = "Unesite oznaku", ErrDomainBad = "Nije domena: {domain}",
            LimitLinks = "Najviše {n} poveznica", Opened = "Otvoreno u pregledniku",
            OpenFailed = "Preglednik se nije mogao otvoriti. Adresa: {url}", Offline = "Nema veze — prikazane su posljednje spremljene poveznice; stranica se možda neće učitati.",
            ReadFailed = "Poveznice se nisu mogle učitati. Provjerite vezu.",
        },
        ["hu"] = new WebLinksTexts {
            Cmd = "Hivatkozások", CmdHint = "Oldalak a személyzetnek: nyitási ellenőrzőlista, beszállítói menü",
            Title = "Hivatkozások", Loading = "Hivatkozások betöltése…", Empty = "Még nincs hivatkozás.",
            EmptyEditHint = "Adjon hozzá egy oldalt és a tartományokat, ahonnan megnyitható.", Configure = "Hivatkozások beállítása",
            Back = "Összes hivatkozás", OpenExternal = "Megnyitás böngészőben", Blocked = "Ez a cím nincs rajta a hely engedélyezett listáján — nem fog megnyílni.",
            EditTitle = "Az egység hivatkozásai", DomainsLabel = "Engedélyezett domainek",
            DomainsHint = "Soronként egy, pl. docs.example.com. Egy tartomány az aldomainjeit is engedélyezi. Csak https oldalak nyílnak meg.",
            LinksLabel = "Gombok", LinkLabel = "Gomb felirata", LinkUrl = "Oldal címe (https://…)",
            AddLink = "Hivatkozás hozzáadása", RemoveLink = "Eltávolítás", Save = "Mentés", Saving = "Mentés…",
            Saved = "Hivatkozások mentve", SaveFailed = "A hivatkozásokat nem sikerült menteni", Cancel = "Mégse",
            ErrInvalid = "Nem webcím", ErrNotHttps = "Csak https:// címek", ErrCredentials = "Ne legyen felhasználónév és jelszó a címben",
            ErrDomain = "A tartomány nincs az engedélyezett listán", ErrLabel = "Adjon meg feliratot", ErrDomainBad = "Nem domain: {domain}",
            LimitLinks = "Legfeljebb {n} hivatkozás", Opened = "Megnyitva a böngészőben",
            OpenFailed = "Nem sikerült megnyitni a böngészőt. Cím: {url}", Offline = "Nincs kapcsolat — a legutóbb mentett hivatkozások látszanak; az oldal lehet, hogy nem töltődik be.",
            ReadFailed = "Nem sikerült betölteni a hivatkozásokat. Ellenőrizze a kapcsolatot.",
        },
        ["hy"] = new WebLinksTexts {
            Cmd = "Հղումներ", CmdHint = "Էջեր աշխատակիցների համար: բացման ցուցակ, մատակարարի մենյու", Title = "Հղումներ",
            Loading = "Հղումները բեռնվում են…", Empty = "Հղումներ դեռ չկան։", EmptyEditHint = "Ավելացրեք էջ և դոմեյններ, որոնցից այն կարելի է բացել։",
            Configure = "Կարգավորել հղումները", Back = "Բոլոր հղումները", OpenExternal = "Բացել դիտարկիչում", Blocked = "Այս հասցեն մասնաճյուղի թույլատրված ցանկում չէ — չի բացվի։",
            EditTitle = "Կետի հղումները", DomainsLabel = "Թույլատրված դոմեյններ",
            DomainsHint = "Մեկական տողում, օրինակ docs.example.com։ Դոմենը թույլատրում է նաև իր ենթադոմենները։ Բացվում են միայն https էջեր։",
            LinksLabel = "Կոճակներ", LinkLabel = "Կոճակի անվանում", LinkUrl = "Էջի հասցե (https://…)",
            AddLink = "Ավելացնել հղում", RemoveLink = "Հեռացնել", Save = "Պահպանել", Saving = "Պահպանվում է…",
            Saved = "Հղումները պահպանվեցին", SaveFailed = "Չհաջողվեց պահպանել հղումները", Cancel = "Չեղարկել",
            ErrInvalid = "Սա վեբ հասցե չէ", ErrNotHttps = "Միայն https:// հասցեներ", ErrCredentials = "Առանց լոգինի և գաղտնաբառի հասցեում",
            ErrDomain = "Դոմենը թույլատրված ցանկում չէ", ErrLabel = "Գրեք անվանում", ErrDomainBad = "Սա դոմեյն չէ: {domain}",
            LimitLinks = "Ոչ ավելի, քան {n} հղում", Opened = "Բացվեց դիտարկիչում",
            OpenFailed = "Չհաջողվեց բացել դիտարկիչը։ Հասցե՝ {url}", Offline = "Կապ չկա — ցուցադրված են վերջին պահված հղումները. էջը կարող է չբեռնվել։",
            ReadFailed = "Չհաջողվեց բեռնել հղումները։ Ստուգեք կապը։",
        },
        ["id"] = new WebLinksTexts {
            Cmd = "Tautan", CmdHint = "Halaman untuk staf: daftar periksa pembukaan, menu pemasok",
            Title = "Tautan", Loading = "Memuat tautan…", Empty = "Belum ada tautan.",
            EmptyEditHint = "Tambahkan halaman beserta domain tempat halaman boleh dibuka.", Configure = "Atur tautan",
            Back = "Semua tautan", OpenExternal = "Buka di browser", Blocked = "Alamat ini tidak ada dalam daftar izin lokasi — tidak akan terbuka.",
            EditTitle = "Tautan lokasi", DomainsLabel = "Domain yang diizinkan",
            DomainsHint = "Satu per baris, mis. docs.example.com. Domain juga mengizinkan subdomainnya. Hanya halaman https yang terbuka.",
            LinksLabel = "Tombol", LinkLabel = "Label tombol", LinkUrl = "Alamat halaman (https://…)",
            AddLink = "Tambah tautan", RemoveLink = "Hapus", Save = "Simpan", Saving = "Menyimpan…",
            Saved = "Tautan disimpan", SaveFailed = "Tautan tidak dapat disimpan", Cancel = "Batal",
            ErrInvalid = "Bukan alamat web", ErrNotHttps = "Hanya alamat https://", ErrCredentials = "Tanpa login dan kata sandi di alamat",
            ErrDomain = "Domain tidak ada dalam daftar izin", ErrLabel = "Isi label", ErrDomainBad = "Bukan domain: {domain}",
            LimitLinks = "Maksimal {n} tautan", Opened = "Dibuka di browser",
            OpenFailed = "Browser tidak dapat dibuka. Alamat: {url}", Offline = "Tidak ada koneksi — tautan terakhir yang disimpan ditampilkan; halaman mungkin tidak termuat.",
            ReadFailed = "Tautan tidak dapat dimuat. Periksa koneksi.",
        },
        ["it"] = new WebLinksTexts {
            Cmd = "Link", CmdHint = "Pagine per il personale: lista di apertura, menu del fornitore",
            Title = "Link", Loading = "Caricamento dei link…", Empty = "Ancora nessun link.",
            EmptyEditHint = "Aggiungete una pagina e i domini da cui può essere aperta.", Configure = "Configura i link",
            Back = "Tutti i link", OpenExternal = "Apri nel browser", Blocked = "Questo indirizzo non è nell’elenco consentito della sede — non si aprirà.",
            EditTitle = "Link della sede", DomainsLabel = "Domini consentiti",
            DomainsHint = "Uno per riga, ad es. docs.example.com. Un dominio consente anche i suoi sottodomini. Si aprono solo pagine https.",
            LinksLabel = "Pulsanti", LinkLabel = "Etichetta del pulsante", LinkUrl = "Indirizzo della pagina (https://…)",
            AddLink = "Aggiungi link", RemoveLink = "Rimuovi", Save = "Salva", Saving = "Salvataggio…",
            Saved = "Link salvati", SaveFailed = "Impossibile salvare i link", Cancel = "Annulla",
            ErrInvalid = "Non è un indirizzo web", ErrNotHttps = "Solo indirizzi https://",
            ErrCredentials = "Niente login né password nell’indirizzo", ErrDomain = "Il dominio non è nell’elenco consentito",
            ErrLabel = "Inserisca un’etichetta", ErrDomainBad = "Non è un dominio: {domain}", LimitLinks = "Al massimo {n} link",
            Opened = "Aperto nel browser",
            OpenFailed = "Impossibile aprire il browser. Indirizzo: {url}", Offline = "Nessuna connessione — sono mostrati gli ultimi link salvati; la pagina potrebbe non caricarsi.",
            ReadFailed = "Impossibile caricare i link. Controlla la connessione.",
        },
        ["ja"] = new WebLinksTexts {
            Cmd = "リンク", CmdHint = "スタッフ向けページ：開店チェックリスト、仕入先メニュー",
            Title = "リンク", Loading = "リンクを読み込み中…", Empty = "リンクはまだありません。",
            EmptyEditHint = "ページと、開くことを許可するドメインを追加してください。", Configure = "リンクを設定",
            Back = "すべてのリンク", OpenExternal = "ブラウザで開く", Blocked = "このアドレスは店舗の許可リストにありません—開けません。",
            EditTitle = "店舗のリンク", DomainsLabel = "許可するドメイン",
            DomainsHint = "1行に1つ、例：docs.example.com。ドメインはそのサブドメインも許可します。https のページのみ開きます。",
            LinksLabel = "ボタン", LinkLabel = "ボタンラベル", LinkUrl = "ページのアドレス（https://…）",
            AddLink = "リンクを追加", RemoveLink = "削除", Save = "保存", Saving = "保存中…",
            Saved = "リンクを保存しました", SaveFailed = "リンクを保存できませんでした", Cancel = "キャンセル",
            ErrInvalid = "Webアドレスではありません", ErrNotHttps = "https:// アドレスのみ", ErrCredentials = "アドレスにログイン名やパスワードを含めないでください",
            ErrDomain = "ドメインが許可リストにありません", ErrLabel = "ラベルを入力してください", ErrDomainBad = "ドメインではありません：{domain}",
            LimitLinks = "最大{n}件のリンク", Opened = "ブラウザで開きました",
            OpenFailed = "ブラウザを開けませんでした。アドレス：{url}", Offline = "接続がありません — 最後に保存したリンクを表示しています。ページが読み込めない場合があります。",
            ReadFailed = "リンクを読み込めませんでした。接続を確認してください。",
        },
        ["ka"] = new WebLinksTexts {
            Cmd = "ბმულები", CmdHint = "გვერდები თანამშრომლებისთვის: გახსნის რეგლამენტი, მომწოდებლის მენიუ",
            Title = "ბმულები", Loading = "ბმულები იტვირთება…", Empty = "ბმულები ჯერ არ არის.",
            EmptyEditHint = "დაამატეთ გვერდი და დომენები, საიდანაც მისი გახსნა შეიძლება.", Configure = "ბმულების გამართვა",
            Back = "ყველა ბმული", OpenExternal = "ბრაუზერში გახსნა", Blocked = "ეს მისამართი ობიექტის დაშვებულ სიაში არ არის — არ გაიხსნება.",
            EditTitle = "ობიექტის ბმულები", DomainsLabel = "დაშვებული დომენები",
            DomainsHint = "თითო სტრიქონზე ერთი, მაგალითად docs.example.com. დომენი თავის ქვედომენებსაც უშვებს. იხსნება მხოლოდ https გვერდები.",
            LinksLabel = "ღილაკები", LinkLabel = "ღილაკის წარწერა", LinkUrl = "გვერდის მისამართი (https://…)",
            AddLink = "ბმულის დამატება", RemoveLink = "ამოღება", Save = "შენახვა", Saving = "ინახება…",
            Saved = "ბმულები შენახულია", SaveFailed = "ბმულების შენახვა ვერ მოხერხდა", Cancel = "გაუქმება",
            ErrInvalid = "ეს ვებმისამართი არ არის", ErrNotHttps = "მხოლოდ https:// მისამართები", ErrCredentials = "მისამართში ლოგინისა და პაროლის გარეშე",
            ErrDomain = "დომენი დაშვებულ სიაში არ არის", ErrLabel = "შეიყვანეთ წარწერა", ErrDomainBad = "ეს დომენი არ არის: {domain}",
            LimitLinks = "არაუმეტეს {n} ბმულისა", Opened = "გაიხსნა ბრაუზერში",
            OpenFailed = "ბრაუზერი ვერ გაიხსნა. მისამართი: {url}", Offline = "კავშირი არ არის — ნაჩვენებია ბოლოს შენახული ბმულები; გვერდი შეიძლება არ ჩაიტვირთოს.",
            ReadFailed = "ბმულები ვერ ჩაიტვირთა. შეამოწმეთ კავშირი.",
        },
        ["kk"] = new WebLinksTexts {
            Cmd = "Сілтемелер", CmdHint = "Қызметкерлерге арналған беттер: ашылу регламенті, жеткізушінің мәзірі",
            Title = "Сілтемелер", Loading = "Сілтемелер жүктелуде…", Empty = "Сілтемелер әзірше жоқ.",
            EmptyEditHint = "Бетті және оны ашуға болатын домендерді қосыңыз.", Configure = "Сілтемелерді баптау",
            Back = "Барлық сілтемелер", OpenExternal = "Браузерде ашу", Blocked = "Бұл мекенжай локацияның рұқсат етілген тізімінде жоқ — ашылмайды.",
            EditTitle = "Нүктенің сілтемелері", DomainsLabel = "Рұқсат етілген домендер",
            DomainsHint = "Әр жолға біреуден, мысалы docs.example.com. Домен өзінің қосалқы домендеріне де рұқсат береді. Тек https беттері ашылады.",
            LinksLabel = "Батырмалар", LinkLabel = "Батырма жазуы", LinkUrl = "Беттің мекенжайы (https://…)",
            AddLink = "Сілтеме қосу", RemoveLink = "Алып тастау", Save = "Сақтау", Saving = "Сақталуда…",
            Saved = "Сілтемелер сақталды", SaveFailed = "Сілтемелерді сақтау мүмкін болмады", Cancel = "Бас тарту",
            ErrInvalid = "Бұл веб-мекенжай емес", ErrNotHttps = "Тек https:// мекенжайлары", ErrCredentials = "Мекенжайда логин мен құпиясөз болмасын",
            ErrDomain = "Домен рұқсат етілген тізімде жоқ", ErrLabel = "Жазуды енгізіңіз", ErrDomainBad = "Бұл домен емес: {domain}",
            LimitLinks = "{n} сілтемеден көп емес", Opened = "Браузерде ашылды",
            OpenFailed = "Браузерді ашу мүмкін болмады. Мекенжай: {url}", Offline = "Байланыс жоқ — соңғы сақталған сілтемелер көрсетілген; бет жүктелмеуі мүмкін.",
            ReadFailed = "Сілтемелерді жүктеу мүмкін болмады. Байланысты тексеріңіз.",
        },
        ["ko"] = new WebLinksTexts {
            Cmd = "링크", CmdHint = "직원용 페이지: 오픈 체크리스트, 공급업체 메뉴", Title = "링크",
            Loading = "링크를 불러오는 중…", Empty = "아직 링크가 없습니다.",
            EmptyEditHint = "페이지와 해당 페이지를 열 수 있는 도메인을 추가하세요.", Configure = "링크 설정",
            Back = "모든 링크", OpenExternal = "브라우저에서 열기", Blocked = "이 주소는 매장의 허용 목록에 없습니다 — 열리지 않습니다.",
            EditTitle = "매장 링크", DomainsLabel = "허용된 도메인",
            DomainsHint = "한 줄에 하나씩, 예: docs.example.com. 도메인은 하위 도메인도 허용합니다. https 페이지만 열립니다.",
            LinksLabel = "버튼", LinkLabel = "버튼 라벨", LinkUrl = "페이지 주소 (https://…)",
            AddLink = "링크 추가", RemoveLink = "해제", Save = "저장", Saving = "저장 중…",
            Saved = "링크를 저장했습니다", SaveFailed = "링크를 저장하지 못했습니다", Cancel = "취소",
            ErrInvalid = "웹 주소가 아닙니다", ErrNotHttps = "https:// 주소만 가능합니다", ErrCredentials = "주소에 로그인 정보나 비밀번호를 넣지 마세요",
            ErrDomain = "도메인이 허용 목록에 없습니다", ErrLabel = "라벨을 입력하세요", ErrDomainBad = "도메인이 아닙니다: {domain}",
            LimitLinks = "최대 {n}개 링크", Opened = "브라우저에서 열었습니다",
            OpenFailed = "브라우저를 열 수 없습니다. 주소: {url}", Offline = "연결 없음 — 마지막으로 저장된 링크를 표시합니다. 페이지가 열리지 않을 수 있습니다.",
            ReadFailed = "링크를 불러올 수 없습니다. 연결을 확인하세요.",
        },
        ["lt"] = new WebLinksTexts {
            Cmd = "Nuorodos", CmdHint = "Puslapiai darbuotojams: atidarymo kontrolinis sąrašas, tiekėjo meniu",
            Title = "Nuorodos", Loading = "Įkeliamos nuorodos…", Empty = "Nuorodų dar nėra.",
            EmptyEditHint = "Pridėkite puslapį ir domenus, iš kurių jį galima atidaryti.", Configure = "Nustatyti nuorodas",
            Back = "Visos nuorodos", OpenExternal = "Atidaryti naršyklėje", Blocked = "Šio adreso nėra vietos leidžiamųjų sąraše — jis neatsidarys.",
            EditTitle = "Vietos nuorodos", DomainsLabel = "Leidžiami domenai",
            DomainsHint = "Po vieną eilutėje, pvz., docs.example.com. Domenas leidžia ir savo subdomenus. Atsidaro tik https puslapiai.",
            LinksLabel = "Mygtukai", LinkLabel = "Mygtuko užrašas", LinkUrl = "Puslapio adresas (https://…)",
            AddLink = "Pridėti nuorodą", RemoveLink = "Pašalinti", Save = "Išsaugoti", Saving = "Saugoma…",
            Saved = "Nuorodos išsaugotos", SaveFailed = "Nepavyko išsaugoti nuorodų", Cancel = "Atšaukti",
            ErrInvalid = "Tai ne žiniatinklio adresas", ErrNotHttps = "Tik https:// adresai", ErrCredentials = "Be prisijungimo vardo ir slaptažodžio adrese",
            ErrDomain = "Domeno nėra leidžiamųjų sąraše", ErrLabel = "Įveskite užrašą", ErrDomainBad = "Tai ne domenas: {domain}",
            LimitLinks = "Daugiausia {n} nuorodų", Opened = "Atidaryta naršyklėje",
            OpenFailed = "Nepavyko atidaryti naršyklės. Adresas: {url}", Offline = "Nėra ryšio — rodomos paskutinės išsaugotos nuorodos; puslapis gali neįsikelti.",
            ReadFailed = "Nepavyko įkelti nuorodų. Patikrinkite ryšį.",
        },
        ["mk"] = new WebLinksTexts {
            Cmd = "Врски", CmdHint = "Страници за вработените: список за отворање, мени на добавувачот", Title = "Врски",
            Loading = "Врските се вчитуваат…", Empty = "Засега нема врски.", EmptyEditHint = "Додајте страница и домени од кои може да се отвора.",
            Configure = "Постави врски", Back = "Сите врски", OpenExternal = "Отвори во прелистувач", Blocked = "Оваа адреса не е на дозволениот список на локацијата — нема да се отвори.",
            EditTitle = "Врски на локацијата", DomainsLabel = "Дозволени домени",
            DomainsHint = "По една во ред, на пр. docs.example.com. Доменот дозволува и свои поддомени. Се отвораат само https страници.",
            LinksLabel = "Копчиња", LinkLabel = "Ознака на копчето", LinkUrl = "Адреса на страницата (https://…)",
            AddLink = "Додај врска", RemoveLink = "Отстрани", Save = "Зачувај", Saving = "Се зачувува…",
            Saved = "Врските се зачувани", SaveFailed = "Не можеше да се зачуваат врските", Cancel = "Откажи",
            ErrInvalid = "Не е веб-адреса", ErrNotHttps = "Само адреси https://", ErrCredentials = "Без корисничко име и лозинка во адресата",
            ErrDomain = "Доменот не е на дозволениот список", ErrLabel = "Внесете ознака", ErrDomainBad = "Не е домен: {domain}",
            LimitLinks = "Најмногу {n} врски", Opened = "Отворено во прелистувач",
            OpenFailed = "Прелистувачот не можеше да се отвори. Адреса: {url}", Offline = "Нема интернет — прикажани се последните зачувани врски; страницата можеби нема да се вчита.",
            ReadFailed = "Врските не можеа да се вчитаат. Проверете го интернетот.",
        },
        ["ms"] = new WebLinksTexts {
            Cmd = "Pautan", CmdHint = "Halaman untuk staf: senarai semak pembukaan, menu pembekal", Title = "Pautan",
            Loading = "Memuatkan pautan…", Empty = "Belum ada pautan.", EmptyEditHint = "Tambah halaman dan domain yang boleh membukanya.",
            Configure = "Sediakan pautan", Back = "Semua pautan", OpenExternal = "Buka dalam pelayar", Blocked = "Alamat ini tiada dalam senarai dibenarkan lokasi — ia tidak akan dibuka.",
            EditTitle = "Pautan lokasi", DomainsLabel = "Domain dibenarkan",
            DomainsHint = "Satu setiap baris, cth. docs.example.com. Domain turut membenarkan subdomainnya. Hanya halaman https dibuka.",
            LinksLabel = "Butang", LinkLabel = "Label butang", LinkUrl = "Alamat halaman (https://…)",
            AddLink = "Tambah pautan", RemoveLink = "Alih keluar", Save = "Simpan", Saving = "Menyimpan…",
            Saved = "Pautan disimpan", SaveFailed = "Pautan tidak dapat disimpan", Cancel = "Batal",
            ErrInvalid = "Bukan alamat web", ErrNotHttps = "Hanya alamat https://", ErrCredentials = "Tiada log masuk atau kata laluan dalam alamat",
            ErrDomain = "Domain tiada dalam senarai dibenarkan", ErrLabel = "Masukkan label", ErrDomainBad = "Bukan domain: {domain}",
            LimitLinks = "Sehingga {n} pautan", Opened = "Dibuka dalam pelayar",
            OpenFailed = "Pelayar tidak dapat dibuka. Alamat: {url}", Offline = "Tiada sambungan — pautan terakhir yang disimpan ditunjukkan; halaman mungkin tidak dimuatkan.",
            ReadFailed = "Pautan tidak dapat dimuatkan. Semak sambungan.",
        },
        ["mt"] = new WebLinksTexts {
            CmdHint = "Paġni għall-persunal: lista ta’ ftuħ, menu tal-fornitur", Loading = "Qed jitgħabbew il-links…",
            Empty = "Għad m’hemmx links.", EmptyEditHint = "Żid paġna u d-dominji li minnhom tista’ tinfetaħ.", Configure = "Issettja l-links",
            Back = "Il-links kollha", OpenExternal = "Iftaħ fil-browser", Blocked = "Dan l-indirizz mhuwiex fil-lista permessa tal-post — ma jinfetaħx.",
            EditTitle = "Links tal-lokazzjoni", DomainsLabel = "Dominji permessi",
            DomainsHint = "Wieħed f’kull linja, eż. docs.example.com. Dominju jippermetti wkoll is-sottodominji tiegħu. Jinfetħu biss paġni https.",
            LinksLabel = "Buttuni", LinkLabel = "Tikketta tal-buttuna", LinkUrl = "Indirizz tal-paġna (https://…)",
            AddLink = "Żid link", RemoveLink = "Neħħi", Save = "Issejvja", Saving = "Qed jinħażen…",
            Saved = "Links ssejvjati", SaveFailed = "Ma setgħux jinħażnu l-links", Cancel = "Ikkanċella",
            ErrInvalid = "Mhuwiex indirizz web", ErrNotHttps = "Indirizzi https:// biss", ErrCredentials = "L-ebda login jew password fl-indirizz",
            ErrDomain = "Id-dominju mhuwiex fil-lista permessa", ErrLabel = "Daħħlu tikketta", ErrDomainBad = "Mhuwiex dominju: {domain}",
            LimitLinks = "Sa {n} links", Opened = "Infetaħ fil-browser",
            OpenFailed = "Ma setax jinfetaħ il-browser. Indirizz: {url}", Offline = "M’hemmx konnessjoni — qed jintwerew l-aħħar links salvati; il-paġna tista’ ma titgħabbiex.",
            ReadFailed = "Il-links ma setgħux jitgħabbew. Iċċekkja l-konnessjoni.",
        },
        ["nl"] = new WebLinksTexts {
            CmdHint = "Pagina’s voor personeel: openingschecklist, menu van de leverancier", Loading = "Links laden…",
            Empty = "Nog geen links.", EmptyEditHint = "Voeg een pagina toe en de domeinen waarvan ze mag worden geopend.",
            Configure = "Links instellen", Back = "Alle links", OpenExternal = "Openen in browser", Blocked = "Dit adres staat niet op de toegestane lijst van de locatie — het wordt niet geopend.",
            EditTitle = "Links van de vestiging", DomainsLabel = "Toegestane domeinen",
            DomainsHint = "Eén per regel, bijv. docs.example.com. Een domein staat ook zijn subdomeinen toe. Alleen https-pagina’s worden geopend.",
            LinksLabel = "Knoppen", LinkLabel = "Knoplabel", LinkUrl = "Pagina-adres (https://…)",
            AddLink = "Link toevoegen", RemoveLink = "Verwijderen", Save = "Opslaan", Saving = "Opslaan…",
            Saved = "Links opgeslagen", SaveFailed = "Kon de links niet opslaan", Cancel = "Annuleren",
            ErrInvalid = "Geen webadres", ErrNotHttps = "Alleen https://-adressen", ErrCredentials = "Geen login of wachtwoord in het adres",
            ErrDomain = "Domein staat niet op de toegestane lijst", ErrLabel = "Voer een label in", ErrDomainBad = "Geen domein: {domain}",
            LimitLinks = "Maximaal {n} links", Opened = "Geopend in de browser",
            OpenFailed = "De browser kon niet worden geopend. Adres: {url}", Offline = "Geen verbinding — de laatst opgeslagen links worden getoond; de pagina laadt mogelijk niet.",
            ReadFailed = "De links konden niet worden geladen. Controleer de verbinding.",
        },
        ["no"] = new WebLinksTexts {
            Cmd = "Lenker", CmdHint = "Sider for personalet: sjekkliste for åpning, leverandørens meny", Title = "Lenker",
            Loading = "Laster lenker…", Empty = "Ingen lenker ennå.", EmptyEditHint = "Legg til en side og domenene den kan åpnes fra.",
            Configure = "Sett opp lenker", Back = "Alle lenker", OpenExternal = "Åpne i nettleseren", Blocked = "Adressen står ikke på stedets tillatte liste — den åpnes ikke.",
            EditTitle = "Stedets lenker", DomainsLabel = "Tillatte domener",
            DomainsHint = "Én per linje, f.eks. docs.example.com. Et domene tillater også sine underdomener. Bare https-sider åpnes.",
            LinksLabel = "Knapper", LinkLabel = "Knappetekst", LinkUrl = "Sideadresse (https://…)",
            AddLink = "Legg til lenke", RemoveLink = "Fjern", Save = "Lagre", Saving = "Lagrer…",
            Saved = "Lenker lagret", SaveFailed = "Kunne ikke lagre lenkene", Cancel = "Avbryt",
            ErrInvalid = "Ikke en nettadresse", ErrNotHttps = "Bare https://-adresser", ErrCredentials = "Ingen innlogging eller passord i adressen",
            ErrDomain = "Domenet står ikke på den tillatte listen", ErrLabel = "Skriv inn en tekst", ErrDomainBad = "Ikke et domene: {domain}",
            LimitLinks = "Opptil {n} lenker", Opened = "Åpnet i nettleseren",
            OpenFailed = "Kunne ikke åpne nettleseren. Adresse: {url}", Offline = "Ingen tilkobling — de sist lagrede lenkene vises; siden lastes kanskje ikke.",
            ReadFailed = "Kunne ikke laste lenkene. Sjekk tilkoblingen.",
        },
        ["pl"] = new WebLinksTexts {
            Cmd = "Linki", CmdHint = "Strony dla personelu: lista otwarcia, menu dostawcy", Title = "Linki",
            Loading = "Wczytywanie linków…", Empty = "Brak linków.", EmptyEditHint = "Dodaj stronę i domeny, z których można ją otworzyć.",
            Configure = "Skonfiguruj linki", Back = "Wszystkie linki", OpenExternal = "Otwórz w przeglądarce", Blocked = "Tego adresu nie ma na liście dozwolonych punktu — nie otworzy się.",
            EditTitle = "Linki lokalu", DomainsLabel = "Dozwolone domeny",
            DomainsHint = "Po jednym w wierszu, np. docs.example.com. Domena zezwala też na swoje subdomeny. Otwierają się tylko strony https.",
            LinksLabel = "Przyciski", LinkLabel = "Etykieta przycisku", LinkUrl = "Adres strony (https://…)",
            AddLink = "Dodaj link", RemoveLink = "Usuń", Save = "Zapisz", Saving = "Zapisywanie…",
            Saved = "Linki zapisane", SaveFailed = "Nie udało się zapisać linków", Cancel = "Anuluj",
            ErrInvalid = "To nie jest adres internetowy", ErrNotHttps = "Tylko adresy https://", ErrCredentials = "Bez loginu i hasła w adresie",
            ErrDomain = "Domeny nie ma na liście dozwolonych", ErrLabel = "Wpisz etykietę", ErrDomainBad = "To nie domena: {domain}", LimitLinks = "Maksymalnie {n} linków",
            Opened = "Otwarto w przeglądarce", OpenFailed = "Nie udało się otworzyć przeglądarki. Adres: {url}",
            Offline = "Brak połączenia — widać ostatnio zapisane linki; strona może się nie wczytać.",
            ReadFailed = "Nie udało się wczytać linków. Sprawdź połączenie.",
        },
        ["pt"] = new WebLinksTexts {
            CmdHint = "Páginas para os funcionários: lista de abertura, menu do fornecedor", Loading = "Carregando links…",
            Empty = "Ainda não há links.", EmptyEditHint = "Adicione uma página e os domínios a partir dos quais ela pode ser aberta.",
            Configure = "Configurar links", Back = "Todos os links", OpenExternal = "Abrir no navegador", Blocked = "Este endereço não está na lista permitida do estabelecimento — não será aberto.",
            EditTitle = "Links do estabelecimento", DomainsLabel = "Domínios permitidos",
            DomainsHint = "Um por linha, por exemplo docs.example.com. Um domínio permite também seus subdomínios. Só páginas https são abertas.",
            LinksLabel = "Botões", LinkLabel = "Texto do botão", LinkUrl = "Endereço da página (https://…)",
            AddLink = "Adicionar link", RemoveLink = "Remover", Save = "Salvar", Saving = "Salvando…",
            Saved = "Links salvos", SaveFailed = "Não foi possível salvar os links", Cancel = "Cancelar",
            ErrInvalid = "Não é um endereço web", ErrNotHttps = "Somente endereços https://", ErrCredentials = "Sem login nem senha no endereço",
            ErrDomain = "O domínio não está na lista permitida", ErrLabel = "Informe um texto", ErrDomainBad = "Não é um domínio: {domain}",
            LimitLinks = "No máximo {n} links", Opened = "Aberto no navegador",
            OpenFailed = "Não foi possível abrir o navegador. Endereço: {url}", Offline = "Sem conexão — são exibidos os últimos links salvos; a página pode não carregar.",
            ReadFailed = "Não foi possível carregar os links. Verifique a conexão.",
        },
        ["ro"] = new WebLinksTexts {
            Cmd = "Linkuri", CmdHint = "Pagini pentru personal: lista de deschidere, meniul furnizorului", Title = "Linkuri",
            Loading = "Se încarcă linkurile…", Empty = "Încă nu există linkuri.", EmptyEditHint = "Adăugați o pagină și domeniile de pe care poate fi deschisă.",
            Configure = "Configurează linkurile", Back = "Toate linkurile", OpenExternal = "Deschide în browser", Blocked = "Această adresă nu se află pe lista permisă a locației — nu se va deschide.",
            EditTitle = "Linkurile locației", DomainsLabel = "Domenii permise",
            DomainsHint = "Câte una pe rând, de ex. docs.example.com. Un domeniu permite și subdomeniile sale. Se deschid doar paginile https.",
            LinksLabel = "Butoane", LinkLabel = "Eticheta butonului", LinkUrl = "Adresa paginii (https://…)",
            AddLink = "Adaugă link", RemoveLink = "Elimină", Save = "Salvează", Saving = "Se salvează…",
            Saved = "Linkuri salvate", SaveFailed = "Nu s-au putut salva linkurile", Cancel = "Anulează",
            ErrInvalid = "Nu este o adresă web", ErrNotHttps = "Doar adrese https://", ErrCredentials = "Fără utilizator și parolă în adresă",
            ErrDomain = "Domeniul nu se află pe lista permisă", ErrLabel = "Introduceți o etichetă", ErrDomainBad = "Nu este un domeniu: {domain}",
            LimitLinks = "Cel mult {n} linkuri", Opened = "Deschis în browser",
            OpenFailed = "Browserul nu a putut fi deschis. Adresă: {url}", Offline = "Fără conexiune — sunt afișate ultimele linkuri salvate; pagina s-ar putea să nu se încarce.",
            ReadFailed = "Linkurile nu au putut fi încărcate. Verificați conexiunea.",
        },
        ["ru"] = new WebLinksTexts {
            Cmd = "Ссылки", CmdHint = "Страницы для персонала: регламент открытия, меню поставщика", Title = "Ссылки",
            Loading = "Загружаем ссылки…", Empty = "Ссылок пока нет.", EmptyEditHint = "Добавьте страницу и домены, с которых её можно открывать.",
            Configure = "Настроить ссылки", Back = "Все ссылки", OpenExternal = "Открыть в браузере", Blocked = "Адреса нет в разрешённом списке точки — он не откроется.",
            EditTitle = "Ссылки точки", DomainsLabel = "Разрешённые домены",
            DomainsHint = "По одному в строке, например docs.example.com. Домен разрешает и свои поддомены. Открываются только страницы https.",
            LinksLabel = "Кнопки", LinkLabel = "Подпись кнопки", LinkUrl = "Адрес страницы (https://…)",
            AddLink = "Добавить ссылку", RemoveLink = "Убрать", Save = "Сохранить", Saving = "Сохраняем…",
            Saved = "Ссылки сохранены", SaveFailed = "Не удалось сохранить ссылки", Cancel = "Отмена",
            ErrInvalid = "Это не веб-адрес", ErrNotHttps = "Только адреса https://", ErrCredentials = "Без логина и пароля в адресе",
            ErrDomain = "Домена нет в разрешённом списке", ErrLabel = "Впишите подпись", ErrDomainBad = "Не домен: {domain}",
            LimitLinks = "Не больше {n} ссылок", Opened = "Открыто в браузере",
            OpenFailed = "Не удалось открыть браузер. Адрес: {url}", Offline = "Нет связи — показаны последние сохранённые ссылки; страница может не загрузиться.",
            ReadFailed = "Не удалось загрузить ссылки. Проверьте связь.",
        },
        ["sq"] = new WebLinksTexts {
            Cmd = "Lidhje", CmdHint = "Faqe për personelin: lista e hapjes, menuja e furnizuesit", Title = "Lidhje",
            Loading = "Po ngarkohen lidhjet…", Empty = "Ende pa lidhje.", EmptyEditHint = "Shtoni një faqe dhe domenet nga të cilat mund të hapet.",
            Configure = "Konfiguro lidhjet", Back = "Të gjitha lidhjet", OpenExternal = "Hap në shfletues", Blocked = "Kjo adresë nuk është në listën e lejuar të pikës — nuk do të hapet.",
            EditTitle = "Lidhjet e lokalit", DomainsLabel = "Domenet e lejuara",
            DomainsHint = "Një për rresht, p.sh. docs.example.com. Një domen lejon edhe nëndomenet e tij. Hapen vetëm faqet https.",
            LinksLabel = "Butona", LinkLabel = "Etiketa e butonit", LinkUrl = "Adresa e faqes (https://…)",
            AddLink = "Shto lidhje", RemoveLink = "Hiq", Save = "Ruaj", Saving = "Duke ruajtur…",
            Saved = "Lidhjet u ruajtën", SaveFailed = "Lidhjet nuk u ruajtën", Cancel = "Anulo",
            ErrInvalid = "Nuk është adresë uebi", ErrNotHttps = "Vetëm adresa https://", ErrCredentials = "Pa emër përdoruesi dhe fjalëkalim në adresë",
            ErrDomain = "Domeni nuk është në listën e lejuar", ErrLabel = "Shkruani një etiketë", ErrDomainBad = "Nuk është domen: {domain}",
            LimitLinks = "Deri në {n} lidhje", Opened = "U hap në shfletues",
            OpenFailed = "Shfletuesi nuk u hap dot. Adresa: {url}", Offline = "Nuk ka lidhje — shfaqen lidhjet e fundit të ruajtura; faqja mund të mos ngarkohet.",
            ReadFailed = "Lidhjet nuk u ngarkuan dot. Kontrolloni lidhjen me internetin.",
        },
        ["sr"] = new WebLinksTexts {
            Cmd = "Линкови", CmdHint = "Странице за особље: списак за отварање, мени добављача", Title = "Линкови",
            Loading = "Учитавање линкова…", Empty = "Још нема линкова.", EmptyEditHint = "Додајте страницу и домене са којих се може отворити.",
            Configure = "Подеси линкове", Back = "Сви линкови", OpenExternal = "Отвори у прегледачу", Blocked = "Те адресе нема на списку дозвољених локације — неће се отворити.",
            EditTitle = "Линкови локације", DomainsLabel = "Дозвољени домени",
            DomainsHint = "По једна у реду, нпр. docs.example.com. Домен дозвољава и своје поддомене. Отварају се само https странице.",
            LinksLabel = "Дугмад", LinkLabel = "Назив дугмета", LinkUrl = "Адреса странице (https://…)",
            AddLink = "Додај линк", RemoveLink = "Уклони", Save = "Сачувај", Saving = "Чување…",
            Saved = "Линкови су сачувани", SaveFailed = "Није могуће сачувати везе", Cancel = "Откажи",
            ErrInvalid = "Није веб-адреса", ErrNotHttps = "Само адресе https://", ErrCredentials = "Без корисничког имена и лозинке у адреси",
            ErrDomain = "Домена нема на списку дозвољених", ErrLabel = "Унесите назив", ErrDomainBad = "Није домен: {domain}",
            LimitLinks = "Највише {n} линкова", Opened = "Отворено у прегледачу",
            OpenFailed = "Прегледач није могао да се отвори. Адреса: {url}", Offline = "Нема везе — приказани су последњи сачувани линкови; страница се можда неће учитати.",
            ReadFailed = "Линкови нису могли да се учитају. Проверите везу.",
        },
        ["sv"] = new WebLinksTexts {
            Cmd = "Länkar", CmdHint = "Sidor för personal: öppningschecklista, leverantörens meny", Title = "Länkar",
            Loading = "Läser in länkar…", Empty = "Inga länkar ännu.", EmptyEditHint = "Lägg till en sida och de domäner den får öppnas från.",
            Configure = "Ställ in länkar", Back = "Alla länkar", OpenExternal = "Öppna i webbläsaren", Blocked = "Adressen finns inte i platsens tillåtna lista — den öppnas inte.",
            EditTitle = "Platsens länkar", DomainsLabel = "Tillåtna domäner",
            DomainsHint = "En per rad, t.ex. docs.example.com. En domän tillåter även sina underdomäner. Bara https-sidor öppnas.",
            LinksLabel = "Knappar", LinkLabel = "Knappetikett", LinkUrl = "Sidans adress (https://…)",
            AddLink = "Lägg till länk", RemoveLink = "Ta bort", Save = "Spara", Saving = "Sparar…",
            Saved = "Länkar sparade", SaveFailed = "Det gick inte att spara länkarna", Cancel = "Avbryt",
            ErrInvalid = "Inte en webbadress", ErrNotHttps = "Endast https://-adresser", ErrCredentials = "Ingen inloggning eller lösenord i adressen",
            ErrDomain = "Domänen finns inte i den tillåtna listan", ErrLabel = "Ange en etikett", ErrDomainBad = "Inte en domän: {domain}",
            LimitLinks = "Högst {n} länkar", Opened = "Öppnat i webbläsaren",
            OpenFailed = "Webbläsaren kunde inte öppnas. Adress: {url}", Offline = "Ingen anslutning — de senast sparade länkarna visas; sidan kanske inte laddas.",
            ReadFailed = "Länkarna kunde inte laddas. Kontrollera anslutningen.",
        },
        ["th"] = new WebLinksTexts {
            Cmd = "ลิงก์", CmdHint = "หน้าสำหรับพนักงาน: เช็กลิสต์เปิดร้าน เมนูซัพพลายเออร์", Title = "ลิงก์",
            Loading = "กำลังโหลดลิงก์…", Empty = "ยังไม่มีลิงก์", EmptyEditHint = "เพิ่มหน้าและโดเมนที่อนุญาตให้เปิดได้", Configure = "ตั้งค่าลิงก์",
            Back = "ลิงก์ทั้งหมด", OpenExternal = "เปิดในเบราว์เซอร์", Blocked = "ที่อยู่นี้ไม่อยู่ในรายการที่อนุญาตของสาขา — จะเปิดไม่ได้",
            EditTitle = "ลิงก์ของสาขา", DomainsLabel = "โดเมนที่อนุญาต",
            DomainsHint = "บรรทัดละหนึ่งรายการ เช่น docs.example.com โดเมนหนึ่งอนุญาตซับโดเมนด้วย เปิดได้เฉพาะหน้า https",
            LinksLabel = "ปุ่ม", LinkLabel = "ป้ายกำกับปุ่ม", LinkUrl = "ที่อยู่หน้า (https://…)",
            AddLink = "เพิ่มลิงก์", RemoveLink = "นำออก", Save = "บันทึก", Saving = "กำลังบันทึก…",
            Saved = "บันทึกลิงก์แล้ว", SaveFailed = "บันทึกลิงก์ไม่สำเร็จ", Cancel = "ยกเลิก",
            ErrInvalid = "ไม่ใช่ที่อยู่เว็บ", ErrNotHttps = "เฉพาะที่อยู่ https://", ErrCredentials = "ห้ามมีชื่อผู้ใช้และรหัสผ่านในที่อยู่",
            ErrDomain = "โดเมนไม่อยู่ในรายการที่อนุญาต", ErrLabel = "กรอกป้ายกำกับ", ErrDomainBad = "ไม่ใช่โดเมน: {domain}",
            LimitLinks = "ไม่เกิน {n} ลิงก์", Opened = "เปิดในเบราว์เซอร์แล้ว",
            OpenFailed = "เปิดเบราว์เซอร์ไม่ได้ ที่อยู่: {url}", Offline = "ไม่มีการเชื่อมต่อ — แสดงลิงก์ที่บันทึกไว้ล่าสุด หน้าเว็บอาจโหลดไม่ขึ้น",
            ReadFailed = "โหลดลิงก์ไม่ได้ ตรวจสอบการเชื่อมต่อ",
        },
        ["tr"] = new WebLinksTexts {
            Cmd = "Bağlantılar", CmdHint = "Personel için sayfalar: açılış kontrol listesi, tedarikçi menüsü", Title = "Bağlantılar",
            Loading = "Bağlantılar yükleniyor…", Empty = "Henüz bağlantı yok.", EmptyEditHint = "Bir sayfa ve açılabileceği alan adlarını ekleyin.",
            Configure = "Bağlantıları ayarla", Back = "Tüm bağlantılar", OpenExternal = "Tarayıcıda aç", Blocked = "Bu adres lokasyonun izin verilenler listesinde yok — açılmayacak.",
            EditTitle = "Şubenin bağlantıları", DomainsLabel = "İzin verilen alan adları",
            DomainsHint = "Her satıra bir tane, örneğin docs.example.com. Bir alan adı alt alan adlarına da izin verir. Yalnızca https sayfaları açılır.",
            LinksLabel = "Butonlar", LinkLabel = "Buton etiketi", LinkUrl = "Sayfa adresi (https://…)",
            AddLink = "Bağlantı ekle", RemoveLink = "Kaldır", Save = "Kaydet", Saving = "Kaydediliyor…",
            Saved = "Bağlantılar kaydedildi", SaveFailed = "Bağlantılar kaydedilemedi", Cancel = "İptal",
            ErrInvalid = "Web adresi değil", ErrNotHttps = "Yalnızca https:// adresleri", ErrCredentials = "Adreste kullanıcı adı ve parola olmasın",
            ErrDomain = "Alan adı izin verilenler listesinde yok", ErrLabel = "Bir etiket girin", ErrDomainBad = "Alan adı değil: {domain}",
            LimitLinks = "En fazla {n} bağlantı", Opened = "Tarayıcıda açıldı",
            OpenFailed = "Tarayıcı açılamadı. Adres: {url}", Offline = "Bağlantı yok — son kaydedilen bağlantılar gösteriliyor; sayfa yüklenmeyebilir.",
            ReadFailed = "Bağlantılar yüklenemedi. Bağlantıyı kontrol edin.",
        },
        ["uk"] = new WebLinksTexts {
            Cmd = "Посилання", CmdHint = "Сторінки для персоналу: регламент відкриття, меню постачальника", Title = "Посилання",
            Loading = "Завантажуємо посилання…", Empty = "Посилань поки немає.", EmptyEditHint = "Додайте сторінку і домени, з яких її можна відкривати.",
            Configure = "Налаштувати посилання", Back = "Усі посилання", OpenExternal = "Відкрити в браузері", Blocked = "Адреси немає в дозволеному списку локації — вона не відкриється.",
            EditTitle = "Посилання локації", DomainsLabel = "Дозволені домени",
            DomainsHint = "По одному в рядку, наприклад docs.example.com. Домен дозволяє й свої піддомени. Відкриваються лише сторінки https.",
            LinksLabel = "Кнопки", LinkLabel = "Підпис кнопки", LinkUrl = "Адреса сторінки (https://…)",
            AddLink = "Додати посилання", RemoveLink = "Прибрати", Save = "Зберегти", Saving = "Зберігаю…",
            Saved = "Посилання збережено", SaveFailed = "Не вдалося зберегти посилання", Cancel = "Скасувати",
            ErrInvalid = "Це не вебадреса", ErrNotHttps = "Лише адреси https://", ErrCredentials = "Без логіна і пароля в адресі",
            ErrDomain = "Домену немає в дозволеному списку", ErrLabel = "Впишіть підпис", ErrDomainBad = "Це не домен: {domain}",
            LimitLinks = "Не більше {n} посилань", Opened = "Відкрито в браузері",
            OpenFailed = "Не вдалося відкрити браузер. Адреса: {url}", Offline = "Немає зв’язку — показано останні збережені посилання; сторінка може не завантажитися.",
            ReadFailed = "Не вдалося завантажити посилання. Перевірте зв’язок.",
        },
        ["ur"] = new WebLinksTexts {
            Cmd = "لنکس", CmdHint = "عملے کے لیے صفحات: کھلنے کی چیک لسٹ، سپلائر کا مینو", Title = "لنکس",
            Loading = "لنکس لوڈ ہو رہے ہیں…", Empty = "ابھی کوئی لنک نہیں۔", EmptyEditHint = "ایک صفحہ اور وہ ڈومینز شامل کریں جن سے اسے کھولا جا سکتا ہے۔",
            Configure = "لنکس ترتیب دیں", Back = "تمام لنکس", OpenExternal = "براؤزر میں کھولیں", Blocked = "یہ پتہ مقام کی اجازت شدہ فہرست میں نہیں ہے — یہ نہیں کھلے گا۔",
            EditTitle = "مقام کے لنکس", DomainsLabel = "اجازت یافتہ ڈومینز",
            DomainsHint = "ہر لائن میں ایک، مثلاً docs.example.com۔ ڈومین اپنے سب ڈومینز کی بھی اجازت دیتا ہے۔ صرف https صفحات کھلتے ہیں۔",
            LinksLabel = "بٹن", LinkLabel = "بٹن کا لیبل", LinkUrl = "صفحے کا پتہ (https://…)",
            AddLink = "لنک شامل کریں", RemoveLink = "ہٹائیں", Save = "محفوظ کریں", Saving = "محفوظ ہو رہا ہے…",
            Saved = "لنکس محفوظ ہو گئے", SaveFailed = "لنکس محفوظ نہیں ہو سکے", Cancel = "منسوخ کریں",
            ErrInvalid = "یہ ویب پتہ نہیں ہے", ErrNotHttps = "صرف https:// پتے", ErrCredentials = "پتے میں لاگ اِن یا پاس ورڈ نہ ہو",
            ErrDomain = "ڈومین اجازت شدہ فہرست میں نہیں ہے", ErrLabel = "لیبل درج کریں", ErrDomainBad = "یہ ڈومین نہیں ہے: {domain}",
            LimitLinks = "زیادہ سے زیادہ {n} لنکس", Opened = "براؤزر میں کھل گیا",
            OpenFailed = "براؤزر نہیں کھل سکا۔ پتا: {url}", Offline = "کنکشن نہیں ہے — آخری محفوظ کردہ لنکس دکھائے جا رہے ہیں؛ صفحہ شاید لوڈ نہ ہو۔",
            ReadFailed = "لنکس لوڈ نہیں ہو سکے۔ کنکشن چیک کریں۔",
        },
        ["uz"] = new WebLinksTexts {
            Cmd = "Havolalar", CmdHint = "Xodimlar uchun sahifalar: ochilish ro‘yxati, yetkazib beruvchi menyusi", Title = "Havolalar",
            Loading = "Havolalar yuklanmoqda…", Empty = "Hozircha havolalar yo‘q.", EmptyEditHint = "Sahifani va u ochilishi mumkin bo‘lgan domenlarni qo‘shing.",
            Configure = "Havolalarni sozlash", Back = "Barcha havolalar", OpenExternal = "Brauzerda ochish", Blocked = "Bu manzil filialning ruxsat etilgan ro‘yxatida yo‘q — ochilmaydi.",
            EditTitle = "Filial havolalari", DomainsLabel = "Ruxsat etilgan domenlar",
            DomainsHint = "Har bir qatorga bittadan, masalan docs.example.com. Domen o‘zining subdomenlariga ham ruxsat beradi. Faqat https sahifalari ochiladi.",
            LinksLabel = "Tugmalar", LinkLabel = "Tugma yozuvi", LinkUrl = "Sahifa manzili (https://…)",
            AddLink = "Havola qo‘shish", RemoveLink = "Olib tashlash", Save = "Saqlash", Saving = "Saqlanmoqda…",
            Saved = "Havolalar saqlandi", SaveFailed = "Havolalarni saqlab bo‘lmadi", Cancel = "Bekor qilish",
            ErrInvalid = "Veb-manzil emas", ErrNotHttps = "Faqat https:// manzillar", ErrCredentials = "Manzilda login va parol bo‘lmasin",
            ErrDomain = "Domen ruxsat etilgan ro‘yxatda yo‘q", ErrLabel = "Yozuvni kiriting", ErrDomainBad = "Domen emas: {domain}",
            LimitLinks = "Ko‘pi bilan {n} ta havola", Opened = "Brauzerda ochildi",
            OpenFailed = "Brauzerni ochib boʻlmadi. Manzil: {url}", Offline = "Aloqa yoʻq — oxirgi saqlangan havolalar koʻrsatilmoqda; sahifa yuklanmasligi mumkin.",
            ReadFailed = "Havolalarni yuklab boʻlmadi. Aloqani tekshiring.",
        },
        ["vi"] = new WebLinksTexts {
            Cmd = "Liên kết", CmdHint = "Trang dành cho nhân viên: danh mục kiểm tra mở cửa, thực đơn nhà cung cấp", Title = "Liên kết",
            Loading = "Đang tải liên kết…", Empty = "Chưa có liên kết.", EmptyEditHint = "Thêm một trang và các tên miền được phép mở trang đó.",
            Configure = "Thiết lập liên kết", Back = "Tất cả liên kết", OpenExternal = "Mở trong trình duyệt", Blocked = "Địa chỉ này không có trong danh sách cho phép của cơ sở — sẽ không mở được.",
            EditTitle = "Liên kết của cơ sở", DomainsLabel = "Tên miền được phép",
            DomainsHint = "Mỗi dòng một mục, ví dụ docs.example.com. Một tên miền cũng cho phép các tên miền phụ của nó. Chỉ mở được trang https.",
            LinksLabel = "Nút", LinkLabel = "Nhãn nút", LinkUrl = "Địa chỉ trang (https://…)",
            AddLink = "Thêm liên kết", RemoveLink = "Xóa", Save = "Lưu", Saving = "Đang lưu…",
            Saved = "Đã lưu liên kết", SaveFailed = "Không lưu được các liên kết", Cancel = "Hủy",
            ErrInvalid = "Không phải địa chỉ web", ErrNotHttps = "Chỉ nhận địa chỉ https://", ErrCredentials = "Không có tên đăng nhập và mật khẩu trong địa chỉ",
            ErrDomain = "Tên miền không có trong danh sách cho phép", ErrLabel = "Nhập nhãn", ErrDomainBad = "Không phải tên miền: {domain}",
            LimitLinks = "Tối đa {n} liên kết", Opened = "Đã mở trong trình duyệt",
            OpenFailed = "Không mở được trình duyệt. Địa chỉ: {url}", Offline = "Không có kết nối — đang hiển thị các liên kết đã lưu gần nhất; trang có thể không tải được.",
            ReadFailed = "Không tải được liên kết. Hãy kiểm tra kết nối.",
        },
        ["zh"] = new WebLinksTexts {
            Cmd = "链接", CmdHint = "员工页面：开店检查清单、供应商菜单", Title = "链接",
            Loading = "正在加载链接…", Empty = "暂无链接。", EmptyEditHint = "添加页面及其允许来源的域名。",
            Configure = "设置链接", Back = "全部链接", OpenExternal = "在浏览器中打开", Blocked = "该地址不在门店的允许列表中——无法打开。",
            EditTitle = "门店链接", DomainsLabel = "允许的域名",
            DomainsHint = "每行一个，例如 docs.example.com。域名同样允许其子域名。仅可打开 https 页面。",
            LinksLabel = "按钮", LinkLabel = "按钮文字", LinkUrl = "页面地址（https://…）",
            AddLink = "添加链接", RemoveLink = "移除", Save = "保存", Saving = "保存中…",
            Saved = "链接已保存", SaveFailed = "无法保存链接", Cancel = "取消",
            ErrInvalid = "不是网址", ErrNotHttps = "仅限 https:// 地址", ErrCredentials = "地址中不含登录名和密码",
            ErrDomain = "域名不在允许列表中", ErrLabel = "请输入文字", ErrDomainBad = "不是域名：{domain}",
            LimitLinks = "最多 {n} 个链接", Opened = "已在浏览器中打开",
            OpenFailed = "无法打开浏览器。地址：{url}", Offline = "无网络连接——显示最近保存的链接；页面可能无法加载。",
            ReadFailed = "无法加载链接。请检查网络连接。",
        },
    };
}
