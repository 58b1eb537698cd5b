/*
 * Supplies the text for a delivery order panel in many languages: an immutable record whose
 * properties all default to English, and a static table of per-language instances keyed by primary
 * language subtag. ForLocale reduces a locale tag such as "pt-BR" to "pt", redirects three
 * alternative codes, and returns the matching instance or the shared English one. Each non-English
 * entry uses an object initializer that sets only the properties it translates, so every property
 * it leaves out keeps its English default. Templates such as BelowMinOrder, DistanceKm and
 * EtaMinutes carry {amount} or {n} tokens. Fill swaps those tokens using an ordinal Replace, which
 * substitutes every occurrence and returns a template with no matching token unchanged.
 */
namespace Garvora.Pos.Taking;

/// <summary>Display strings of the POS delivery speed-order panel.
/// Mirrors the shipped mini-app Delivery dictionary
/// (<c>DeliveryPanel.MiniAppTexts</c> in Garvora.Base/…/_host.partial.html) —
/// the same phrases restaurant staff already see in the customer app — so the
/// panel reads like the app. <b>Placeholders are part of the contract</b>:
/// <c>{amount}</c> and <c>{n}</c> are substituted through <see cref="Fill"/>;
/// keep every placeholder in every translation. A dictionary that omits a key
/// keeps the English default for it.</summary>
public sealed record PosDeliveryTexts
{
    /// <summary>Panel heading.</summary>
    public string Title { get; init; } = "Delivery";
    /// <summary>Customer-name field label (primary, required).</summary>
    public string NameLabel { get; init; } = "Customer name";
    /// <summary>Customer-name placeholder.</summary>
    public string NamePlaceholder { get; init; } = "Customer name";
    /// <summary>Phone field label (secondary, validated).</summary>
    public string PhoneLabel { get; init; } = "Phone";
    /// <summary>Delivery-address field label.</summary>
    public string AddressLabel { get; init; } = "Delivery address";
    /// <summary>Street-address field placeholder.</summary>
    public string AddressPlaceholder { get; init; } = "Street, building, apartment…";
    /// <summary>Courier-note field placeholder (entrance, floor, intercom).</summary>
    public string NotesPlaceholder { get; init; } = "Courier note (entrance, floor, intercom…)";
    /// <summary>Payment group label.</summary>
    public string PayLabel { get; init; } = "Payment";
    /// <summary>"Cash".</summary>
    public string PayCash { get; init; } = "Cash";
    /// <summary>"Card on delivery".</summary>
    public string PayCardOnDelivery { get; init; } = "Card on delivery";
    /// <summary>"Online".</summary>
    public string PayOnline { get; init; } = "Online";
    /// <summary>Commit-button label.</summary>
    public string SendToCourier { get; init; } = "Send to courier";
    /// <summary>Committed state label.</summary>
    public string SentToCourier { get; init; } = "Order sent to courier";
    /// <summary>Hover title on a disabled commit button.</summary>
    public string DetailsRequired { get; init; } =
        "Enter the customer name, a valid phone and the delivery address";
    /// <summary>Committed-state "edit" link.</summary>
    public string Edit { get; init; } = "Edit";
    /// <summary>Edit-dialog save button.</summary>
    public string Save { get; init; } = "Save";
    /// <summary>Cancel link / dialog cancel button.</summary>
    public string Cancel { get; init; } = "Cancel";

    /// <summary>Fee strip — "Delivery".</summary>
    public string Fee { get; init; } = "Delivery";
    /// <summary>Fee label.</summary>
    public string FeeLabel { get; init; } = "Delivery fee";
    /// <summary>Initial fee button — "Calculate".</summary>
    public string Calc { get; init; } = "Calculate";
    /// <summary>Fee button after a calculation — "Recalculate".</summary>
    public string FeeRecalc { get; init; } = "Recalculate";
    /// <summary>The address changed after the last calculation.</summary>
    public string Stale { get; init; } = "The address changed — recalculate the fee";
    /// <summary>Status "address not found — place the point".</summary>
    public string NotFound { get; init; } = "Address not found — set the point on the map";
    /// <summary>Status "address outside the delivery zone".</summary>
    public string OutsideZone { get; init; } = "Address is outside the delivery zone";

    /// <summary>Soft-gate alert (mini-app <c>g-below-min</c>;
    /// <c>{amount}</c> = minimum order).</summary>
    public string BelowMinOrder { get; init; } =
        "Below the minimum order ({amount})";
    /// <summary>Free-delivery alert (mini-app <c>g-free-threshold</c>).</summary>
    public string FreeByThreshold { get; init; } = "Free delivery";
    /// <summary>Zone meta-line label.</summary>
    public string ZoneLabel { get; init; } = "Zone";
    /// <summary>Distance meta-line (<c>{n}</c> km, locale-formatted).</summary>
    public string DistanceKm { get; init; } = "{n} km";
    /// <summary>ETA meta-line (<c>{n}</c> min).</summary>
    public string EtaMinutes { get; init; } = "{n} min";

    /// <summary>The dictionary for a POS locale (<c>navigator.language</c>), by its
    /// primary subtag with the legacy codes <c>nb</c>, <c>iw</c> and <c>in</c>
    /// mapped, falling back to English (the base).</summary>
    public static PosDeliveryTexts ForLocale(string locale)
    {
        // A null locale becomes an empty string. The tag is trimmed and lowercased, and only the
        // text before the first '-' or '_' is kept. Split always returns at least one element, so
        // [0] is safe: "" yields "" and falls through to English. For example, " pt-BR " becomes
        // "pt-br", which splits into "pt" and "br", giving "pt". "zh_Hant_TW" gives "zh".
        // ToLowerInvariant keeps the result independent of the current culture. Under Turkish
        // casing, "ID" would otherwise lower to a dotless "ıd" and miss the "id" key.
        var primary = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // The table stores these languages only under "no", "he" and "id", so tags that use "nb",
        // "iw" or "in" are redirected to those keys before lookup. Every other subtag passes
        // through unchanged. A subtag that is neither mapped here nor present in the table, for
        // example "nn", ends up with the English texts.
        primary = primary switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            _ => primary,
        };
        // The lookup is ordinal and the subtag is already lowercase, so only lowercase table keys
        // without '-' or '_' can ever match. The result is never a fresh copy. It is one of the
        // shared static instances, and the English fallback is the same object stored under "en".
        // Callers cannot change the shared instance because every property is init-only. A caller
        // that needs different wording can build a modified copy with a record "with" expression.
        return ByLocale.TryGetValue(primary, out var texts) ? texts : En;
    }

    /// <summary>Substitutes <c>{key}</c> placeholders — one place owns the
    /// placeholder syntax.</summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// A default-constructed instance, so every property holds its English initializer value. It
    /// must stay above ByLocale. Static field initializers run in textual order, and ByLocale's
    /// "en" entry reads this field. If it were declared below, that entry would capture null, and
    /// ForLocale("en") would return null.
    /// </summary>
    private static readonly PosDeliveryTexts En = new();

    /// <summary>
    /// Keys are lowercase primary subtags compared ordinally, which matches the normalized form
    /// ForLocale produces. Each entry is a partial override of the English defaults. For example,
    /// the "cs" entry sets neither PayOnline, DistanceKm nor EtaMinutes, so it shows "Online", "{n}
    /// km" and "{n} min". A translated DistanceKm, EtaMinutes or BelowMinOrder must still contain
    /// its {n} or {amount} token, or Fill has nothing to replace. These are index initializers,
    /// which assign through the indexer. A second entry with the same key therefore silently
    /// replaces the earlier one instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, PosDeliveryTexts> ByLocale = new(StringComparer.Ordinal)
    {
        // ---- locales the mini-app dictionary ships — same wording restaurant
        // staff already see in the customer app ------------------------------
        ["en"] = En,

        ["ab"] = new PosDeliveryTexts
        {
            Title = "Анашьҭра", NameLabel = "Ахәҭаҩҩы ихьӡ",
            NamePlaceholder = "Ахәҭаҩҩы ихьӡ", PhoneLabel = "Ателефон", AddressLabel = "Анашьҭра аҭыӡҭыҧ",
            AddressPlaceholder = "Аулица, аҩна, аихагыла…", NotesPlaceholder = "Акуриер иазгәаҭара (аԥшәма, аихагыла, аинтерком…)",
            PayLabel = "Аҿҳәара", PayCash = "Аҳамҭа", PayCardOnDelivery = "Акарта ала анашьҭра", PayOnline = "Онлаин",
            SendToCourier = "Акуриер ахь инашьҭтәуп", SentToCourier = "Аурдра аалы куриер ахь",
            DetailsRequired = "Алахәыла ахьӡ, иманшәалоу аҭел, анашьҭра аҭыӡшәа шәаҭәала",
            Edit = "Иԥсахтәуп", Save = "Ишәарҭ", Cancel = "Иаҟәыхтәуп",
            Fee = "Анашьҭра", FeeLabel = "Анашьҭра ахара", Calc = "Ахәшьара", FeeRecalc = "Еиҭахәшьара",
            Stale = "Ахьӡ ԥсахуп — ахә еиҭашәхәшьа", NotFound = "Ахьӡ ԥшаам — акарта аҟны аҭыԥ шәарбала",
            OutsideZone = "Ахьӡ анашьҭра азона анҭыҵ иҟоуп",
            BelowMinOrder = "Иминималтәу азаказ аҵаҟа ({amount})",
            FreeByThreshold = "Анашьҭра хәыда", ZoneLabel = "Азона",
            DistanceKm = "{n} км", EtaMinutes = "{n} мин"
        },

        ["ar"] = new PosDeliveryTexts
        {
            Title = "توصيل", NameLabel = "اسم العميل", NamePlaceholder = "اسم العميل", PhoneLabel = "الهاتف",
            AddressLabel = "عنوان التوصيل", AddressPlaceholder = "الشارع، المبنى، الشقة…",
            NotesPlaceholder = "ملاحظة للمندوب (المدخل، الطابق، الانتركم…)",
            PayLabel = "الدفع", PayCash = "نقداً", PayCardOnDelivery = "بطاقة عند التوصيل", PayOnline = "عبر الإنترنت",
            SendToCourier = "إرسال إلى المندوب", SentToCourier = "تم إرسال الطلب إلى المندوب",
            DetailsRequired = "أدخل اسم العميل، هاتف صالح وعنوان التوصيل",
            Edit = "تعديل", Save = "حفظ", Cancel = "إلغاء", Fee = "التوصيل",
            FeeLabel = "رسوم التوصيل", Calc = "احسب", FeeRecalc = "أعد الحساب",
            Stale = "تغيّر العنوان — أعد حساب الرسوم", NotFound = "لم يتم العثور على العنوان — حدد النقطة على الخريطة",
            OutsideZone = "العنوان خارج منطقة التوصيل",
            BelowMinOrder = "أقل من الحد الأدنى للطلب ({amount})",
            FreeByThreshold = "التوصيل مجاني", ZoneLabel = "منطقة",
            DistanceKm = "{n} كم", EtaMinutes = "{n} دقيقة"
        },

        ["az"] = new PosDeliveryTexts
        {
            Title = "Çatdırılma", NameLabel = "Müştəri adı", NamePlaceholder = "Müştərinin adı",
            PhoneLabel = "Telefon", AddressLabel = "Çatdırılma ünvanı", AddressPlaceholder = "Küçə, bina, mənzil…",
            NotesPlaceholder = "Kuryer qeydi (giriş, mərtəbə, domofon…)",
            PayLabel = "Ödəniş", PayCash = "Nağd", PayCardOnDelivery = "Çatdırılmada kart", PayOnline = "Onlayn",
            SendToCourier = "Kuryerə göndər", SentToCourier = "Sifariş kuryerə göndərildi",
            DetailsRequired = "Müştərinin adını, düzgün telefon nömrəsini və çatdırılma ünvanını daxil edin",
            Edit = "Redaktə et", Save = "Yadda saxla", Cancel = "Ləğv et", Fee = "Çatdırılma",
            FeeLabel = "Çatdırılma haqqı", Calc = "Hesabla", FeeRecalc = "Yenidən hesabla",
            Stale = "Ünvan dəyişdi — haqqı yenidən hesablayın", NotFound = "Ünvan tapılmadı — xəritədə nöqtəni göstərin",
            OutsideZone = "Ünvan çatdırılma zonasından kənardadır",
            BelowMinOrder = "Minimum sifarişdən aşağı ({amount})",
            FreeByThreshold = "Çatdırılma pulsuz", ZoneLabel = "Zona", EtaMinutes = "{n} dəq"
        },

        ["bg"] = new PosDeliveryTexts
        {
            Title = "Доставка", NameLabel = "Име на клиента", NamePlaceholder = "Име на клиента", PhoneLabel = "Телефон",
            AddressLabel = "Адрес за доставка", AddressPlaceholder = "Улица, сграда, апартамент…",
            NotesPlaceholder = "Бележка за куриера (вход, етаж, домофон…)",
            PayLabel = "Плащане", PayCash = "В брой", PayCardOnDelivery = "Карта при доставка", PayOnline = "Онлайн",
            SendToCourier = "Изпрати на куриера", SentToCourier = "Поръчката е изпратена на куриера",
            DetailsRequired = "Въведете име на клиента, валиден телефон и адрес за доставка",
            Edit = "Редактирай", Save = "Запази", Cancel = "Отмени", Fee = "Доставка",
            FeeLabel = "Такса за доставка", Calc = "Изчисли", FeeRecalc = "Преизчисли",
            Stale = "Адресът се промени — преизчислете таксата", NotFound = "Адресът не е намерен — посочете точка на картата",
            OutsideZone = "Адресът е извън зоната за доставка",
            BelowMinOrder = "Под минималната поръчка ({amount})",
            FreeByThreshold = "Доставката е безплатна", ZoneLabel = "Зона", DistanceKm = "{n} км", EtaMinutes = "{n} мин"
        },

        ["bn"] = new PosDeliveryTexts
        {
            Title = "ডেলিভারি", NameLabel = "গ্রাহকের নাম", NamePlaceholder = "গ্রাহকের নাম", PhoneLabel = "ফোন",
            AddressLabel = "বিতরণ ঠিকানা", AddressPlaceholder = "রাস্তা, ভবন, অ্যাপার্টমেন্ট…",
            NotesPlaceholder = "কুরিয়ার নোট (প্রবেশদ্বার, তলা, ইন্টারকম…)",
            PayLabel = "পেমেন্ট", PayCash = "নগদ", PayCardOnDelivery = "ডেলিভারির সময় কার্ড", PayOnline = "অনলাইন",
            SendToCourier = "কুরিয়ারে পাঠান", SentToCourier = "অর্ডার কুরিয়ারে পাঠানো হয়েছে",
            DetailsRequired = "গ্রাহকের নাম, বৈধ ফোন এবং বিতরণ ঠিকানা লিখুন",
            Edit = "সম্পাদনা", Save = "সংরক্ষণ", Cancel = "বাতিল", Fee = "ডেলিভারি",
            FeeLabel = "বিতরণ ফি", Calc = "হিসাব করুন", FeeRecalc = "আবার হিসাব করুন",
            Stale = "ঠিকানা বদলেছে — ফি আবার হিসাব করুন", NotFound = "ঠিকানা পাওয়া যায়নি — মানচিত্রে বিন্দু দিন",
            OutsideZone = "ঠিকানা ডেলিভারি অঞ্চলের বাইরে",
            BelowMinOrder = "ন্যূনতম অর্ডারের কম ({amount})",
            FreeByThreshold = "ডেলিভারি বিনামূল্যে", ZoneLabel = "অঞ্চল", DistanceKm = "{n} কিমি", EtaMinutes = "{n} মিনিট"
        },

        ["cs"] = new PosDeliveryTexts
        {
            Title = "Doručení", NameLabel = "Jméno zákazníka", NamePlaceholder = "Jméno zákazníka", PhoneLabel = "Telefon",
            AddressLabel = "Doručovací adresa", AddressPlaceholder = "Ulice, budova, byt…",
            NotesPlaceholder = "Poznámka pro kurýra (vchod, patro, interkom…)",
            PayLabel = "Platba", PayCash = "Hotovost", PayCardOnDelivery = "Karta při doručení",
            SendToCourier = "Odeslat kurýrovi", SentToCourier = "Objednávka odeslána kurýrovi",
            DetailsRequired = "Zadejte jméno zákazníka, platný telefon a doručovací adresu",
            Edit = "Upravit", Save = "Uložit", Cancel = "Zrušit", Fee = "Doručení",
            FeeLabel = "Poplatek za doručení", Calc = "Spočítat", FeeRecalc = "Přepočítat",
            Stale = "Adresa se změnila — přepočítejte poplatek", NotFound = "Adresa nenalezena — označte bod na mapě",
            OutsideZone = "Adresa je mimo oblast doručení",
            BelowMinOrder = "Pod minimální objednávkou ({amount})",
            FreeByThreshold = "Doručení zdarma", ZoneLabel = "Zóna"
        },

        ["da"] = new PosDeliveryTexts
        {
            Title = "Levering", NameLabel = "Kundens navn", NamePlaceholder = "Kundens navn", PhoneLabel = "Telefon",
            AddressLabel = "Leveringsadresse", AddressPlaceholder = "Gade, bygning, lejlighed…",
            NotesPlaceholder = "Kurérnote (indgang, etage, dørtelefon…)", PayLabel = "Betaling", PayCash = "Kontant",
            PayCardOnDelivery = "Kort ved levering",
            SendToCourier = "Send til kurér", SentToCourier = "Bestilling sendt til kurér",
            DetailsRequired = "Indtast kundens navn, et gyldigt telefonnummer og leveringsadressen",
            Edit = "Rediger", Save = "Gem", Cancel = "Annuller", Fee = "Levering",
            FeeLabel = "Leveringsgebyr", Calc = "Beregn", FeeRecalc = "Beregn igen",
            Stale = "Adressen er ændret — beregn gebyret igen", NotFound = "Adressen blev ikke fundet — sæt punktet på kortet",
            OutsideZone = "Adressen er uden for leveringsområdet",
            BelowMinOrder = "Under minimumsordren ({amount})",
            FreeByThreshold = "Levering gratis"
        },

        ["de"] = new PosDeliveryTexts
        {
            Title = "Lieferung", NameLabel = "Kundenname", NamePlaceholder = "Kundenname", PhoneLabel = "Telefon",
            AddressLabel = "Lieferadresse", AddressPlaceholder = "Straße, Gebäude, Wohnung…",
            NotesPlaceholder = "Hinweis für Kurier (Eingang, Etage, Gegensprechanlage…)",
            PayLabel = "Zahlung", PayCash = "Bar", PayCardOnDelivery = "Karte bei Lieferung",
            SendToCourier = "An Kurier senden", SentToCourier = "Bestellung an Kurier gesendet",
            DetailsRequired = "Geben Sie den Kundennamen, eine gültige Telefonnummer und die Lieferadresse ein",
            Edit = "Bearbeiten", Save = "Speichern", Cancel = "Abbrechen", Fee = "Lieferung",
            FeeLabel = "Liefergebühr", Calc = "Berechnen", FeeRecalc = "Neu berechnen",
            Stale = "Die Adresse hat sich geändert — Gebühr neu berechnen",
            NotFound = "Adresse nicht gefunden — Punkt auf der Karte setzen",
            OutsideZone = "Die Adresse liegt außerhalb des Liefergebiets",
            BelowMinOrder = "Unter dem Mindestbestellwert ({amount})", FreeByThreshold = "Lieferung kostenlos",
            EtaMinutes = "{n} Min."
        },

        ["el"] = new PosDeliveryTexts
        {
            Title = "Παράδοση", NameLabel = "Όνομα πελάτη", NamePlaceholder = "Όνομα πελάτη", PhoneLabel = "Τηλέφωνο",
            AddressLabel = "Διεύθυνση παράδοσης", AddressPlaceholder = "Οδός, κτίριο, διαμέρισμα…",
            NotesPlaceholder = "Σημείωση για τον κούριερ (είσοδος, όροφος, θυροτηλέφωνο…)",
            PayLabel = "Πληρωμή", PayCash = "Μετρητά", PayCardOnDelivery = "Κάρτα κατά την παράδοση",
            PayOnline = "Ηλεκτρονικά",
            SendToCourier = "Αποστολή στον κούριερ", SentToCourier = "Η παραγγελία στάλθηκε στον κούριερ",
            DetailsRequired = "Εισάγετε το όνομα πελάτη, ένα έγκυρο τηλέφωνο και τη διεύθυνση παράδοσης",
            Edit = "Επεξεργασία", Save = "Αποθήκευση", Cancel = "Ακύρωση", Fee = "Παράδοση",
            FeeLabel = "Χρέωση παράδοσης", Calc = "Υπολογισμός", FeeRecalc = "Επανυπολογισμός",
            Stale = "Η διεύθυνση άλλαξε — υπολογίστε ξανά τη χρέωση",
            NotFound = "Η διεύθυνση δεν βρέθηκε — ορίστε το σημείο στον χάρτη",
            OutsideZone = "Η διεύθυνση είναι εκτός ζώνης παράδοσης",
            BelowMinOrder = "Κάτω από την ελάχιστη παραγγελία ({amount})",
            FreeByThreshold = "Δωρεάν παράδοση", ZoneLabel = "Ζώνη", DistanceKm = "{n} χλμ", EtaMinutes = "{n} λεπτά"
        },

        ["es"] = new PosDeliveryTexts
        {
            Title = "Entrega", NameLabel = "Nombre del cliente", NamePlaceholder = "Nombre del cliente",
            PhoneLabel = "Teléfono", AddressLabel = "Dirección de entrega", AddressPlaceholder = "Calle, edificio, apartamento…",
            NotesPlaceholder = "Nota para el mensajero (entrada, piso, intercomunicador…)",
            PayLabel = "Pago", PayCash = "Efectivo", PayCardOnDelivery = "Tarjeta al entregar", PayOnline = "En línea",
            SendToCourier = "Enviar al mensajero", SentToCourier = "Pedido enviado al mensajero",
            DetailsRequired = "Ingrese el nombre del cliente, un teléfono válido y la dirección de entrega",
            Edit = "Editar", Save = "Guardar", Cancel = "Cancelar", Fee = "Entrega", FeeLabel = "Tarifa de entrega",
            Calc = "Calcular", FeeRecalc = "Recalcular",
            Stale = "La dirección cambió: vuelve a calcular la tarifa",
            NotFound = "Dirección no encontrada: marca el punto en el mapa",
            OutsideZone = "La dirección está fuera de la zona de entrega",
            BelowMinOrder = "Por debajo del pedido mínimo ({amount})", FreeByThreshold = "Entrega gratuita", ZoneLabel = "Zona"
        },

        ["fa"] = new PosDeliveryTexts
        {
            Title = "تحویل", NameLabel = "نام مشتری", NamePlaceholder = "نام مشتری", PhoneLabel = "تلفن",
            AddressLabel = "آدرس تحویل", AddressPlaceholder = "خیابان، ساختمان، آپارتمان…",
            NotesPlaceholder = "یادداشت پیک (ورودی، طبقه، آیفون…)",
            PayLabel = "پرداخت", PayCash = "نقدی", PayCardOnDelivery = "کارت در محل", PayOnline = "آنلاین",
            SendToCourier = "ارسال به پیک", SentToCourier = "سفارش به پیک ارسال شد",
            DetailsRequired = "نام مشتری، تلفن معتبر و آدرس تحویل را وارد کنید",
            Edit = "ویرایش", Save = "ذخیره", Cancel = "لغو", Fee = "تحویل",
            FeeLabel = "هزینه تحویل", Calc = "محاسبه", FeeRecalc = "محاسبه دوباره",
            Stale = "آدرس تغییر کرد — هزینه را دوباره محاسبه کنید",
            NotFound = "آدرس پیدا نشد — نقطه را روی نقشه مشخص کنید",
            OutsideZone = "آدرس خارج از محدوده تحویل است",
            BelowMinOrder = "کمتر از حداقل سفارش ({amount})", FreeByThreshold = "تحویل رایگان", ZoneLabel = "منطقه",
            DistanceKm = "{n} کیلومتر", EtaMinutes = "{n} دقیقه"
        },

        ["fi"] = new PosDeliveryTexts
        {
            Title = "Toimitus", NameLabel = "Asiakkaan nimi", NamePlaceholder = "Asiakkaan nimi", PhoneLabel = "Puhelin",
            AddressLabel = "Toimitusosoite", AddressPlaceholder = "Katu, rakennus, asunto…",
            NotesPlaceholder = "Kuriirin ohje (sisäänkäynti, kerros, ovikoodi…)",
            PayLabel = "Maksu", PayCash = "Käteinen", PayCardOnDelivery = "Kortti toimituksessa", PayOnline = "Verkossa",
            SendToCourier = "Lähetä kuriirille", SentToCourier = "Tilaus lähetetty kuriirille",
            DetailsRequired = "Syötä asiakkaan nimi, voimassa oleva puhelinnumero ja toimitusosoite",
            Edit = "Muokkaa", Save = "Tallenna", Cancel = "Peruuta", Fee = "Toimitus",
            FeeLabel = "Toimitusmaksu", Calc = "Laske", FeeRecalc = "Laske uudelleen",
            Stale = "Osoite muuttui — laske maksu uudelleen", NotFound = "Osoitetta ei löytynyt — merkitse piste kartalle",
            OutsideZone = "Osoite on toimitusalueen ulkopuolella",
            BelowMinOrder = "Alle vähimmäistilauksen ({amount})",
            FreeByThreshold = "Toimitus maksuton", ZoneLabel = "Alue"
        },

        ["fr"] = new PosDeliveryTexts
        {
            Title = "Livraison", NameLabel = "Nom du client", NamePlaceholder = "Nom du client", PhoneLabel = "Téléphone",
            AddressLabel = "Adresse de livraison", AddressPlaceholder = "Rue, bâtiment, appartement…",
            NotesPlaceholder = "Note pour le coursier (entrée, étage, interphone…)",
            PayLabel = "Paiement", PayCash = "Espèces", PayCardOnDelivery = "Carte à la livraison",
            PayOnline = "En ligne", SendToCourier = "Envoyer au coursier", SentToCourier = "Commande envoyée au coursier",
            DetailsRequired = "Entrez le nom du client, un téléphone valide et l'adresse de livraison",
            Edit = "Modifier", Save = "Enregistrer", Cancel = "Annuler", Fee = "Livraison",
            FeeLabel = "Frais de livraison", Calc = "Calculer", FeeRecalc = "Recalculer",
            Stale = "L'adresse a changé — recalculez les frais",
            NotFound = "Adresse introuvable — placez le point sur la carte",
            OutsideZone = "L'adresse est hors de la zone de livraison",
            BelowMinOrder = "En dessous de la commande minimale ({amount})",
            FreeByThreshold = "Livraison gratuite"
        },

        ["he"] = new PosDeliveryTexts
        {
            Title = "משלוח", NameLabel = "שם הלקוח", NamePlaceholder = "שם הלקוח", PhoneLabel = "טלפון",
            AddressLabel = "כתובת למשלוח", AddressPlaceholder = "רחוב, בניין, דירה…",
            NotesPlaceholder = "הערת שליח (כניסה, קומה, אינטרקום…)",
            PayLabel = "תשלום", PayCash = "מזומן", PayCardOnDelivery = "כרטיס במשלוח", PayOnline = "באינטרנט",
            SendToCourier = "שלח לשליח", SentToCourier = "ההזמנה נשלחה לשליח",
            DetailsRequired = "הזן את שם הלקוח, טלפון תקין וכתובת למשלוח",
            Edit = "עריכה", Save = "שמור", Cancel = "בטל", Fee = "משלוח", FeeLabel = "דמי משלוח",
            Calc = "חשב", FeeRecalc = "חשב מחדש",
            Stale = "הכתובת השתנתה — חשב מחדש את דמי המשלוח", NotFound = "הכתובת לא נמצאה — סמן נקודה במפה",
            OutsideZone = "הכתובת מחוץ לאזור המשלוח",
            BelowMinOrder = "מתחת להזמנת המינימום ({amount})", FreeByThreshold = "משלוח חינם",
            ZoneLabel = "אזור", DistanceKm = "{n} ק\"מ", EtaMinutes = "{n} דק׳"
        },

        ["hi"] = new PosDeliveryTexts
        {
            Title = "डिलीवरी", NameLabel = "ग्राहक का नाम", NamePlaceholder = "ग्राहक का नाम", PhoneLabel = "फोन",
            AddressLabel = "वितरण पता", AddressPlaceholder = "सड़क, इमारत, अपार्टमेंट…",
            NotesPlaceholder = "कूरियर नोट (प्रवेश, मंजिल, इंटरकॉम…)",
            PayLabel = "भुगतान", PayCash = "नकद", PayCardOnDelivery = "डिलीवरी पर कार्ड", PayOnline = "ऑनलाइन",
            SendToCourier = "कूरियर को भेजें", SentToCourier = "ऑर्डर कूरियर को भेजा गया",
            DetailsRequired = "ग्राहक का नाम, एक मान्य फोन और वितरण पता दर्ज करें",
            Edit = "संपादित करें", Save = "सहेजें", Cancel = "रद्द करें", Fee = "डिलीवरी",
            FeeLabel = "वितरण शुल्क", Calc = "गणना करें", FeeRecalc = "फिर से गणना करें",
            Stale = "पता बदल गया — शुल्क फिर से जोड़ें", NotFound = "पता नहीं मिला — मानचित्र पर बिंदु चुनें",
            OutsideZone = "पता डिलीवरी क्षेत्र के बाहर है",
            BelowMinOrder = "न्यूनतम ऑर्डर से कम ({amount})",
            FreeByThreshold = "डिलीवरी नि:शुल्क", ZoneLabel = "क्षेत्र",
            DistanceKm = "{n} किमी", EtaMinutes = "{n} मिनट"
        },

        ["hr"] = new PosDeliveryTexts
        {
            Title = "Dostava", NameLabel = "Ime kupca", NamePlaceholder = "Ime kupca", PhoneLabel = "Telefon",
            AddressLabel = "Adresa dostave", AddressPlaceholder = "Ulica, zgrada, stan…",
            NotesPlaceholder = "Napomena za kurira (ulaz, kat, portafon…)", PayLabel = "Plaćanje", PayCash = "Gotovina",
            PayCardOnDelivery = "Kartica pri dostavi",
            SendToCourier = "Pošalji kuriru", SentToCourier = "Narudžba poslana kuriru",
            DetailsRequired = "Unesite ime kupca, važeći telefon i adresu dostave",
            Edit = "Uredi", Save = "Spremi", Cancel = "Otkaži", Fee = "Dostava", FeeLabel = "Naknada za dostavu",
            Calc = "Izračunaj", FeeRecalc = "Ponovno izračunaj",
            Stale = "Adresa je promijenjena — ponovno izračunaj naknadu", NotFound = "Adresa nije pronađena — označi točku na karti",
            OutsideZone = "Adresa je izvan zone dostave",
            BelowMinOrder = "Ispod minimalne narudžbe ({amount})",
            FreeByThreshold = "Dostava besplatna", ZoneLabel = "Zona"
        },

        ["hu"] = new PosDeliveryTexts
        {
            Title = "Kiszállítás", NameLabel = "Vásárló neve", NamePlaceholder = "Vásárló neve", PhoneLabel = "Telefon",
            AddressLabel = "Szállítási cím", AddressPlaceholder = "Utca, épület, lakás…",
            NotesPlaceholder = "Futár megjegyzés (bejárat, emelet, kaputelefon…)",
            PayLabel = "Fizetés", PayCash = "Készpénz", PayCardOnDelivery = "Kártya átvételkor",
            SendToCourier = "Küldés a futárnak", SentToCourier = "Rendelés elküldve a futárnak",
            DetailsRequired = "Adja meg a vásárló nevét, érvényes telefonszámot és a szállítási címet",
            Edit = "Szerkesztés", Save = "Mentés", Cancel = "Mégse", Fee = "Kiszállítási díj",
            FeeLabel = "Szállítási díj", Calc = "Kiszámítás", FeeRecalc = "Újraszámítás",
            Stale = "A cím megváltozott — számítsa újra a díjat", NotFound = "A cím nem található — jelölje ki a pontot a térképen",
            OutsideZone = "A cím a kiszállítási zónán kívül van",
            BelowMinOrder = "A minimális rendelés alatt ({amount})",
            FreeByThreshold = "A kiszállítás ingyenes", ZoneLabel = "Zóna", EtaMinutes = "{n} perc"
        },

        ["hy"] = new PosDeliveryTexts
        {
            Title = "Առաքում", NameLabel = "Հաճախորդի անունը", NamePlaceholder = "Հաճախորդի անունը",
            PhoneLabel = "Հեռախոս", AddressLabel = "Առաքման հասցե", AddressPlaceholder = "Փողոց, շենք, բնակարան…",
            NotesPlaceholder = "Առաքիչի նշում (մուտք, հարկ, դոմոֆոն…)",
            PayLabel = "Վճարում", PayCash = "Կանխիկ", PayCardOnDelivery = "Քարտով առաքման ժամանակ",
            PayOnline = "Առցանց",
            SendToCourier = "Ուղարկել առաքիչին", SentToCourier = "Պատվերը ուղարկված է առաքիչին",
            DetailsRequired = "Մուտքագրեք հաճախորդի անունը, վավեր հեռախոսահամար և առաքման հասցե",
            Edit = "Խմբագրել", Save = "Պահպանել", Cancel = "Չեղարկել", Fee = "Առաքում", FeeLabel = "Առաքման վճար",
            Calc = "Հաշվարկել", FeeRecalc = "Վերահաշվարկել",
            Stale = "Հասցեն փոխվել է — վերահաշվարկեք արժեքը", NotFound = "Հասցեն չի գտնվել — նշեք կետը քարտեզի վրա",
            OutsideZone = "Հասցեն առաքման գոտուց դուրս է",
            BelowMinOrder = "Նվազագույն պատվերից ցածր է ({amount})",
            FreeByThreshold = "Առաքումն անվճար է", ZoneLabel = "Գոտի", DistanceKm = "{n} կմ", EtaMinutes = "{n} ր"
        },

        ["id"] = new PosDeliveryTexts
        {
            Title = "Pengiriman", NameLabel = "Nama pelanggan", NamePlaceholder = "Nama pelanggan", PhoneLabel = "Telepon",
            AddressLabel = "Alamat pengiriman", AddressPlaceholder = "Jalan, gedung, apartemen…",
            NotesPlaceholder = "Catatan kurir (pintu masuk, lantai, interkom…)",
            PayLabel = "Pembayaran", PayCash = "Tunai", PayCardOnDelivery = "Kartu saat pengiriman",
            SendToCourier = "Kirim ke kurir", SentToCourier = "Pesanan dikirim ke kurir",
            DetailsRequired = "Masukkan nama pelanggan, telepon yang valid, dan alamat pengiriman",
            Edit = "Ubah", Save = "Simpan", Cancel = "Batal", Fee = "Pengiriman", FeeLabel = "Biaya pengiriman",
            Calc = "Hitung", FeeRecalc = "Hitung ulang", Stale = "Alamat berubah — hitung ulang biayanya",
            NotFound = "Alamat tidak ditemukan — tandai titik di peta", OutsideZone = "Alamat di luar zona pengiriman",
            BelowMinOrder = "Di bawah pesanan minimum ({amount})",
            FreeByThreshold = "Pengiriman gratis", ZoneLabel = "Zona", EtaMinutes = "{n} mnt"
        },

        ["it"] = new PosDeliveryTexts
        {
            Title = "Consegna", NameLabel = "Nome cliente", NamePlaceholder = "Nome cliente", PhoneLabel = "Telefono",
            AddressLabel = "Indirizzo di consegna", AddressPlaceholder = "Via, edificio, appartamento…",
            NotesPlaceholder = "Nota per il corriere (ingresso, piano, citofono…)",
            PayLabel = "Pagamento", PayCash = "Contanti", PayCardOnDelivery = "Carta alla consegna",
            SendToCourier = "Invia al corriere", SentToCourier = "Ordine inviato al corriere",
            DetailsRequired = "Inserisci il nome del cliente, un telefono valido e l'indirizzo di consegna",
            Edit = "Modifica", Save = "Salva", Cancel = "Annulla", Fee = "Consegna", FeeLabel = "Costo di consegna",
            Calc = "Calcola", FeeRecalc = "Ricalcola",
            Stale = "L'indirizzo è cambiato — ricalcola il costo", NotFound = "Indirizzo non trovato — indica il punto sulla mappa",
            OutsideZone = "L'indirizzo è fuori dalla zona di consegna",
            BelowMinOrder = "Sotto l'ordine minimo ({amount})", FreeByThreshold = "Consegna gratuita", ZoneLabel = "Zona"
        },

        ["ja"] = new PosDeliveryTexts
        {
            Title = "配達", NameLabel = "顧客名", NamePlaceholder = "顧客名", PhoneLabel = "電話",
            AddressLabel = "配達先住所", AddressPlaceholder = "通り、建物、アパート…",
            NotesPlaceholder = "配達員へのメモ（入口、階、インターホン…）",
            PayLabel = "支払い方法", PayCash = "現金", PayCardOnDelivery = "配達時カード払い", PayOnline = "オンライン",
            SendToCourier = "配達員に送信", SentToCourier = "注文が配達員に送信されました",
            DetailsRequired = "顧客名、有効な電話番号、配達先住所を入力してください",
            Edit = "編集", Save = "保存", Cancel = "キャンセル", Fee = "配達料",
            FeeLabel = "配達料金", Calc = "計算する", FeeRecalc = "再計算",
            Stale = "住所が変更されました — 料金を再計算してください",
            NotFound = "住所が見つかりません — 地図で位置を指定してください",
            OutsideZone = "住所が配達エリア外です",
            BelowMinOrder = "最低注文金額未満（{amount}）",
            FreeByThreshold = "配達無料", ZoneLabel = "エリア", EtaMinutes = "{n} 分"
        },

        ["ka"] = new PosDeliveryTexts
        {
            Title = "მიწოდება", NameLabel = "კლიენტის სახელი", NamePlaceholder = "კლიენტის სახელი",
            PhoneLabel = "ტელეფონი", AddressLabel = "მიწოდების მისამართი",
            AddressPlaceholder = "ქუჩა, კორპუსი, ბინა…",
            NotesPlaceholder = "კომენტარი კურიერისთვის (შესასვლელი, სართული, დომოფონი…)",
            PayLabel = "გადახდა", PayCash = "ნაღდი ფული", PayCardOnDelivery = "ბარათით მიწოდებისას",
            PayOnline = "ონლაინ",
            SendToCourier = "კურიერთან გაგზავნა", SentToCourier = "შეკვეთა გაიგზავნა კურიერთან",
            DetailsRequired = "მიუთითეთ კლიენტის სახელი, სწორი ტელეფონი და მიწოდების მისამართი",
            Edit = "შეცვლა", Save = "შენახვა", Cancel = "გაუქმება", Fee = "მიწოდება", FeeLabel = "მიწოდების ღირებულება",
            Calc = "გამოთვლა", FeeRecalc = "ხელახლა გამოთვლა",
            Stale = "მისამართი შეიცვალა — გადაითვალეთ ღირებულება", NotFound = "მისამართი ვერ მოიძებნა — მიუთითეთ წერტილი რუკაზე",
            OutsideZone = "მისამართი მიწოდების ზონის გარეთაა",
            BelowMinOrder = "მინიმალურ შეკვეთაზე ნაკლებია ({amount})",
            FreeByThreshold = "მიწოდება უფასოა", ZoneLabel = "ზონა", DistanceKm = "{n} კმ", EtaMinutes = "{n} წთ"
        },

        ["kk"] = new PosDeliveryTexts
        {
            Title = "Жеткізу", NameLabel = "Тұтынушының аты", NamePlaceholder = "Тапсырыс берушінің аты",
            PhoneLabel = "Телефон", AddressLabel = "Жеткізу мекенжайы", AddressPlaceholder = "Көше, ғимарат, пәтер…",
            NotesPlaceholder = "Курьерге ескерту (кіреберіс, қабат, домофон…)",
            PayLabel = "Төлем", PayCash = "Қолма-қол", PayCardOnDelivery = "Жеткізуде карта", PayOnline = "Онлайн",
            SendToCourier = "Курьерге жіберу", SentToCourier = "Тапсырыс курьерге жіберілді",
            DetailsRequired = "Тапсырыс берушінің атын, жарамды телефон нөмірін және жеткізу мекенжайын енгізіңіз",
            Edit = "Өзгерту", Save = "Сақтау", Cancel = "Болдырмау", Fee = "Жеткізу", FeeLabel = "Жеткізу ақысы",
            Calc = "Есептеу", FeeRecalc = "Қайта есептеу",
            Stale = "Мекенжай өзгерді — ақысын қайта есептеңіз",
            NotFound = "Мекенжай табылмады — картада нүктені көрсетіңіз",
            OutsideZone = "Мекенжай жеткізу аймағынан тыс",
            BelowMinOrder = "Ең төменгі тапсырыстан аз ({amount})",
            FreeByThreshold = "Жеткізу тегін", ZoneLabel = "Аймақ", DistanceKm = "{n} км", EtaMinutes = "{n} мин"
        },

        ["ko"] = new PosDeliveryTexts
        {
            Title = "배달", NameLabel = "고객 이름", NamePlaceholder = "고객 이름", PhoneLabel = "전화",
            AddressLabel = "배달 주소", AddressPlaceholder = "거리, 건물, 아파트…",
            NotesPlaceholder = "배달원 메모 (입구, 층, 인터폰…)",
            PayLabel = "결제", PayCash = "현금", PayCardOnDelivery = "배달 시 카드 결제", PayOnline = "온라인",
            SendToCourier = "배달원에게 전송", SentToCourier = "주문이 배달원에게 전송됨",
            DetailsRequired = "고객 이름, 유효한 전화번호 및 배달 주소를 입력하세요",
            Edit = "수정", Save = "저장", Cancel = "취소", Fee = "배달", FeeLabel = "배달 요금",
            Calc = "계산", FeeRecalc = "다시 계산",
            Stale = "주소가 변경되었습니다 — 요금을 다시 계산하세요",
            NotFound = "주소를 찾지 못했습니다 — 지도에서 위치를 지정하세요",
            OutsideZone = "주소가 배달 구역을 벗어났습니다",
            BelowMinOrder = "최소 주문 금액 미만 ({amount})",
            FreeByThreshold = "배달 무료", ZoneLabel = "구역", EtaMinutes = "{n}분"
        },

        ["lt"] = new PosDeliveryTexts
        {
            Title = "Pristatymas", NameLabel = "Kliento vardas", NamePlaceholder = "Kliento vardas", PhoneLabel = "Telefonas",
            AddressLabel = "Pristatymo adresas", AddressPlaceholder = "Gatvė, pastatas, butas…",
            NotesPlaceholder = "Kurjerio pastaba (įėjimas, aukštas, domofonas…)",
            PayLabel = "Mokėjimas", PayCash = "Grynais", PayCardOnDelivery = "Kortele pristatymo metu",
            PayOnline = "Internetu",
            SendToCourier = "Siųsti kurjeriui", SentToCourier = "Užsakymas išsiųstas kurjeriui",
            DetailsRequired = "Įveskite kliento vardą, galiojantį telefoną ir pristatymo adresą",
            Edit = "Redaguoti", Save = "Išsaugoti", Cancel = "Atšaukti", Fee = "Pristatymas",
            FeeLabel = "Pristatymo mokestis", Calc = "Apskaičiuoti", FeeRecalc = "Perskaičiuoti",
            Stale = "Adresas pasikeitė — perskaičiuokite mokestį", NotFound = "Adresas nerastas — pažymėkite tašką žemėlapyje",
            OutsideZone = "Adresas yra už pristatymo zonos ribų",
            BelowMinOrder = "Mažiau nei minimalus užsakymas ({amount})",
            FreeByThreshold = "Pristatymas nemokamas", ZoneLabel = "Zona"
        },

        ["mk"] = new PosDeliveryTexts
        {
            Title = "Испорака", NameLabel = "Име на клиент", NamePlaceholder = "Име на клиент", PhoneLabel = "Телефон",
            AddressLabel = "Адреса за достава", AddressPlaceholder = "Улица, зграда, стан…",
            NotesPlaceholder = "Забелешка за курирот (влез, кат, интерфон…)", PayLabel = "Плаќање",
            PayCash = "Готовина", PayCardOnDelivery = "Картичка при достава", PayOnline = "Онлајн",
            SendToCourier = "Испрати до курир", SentToCourier = "Нарачката е испратена до курир",
            DetailsRequired = "Внесете име на клиент, валиден телефон и адреса за достава",
            Edit = "Измени", Save = "Зачувај", Cancel = "Откажи", Fee = "Испорака", FeeLabel = "Такса за достава",
            Calc = "Пресметај", FeeRecalc = "Пресметај повторно",
            Stale = "Адресата е променета — пресметај ја таксата повторно",
            NotFound = "Адресата не е најдена — означи точка на мапата",
            OutsideZone = "Адресата е надвор од зоната за достава",
            BelowMinOrder = "Под минималната нарачка ({amount})",
            FreeByThreshold = "Доставата е бесплатна", ZoneLabel = "Зона", DistanceKm = "{n} км", EtaMinutes = "{n} мин"
        },

        ["ms"] = new PosDeliveryTexts
        {
            Title = "Penghantaran", NameLabel = "Nama pelanggan", NamePlaceholder = "Nama pelanggan",
            PhoneLabel = "Telefon", AddressLabel = "Alamat penghantaran", AddressPlaceholder = "Jalan, bangunan, apartmen…",
            NotesPlaceholder = "Nota kurier (pintu masuk, tingkat, interkom…)",
            PayLabel = "Pembayaran", PayCash = "Tunai", PayCardOnDelivery = "Kad semasa penghantaran",
            PayOnline = "Dalam talian",
            SendToCourier = "Hantar ke kurier", SentToCourier = "Pesanan dihantar ke kurier",
            DetailsRequired = "Masukkan nama pelanggan, telefon yang sah dan alamat penghantaran",
            Edit = "Sunting", Save = "Simpan", Cancel = "Batal", Fee = "Penghantaran", FeeLabel = "Bayaran penghantaran",
            Calc = "Kira", FeeRecalc = "Kira semula", Stale = "Alamat berubah — kira semula bayaran",
            NotFound = "Alamat tidak dijumpai — tandakan titik pada peta", OutsideZone = "Alamat berada di luar zon penghantaran",
            BelowMinOrder = "Di bawah pesanan minimum ({amount})",
            FreeByThreshold = "Penghantaran percuma", ZoneLabel = "Zon"
        },

        ["mt"] = new PosDeliveryTexts
        {
            Title = "Kunsinna", NameLabel = "Isem il-mistieden", NamePlaceholder = "Isem tal-klijent",
            PhoneLabel = "Telefon", AddressLabel = "Indirizz tal-kunsinna",
            AddressPlaceholder = "Triq, numru, appartament…", NotesPlaceholder = "Nota għall-kurrier (daħla, sular, intercom…)",
            PayLabel = "Ħlas", PayCash = "Flus kontanti", PayCardOnDelivery = "Karta mal-kunsinna", PayOnline = "Onlajn",
            SendToCourier = "Ibgħat lill-kurrier", SentToCourier = "Ordni mibgħuta lill-kurrier",
            DetailsRequired = "Daħħal l-isem tal-klijent, numru tat-telefon validu u l-indirizz tal-kunsinna",
            Edit = "Editja", Save = "Issejvja", Cancel = "Ikkanċella", Fee = "Kunsinna", FeeLabel = "Ħlas tal-kunsinna",
            Calc = "Ikkalkula", FeeRecalc = "Ikkalkula mill-ġdid",
            Stale = "L-indirizz inbidel — ikkalkula l-ħlas mill-ġdid", NotFound = "L-indirizz ma nstabx — immarka l-punt fuq il-mappa",
            OutsideZone = "L-indirizz huwa barra miż-żona tal-kunsinna",
            BelowMinOrder = "Taħt l-ordni minima ({amount})",
            FreeByThreshold = "Kunsinna b’xejn", ZoneLabel = "Żona"
        },

        ["nl"] = new PosDeliveryTexts
        {
            Title = "Bezorging", NameLabel = "Klantnaam", NamePlaceholder = "Klantnaam", PhoneLabel = "Telefoon",
            AddressLabel = "Bezorgadres", AddressPlaceholder = "Straat, gebouw, appartement…",
            NotesPlaceholder = "Koeriersnotitie (ingang, verdieping, intercom…)",
            PayLabel = "Betaling", PayCash = "Contant", PayCardOnDelivery = "Kaart bij levering",
            SendToCourier = "Verstuur naar koerier", SentToCourier = "Bestelling naar koerier verzonden",
            DetailsRequired = "Voer de klantnaam, een geldig telefoonnummer en het bezorgadres in",
            Edit = "Bewerken", Save = "Opslaan", Cancel = "Annuleren", Fee = "Bezorging", FeeLabel = "Bezorgkosten",
            Calc = "Berekenen", FeeRecalc = "Opnieuw berekenen",
            Stale = "Het adres is gewijzigd — bereken de kosten opnieuw", NotFound = "Adres niet gevonden — zet het punt op de kaart",
            OutsideZone = "Het adres ligt buiten het bezorggebied",
            BelowMinOrder = "Onder de minimale bestelling ({amount})", FreeByThreshold = "Bezorging gratis"
        },

        ["no"] = new PosDeliveryTexts
        {
            Title = "Levering", NameLabel = "Kundenavn", NamePlaceholder = "Kundenavn", PhoneLabel = "Telefon",
            AddressLabel = "Leveringsadresse", AddressPlaceholder = "Gate, bygning, leilighet…",
            NotesPlaceholder = "Kurernotat (inngang, etasje, ringeklokke…)", PayLabel = "Betaling", PayCash = "Kontant",
            PayCardOnDelivery = "Kort ved levering",
            SendToCourier = "Send til kurer", SentToCourier = "Ordre sendt til kurer",
            DetailsRequired = "Skriv inn kundenavn, gyldig telefon og leveringsadresse",
            Edit = "Rediger", Save = "Lagre", Cancel = "Avbryt", Fee = "Levering", FeeLabel = "Leveringsgebyr",
            Calc = "Beregn", FeeRecalc = "Beregn på nytt",
            Stale = "Adressen er endret — beregn avgiften på nytt", NotFound = "Fant ikke adressen — sett punktet på kartet",
            OutsideZone = "Adressen er utenfor leveringsområdet",
            BelowMinOrder = "Under minste bestilling ({amount})", FreeByThreshold = "Levering gratis", ZoneLabel = "Sone"
        },

        ["pl"] = new PosDeliveryTexts
        {
            Title = "Dostawa", NameLabel = "Imię klienta", NamePlaceholder = "Nazwa klienta", PhoneLabel = "Telefon",
            AddressLabel = "Adres dostawy", AddressPlaceholder = "Ulica, budynek, mieszkanie…",
            NotesPlaceholder = "Notatka dla kuriera (wejście, piętro, domofon…)",
            PayLabel = "Płatność", PayCash = "Gotówka", PayCardOnDelivery = "Karta przy dostawie",
            SendToCourier = "Wyślij do kuriera", SentToCourier = "Zamówienie wysłane do kuriera",
            DetailsRequired = "Wprowadź nazwę klienta, prawidłowy telefon i adres dostawy",
            Edit = "Edytuj", Save = "Zapisz", Cancel = "Anuluj", Fee = "Dostawa", FeeLabel = "Opłata za dostawę",
            Calc = "Oblicz", FeeRecalc = "Przelicz",
            Stale = "Adres się zmienił — przelicz opłatę", NotFound = "Nie znaleziono adresu — wskaż punkt na mapie",
            OutsideZone = "Adres poza strefą dostawy",
            BelowMinOrder = "Poniżej minimalnego zamówienia ({amount})", FreeByThreshold = "Dostawa gratis", ZoneLabel = "Strefa"
        },

        ["pt"] = new PosDeliveryTexts
        {
            Title = "Entrega", NameLabel = "Nome do cliente", NamePlaceholder = "Nome do cliente", PhoneLabel = "Telefone",
            AddressLabel = "Endereço de entrega", AddressPlaceholder = "Rua, prédio, apartamento…",
            NotesPlaceholder = "Nota para o entregador (entrada, andar, interfone…)",
            PayLabel = "Pagamento", PayCash = "Dinheiro", PayCardOnDelivery = "Cartão na entrega",
            SendToCourier = "Enviar para o entregador", SentToCourier = "Pedido enviado para o entregador",
            DetailsRequired = "Insira o nome do cliente, um telefone válido e o endereço de entrega",
            Edit = "Editar", Save = "Salvar", Cancel = "Cancelar", Fee = "Entrega", FeeLabel = "Taxa de entrega",
            Calc = "Calcular", FeeRecalc = "Recalcular", Stale = "O endereço mudou — recalcule a taxa",
            NotFound = "Endereço não encontrado — marque o ponto no mapa", OutsideZone = "O endereço está fora da zona de entrega",
            BelowMinOrder = "Abaixo do pedido mínimo ({amount})", FreeByThreshold = "Entrega grátis", ZoneLabel = "Zona"
        },

        ["ro"] = new PosDeliveryTexts
        {
            Title = "Livrare", NameLabel = "Nume client", NamePlaceholder = "Nume client", PhoneLabel = "Telefon",
            AddressLabel = "Adresă de livrare", AddressPlaceholder = "Stradă, clădire, apartament…",
            NotesPlaceholder = "Notă curier (intrare, etaj, interfon…)", PayLabel = "Plată", PayCash = "Numerar",
            PayCardOnDelivery = "Card la livrare",
            SendToCourier = "Trimite la curier", SentToCourier = "Comandă trimisă la curier",
            DetailsRequired = "Introduceți numele clientului, un telefon valid și adresa de livrare",
            Edit = "Editează", Save = "Salvează", Cancel = "Anulează", Fee = "Livrare", FeeLabel = "Taxă de livrare",
            Calc = "Calculează", FeeRecalc = "Recalculează",
            Stale = "Adresa s-a schimbat — recalculează taxa", NotFound = "Adresa nu a fost găsită — marchează punctul pe hartă",
            OutsideZone = "Adresa este în afara zonei de livrare",
            BelowMinOrder = "Sub comanda minimă ({amount})", FreeByThreshold = "Livrare gratuită", ZoneLabel = "Zonă"
        },

        ["ru"] = new PosDeliveryTexts
        {
            Title = "Доставка", NameLabel = "Имя клиента", NamePlaceholder = "Имя клиента", PhoneLabel = "Телефон",
            AddressLabel = "Адрес доставки", AddressPlaceholder = "Улица, дом, квартира…",
            NotesPlaceholder = "Комментарий курьеру (подъезд, этаж, домофон…)",
            PayLabel = "Оплата", PayCash = "Наличные", PayCardOnDelivery = "Картой при получении",
            PayOnline = "Онлайн",
            SendToCourier = "Отправить курьеру", SentToCourier = "Заказ передан курьеру",
            DetailsRequired = "Укажите имя клиента, корректный телефон и адрес доставки",
            Edit = "Изменить", Save = "Сохранить", Cancel = "Отмена", Fee = "Доставка", FeeLabel = "Стоимость доставки",
            Calc = "Рассчитать", FeeRecalc = "Пересчитать",
            Stale = "Адрес изменился — пересчитайте стоимость", NotFound = "Адрес не найден — укажите точку на карте",
            OutsideZone = "Адрес вне зоны доставки",
            BelowMinOrder = "Ниже минимального заказа ({amount})",
            FreeByThreshold = "Доставка бесплатно", ZoneLabel = "Зона", DistanceKm = "{n} км", EtaMinutes = "{n} мин"
        },

        ["sq"] = new PosDeliveryTexts
        {
            Title = "Dërgesë", NameLabel = "Emri i klientit", NamePlaceholder = "Emri i klientit", PhoneLabel = "Telefoni",
            AddressLabel = "Adresa e dorëzimit", AddressPlaceholder = "Rruga, ndërtesa, apartamenti…",
            NotesPlaceholder = "Shënim për korrierin (hyrja, kati, interkomi…)", PayLabel = "Pagesa",
            PayCardOnDelivery = "Kartë në dorëzim",
            SendToCourier = "Dërgo te korrieri", SentToCourier = "Porosia u dërgua te korrieri",
            DetailsRequired = "Shkruani emrin e klientit, një telefon të vlefshëm dhe adresën e dorëzimit",
            Edit = "Ndrysho", Save = "Ruaj", Cancel = "Anulo", Fee = "Dërgesë", FeeLabel = "Tarifa e dorëzimit",
            Calc = "Llogarit", FeeRecalc = "Rillogarit",
            Stale = "Adresa ndryshoi — rillogarit tarifën", NotFound = "Adresa nuk u gjet — shëno pikën në hartë",
            OutsideZone = "Adresa është jashtë zonës së dorëzimit",
            BelowMinOrder = "Nën porosinë minimale ({amount})",
            FreeByThreshold = "Dorëzimi falas", ZoneLabel = "Zona"
        },

        ["sr"] = new PosDeliveryTexts
        {
            Title = "Dostava", NameLabel = "Ime kupca", NamePlaceholder = "Ime kupca", PhoneLabel = "Telefon",
            AddressLabel = "Adresa za dostavu", AddressPlaceholder = "Ulica, zgrada, stan…",
            NotesPlaceholder = "Napomena za kurira (ulaz, sprat, interfon…)", PayLabel = "Plaćanje",
            PayCash = "Gotovina", PayCardOnDelivery = "Kartica pri dostavi",
            SendToCourier = "Pošalji kuriru", SentToCourier = "Porudžbina poslata kuriru",
            DetailsRequired = "Unesite ime kupca, važeći telefon i adresu za dostavu",
            Edit = "Izmeni", Save = "Sačuvaj", Cancel = "Otkaži", Fee = "Dostava",
            FeeLabel = "Naknada za dostavu", Calc = "Izračunaj", FeeRecalc = "Preračunaj",
            Stale = "Adresa je promenjena — preračunaj naknadu", NotFound = "Adresa nije pronađena — označi tačku na mapi",
            OutsideZone = "Adresa je van zone isporuke",
            BelowMinOrder = "Ispod minimalne porudžbine ({amount})",
            FreeByThreshold = "Isporuka besplatna", ZoneLabel = "Zona"
        },

        ["sv"] = new PosDeliveryTexts
        {
            Title = "Leverans", NameLabel = "Kundnamn", NamePlaceholder = "Kundnamn", PhoneLabel = "Telefon",
            AddressLabel = "Leveransadress", AddressPlaceholder = "Gata, husnummer, lägenhet…",
            NotesPlaceholder = "Kurirnotis (ingång, våning, portkod…)", PayLabel = "Betalning", PayCash = "Kontant",
            PayCardOnDelivery = "Kort vid leverans",
            SendToCourier = "Skicka till kurir", SentToCourier = "Order skickad till kurir",
            DetailsRequired = "Ange kundnamn, giltigt telefonnummer och leveransadress",
            Edit = "Redigera", Save = "Spara", Cancel = "Avbryt", Fee = "Leverans", FeeLabel = "Leveransavgift",
            Calc = "Beräkna", FeeRecalc = "Beräkna om",
            Stale = "Adressen har ändrats — beräkna avgiften på nytt",
            NotFound = "Adressen hittades inte — sätt punkten på kartan",
            OutsideZone = "Adressen ligger utanför leveransområdet",
            BelowMinOrder = "Under minsta beställning ({amount})", FreeByThreshold = "Leverans gratis", ZoneLabel = "Zon"
        },

        ["th"] = new PosDeliveryTexts
        {
            Title = "จัดส่ง", NameLabel = "ชื่อลูกค้า", NamePlaceholder = "ชื่อลูกค้า", PhoneLabel = "โทรศัพท์",
            AddressLabel = "ที่อยู่จัดส่ง", AddressPlaceholder = "ถนน, อาคาร, อพาร์ตเมนต์…",
            NotesPlaceholder = "หมายเหตุถึงคนส่ง (ทางเข้า, ชั้น, อินเตอร์คอม…)",
            PayLabel = "การชำระเงิน", PayCash = "เงินสด", PayCardOnDelivery = "บัตรเมื่อส่ง", PayOnline = "ออนไลน์",
            SendToCourier = "ส่งให้คนส่ง", SentToCourier = "ส่งออเดอร์ให้คนส่งแล้ว",
            DetailsRequired = "กรอกชื่อลูกค้า, เบอร์โทรที่ถูกต้อง และที่อยู่จัดส่ง",
            Edit = "แก้ไข", Save = "บันทึก", Cancel = "ยกเลิก", Fee = "ค่าจัดส่ง", FeeLabel = "ค่าจัดส่ง",
            Calc = "คำนวณ", FeeRecalc = "คำนวณใหม่",
            Stale = "ที่อยู่เปลี่ยนแล้ว — โปรดคำนวณค่าจัดส่งใหม่", NotFound = "ไม่พบที่อยู่ — โปรดระบุจุดบนแผนที่",
            OutsideZone = "ที่อยู่อยู่นอกเขตจัดส่ง",
            BelowMinOrder = "ต่ำกว่ายอดสั่งซื้อขั้นต่ำ ({amount})",
            FreeByThreshold = "จัดส่งฟรี", ZoneLabel = "โซน", DistanceKm = "{n} กม.", EtaMinutes = "{n} นาที"
        },

        ["tr"] = new PosDeliveryTexts
        {
            Title = "Teslimat", NameLabel = "Müşteri adı", NamePlaceholder = "Müşteri adı", PhoneLabel = "Telefon",
            AddressLabel = "Teslimat adresi", AddressPlaceholder = "Cadde, bina, daire…",
            NotesPlaceholder = "Kurye notu (giriş, kat, interkom…)", PayLabel = "Ödeme", PayCash = "Nakit",
            PayCardOnDelivery = "Teslimatta kart",
            SendToCourier = "Kuryeye gönder", SentToCourier = "Sipariş kuryeye gönderildi",
            DetailsRequired = "Müşteri adı, geçerli bir telefon ve teslimat adresi girin",
            Edit = "Düzenle", Save = "Kaydet", Cancel = "İptal", Fee = "Teslimat", FeeLabel = "Teslimat ücreti",
            Calc = "Hesapla", FeeRecalc = "Yeniden hesapla", Stale = "Adres değişti — ücreti yeniden hesaplayın",
            NotFound = "Adres bulunamadı — noktayı haritada işaretleyin", OutsideZone = "Adres teslimat bölgesinin dışında",
            BelowMinOrder = "Minimum siparişin altında ({amount})",
            FreeByThreshold = "Teslimat ücretsiz", ZoneLabel = "Bölge", EtaMinutes = "{n} dk"
        },

        ["uk"] = new PosDeliveryTexts
        {
            Title = "Доставка", NameLabel = "Ім'я клієнта", NamePlaceholder = "Ім'я клієнта", PhoneLabel = "Телефон",
            AddressLabel = "Адреса доставки", AddressPlaceholder = "Вулиця, будинок, квартира…",
            NotesPlaceholder = "Примітка для кур'єра (під'їзд, поверх, домофон…)",
            PayLabel = "Оплата", PayCash = "Готівка", PayCardOnDelivery = "Картка при доставці", PayOnline = "Онлайн",
            SendToCourier = "Відправити кур'єру", SentToCourier = "Замовлення відправлено кур'єру",
            DetailsRequired = "Введіть ім'я клієнта, дійсний телефон та адресу доставки",
            Edit = "Змінити", Save = "Зберегти", Cancel = "Скасувати", Fee = "Доставка", FeeLabel = "Вартість доставки",
            Calc = "Розрахувати", FeeRecalc = "Перерахувати",
            Stale = "Адреса змінилася — перерахуйте вартість", NotFound = "Адресу не знайдено — вкажіть точку на карті",
            OutsideZone = "Адреса поза зоною доставки",
            BelowMinOrder = "Нижче мінімального замовлення ({amount})",
            FreeByThreshold = "Доставка безкоштовна", ZoneLabel = "Зона", DistanceKm = "{n} км", EtaMinutes = "{n} хв"
        },

        ["ur"] = new PosDeliveryTexts
        {
            Title = "ڈیلیوری", NameLabel = "گاہک کا نام", NamePlaceholder = "گاہک کا نام", PhoneLabel = "فون",
            AddressLabel = "ترسیل کا پتہ", AddressPlaceholder = "گلی، عمارت، اپارٹمنٹ…",
            NotesPlaceholder = "کورئیر نوٹ (داخلہ، منزل، انٹرکام…)", PayLabel = "ادائیگی", PayCash = "نقد",
            PayCardOnDelivery = "ترسیل پر کارڈ", PayOnline = "آن لائن",
            SendToCourier = "کورئیر کو بھیجیں", SentToCourier = "آرڈر کورئیر کو بھیجا گیا",
            DetailsRequired = "گاہک کا نام، درست فون اور ترسیل کا پتہ درج کریں",
            Edit = "ترمیم کریں", Save = "محفوظ کریں", Cancel = "منسوخ", Fee = "ڈیلیوری", FeeLabel = "ترسیل کی فیس",
            Calc = "حساب کریں", FeeRecalc = "دوبارہ حساب کریں",
            Stale = "پتہ بدل گیا — فیس دوبارہ شمار کریں", NotFound = "پتہ نہیں ملا — نقشے پر مقام منتخب کریں",
            OutsideZone = "پتہ ترسیل کے زون سے باہر ہے",
            BelowMinOrder = "کم از کم آرڈر سے کم ({amount})", FreeByThreshold = "ترسیل مفت", ZoneLabel = "زون",
            DistanceKm = "{n} کلومیٹر", EtaMinutes = "{n} منٹ"
        },

        ["uz"] = new PosDeliveryTexts
        {
            Title = "Yetkazib berish", NameLabel = "Mijoz ismi", NamePlaceholder = "Mijoz ismi", PhoneLabel = "Telefon",
            AddressLabel = "Yetkazib berish manzili", AddressPlaceholder = "Koʻcha, uy, xonadon…",
            NotesPlaceholder = "Kuryerga eslatma (kirish, qavat, domofon…)", PayLabel = "Toʻlov", PayCash = "Naqd",
            PayCardOnDelivery = "Yetkazib berishda karta", PayOnline = "Onlayn",
            SendToCourier = "Kuryerga yuborish", SentToCourier = "Buyurtma kuryerga yuborildi",
            DetailsRequired = "Mijoz ismini, toʻgʻri telefon raqamini va yetkazib berish manzilini kiriting",
            Edit = "Tahrirlash", Save = "Saqlash", Cancel = "Bekor qilish", Fee = "Yetkazib berish", FeeLabel = "Yetkazib berish narxi",
            Calc = "Hisoblash", FeeRecalc = "Qayta hisoblash",
            Stale = "Manzil oʻzgardi — narxni qayta hisoblang", NotFound = "Manzil topilmadi — xaritada nuqtani belgilang",
            OutsideZone = "Manzil yetkazib berish hududidan tashqarida",
            BelowMinOrder = "Minimal buyurtmadan kam ({amount})", FreeByThreshold = "Yetkazib berish bepul",
            ZoneLabel = "Hudud", EtaMinutes = "{n} daq"
        },

        ["vi"] = new PosDeliveryTexts
        {
            Title = "Giao hàng", NameLabel = "Tên khách hàng", NamePlaceholder = "Tên khách hàng", PhoneLabel = "Điện thoại",
            AddressLabel = "Địa chỉ giao hàng", AddressPlaceholder = "Đường, tòa nhà, căn hộ…",
            NotesPlaceholder = "Ghi chú cho người giao hàng (cổng vào, tầng, intercom…)",
            PayLabel = "Thanh toán", PayCash = "Tiền mặt", PayCardOnDelivery = "Thẻ khi giao hàng", PayOnline = "Trực tuyến",
            SendToCourier = "Gửi cho người giao hàng", SentToCourier = "Đơn hàng đã gửi cho người giao hàng",
            DetailsRequired = "Nhập tên khách hàng, số điện thoại hợp lệ và địa chỉ giao hàng",
            Edit = "Sửa", Save = "Lưu", Cancel = "Hủy", Fee = "Phí giao hàng", FeeLabel = "Phí giao hàng",
            Calc = "Tính", FeeRecalc = "Tính lại",
            Stale = "Địa chỉ đã thay đổi — hãy tính lại phí", NotFound = "Không tìm thấy địa chỉ — hãy chọn điểm trên bản đồ",
            OutsideZone = "Địa chỉ nằm ngoài khu vực giao hàng",
            BelowMinOrder = "Dưới đơn tối thiểu ({amount})",
            FreeByThreshold = "Miễn phí giao hàng", ZoneLabel = "Khu vực", EtaMinutes = "{n} phút"
        },

        ["zh"] = new PosDeliveryTexts
        {
            Title = "外送", NameLabel = "顾客姓名", NamePlaceholder = "客户姓名", PhoneLabel = "电话",
            AddressLabel = "送货地址", AddressPlaceholder = "街道，楼栋，公寓…",
            NotesPlaceholder = "快递员备注（入口，楼层，对讲机…）", PayLabel = "支付方式",
            PayCash = "现金", PayCardOnDelivery = "货到付款", PayOnline = "在线支付",
            SendToCourier = "发送给快递员", SentToCourier = "订单已发送给快递员",
            DetailsRequired = "请输入客户姓名、有效电话和送货地址",
            Edit = "编辑", Save = "保存", Cancel = "取消", Fee = "配送费", FeeLabel = "配送费", Calc = "计算",
            FeeRecalc = "重新计算", Stale = "地址已更改 — 请重新计算费用",
            NotFound = "未找到地址 — 请在地图上选点", OutsideZone = "地址在送货范围之外",
            BelowMinOrder = "低于最低订单金额（{amount}）",
            FreeByThreshold = "免送货费", ZoneLabel = "区域", DistanceKm = "{n} 公里", EtaMinutes = "{n} 分钟"
        },
    };
}
