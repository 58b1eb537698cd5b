/*
 * Supplies the fixed display strings for a staff-on-line picker, one immutable record per
 * language, and chooses one from a locale tag. Each property carries its English text as an
 * initializer. Each locale entry in the static dictionary sets only the properties it overrides,
 * so anything it leaves out keeps the English value. No entry sets LineProvider or LineSeller, so
 * every language shows the English line marks. The nl, ro, sq and sv entries also omit MasterTag
 * and show "specialist". The static field En must stay declared above ByLocale: static
 * initializers run in textual order, and the "en" entry and the fallback both read En, which would
 * still be null if the order were swapped. Callers take texts from ForLocale and then pass a
 * template through Fill, once per placeholder. Fill uses an ordinal replace of every "{name}"
 * occurrence, so Fill(Assigned, "n", "3") turns "{name} set on {n} line(s)" into "{name} set on 3
 * line(s)". A template without that placeholder comes back unchanged.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Taking.LineStaff;

/// <summary>
/// The line-staff widget texts — "Staff on line" — per locale. The strings ship in code.
/// </summary>
/// <remarks>
/// <see cref="ForLocale"/> picks the texts by the language part of a locale tag; an unknown
/// tag falls back to English. Locales that leave a value unset keep the English default.
/// </remarks>
public sealed record PosLineStaffTexts
{
    /// <summary>The command's label.</summary>
    public string Command { get; init; } = "Staff on line";

    /// <summary>The toast when staff tries to change the assignment on a partly paid bill.</summary>
    public string BlockedPaid { get; init; } =
        "The bill is partly paid — staff on lines can no longer be changed";

    /// <summary>The toast when there is nothing on the ticket to assign anyone to.</summary>
    public string BlockedEmpty { get; init; } = "Add items to the ticket first";

    /// <summary>The popup's own heading.</summary>
    public string Title { get; init; } = "Who did it";

    /// <summary>The popup's own intro — what the assignment DRIVES, which is why it is asked.</summary>
    public string Intro { get; init; } =
        "Pick the employee who performed the service or sold the item. Their pay is " +
        "counted from it: services — to the performer, goods — to the seller instead of the cashier.";

    /// <summary>The scope switch's accessible name.</summary>
    public string ScopeAria { get; init; } = "Which lines";

    /// <summary>The scope switch's first segment — staff on the current line.</summary>
    public string ScopeLine { get; init; } = "This line";

    /// <summary>The scope switch's second segment — one person on every compatible line.</summary>
    public string ScopeAll { get; init; } = "Whole ticket";

    /// <summary>The role label for a service line. Placeholder: <c>{who}</c>.</summary>
    public string RoleProvider { get; init; } = "{who} (service)";

    /// <summary>The role label for a goods line.</summary>
    public string RoleSeller { get; init; } = "Seller (goods)";

    /// <summary>Count of service lines the assignment reaches. Placeholder: <c>{n}</c>.</summary>
    public string TargetsProviders { get; init; } = "Services: {n}";

    /// <summary>The goods counterpart of <see cref="TargetsProviders"/>.</summary>
    public string TargetsSellers { get; init; } = "Goods: {n}";

    /// <summary>CURRENT: the ticket's line(s) all carry the SAME staff member.</summary>
    public string CurrentOne { get; init; } = "Now: {name}";

    /// <summary>CURRENT: the ticket's lines carry more than one member (per-line assignment).</summary>
    public string CurrentMixed { get; init; } = "Now: different employees";

    /// <summary>CURRENT: nobody is assigned yet.</summary>
    public string CurrentNone { get; init; } = "Nobody assigned yet";

    /// <summary>The picker's filter-box placeholder.</summary>
    public string Search { get; init; } = "Find an employee";

    /// <summary>The picker's entry for the logged-in account.</summary>
    public string Me { get; init; } = "Me";

    /// <summary>Shown while the staff list loads.</summary>
    public string Loading { get; init; } = "Loading staff…";

    /// <summary>The picker's empty state.</summary>
    public string None { get; init; } = "No employees found";

    /// <summary>The subtitle tag that marks a specialist.</summary>
    public string MasterTag { get; init; } = "specialist";

    /// <summary>The "Remove" button — returns the line to staff-less.</summary>
    public string Clear { get; init; } = "Remove";

    /// <summary>The "Close" button.</summary>
    public string Close { get; init; } = "Close";

    /// <summary>Toast after an assignment. Placeholders: <c>{name}</c>, <c>{n}</c> (rows).</summary>
    public string Assigned { get; init; } = "{name} set on {n} line(s)";

    /// <summary>Toast after a removal. Placeholder: <c>{n}</c> (rows).</summary>
    public string Cleared { get; init; } = "Employee removed from {n} line(s)";

    /// <summary>The staff mark for a service line. Placeholder: <c>{name}</c>.</summary>
    public string LineProvider { get; init; } = "✂ {name}";

    /// <summary>The staff mark for a goods line. Placeholder: <c>{name}</c>.</summary>
    public string LineSeller { get; init; } = "🛍 {name}";

    /// <summary>
    /// The texts for a locale tag such as "de-AT" or "pt_BR"; only the language part counts.
    /// Legacy tags (nb, iw, in) map to their current ones; an unknown tag yields English.
    /// </summary>
    public static PosLineStaffTexts ForLocale(string locale)
    {
        // The tag is reduced to its language part, which is the form the dictionary keys use. A
        // null locale becomes an empty string rather than throwing. Trim drops surrounding spaces.
        // ToLowerInvariant matches the lower-case keys without depending on the current culture's
        // casing rules. Splitting on both '-' and '_' accepts either separator style. Index 0
        // always exists, because Split returns one element even when no separator is found. Worked
        // cases: " PT_br " becomes "pt_br" and then "pt". "de-AT" becomes "de". "fr" stays "fr".
        // Null or blank input yields "", which is not a key and so falls through to English.
        var tag = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // This runs after the split, so "nb-NO" is first cut to "nb" and then mapped to "no".
        // Likewise "iw-IL" becomes "he" and "in-ID" becomes "id". Without this step those three
        // legacy codes would miss the dictionary and silently get English, even though their
        // languages are present under the current codes. Every other tag passes through unchanged
        // and is looked up as it stands.
        tag = tag switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            _ => tag,
        };
        // The lookup is ordinal, so it works only because the tag was lower-cased above; an
        // upper-case "DE" would not match. Any miss returns En, which is the same object stored
        // under "en". Every call for a given language gets the same shared instance, not a copy.
        // Because the properties are init-only, a caller cannot alter the shared texts. To adjust
        // a value, the caller creates a changed copy with a `with` expression.
        return ByLocale.TryGetValue(tag, out var texts) ? texts : En;
    }

    /// <summary>Replaces the placeholder <c>{name}</c> in <paramref name="s"/> with <paramref name="value"/>.</summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>The English defaults.</summary>
    private static readonly PosLineStaffTexts En = new();

    /// <summary>
    /// Locale tag → texts. An unknown tag falls back to English.
    /// </summary>
    private static readonly Dictionary<string, PosLineStaffTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ar"] = new PosLineStaffTexts
        {
            Command = "أخصائي / بائع",
            BlockedPaid = "الفاتورة مدفوعة جزئيًا — لم يعد ممكنًا تغيير الموظف على البنود",
            BlockedEmpty = "أضف الأصناف إلى الإيصال أولًا",
            Title = "من نفّذ",
            Intro = "اختر الموظف الذي قدّم الخدمة أو باع الصنف. يُحتسب أجره بناءً على ذلك: " +
                    "الخدمات — للمنفّذ، والبضائع — للبائع بدلًا من أمين الصندوق.",
            ScopeAria = "أي البنود",
            ScopeLine = "هذا البند",
            ScopeAll = "الإيصال كاملًا",
            RoleProvider = "{who} (خدمة)",
            RoleSeller = "البائع (بضاعة)",
            TargetsProviders = "الخدمات: {n}",
            TargetsSellers = "البضائع: {n}",
            CurrentOne = "الآن: {name}",
            CurrentMixed = "الآن: موظفون مختلفون",
            CurrentNone = "لم يُعيَّن أحد بعد",
            Search = "البحث عن موظف",
            Me = "أنا",
            Loading = "جارٍ تحميل الموظفين…",
            None = "لم يُعثر على موظفين",
            MasterTag = "أخصائي",
            Clear = "إزالة",
            Close = "إغلاق",
            Assigned = "تم تعيين {name} على {n} بند",
            Cleared = "أُزيل الموظف من {n} بند",
        },
        ["az"] = new PosLineStaffTexts
        {
            Command = "Usta / satıcı",
            BlockedPaid = "Hesab qismən ödənilib — sətirlərdəki işçini artıq dəyişmək olmaz",
            BlockedEmpty = "Əvvəlcə çeka mövqelər əlavə edin",
            Title = "Kim icra edib",
            Intro = "Xidməti göstərən və ya malı satan işçini seçin. Maaşı buna görə hesablanır: " +
                    "xidmətlər — icraçıya, mallar — kassirin əvəzinə satıcıya.",
            ScopeAria = "Hansı sətirlər",
            ScopeLine = "Bu sətir",
            ScopeAll = "Bütün çek",
            RoleProvider = "{who} (xidmət)",
            RoleSeller = "Satıcı (mal)",
            TargetsProviders = "Xidmətlər: {n}",
            TargetsSellers = "Mallar: {n}",
            CurrentOne = "İndi: {name}",
            CurrentMixed = "İndi: müxtəlif işçilər",
            CurrentNone = "Hələ heç kim təyin olunmayıb",
            Search = "İşçi tap",
            Me = "Mən",
            Loading = "İşçilər yüklənir…",
            None = "İşçi tapılmadı",
            MasterTag = "usta",
            Clear = "Çıxar",
            Close = "Bağla",
            Assigned = "{name} {n} sətirdə təyin edildi",
            Cleared = "İşçi {n} sətirdən çıxarıldı",
        },
        ["bg"] = new PosLineStaffTexts
        {
            Command = "Майстор / продавач",
            BlockedPaid = "Сметката е частично платена — служителят по редовете вече не може да се сменя",
            BlockedEmpty = "Първо добавете артикули към бележката",
            Title = "Кой го е направил",
            Intro = "Изберете служителя, който е извършил услугата или е продал артикула. " +
                    "Заплатата му се изчислява от това: услуги — на изпълнителя, стоки — на продавача вместо на касиера.",
            ScopeAria = "Кои редове",
            ScopeLine = "Този ред",
            ScopeAll = "Цяла бележка",
            RoleProvider = "{who} (услуга)",
            RoleSeller = "Продавач (стока)",
            TargetsProviders = "Услуги: {n}",
            TargetsSellers = "Стоки: {n}",
            CurrentOne = "Сега: {name}",
            CurrentMixed = "Сега: различни служители",
            CurrentNone = "Още никой не е назначен",
            Search = "Намиране на служител",
            Me = "Аз",
            Loading = "Зареждане на служителите…",
            None = "Не са намерени служители",
            MasterTag = "майстор",
            Clear = "Премахни",
            Close = "Затвори",
            Assigned = "{name} е зададен на редове: {n}",
            Cleared = "Служителят е махнат от редове: {n}",
        },
        ["bn"] = new PosLineStaffTexts
        {
            Command = "কারিগর / বিক্রেতা",
            BlockedPaid = "বিল আংশিক পরিশোধিত — লাইনে কর্মী আর বদলানো যাবে না",
            BlockedEmpty = "আগে রসিদে আইটেম যোগ করুন",
            Title = "কে করেছেন",
            Intro = "যে কর্মী সেবা দিয়েছেন বা পণ্য বিক্রি করেছেন তাঁকে বেছে নিন। তাঁর বেতন " +
                    "এর ভিত্তিতে গণনা হয়: সেবা — সম্পাদনকারীর, পণ্য — ক্যাশিয়ারের বদলে বিক্রেতার।",
            ScopeAria = "কোন লাইনগুলো",
            ScopeLine = "এই লাইন",
            ScopeAll = "পুরো রসিদ",
            RoleProvider = "{who} (সেবা)",
            RoleSeller = "বিক্রেতা (পণ্য)",
            TargetsProviders = "সেবা: {n}",
            TargetsSellers = "পণ্য: {n}",
            CurrentOne = "এখন: {name}",
            CurrentMixed = "এখন: ভিন্ন ভিন্ন কর্মী",
            CurrentNone = "এখনও কাউকে নিয়োগ করা হয়নি",
            Search = "কর্মী খুঁজুন",
            Me = "আমি",
            Loading = "কর্মী লোড হচ্ছে…",
            None = "কোনো কর্মী পাওয়া যায়নি",
            MasterTag = "বিশেষজ্ঞ",
            Clear = "সরান",
            Close = "বন্ধ করুন",
            Assigned = "{name} {n}টি লাইনে সেট করা হয়েছে",
            Cleared = "কর্মীকে {n}টি লাইন থেকে সরানো হয়েছে",
        },
        ["cs"] = new PosLineStaffTexts
        {
            Command = "Specialista / prodavač",
            BlockedPaid = "Účet je částečně zaplacen — zaměstnance na řádcích už nelze změnit",
            BlockedEmpty = "Nejprve přidejte položky na účtenku",
            Title = "Kdo to udělal",
            Intro = "Vyberte zaměstnance, který službu provedl nebo zboží prodal. Podle toho " +
                    "se počítá jeho mzda: služby — provádějícímu, zboží — prodavači místo pokladní.",
            ScopeAria = "Které řádky",
            ScopeLine = "Tento řádek",
            ScopeAll = "Celá účtenka",
            RoleProvider = "{who} (služba)",
            RoleSeller = "Prodavač (zboží)",
            TargetsProviders = "Služby: {n}",
            TargetsSellers = "Zboží: {n}",
            CurrentOne = "Nyní: {name}",
            CurrentMixed = "Nyní: různí zaměstnanci",
            CurrentNone = "Zatím nikdo nepřiřazen",
            Search = "Najít zaměstnance",
            Me = "Já",
            Loading = "Načítání zaměstnanců…",
            None = "Žádní zaměstnanci nenalezeni",
            MasterTag = "specialista",
            Clear = "Odebrat",
            Close = "Zavřít",
            Assigned = "{name} nastaveno na řádcích: {n}",
            Cleared = "Zaměstnanec odebrán z řádků: {n}",
        },
        ["da"] = new PosLineStaffTexts
        {
            Command = "Fagperson / sælger",
            BlockedPaid = "Regningen er delvist betalt — medarbejderen på linjerne kan ikke længere ændres",
            BlockedEmpty = "Tilføj først varer til bonen",
            Title = "Hvem gjorde det",
            Intro = "Vælg den medarbejder, der udførte ydelsen eller solgte varen. Lønnen beregnes " +
                    "ud fra det: ydelser — til udføreren, varer — til sælgeren i stedet for kassereren.",
            ScopeAria = "Hvilke linjer",
            ScopeLine = "Denne linje",
            ScopeAll = "Hele bonen",
            RoleProvider = "{who} (ydelse)",
            RoleSeller = "Sælger (vare)",
            TargetsProviders = "Ydelser: {n}",
            TargetsSellers = "Varer: {n}",
            CurrentOne = "Nu: {name}",
            CurrentMixed = "Nu: forskellige medarbejdere",
            CurrentNone = "Ingen er tildelt endnu",
            Search = "Find en medarbejder",
            Me = "Mig",
            Loading = "Indlæser medarbejdere…",
            None = "Ingen medarbejdere fundet",
            MasterTag = "fagperson",
            Clear = "Fjern",
            Close = "Luk",
            Assigned = "{name} sat på {n} linje(r)",
            Cleared = "Medarbejder fjernet fra {n} linje(r)",
        },
        ["de"] = new PosLineStaffTexts
        {
            Command = "Fachkraft / Verkäufer",
            BlockedPaid = "Die Rechnung ist teilweise bezahlt — der Mitarbeiter in den Positionen lässt sich nicht mehr ändern",
            BlockedEmpty = "Fügen Sie zuerst Positionen zum Beleg hinzu",
            Title = "Wer hat es gemacht",
            Intro = "Wählen Sie den Mitarbeiter, der die Leistung erbracht oder den Artikel " +
                    "verkauft hat. Danach wird sein Lohn berechnet: Leistungen — für den Ausführenden, " +
                    "Waren — für den Verkäufer statt des Kassierers.",
            ScopeAria = "Welche Positionen",
            ScopeLine = "Diese Position",
            ScopeAll = "Ganzer Beleg",
            RoleProvider = "{who} (Leistung)",
            RoleSeller = "Verkäufer (Ware)",
            TargetsProviders = "Leistungen: {n}",
            TargetsSellers = "Waren: {n}",
            CurrentOne = "Aktuell: {name}",
            CurrentMixed = "Aktuell: verschiedene Mitarbeiter",
            CurrentNone = "Noch niemand zugewiesen",
            Search = "Mitarbeiter suchen",
            Me = "Ich",
            Loading = "Mitarbeiter werden geladen…",
            None = "Keine Mitarbeiter gefunden",
            MasterTag = "Fachkraft",
            Clear = "Entfernen",
            Close = "Schließen",
            Assigned = "{name} für {n} Position(en) festgelegt",
            Cleared = "Mitarbeiter von {n} Position(en) entfernt",
        },
        ["el"] = new PosLineStaffTexts
        {
            Command = "Τεχνίτης / πωλητής",
            BlockedPaid = "Ο λογαριασμός έχει εξοφληθεί μερικώς — ο υπάλληλος στις γραμμές δεν μπορεί πλέον να αλλάξει",
            BlockedEmpty = "Προσθέστε πρώτα προϊόντα στην απόδειξη",
            Title = "Ποιος το έκανε",
            Intro = "Επιλέξτε τον υπάλληλο που παρείχε την υπηρεσία ή πούλησε το προϊόν. Από " +
                    "αυτό υπολογίζεται η αμοιβή του: υπηρεσίες — στον εκτελεστή, προϊόντα — " +
                    "στον πωλητή αντί για τον ταμία.",
            ScopeAria = "Ποιες γραμμές",
            ScopeLine = "Αυτή η γραμμή",
            ScopeAll = "Ολόκληρη η απόδειξη",
            RoleProvider = "{who} (υπηρεσία)",
            RoleSeller = "Πωλητής (προϊόν)",
            TargetsProviders = "Υπηρεσίες: {n}",
            TargetsSellers = "Προϊόντα: {n}",
            CurrentOne = "Τώρα: {name}",
            CurrentMixed = "Τώρα: διαφορετικοί εργαζόμενοι",
            CurrentNone = "Δεν έχει οριστεί ακόμα κανείς",
            Search = "Εύρεση εργαζομένου",
            Me = "Εγώ",
            Loading = "Φόρτωση προσωπικού…",
            None = "Δεν βρέθηκαν εργαζόμενοι",
            MasterTag = "ειδικός",
            Clear = "Αφαίρεση",
            Close = "Κλείσιμο",
            Assigned = "Ο/Η {name} ορίστηκε σε {n} γραμμή(ές)",
            Cleared = "Ο υπάλληλος αφαιρέθηκε από {n} γραμμή(ές)",
        },
        ["es"] = new PosLineStaffTexts
        {
            Command = "Especialista / vendedor",
            BlockedPaid = "La cuenta está pagada en parte: ya no se puede cambiar el empleado de las líneas",
            BlockedEmpty = "Primero añada artículos al ticket",
            Title = "Quién lo hizo",
            Intro = "Elija al empleado que prestó el servicio o vendió el artículo. De ello se " +
                    "calcula su salario: servicios, al ejecutor; productos, al vendedor " +
                    "en lugar del cajero.",
            ScopeAria = "Qué líneas",
            ScopeLine = "Esta línea",
            ScopeAll = "Todo el ticket",
            RoleProvider = "{who} (servicio)",
            RoleSeller = "Vendedor (producto)",
            TargetsProviders = "Servicios: {n}",
            TargetsSellers = "Productos: {n}",
            CurrentOne = "Ahora: {name}",
            CurrentMixed = "Ahora: empleados distintos",
            CurrentNone = "Aún no hay nadie asignado",
            Search = "Buscar empleado",
            Me = "Yo",
            Loading = "Cargando empleados…",
            None = "No se encontraron empleados",
            MasterTag = "especialista",
            Clear = "Quitar",
            Close = "Cerrar",
            Assigned = "{name}: en {n} línea(s)",
            Cleared = "Empleado quitado de {n} línea(s)",
        },
        ["fa"] = new PosLineStaffTexts
        {
            Command = "استادکار / فروشنده",
            BlockedPaid = "صورت\u200Cحساب بخشی پرداخت شده است — کارمند روی ردیف\u200Cها دیگر قابل تغییر نیست",
            BlockedEmpty = "ابتدا اقلام را به رسید اضافه کنید",
            Title = "چه کسی انجام داد",
            Intro = "کارمندی را انتخاب کنید که خدمت را انجام داده یا کالا را فروخته است. " +
                    "حقوق او بر همین اساس محاسبه می\u200Cشود: خدمات — برای انجام\u200Cدهنده، کالاها — " +
                    "برای فروشنده به\u200Cجای صندوق\u200Cدار.",
            ScopeAria = "کدام ردیف\u200Cها",
            ScopeLine = "این ردیف",
            ScopeAll = "کل رسید",
            RoleProvider = "{who} (خدمت)",
            RoleSeller = "فروشنده (کالا)",
            TargetsProviders = "خدمات: {n}",
            TargetsSellers = "کالاها: {n}",
            CurrentOne = "اکنون: {name}",
            CurrentMixed = "اکنون: کارمندان مختلف",
            CurrentNone = "هنوز کسی تعیین نشده",
            Search = "جست\u200Cوجوی کارمند",
            Me = "من",
            Loading = "در حال بارگذاری کارکنان…",
            None = "کارمندی پیدا نشد",
            MasterTag = "متخصص",
            Clear = "حذف",
            Close = "بستن",
            Assigned = "{name} روی {n} ردیف تنظیم شد",
            Cleared = "کارمند از {n} ردیف برداشته شد",
        },
        ["fi"] = new PosLineStaffTexts
        {
            Command = "Ammattilainen / myyjä",
            BlockedPaid = "Lasku on maksettu osittain — rivien työntekijää ei voi enää vaihtaa",
            BlockedEmpty = "Lisää ensin tuotteita kuittiin",
            Title = "Kuka teki",
            Intro = "Valitse työntekijä, joka suoritti palvelun tai myi tuotteen. Hänen " +
                    "palkkansa lasketaan tämän perusteella: palvelut — suorittajalle, " +
                    "tuotteet — myyjälle kassanhoitajan sijaan.",
            ScopeAria = "Mitkä rivit",
            ScopeLine = "Tämä rivi",
            ScopeAll = "Koko kuitti",
            RoleProvider = "{who} (palvelu)",
            RoleSeller = "Myyjä (tuote)",
            TargetsProviders = "Palvelut: {n}",
            TargetsSellers = "Tuotteet: {n}",
            CurrentOne = "Nyt: {name}",
            CurrentMixed = "Nyt: eri työntekijät",
            CurrentNone = "Ketään ei ole vielä määritetty",
            Search = "Etsi työntekijä",
            Me = "Minä",
            Loading = "Ladataan työntekijöitä…",
            None = "Työntekijöitä ei löytynyt",
            MasterTag = "ammattilainen",
            Clear = "Poista",
            Close = "Sulje",
            Assigned = "{name} asetettu riveille: {n}",
            Cleared = "Työntekijä poistettu riveiltä: {n}",
        },
        ["fr"] = new PosLineStaffTexts
        {
            Command = "Spécialiste / vendeur",
            BlockedPaid = "L’addition est partiellement réglée — l’employé sur les lignes ne peut plus être modifié",
            BlockedEmpty = "Ajoutez d’abord des articles au ticket",
            Title = "Qui l’a fait",
            Intro = "Choisissez l’employé qui a réalisé la prestation ou vendu l’article. Sa " +
                    "rémunération en dépend : prestations — pour l’exécutant, produits — " +
                    "pour le vendeur à la place du caissier.",
            ScopeAria = "Quelles lignes",
            ScopeLine = "Cette ligne",
            ScopeAll = "Ticket entier",
            RoleProvider = "{who} (prestation)",
            RoleSeller = "Vendeur (produit)",
            TargetsProviders = "Prestations : {n}",
            TargetsSellers = "Produits : {n}",
            CurrentOne = "Actuellement : {name}",
            CurrentMixed = "Actuellement : employés différents",
            CurrentNone = "Personne n’est encore affecté",
            Search = "Trouver un employé",
            Me = "Moi",
            Loading = "Chargement des employés…",
            None = "Aucun employé trouvé",
            MasterTag = "Spécialiste",
            Clear = "Retirer",
            Close = "Fermer",
            Assigned = "{name} défini sur {n} ligne(s)",
            Cleared = "Employé retiré de {n} ligne(s)",
        },
        ["he"] = new PosLineStaffTexts
        {
            Command = "בעל מקצוע / מוכר",
            BlockedPaid = "החשבון שולם חלקית — לא ניתן עוד לשנות את העובד בשורות",
            BlockedEmpty = "קודם הוסיפו פריטים לקבלה",
            Title = "מי ביצע",
            Intro = "בחרו את העובד שביצע את השירות או מכר את הפריט. שכרו מחושב לפי זה: " +
                    "שירותים — למבצע, מוצרים — למוכר במקום הקופאי.",
            ScopeAria = "אילו שורות",
            ScopeLine = "שורה זו",
            ScopeAll = "כל הקבלה",
            RoleProvider = "{who} (שירות)",
            RoleSeller = "מוכר (סחורה)",
            TargetsProviders = "שירותים: {n}",
            TargetsSellers = "סחורות: {n}",
            CurrentOne = "כעת: {name}",
            CurrentMixed = "כעת: עובדים שונים",
            CurrentNone = "עדיין לא הוקצה אף אחד",
            Search = "חיפוש עובד",
            Me = "אני",
            Loading = "טוען עובדים…",
            None = "לא נמצאו עובדים",
            MasterTag = "מומחה",
            Clear = "הסרה",
            Close = "סגירה",
            Assigned = "{name} הוגדר ב-{n} שורות",
            Cleared = "העובד הוסר מ-{n} שורות",
        },
        ["hi"] = new PosLineStaffTexts
        {
            Command = "कारीगर / विक्रेता",
            BlockedPaid = "बिल आंशिक रूप से चुकाया जा चुका है — लाइनों पर कर्मचारी अब नहीं बदला जा सकता",
            BlockedEmpty = "पहले रसीद में आइटम जोड़ें",
            Title = "किसने किया",
            Intro = "उस कर्मचारी को चुनें जिसने सेवा दी या सामान बेचा। उसका वेतन इसी से " +
                    "गिना जाता है: सेवाएँ — कर्ता को, सामान — कैशियर की जगह विक्रेता को।",
            ScopeAria = "कौन-सी लाइनें",
            ScopeLine = "यह लाइन",
            ScopeAll = "पूरी रसीद",
            RoleProvider = "{who} (सेवा)",
            RoleSeller = "विक्रेता (सामान)",
            TargetsProviders = "सेवाएँ: {n}",
            TargetsSellers = "सामान: {n}",
            CurrentOne = "अभी: {name}",
            CurrentMixed = "अभी: अलग-अलग कर्मचारी",
            CurrentNone = "अभी तक किसी को नियुक्त नहीं किया गया",
            Search = "कर्मचारी खोजें",
            Me = "मैं",
            Loading = "कर्मचारी लोड हो रहे हैं…",
            None = "कोई कर्मचारी नहीं मिला",
            MasterTag = "विशेषज्ञ",
            Clear = "हटाएँ",
            Close = "बंद करें",
            Assigned = "{name} को {n} लाइन पर सेट किया गया",
            Cleared = "कर्मचारी को {n} लाइन से हटाया गया",
        },
        ["hr"] = new PosLineStaffTexts
        {
            Command = "Majstor / prodavač",
            BlockedPaid = "Račun je djelomično plaćen — zaposlenika na stavkama više nije moguće promijeniti",
            BlockedEmpty = "Najprije dodajte stavke na račun",
            Title = "Tko je obavio",
            Intro = "Odaberite zaposlenika koji je obavio uslugu ili prodao artikl. Prema tome " +
                    "se računa njegova plaća: usluge — izvršitelju, roba — prodavaču umjesto blagajnika.",
            ScopeAria = "Koje stavke",
            ScopeLine = "Ova stavka",
            ScopeAll = "Cijeli račun",
            RoleProvider = "{who} (usluga)",
            RoleSeller = "Prodavač (roba)",
            TargetsProviders = "Usluge: {n}",
            TargetsSellers = "Roba: {n}",
            CurrentOne = "Trenutno: {name}",
            CurrentMixed = "Trenutno: različiti zaposlenici",
            CurrentNone = "Još nitko nije dodijeljen",
            Search = "Pronađi zaposlenika",
            Me = "Ja",
            Loading = "Učitavanje zaposlenika…",
            None = "Zaposlenici nisu pronađeni",
            MasterTag = "majstor",
            Clear = "Ukloni",
            Close = "Zatvori",
            Assigned = "{name} postavljen na stavkama: {n}",
            Cleared = "Zaposlenik uklonjen sa stavki: {n}",
        },
        ["hu"] = new PosLineStaffTexts
        {
            Command = "Szakember / eladó",
            BlockedPaid = "A számla részben ki van fizetve — a soroknál lévő munkatárs már nem módosítható",
            BlockedEmpty = "Először adjon tételeket a nyugtához",
            Title = "Ki végezte",
            Intro = "Válassza ki a munkatársat, aki a szolgáltatást nyújtotta vagy az árut " +
                    "eladta. A fizetése ez alapján számolódik: szolgáltatások — a " +
                    "teljesítőnek, áruk — az eladónak a pénztáros helyett.",
            ScopeAria = "Mely sorok",
            ScopeLine = "Ez a sor",
            ScopeAll = "Teljes nyugta",
            RoleProvider = "{who} (szolgáltatás)",
            RoleSeller = "Eladó (áru)",
            TargetsProviders = "Szolgáltatások: {n}",
            TargetsSellers = "Áruk: {n}",
            CurrentOne = "Jelenleg: {name}",
            CurrentMixed = "Jelenleg: különböző munkatársak",
            CurrentNone = "Még senki sincs kijelölve",
            Search = "Munkatárs keresése",
            Me = "Én",
            Loading = "Munkatársak betöltése…",
            None = "Nem található munkatárs",
            MasterTag = "szakember",
            Clear = "Eltávolítás",
            Close = "Bezárás",
            Assigned = "{name} beállítva {n} soron",
            Cleared = "A munkatárs eltávolítva {n} sorról",
        },
        ["hy"] = new PosLineStaffTexts
        {
            Command = "Վարպետ / վաճառող",
            BlockedPaid = "Հաշիվը մասամբ վճարված է — տողերի աշխատակցին այլևս հնարավոր չէ փոխել",
            BlockedEmpty = "Սկզբում ավելացրեք դիրքեր չեկում",
            Title = "Ով է կատարել",
            Intro = "Ընտրեք աշխատակցին, ով մատուցել է ծառայությունը կամ վաճառել է ապրանքը. " +
                    "Նրա աշխատավարձը հաշվարկվում է դրա հիման վրա. ծառայություններ — կատարողին, " +
                    "ապրանքներ — վաճառողին՝ գանձապահի փոխարեն.",
            ScopeAria = "Որ տողերը",
            ScopeLine = "Այս տողը",
            ScopeAll = "Ամբողջ չեկը",
            RoleProvider = "{who} (ծառայություն)",
            RoleSeller = "Վաճառող (ապրանք)",
            TargetsProviders = "Ծառայություններ: {n}",
            TargetsSellers = "Ապրանքներ: {n}",
            CurrentOne = "Հիմա: {name}",
            CurrentMixed = "Հիմա: տարբեր աշխատակիցներ",
            CurrentNone = "Դեռ ոչ ոք նշանակված չէ",
            Search = "Գտնել աշխատակից",
            Me = "Ես",
            Loading = "Աշխատակիցները բեռնվում են…",
            None = "Աշխատակիցներ չեն գտնվել",
            MasterTag = "վարպետ",
            Clear = "Հեռացնել",
            Close = "Փակել",
            Assigned = "{name}՝ {n} տողում",
            Cleared = "Աշխատակիցը հանվել է {n} տողից",
        },
        ["id"] = new PosLineStaffTexts
        {
            Command = "Spesialis / penjual",
            BlockedPaid = "Tagihan sudah dibayar sebagian — staf pada baris tidak dapat diubah lagi",
            BlockedEmpty = "Tambahkan item ke struk terlebih dahulu",
            Title = "Siapa yang mengerjakan",
            Intro = "Pilih karyawan yang melakukan layanan atau menjual barang. Gajinya dihitung " +
                    "berdasarkan ini: layanan — untuk pelaksana, barang — untuk penjual sebagai pengganti kasir.",
            ScopeAria = "Baris mana",
            ScopeLine = "Baris ini",
            ScopeAll = "Seluruh struk",
            RoleProvider = "{who} (layanan)",
            RoleSeller = "Penjual (barang)",
            TargetsProviders = "Layanan: {n}",
            TargetsSellers = "Barang: {n}",
            CurrentOne = "Saat ini: {name}",
            CurrentMixed = "Saat ini: karyawan berbeda",
            CurrentNone = "Belum ada yang ditugaskan",
            Search = "Cari karyawan",
            Me = "Saya",
            Loading = "Memuat karyawan…",
            None = "Karyawan tidak ditemukan",
            MasterTag = "spesialis",
            Clear = "Hapus",
            Close = "Tutup",
            Assigned = "{name} diatur pada {n} baris",
            Cleared = "Karyawan dilepas dari {n} baris",
        },
        ["it"] = new PosLineStaffTexts
        {
            Command = "Operatore / venditore",
            BlockedPaid = "Il conto è pagato in parte — il dipendente sulle righe non può più essere cambiato",
            BlockedEmpty = "Prima aggiunga gli articoli allo scontrino",
            Title = "Chi l’ha fatto",
            Intro = "Scelga il dipendente che ha eseguito il servizio o venduto l’articolo. Da " +
                    "questo dipende il calcolo del suo compenso: servizi — all’esecutore, " +
                    "merce — al venditore al posto del cassiere.",
            ScopeAria = "Quali righe",
            ScopeLine = "Questa riga",
            ScopeAll = "Intero scontrino",
            RoleProvider = "{who} (servizio)",
            RoleSeller = "Venditore (merce)",
            TargetsProviders = "Servizi: {n}",
            TargetsSellers = "Merce: {n}",
            CurrentOne = "Ora: {name}",
            CurrentMixed = "Ora: dipendenti diversi",
            CurrentNone = "Nessuno assegnato finora",
            Search = "Trova dipendente",
            Me = "Io",
            Loading = "Caricamento dei dipendenti…",
            None = "Nessun dipendente trovato",
            MasterTag = "operatore",
            Clear = "Rimuovi",
            Close = "Chiudi",
            Assigned = "{name} impostato su {n} riga/righe",
            Cleared = "Dipendente rimosso da {n} riga/righe",
        },
        ["ja"] = new PosLineStaffTexts
        {
            Command = "担当者／販売員",
            BlockedPaid = "会計は一部支払い済みです — 行の担当者はもう変更できません",
            BlockedEmpty = "先に明細をレシートに追加してください",
            Title = "担当者",
            Intro = "サービスを行った、または商品を販売した従業員を選択してください。" +
                    "給与はこれをもとに計算されます：サービス — 実施者、商品 — レジ担当ではなく販売者。",
            ScopeAria = "対象の明細",
            ScopeLine = "この明細",
            ScopeAll = "レシート全体",
            RoleProvider = "{who}（サービス）",
            RoleSeller = "販売者（商品）",
            TargetsProviders = "サービス：{n}",
            TargetsSellers = "商品：{n}",
            CurrentOne = "現在：{name}",
            CurrentMixed = "現在：複数のスタッフ",
            CurrentNone = "まだ誰も割り当てられていません",
            Search = "スタッフを検索",
            Me = "自分",
            Loading = "スタッフを読み込み中…",
            None = "スタッフが見つかりません",
            MasterTag = "スペシャリスト",
            Clear = "削除",
            Close = "閉じる",
            Assigned = "{name}を{n}行に設定しました",
            Cleared = "{n}行から従業員を外しました",
        },
        ["ka"] = new PosLineStaffTexts
        {
            Command = "ოსტატი / გამყიდველი",
            BlockedPaid = "ანგარიში ნაწილობრივ გადახდილია — სტრიქონებზე თანამშრომლის შეცვლა აღარ შეიძლება",
            BlockedEmpty = "ჯერ დაამატეთ პოზიციები ჩეკში",
            Title = "ვინ შეასრულა",
            Intro = "აირჩიეთ თანამშრომელი, რომელმაც მომსახურება გასწია ან საქონელი გაყიდა. " +
                    "მისი ხელფასი ამის მიხედვით გამოითვლება: მომსახურება — შემსრულებელს, " +
                    "საქონელი — გამყიდველს მოლარის ნაცვლად.",
            ScopeAria = "რომელი სტრიქონები",
            ScopeLine = "ეს სტრიქონი",
            ScopeAll = "მთელი ჩეკი",
            RoleProvider = "{who} (მომსახურება)",
            RoleSeller = "გამყიდველი (საქონელი)",
            TargetsProviders = "მომსახურება: {n}",
            TargetsSellers = "საქონელი: {n}",
            CurrentOne = "ახლა: {name}",
            CurrentMixed = "ახლა: სხვადასხვა თანამშრომელი",
            CurrentNone = "ჯერ არავინ არის დანიშნული",
            Search = "თანამშრომლის ძებნა",
            Me = "მე",
            Loading = "თანამშრომლები იტვირთება…",
            None = "თანამშრომლები ვერ მოიძებნა",
            MasterTag = "ოსტატი",
            Clear = "ამოღება",
            Close = "დახურვა",
            Assigned = "{name} — სტრიქონებზე: {n}",
            Cleared = "თანამშრომელი მოხსნილია სტრიქონებიდან: {n}",
        },
        ["kk"] = new PosLineStaffTexts
        {
            Command = "Шебер / сатушы",
            BlockedPaid = "Шот ішінара төленген — жолдардағы қызметкерді енді өзгертуге болмайды",
            BlockedEmpty = "Алдымен чекке позициялар қосыңыз",
            Title = "Кім жасады",
            Intro = "Қызмет көрсеткен немесе тауар сатқан қызметкерді таңдаңыз. Жалақысы " +
                    "осыған қарай есептеледі: қызметтер — орындаушыға, тауарлар — кассирдің орнына сатушыға.",
            ScopeAria = "Қай жолдар",
            ScopeLine = "Осы жол",
            ScopeAll = "Бүкіл чек",
            RoleProvider = "{who} (қызмет)",
            RoleSeller = "Сатушы (тауар)",
            TargetsProviders = "Қызметтер: {n}",
            TargetsSellers = "Тауарлар: {n}",
            CurrentOne = "Қазір: {name}",
            CurrentMixed = "Қазір: әртүрлі қызметкерлер",
            CurrentNone = "Әзірге ешкім тағайындалмаған",
            Search = "Қызметкерді табу",
            Me = "Мен",
            Loading = "Қызметкерлер жүктелуде…",
            None = "Қызметкерлер табылмады",
            MasterTag = "шебер",
            Clear = "Алып тастау",
            Close = "Жабу",
            Assigned = "{name} — жолдарда: {n}",
            Cleared = "Қызметкер жолдардан алынды: {n}",
        },
        ["ko"] = new PosLineStaffTexts
        {
            Command = "담당자 / 판매자",
            BlockedPaid = "계산서가 일부 결제되었습니다 — 줄의 담당 직원은 더 이상 변경할 수 없습니다",
            BlockedEmpty = "먼저 영수증에 품목을 추가하세요",
            Title = "수행한 사람",
            Intro = "서비스를 제공했거나 상품을 판매한 직원을 선택하세요. 급여가 이를 기준으로 " +
                    "계산됩니다: 서비스 — 수행자, 상품 — 계산원 대신 판매자.",
            ScopeAria = "대상 줄",
            ScopeLine = "이 줄",
            ScopeAll = "영수증 전체",
            RoleProvider = "{who}(서비스)",
            RoleSeller = "판매자(상품)",
            TargetsProviders = "서비스: {n}",
            TargetsSellers = "상품: {n}",
            CurrentOne = "현재: {name}",
            CurrentMixed = "현재: 서로 다른 직원",
            CurrentNone = "아직 지정된 사람이 없습니다",
            Search = "직원 찾기",
            Me = "나",
            Loading = "직원을 불러오는 중…",
            None = "직원을 찾을 수 없습니다",
            MasterTag = "전문가",
            Clear = "해제",
            Close = "닫기",
            Assigned = "{name}을(를) {n}개 줄에 지정했습니다",
            Cleared = "{n}개 줄에서 직원을 해제했습니다",
        },
        ["lt"] = new PosLineStaffTexts
        {
            Command = "Meistras / pardavėjas",
            BlockedPaid = "Sąskaita iš dalies apmokėta — darbuotojo eilutėse pakeisti nebegalima",
            BlockedEmpty = "Pirmiausia pridėkite pozicijų į čekį",
            Title = "Kas atliko",
            Intro = "Pasirinkite darbuotoją, kuris suteikė paslaugą arba pardavė prekę. Pagal " +
                    "tai skaičiuojamas jo atlyginimas: paslaugos — vykdytojui, prekės — pardavėjui " +
                    "vietoje kasininko.",
            ScopeAria = "Kurios eilutės",
            ScopeLine = "Ši eilutė",
            ScopeAll = "Visas čekis",
            RoleProvider = "{who} (paslauga)",
            RoleSeller = "Pardavėjas (prekė)",
            TargetsProviders = "Paslaugų: {n}",
            TargetsSellers = "Prekių: {n}",
            CurrentOne = "Dabar: {name}",
            CurrentMixed = "Dabar: skirtingi darbuotojai",
            CurrentNone = "Kol kas niekas nepaskirtas",
            Search = "Rasti darbuotoją",
            Me = "Aš",
            Loading = "Įkeliami darbuotojai…",
            None = "Darbuotojų nerasta",
            MasterTag = "meistras",
            Clear = "Pašalinti",
            Close = "Uždaryti",
            Assigned = "{name} nustatytas eilutėse: {n}",
            Cleared = "Darbuotojas pašalintas iš eilučių: {n}",
        },
        ["mk"] = new PosLineStaffTexts
        {
            Command = "Мајстор / продавач",
            BlockedPaid = "Сметката е делумно платена — вработениот на ставките повеќе не може да се смени",
            BlockedEmpty = "Прво додајте ставки во сметката",
            Title = "Кој го направил",
            Intro = "Изберете го вработениот што ја извршил услугата или ја продал стоката. Од тоа " +
                    "се пресметува неговата плата: услуги — на извршителот, стока — на продавачот наместо на касиерот.",
            ScopeAria = "Кои ставки",
            ScopeLine = "Оваа ставка",
            ScopeAll = "Цела сметка",
            RoleProvider = "{who} (услуга)",
            RoleSeller = "Продавач (стока)",
            TargetsProviders = "Услуги: {n}",
            TargetsSellers = "Стока: {n}",
            CurrentOne = "Сега: {name}",
            CurrentMixed = "Сега: различни вработени",
            CurrentNone = "Засега никој не е назначен",
            Search = "Најди вработен",
            Me = "Јас",
            Loading = "Се вчитуваат вработените…",
            None = "Не се пронајдени вработени",
            MasterTag = "мајстор",
            Clear = "Отстрани",
            Close = "Затвори",
            Assigned = "{name} е поставен на ставки: {n}",
            Cleared = "Вработениот е отстранет од ставки: {n}",
        },
        ["ms"] = new PosLineStaffTexts
        {
            Command = "Pakar / penjual",
            BlockedPaid = "Bil telah dibayar sebahagian — staf pada baris tidak boleh diubah lagi",
            BlockedEmpty = "Tambah item ke dalam resit dahulu",
            Title = "Siapa yang melakukan",
            Intro = "Pilih pekerja yang memberi perkhidmatan atau menjual barang. Gajinya " +
                    "dikira berdasarkan itu: perkhidmatan — kepada pelaksana, barangan — kepada penjual, bukan juruwang.",
            ScopeAria = "Baris yang mana",
            ScopeLine = "Baris ini",
            ScopeAll = "Seluruh resit",
            RoleProvider = "{who} (perkhidmatan)",
            RoleSeller = "Penjual (barangan)",
            TargetsProviders = "Perkhidmatan: {n}",
            TargetsSellers = "Barangan: {n}",
            CurrentOne = "Kini: {name}",
            CurrentMixed = "Kini: pekerja berbeza",
            CurrentNone = "Belum ada yang ditugaskan",
            Search = "Cari pekerja",
            Me = "Saya",
            Loading = "Memuatkan pekerja…",
            None = "Tiada pekerja ditemui",
            MasterTag = "pakar",
            Clear = "Alih keluar",
            Close = "Tutup",
            Assigned = "{name} ditetapkan pada {n} baris",
            Cleared = "Pekerja dikeluarkan daripada {n} baris",
        },
        ["mt"] = new PosLineStaffTexts
        {
            Command = "Speċjalista / bejjiegħ",
            BlockedPaid = "Il-kont huwa mħallas parzjalment — l-impjegat fuq ir-ringieli ma jistax jinbidel aktar",
            BlockedEmpty = "L-ewwel żid oġġetti mal-irċevuta",
            Title = "Min għamlu",
            Intro = "Agħżel l-impjegat li wettaq is-servizz jew biegħ l-oġġett. Il-paga tiegħu tiġi " +
                    "kkalkulata minn hekk: servizzi — lill-eżekutur, oġġetti — lill-bejjiegħ minflok il-kaxxier.",
            ScopeAria = "Liema ringieli",
            ScopeLine = "Dan ir-ringiel",
            ScopeAll = "L-irċevuta kollha",
            RoleProvider = "{who} (servizz)",
            RoleSeller = "Bejjiegħ (oġġetti)",
            TargetsProviders = "Servizzi: {n}",
            TargetsSellers = "Oġġetti: {n}",
            CurrentOne = "Issa: {name}",
            CurrentMixed = "Issa: impjegati differenti",
            CurrentNone = "Għadu ħadd mhu assenjat",
            Search = "Fittex impjegat",
            Me = "Jien",
            Loading = "Qed jitgħabbew l-impjegati…",
            None = "Ma nstab ebda impjegat",
            MasterTag = "speċjalista",
            Clear = "Neħħi",
            Close = "Agħlaq",
            Assigned = "{name} issettjat fuq {n} ringiel/ringieli",
            Cleared = "Impjegat tneħħa minn {n} ringiel/ringieli",
        },
        ["nl"] = new PosLineStaffTexts
        {
            Command = "Specialist / verkoper",
            BlockedPaid = "De rekening is gedeeltelijk betaald — de medewerker op de regels kan niet meer worden gewijzigd",
            BlockedEmpty = "Voeg eerst items toe aan de bon",
            Title = "Wie het deed",
            Intro = "Kies de medewerker die de dienst heeft verleend of het artikel heeft verkocht. " +
                    "Op basis daarvan wordt het loon berekend: diensten — voor de uitvoerder, goederen — voor de verkoper in plaats van de kassier.",
            ScopeAria = "Welke regels",
            ScopeLine = "Deze regel",
            ScopeAll = "Hele bon",
            RoleProvider = "{who} (dienst)",
            RoleSeller = "Verkoper (goederen)",
            TargetsProviders = "Diensten: {n}",
            TargetsSellers = "Goederen: {n}",
            CurrentOne = "Nu: {name}",
            CurrentMixed = "Nu: verschillende medewerkers",
            CurrentNone = "Nog niemand toegewezen",
            Search = "Medewerker zoeken",
            Me = "Ik",
            Loading = "Medewerkers laden…",
            None = "Geen medewerkers gevonden",
            Clear = "Verwijderen",
            Close = "Sluiten",
            Assigned = "{name} ingesteld op {n} regel(s)",
            Cleared = "Medewerker verwijderd van {n} regel(s)",
        },
        ["no"] = new PosLineStaffTexts
        {
            Command = "Fagperson / selger",
            BlockedPaid = "Regningen er delvis betalt — ansatt på linjene kan ikke lenger endres",
            BlockedEmpty = "Legg først varer til i kvitteringen",
            Title = "Hvem gjorde det",
            Intro = "Velg den ansatte som utførte tjenesten eller solgte varen. Lønnen beregnes ut fra " +
                    "dette: tjenester — til utføreren, varer — til selgeren i stedet for kassereren.",
            ScopeAria = "Hvilke linjer",
            ScopeLine = "Denne linjen",
            ScopeAll = "Hele kvitteringen",
            RoleProvider = "{who} (tjeneste)",
            RoleSeller = "Selger (vare)",
            TargetsProviders = "Tjenester: {n}",
            TargetsSellers = "Varer: {n}",
            CurrentOne = "Nå: {name}",
            CurrentMixed = "Nå: ulike ansatte",
            CurrentNone = "Ingen er tildelt ennå",
            Search = "Finn en ansatt",
            Me = "Meg",
            Loading = "Laster ansatte…",
            None = "Fant ingen ansatte",
            MasterTag = "fagperson",
            Clear = "Fjern",
            Close = "Lukk",
            Assigned = "{name} satt på {n} linje(r)",
            Cleared = "Ansatt fjernet fra {n} linje(r)",
        },
        ["pl"] = new PosLineStaffTexts
        {
            Command = "Specjalista / sprzedawca",
            BlockedPaid = "Rachunek jest częściowo opłacony — pracownika przy pozycjach nie można już zmienić",
            BlockedEmpty = "Proszę najpierw dodać pozycje do paragonu",
            Title = "Kto wykonał",
            Intro = "Proszę wybrać pracownika, który wykonał usługę lub sprzedał towar. Od tego " +
                    "liczone jest jego wynagrodzenie: usługi — wykonawcy, towary — sprzedawcy zamiast kasjera.",
            ScopeAria = "Które pozycje",
            ScopeLine = "Ta pozycja",
            ScopeAll = "Cały paragon",
            RoleProvider = "{who} (usługa)",
            RoleSeller = "Sprzedawca (towar)",
            TargetsProviders = "Usługi: {n}",
            TargetsSellers = "Towary: {n}",
            CurrentOne = "Teraz: {name}",
            CurrentMixed = "Teraz: różni pracownicy",
            CurrentNone = "Nikt jeszcze nie przypisany",
            Search = "Znajdź pracownika",
            Me = "Ja",
            Loading = "Wczytywanie pracowników…",
            None = "Nie znaleziono pracowników",
            MasterTag = "specjalista",
            Clear = "Usuń",
            Close = "Zamknij",
            Assigned = "{name} ustawiono przy pozycjach: {n}",
            Cleared = "Pracownika zdjęto z pozycji: {n}",
        },
        ["pt"] = new PosLineStaffTexts
        {
            Command = "Profissional / vendedor",
            BlockedPaid = "A conta está parcialmente paga — o funcionário nas linhas não pode mais ser alterado",
            BlockedEmpty = "Primeiro adicione itens ao recibo",
            Title = "Quem fez",
            Intro = "Escolha o funcionário que prestou o serviço ou vendeu o item. Dele depende o " +
                    "cálculo do pagamento: serviços — para o executor, produtos — para o vendedor em vez do caixa.",
            ScopeAria = "Quais linhas",
            ScopeLine = "Esta linha",
            ScopeAll = "Recibo inteiro",
            RoleProvider = "{who} (serviço)",
            RoleSeller = "Vendedor (produto)",
            TargetsProviders = "Serviços: {n}",
            TargetsSellers = "Produtos: {n}",
            CurrentOne = "Agora: {name}",
            CurrentMixed = "Agora: funcionários diferentes",
            CurrentNone = "Ninguém atribuído ainda",
            Search = "Buscar funcionário",
            Me = "Eu",
            Loading = "Carregando funcionários…",
            None = "Nenhum funcionário encontrado",
            MasterTag = "profissional",
            Clear = "Remover",
            Close = "Fechar",
            Assigned = "{name} definido em {n} linha(s)",
            Cleared = "Funcionário removido de {n} linha(s)",
        },
        ["ro"] = new PosLineStaffTexts
        {
            Command = "Specialist / vânzător",
            BlockedPaid = "Nota este parțial achitată — angajatul de pe linii nu mai poate fi schimbat",
            BlockedEmpty = "Mai întâi adăugați articole în bon",
            Title = "Cine a făcut",
            Intro = "Alegeți angajatul care a prestat serviciul sau a vândut articolul. Salariul " +
                    "lui se calculează pe baza acestei alegeri: servicii — prestatorului, mărfuri — vânzătorului în locul casierului.",
            ScopeAria = "Ce linii",
            ScopeLine = "Această linie",
            ScopeAll = "Întregul bon",
            RoleProvider = "{who} (serviciu)",
            RoleSeller = "Vânzător (marfă)",
            TargetsProviders = "Servicii: {n}",
            TargetsSellers = "Mărfuri: {n}",
            CurrentOne = "Acum: {name}",
            CurrentMixed = "Acum: angajați diferiți",
            CurrentNone = "Încă nu este atribuit nimeni",
            Search = "Găsiți un angajat",
            Me = "Eu",
            Loading = "Se încarcă angajații…",
            None = "Nu s-au găsit angajați",
            Clear = "Elimină",
            Close = "Închide",
            Assigned = "{name} setat pe {n} linie/linii",
            Cleared = "Angajat eliminat de pe {n} linie/linii",
        },
        ["ru"] = new PosLineStaffTexts
        {
            Command = "Мастер / продавец",
            BlockedPaid = "Счёт частично оплачен — сотрудника на строках уже не поменять",
            BlockedEmpty = "Сначала добавьте позиции в чек",
            Title = "Кто сделал",
            Intro = "Выберите сотрудника, который оказал услугу или продал товар. От этого " +
                    "считается его зарплата: услуги — исполнителю, товары — продавцу вместо кассира.",
            ScopeAria = "Какие строки",
            ScopeLine = "Эта строка",
            ScopeAll = "Весь чек",
            RoleProvider = "{who} (услуга)",
            RoleSeller = "Продавец (товар)",
            TargetsProviders = "Услуг: {n}",
            TargetsSellers = "Товаров: {n}",
            CurrentOne = "Сейчас: {name}",
            CurrentMixed = "Сейчас: разные сотрудники",
            CurrentNone = "Пока никто не назначен",
            Search = "Найти сотрудника",
            Me = "Я",
            Loading = "Загружаем сотрудников…",
            None = "Сотрудники не найдены",
            MasterTag = "мастер",
            Clear = "Снять",
            Close = "Закрыть",
            Assigned = "{name} — на строках: {n}",
            Cleared = "Сотрудник снят со строк: {n}",
        },
        ["sq"] = new PosLineStaffTexts
        {
            Command = "Specialist / shitës",
            BlockedPaid = "Fatura është paguar pjesërisht — punonjësi në rreshta nuk mund të ndryshohet më",
            BlockedEmpty = "Së pari shtoni artikuj në kupon",
            Title = "Kush e ka bërë",
            Intro = "Zgjidhni punonjësin që ka kryer shërbimin ose ka shitur artikullin. Paga e tij " +
                    "llogaritet prej kësaj: shërbimet — për kryesuesin, mallrat — për shitësin në vend të arkëtarit.",
            ScopeAria = "Cilët rreshta",
            ScopeLine = "Ky rresht",
            ScopeAll = "Gjithë kuponi",
            RoleProvider = "{who} (shërbim)",
            RoleSeller = "Shitësi (mall)",
            TargetsProviders = "Shërbime: {n}",
            TargetsSellers = "Mallra: {n}",
            CurrentOne = "Tani: {name}",
            CurrentMixed = "Tani: punonjës të ndryshëm",
            CurrentNone = "Ende askush i caktuar",
            Search = "Gjej punonjës",
            Me = "Unë",
            Loading = "Po ngarkohen punonjësit…",
            None = "Nuk u gjetën punonjës",
            Clear = "Hiq",
            Close = "Mbyll",
            Assigned = "{name} caktuar në {n} rresht(a)",
            Cleared = "Punonjësi u hoq nga {n} rresht(a)",
        },
        ["sr"] = new PosLineStaffTexts
        {
            Command = "Мајстор / продавац",
            BlockedPaid = "Рачун је делимично плаћен — запосленог на ставкама више није могуће променити",
            BlockedEmpty = "Прво додајте ставке на рачун",
            Title = "Ко је урадио",
            Intro = "Изаберите запосленог који је пружио услугу или продао артикал. Према томе " +
                    "се рачуна његова зарада: услуге — извршиоцу, роба — продавцу уместо касира.",
            ScopeAria = "Које ставке",
            ScopeLine = "Ова ставка",
            ScopeAll = "Цео рачун",
            RoleProvider = "{who} (услуга)",
            RoleSeller = "Продавац (роба)",
            TargetsProviders = "Услуга: {n}",
            TargetsSellers = "Робе: {n}",
            CurrentOne = "Тренутно: {name}",
            CurrentMixed = "Тренутно: различити запослени",
            CurrentNone = "Још нико није додељен",
            Search = "Пронађи запосленог",
            Me = "Ја",
            Loading = "Учитавање запослених…",
            None = "Запослени нису пронађени",
            MasterTag = "мајстор",
            Clear = "Уклони",
            Close = "Затвори",
            Assigned = "{name} постављен на ставкама: {n}",
            Cleared = "Запослени уклоњен са ставки: {n}",
        },
        ["sv"] = new PosLineStaffTexts
        {
            Command = "Specialist / säljare",
            BlockedPaid = "Notan är delvis betald — personal på raderna kan inte längre ändras",
            BlockedEmpty = "Lägg först till artiklar på kvittot",
            Title = "Vem gjorde det",
            Intro = "Välj den anställde som utförde tjänsten eller sålde varan. Lönen räknas " +
                    "utifrån det: tjänster — till den som utförde dem, varor — till säljaren i stället för kassören.",
            ScopeAria = "Vilka rader",
            ScopeLine = "Den här raden",
            ScopeAll = "Hela kvittot",
            RoleProvider = "{who} (tjänst)",
            RoleSeller = "Säljare (vara)",
            TargetsProviders = "Tjänster: {n}",
            TargetsSellers = "Varor: {n}",
            CurrentOne = "Just nu: {name}",
            CurrentMixed = "Just nu: olika anställda",
            CurrentNone = "Ingen är tilldelad ännu",
            Search = "Hitta en anställd",
            Me = "Jag",
            Loading = "Läser in personal…",
            None = "Inga anställda hittades",
            Clear = "Ta bort",
            Close = "Stäng",
            Assigned = "{name} angiven på {n} rad(er)",
            Cleared = "Anställd borttagen från {n} rad(er)",
        },
        ["th"] = new PosLineStaffTexts
        {
            Command = "ช่าง / ผู้ขาย",
            BlockedPaid = "บิลชำระบางส่วนแล้ว — ไม่สามารถเปลี่ยนพนักงานในรายการได้อีก",
            BlockedEmpty = "เพิ่มรายการลงในใบเสร็จก่อน",
            Title = "ใครเป็นผู้ทำ",
            Intro = "เลือกพนักงานที่ให้บริการหรือขายสินค้า ค่าตอบแทนจะคำนวณจากส่วนนี้: " +
                    "บริการ — ให้ผู้ให้บริการ, สินค้า — ให้ผู้ขายแทนแคชเชียร์",
            ScopeAria = "รายการไหน",
            ScopeLine = "รายการนี้",
            ScopeAll = "ใบเสร็จทั้งใบ",
            RoleProvider = "{who} (บริการ)",
            RoleSeller = "ผู้ขาย (สินค้า)",
            TargetsProviders = "บริการ: {n}",
            TargetsSellers = "สินค้า: {n}",
            CurrentOne = "ตอนนี้: {name}",
            CurrentMixed = "ตอนนี้: พนักงานหลายคน",
            CurrentNone = "ยังไม่มีผู้ถูกมอบหมาย",
            Search = "ค้นหาพนักงาน",
            Me = "ฉัน",
            Loading = "กำลังโหลดพนักงาน…",
            None = "ไม่พบพนักงาน",
            MasterTag = "ผู้เชี่ยวชาญ",
            Clear = "นำออก",
            Close = "ปิด",
            Assigned = "ตั้ง {name} ในแถว {n} แถวแล้ว",
            Cleared = "ถอดพนักงานออกจาก {n} แถวแล้ว",
        },
        ["tr"] = new PosLineStaffTexts
        {
            Command = "Uzman / satıcı",
            BlockedPaid = "Hesap kısmen ödendi — satırlardaki çalışan artık değiştirilemez",
            BlockedEmpty = "Önce fişe ürün ekleyin",
            Title = "Kim yaptı",
            Intro = "Hizmeti veren veya ürünü satan çalışanı seçin. Maaşı buna göre hesaplanır: " +
                    "hizmetler — uygulayıcıya, ürünler — kasiyer yerine satıcıya.",
            ScopeAria = "Hangi satırlar",
            ScopeLine = "Bu satır",
            ScopeAll = "Tüm fiş",
            RoleProvider = "{who} (hizmet)",
            RoleSeller = "Satıcı (ürün)",
            TargetsProviders = "Hizmetler: {n}",
            TargetsSellers = "Ürünler: {n}",
            CurrentOne = "Şu an: {name}",
            CurrentMixed = "Şu an: farklı çalışanlar",
            CurrentNone = "Henüz kimse atanmadı",
            Search = "Çalışan bul",
            Me = "Ben",
            Loading = "Çalışanlar yükleniyor…",
            None = "Çalışan bulunamadı",
            MasterTag = "uzman",
            Clear = "Kaldır",
            Close = "Kapat",
            Assigned = "{name} — satırlarda: {n}",
            Cleared = "Çalışan satırlardan çıkarıldı: {n}",
        },
        ["uk"] = new PosLineStaffTexts
        {
            Command = "Майстер / продавець",
            BlockedPaid = "Рахунок частково оплачено — працівника на рядках уже не змінити",
            BlockedEmpty = "Спочатку додайте позиції до чека",
            Title = "Хто зробив",
            Intro = "Оберіть працівника, який надав послугу або продав товар. Від цього рахується його " +
                    "зарплата: послуги — виконавцю, товари — продавцю замість касира.",
            ScopeAria = "Які рядки",
            ScopeLine = "Цей рядок",
            ScopeAll = "Весь чек",
            RoleProvider = "{who} (послуга)",
            RoleSeller = "Продавець (товар)",
            TargetsProviders = "Послуг: {n}",
            TargetsSellers = "Товарів: {n}",
            CurrentOne = "Зараз: {name}",
            CurrentMixed = "Зараз: різні працівники",
            CurrentNone = "Поки нікого не призначено",
            Search = "Знайти працівника",
            Me = "Я",
            Loading = "Завантажуємо працівників…",
            None = "Працівників не знайдено",
            MasterTag = "майстер",
            Clear = "Прибрати",
            Close = "Закрити",
            Assigned = "{name} — на рядках: {n}",
            Cleared = "Працівника знято з рядків: {n}",
        },
        ["ur"] = new PosLineStaffTexts
        {
            Command = "ماہر / فروخت کنندہ",
            BlockedPaid = "بل کی جزوی ادائیگی ہو چکی ہے — لائنوں پر موجود ملازم کو اب تبدیل نہیں کیا جا سکتا",
            BlockedEmpty = "پہلے رسید میں آئٹم شامل کریں",
            Title = "کس نے کیا",
            Intro = "وہ ملازم منتخب کریں جس نے سروس دی یا سامان بیچا۔ اسی سے اس کی تنخواہ کا حساب ہوتا ہے: " +
                    "سروسز — کرنے والے کو، سامان — کیشیئر کی جگہ فروخت کنندہ کو۔",
            ScopeAria = "کون سی لائنیں",
            ScopeLine = "یہ لائن",
            ScopeAll = "پوری رسید",
            RoleProvider = "{who} (سروس)",
            RoleSeller = "فروخت کنندہ (سامان)",
            TargetsProviders = "سروسز: {n}",
            TargetsSellers = "سامان: {n}",
            CurrentOne = "ابھی: {name}",
            CurrentMixed = "ابھی: مختلف ملازمین",
            CurrentNone = "ابھی تک کسی کو مقرر نہیں کیا گیا",
            Search = "ملازم تلاش کریں",
            Me = "میں",
            Loading = "ملازمین لوڈ ہو رہے ہیں…",
            None = "کوئی ملازم نہیں ملا",
            MasterTag = "ماہر",
            Clear = "ہٹائیں",
            Close = "بند کریں",
            Assigned = "{name} — لائنوں پر: {n}",
            Cleared = "ملازم کو لائنوں سے ہٹا دیا گیا: {n}",
        },
        ["uz"] = new PosLineStaffTexts
        {
            Command = "Usta / sotuvchi",
            BlockedPaid = "Hisob qisman to‘langan — qatorlardagi xodimni endi o‘zgartirib bo‘lmaydi",
            BlockedEmpty = "Avval chekka pozitsiyalar qo‘shing",
            Title = "Kim bajargan",
            Intro = "Xizmat ko‘rsatgan yoki tovar sotgan xodimni tanlang. Ish haqi shunga qarab " +
                    "hisoblanadi: xizmatlar — ijrochiga, tovarlar — kassir o‘rniga sotuvchiga.",
            ScopeAria = "Qaysi qatorlar",
            ScopeLine = "Shu qator",
            ScopeAll = "Butun chek",
            RoleProvider = "{who} (xizmat)",
            RoleSeller = "Sotuvchi (tovar)",
            TargetsProviders = "Xizmatlar: {n}",
            TargetsSellers = "Tovarlar: {n}",
            CurrentOne = "Hozir: {name}",
            CurrentMixed = "Hozir: turli xodimlar",
            CurrentNone = "Hali hech kim tayinlanmagan",
            Search = "Xodimni topish",
            Me = "Men",
            Loading = "Xodimlar yuklanmoqda…",
            None = "Xodimlar topilmadi",
            MasterTag = "usta",
            Clear = "Olib tashlash",
            Close = "Yopish",
            Assigned = "{name} {n} ta qatorga qo‘yildi",
            Cleared = "Xodim {n} ta qatordan olib tashlandi",
        },
        ["vi"] = new PosLineStaffTexts
        {
            Command = "Thợ / người bán",
            BlockedPaid = "Hóa đơn đã thanh toán một phần — không thể đổi nhân viên trên các dòng nữa",
            BlockedEmpty = "Hãy thêm món vào hóa đơn trước",
            Title = "Người thực hiện",
            Intro = "Chọn nhân viên đã thực hiện dịch vụ hoặc bán hàng. Lương được tính theo " +
                    "đó: dịch vụ — cho người thực hiện, hàng hóa — cho người bán thay vì thu ngân.",
            ScopeAria = "Những dòng nào",
            ScopeLine = "Dòng này",
            ScopeAll = "Toàn bộ hóa đơn",
            RoleProvider = "{who} (dịch vụ)",
            RoleSeller = "Người bán (hàng hóa)",
            TargetsProviders = "Dịch vụ: {n}",
            TargetsSellers = "Hàng hóa: {n}",
            CurrentOne = "Hiện tại: {name}",
            CurrentMixed = "Hiện tại: nhiều nhân viên khác nhau",
            CurrentNone = "Chưa có ai được chỉ định",
            Search = "Tìm nhân viên",
            Me = "Tôi",
            Loading = "Đang tải nhân viên…",
            None = "Không tìm thấy nhân viên",
            MasterTag = "chuyên viên",
            Clear = "Xóa",
            Close = "Đóng",
            Assigned = "{name} được đặt cho {n} dòng",
            Cleared = "Đã gỡ nhân viên khỏi {n} dòng",
        },
        ["zh"] = new PosLineStaffTexts
        {
            Command = "技师/销售",
            BlockedPaid = "账单已部分支付——明细行上的员工不能再更改",
            BlockedEmpty = "请先向小票添加商品",
            Title = "操作人",
            Intro = "选择提供服务或销售商品的员工。其薪酬据此计算：服务——计给执行人，商品——计给销售员而非收银员。",
            ScopeAria = "哪些明细行",
            ScopeLine = "此行",
            ScopeAll = "整张小票",
            RoleProvider = "{who}（服务）",
            RoleSeller = "销售员（商品）",
            TargetsProviders = "服务：{n}",
            TargetsSellers = "商品：{n}",
            CurrentOne = "当前：{name}",
            CurrentMixed = "当前：多名员工",
            CurrentNone = "暂未指派",
            Search = "查找员工",
            Me = "我",
            Loading = "正在加载员工…",
            None = "未找到员工",
            MasterTag = "技师",
            Clear = "移除",
            Close = "关闭",
            Assigned = "已在{n}行设置{name}",
            Cleared = "已从{n}行移除员工",
        },
    };
}
