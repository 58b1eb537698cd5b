/*
 * Supplies the strings of the price-tag printing screen, both the screen's labels and words that
 * go on the printed tags, as one immutable record instance per language. English text sits in the
 * property initializers, so a bare new() is the complete English set, and each table entry
 * overrides only the properties it assigns. En and ByLocale are built once, when the type is
 * initialized, and are only read after that. ForLocale cuts a locale tag down to its primary
 * language code, maps a few alternative codes, and returns the matching shared instance or the
 * English one. Fill then swaps the {n} and {fit} placeholders inside a returned text for the
 * caller's values.
 */
namespace Garvora.Pos.Service.LabelPrint;

/// <summary>
/// Тексты экрана печати ценников по локалям; для локали без перевода — английские тексты целиком.
/// </summary>
public sealed record PosPriceTagTexts
{
    /// <summary>
    /// The English set, where every property keeps its initializer. It must stay above ByLocale
    /// because static field initializers run in textual order. If it moved below, the "en" entry
    /// would capture null and ForLocale("en") would return null. Other unmatched codes would still
    /// get English, since the fallback reads En at call time, after initialization has finished.
    /// One instance serves "en" and every unmatched locale, so all such callers share it. Init-only
    /// properties keep callers from changing it, and a with-expression gives them an altered copy
    /// instead.
    /// </summary>
    private static readonly PosPriceTagTexts En = new();

    /// <summary>
    /// Language table keyed by lowercase primary language code. Ordinal comparison works because
    /// ForLocale lowercases with the invariant culture before the lookup, so a key written here
    /// with capitals, such as "De", could never be found. Entries use indexer syntax, so a repeated
    /// key does not throw: the later entry quietly replaces the earlier one. Each value starts from
    /// the English defaults of an object initializer, so any property an entry leaves out is shown
    /// in English for that language while the rest is translated. Tokens {n} and {fit} must appear
    /// verbatim, braces included, because Fill matches them ordinally.
    /// </summary>
    private static readonly Dictionary<string, PosPriceTagTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,

        ["ab"] = new()
        {
            TplPromo = "Акция", FilterAll = "Все ({n})", FilterChanged = "Цена изменилась ({n})",
            FilterChangedHint = "Ещё не печатались или напечатаны с другой ценой", Category = "Категория",
            AllCategories = "Все категории", SelectAll = "Отметить все", SelectNone = "Снять все",
            SelectedCount = "Выбрано: {n}", NothingSelected = "Отметьте хотя бы один товар",
            EmptyChanged = "Все ценники актуальны: с прошлой печати цены не менялись.",
            StyleSection = "Оформление ценника", PromoText = "Подпись акции",
            PromoHint = "Старая цена — поле «Цена до скидки» в карточке товара; печатается, только если она выше текущей.",
            PromoTextPlaceholder = "Акция", UnitPrice = "Цена за 1 кг / 1 л",
            UnitPriceHint = "Для весовых товаров и упаковок с указанным весом",
            StoreName = "Название магазина на ценнике", StoreNamePlaceholder = "например, «Продукты у дома»",
            CutLines = "Линии реза между ценниками", PerKg = "за 1 кг", Per100g = "за 100 г", PerL = "за 1 л",
            SizeSheet = "Ценники на листе A4", SizeRoll = "Рулон этикеток и свой размер",
            PerSheet = "{n} на листе",
            SheetOverflow = "С такими полями на лист помещается {fit} из {n}",
            PdfHint = "Чтобы получить PDF, в окне печати выберите принтер «Сохранить как PDF».",
            NoBridge = "Принтер этикеток подключается через приложение «Bridge» на компьютере. Bridge нет — печатайте на обычный принтер или в PDF.",
            WhichPrice = "На ценнике — цена, которую сегодня пробьёт касса этой точки.",
            NoPrice = "без цены",
        },

        ["ar"] = new()
        {
            TplPromo = "عرض", FilterAll = "الكل ({n})", FilterChanged = "تغيّر السعر ({n})",
            FilterChangedHint = "لم تُطبع بعد أو طُبعت بسعر مختلف", Category = "الفئة",
            AllCategories = "كل الفئات", SelectAll = "تحديد الكل", SelectNone = "مسح",
            SelectedCount = "المحدد: {n}", NothingSelected = "اختر منتجًا واحدًا على الأقل",
            EmptyChanged = "كل البطاقات محدّثة: لم تتغير الأسعار منذ آخر طباعة.",
            StyleSection = "شكل بطاقة السعر", PromoText = "نص العرض",
            PromoHint = "السعر القديم هو حقل «السعر قبل الخصم» في بطاقة المنتج؛ ويُطبع فقط إذا كان أعلى من السعر الحالي.",
            PromoTextPlaceholder = "عرض", UnitPrice = "السعر لكل 1 كغ / 1 لتر",
            UnitPriceHint = "للسلع المباعة بالوزن والعبوات ذات الوزن المعروف",
            StoreName = "اسم المتجر على البطاقة", StoreNamePlaceholder = "مثال: بقالة الحي",
            CutLines = "خطوط القص بين البطاقات", PerKg = "لكل 1 كغ", Per100g = "لكل 100 غ", PerL = "لكل 1 ل",
            SizeSheet = "بطاقات الأسعار على ورقة A4", SizeRoll = "لفة ملصقات ومقاس مخصص",
            PerSheet = "{n} في الورقة",
            SheetOverflow = "بهذه الهوامش تتسع الورقة لـ {fit} فقط من {n}",
            PdfHint = "للحصول على PDF اختر الطابعة «حفظ كـ PDF» في نافذة الطباعة.",
            NoBridge = "تتصل طابعة الملصقات عبر تطبيق «Bridge» على الحاسوب. بدون Bridge اطبع على طابعة عادية أو إلى PDF.",
            WhichPrice = "السعر على البطاقة هو السعر الذي ستحاسب به صندوق هذه النقطة اليوم.",
            NoPrice = "بلا سعر",
        },

        ["az"] = new()
        {
            TplPromo = "Endirim", FilterAll = "Hamısı ({n})", FilterChanged = "Qiymət dəyişib ({n})",
            FilterChangedHint = "Hələ çap olunmayıb və ya fərqli qiymətlə çap olunub", Category = "Kateqoriya",
            AllCategories = "Bütün kateqoriyalar", SelectAll = "Hamısını seç", SelectNone = "Təmizlə",
            SelectedCount = "Seçilib: {n}", NothingSelected = "Ən azı bir məhsul seçin",
            EmptyChanged = "Bütün etiketlər aktualdır: son çapdan bəri qiymətlər dəyişməyib.",
            StyleSection = "Etiketin görünüşü", PromoText = "Endirim yazısı",
            PromoHint = "Köhnə qiymət məhsul kartındakı “Endirimdən əvvəlki qiymət” sahəsidir; yalnız cari qiymətdən yüksək olduqda çap olunur.",
            PromoTextPlaceholder = "Endirim", UnitPrice = "1 kq / 1 litr qiyməti",
            UnitPriceHint = "Çəkiyə görə satılan mallar və çəkisi məlum qablaşdırmalar üçün",
            StoreName = "Etiketdə mağaza adı", StoreNamePlaceholder = "məs., Küncdəki mağaza",
            CutLines = "Etiketlər arasında kəsim xətləri", PerKg = "1 kq üçün", Per100g = "100 q üçün", PerL = "1 l üçün",
            SizeSheet = "A4 vərəqində qiymət etiketləri", SizeRoll = "Etiket rulonu və xüsusi ölçü",
            PerSheet = "vərəqdə {n}",
            SheetOverflow = "Bu kənar boşluqlarla vərəqə {n} etiketdən yalnız {fit} sığır",
            PdfHint = "PDF almaq üçün çap pəncərəsində “PDF kimi saxla” printerini seçin.",
            NoBridge = "Etiket printeri kompüterdəki “Bridge” tətbiqi vasitəsilə qoşulur. Bridge yoxdursa, adi printerdə və ya PDF-ə çap edin.",
            WhichPrice = "Etiketdəki qiymət bu nöqtənin kassasının bu gün vuracağı qiymətdir.",
            NoPrice = "qiymət yoxdur",
        },

        ["bg"] = new()
        {
            TplPromo = "Промоция", FilterAll = "Всички ({n})", FilterChanged = "Цената е променена ({n})",
            FilterChangedHint = "Още не са печатани или са печатани с друга цена", Category = "Категория",
            AllCategories = "Всички категории", SelectAll = "Избери всички", SelectNone = "Изчисти",
            SelectedCount = "Избрани: {n}", NothingSelected = "Изберете поне един артикул",
            EmptyChanged = "Всички етикети са актуални: от последния печат цените не са променяни.",
            StyleSection = "Вид на етикета", PromoText = "Надпис на промоцията",
            PromoHint = "Старата цена е полето „Цена преди отстъпка“ в картата на артикула; печата се само ако е по-висока от текущата.",
            PromoTextPlaceholder = "Промоция", UnitPrice = "Цена за 1 кг / 1 л",
            UnitPriceHint = "За стоки на килограм и опаковки с известно тегло",
            StoreName = "Име на магазина върху етикета", StoreNamePlaceholder = "напр. Магазинче на ъгъла",
            CutLines = "Линии за рязане между етикетите", PerKg = "за 1 кг", Per100g = "за 100 г", PerL = "за 1 л",
            SizeSheet = "Ценови етикети на лист A4", SizeRoll = "Ролка етикети и собствен размер",
            PerSheet = "{n} на лист",
            SheetOverflow = "С тези полета на лист се събират само {fit} от {n}",
            PdfHint = "За PDF в прозореца за печат изберете принтер „Запази като PDF“.",
            NoBridge = "Принтерът за етикети се свързва през приложението „Bridge“ на компютъра. Без Bridge печатайте на обикновен принтер или в PDF.",
            WhichPrice = "Цената на етикета е тази, която касата на този обект ще отчете днес.",
            NoPrice = "без цена",
        },

        ["bn"] = new()
        {
            TplPromo = "অফার", FilterAll = "সব ({n})", FilterChanged = "দাম বদলেছে ({n})",
            FilterChangedHint = "এখনও ছাপা হয়নি বা অন্য দামে ছাপা হয়েছে", Category = "বিভাগ",
            AllCategories = "সব বিভাগ", SelectAll = "সব বাছাই", SelectNone = "মুছুন",
            SelectedCount = "বাছাই করা: {n}", NothingSelected = "অন্তত একটি পণ্য বাছাই করুন",
            EmptyChanged = "সব প্রাইস ট্যাগ হালনাগাদ: শেষ প্রিন্টের পর দাম বদলায়নি।",
            StyleSection = "প্রাইস ট্যাগের ধরন", PromoText = "অফারের লেখা",
            PromoHint = "পুরোনো দাম হলো পণ্যের কার্ডের “ছাড়ের আগের দাম” ঘর; বর্তমান দামের চেয়ে বেশি হলেই ছাপা হয়।",
            PromoTextPlaceholder = "অফার", UnitPrice = "প্রতি ১ কেজি / ১ লিটারের দাম",
            UnitPriceHint = "ওজনে বিক্রীত পণ্য এবং জানা ওজনের প্যাকেটের জন্য",
            StoreName = "ট্যাগে দোকানের নাম", StoreNamePlaceholder = "যেমন, মোড়ের দোকান",
            CutLines = "ট্যাগের মাঝে কাটার রেখা", PerKg = "প্রতি ১ কেজি", Per100g = "প্রতি ১০০ গ্রাম", PerL = "প্রতি ১ লিটার",
            SizeSheet = "A4 শিটে প্রাইস ট্যাগ", SizeRoll = "লেবেল রোল ও নিজের মাপ", PerSheet = "প্রতি শিটে {n}টি",
            SheetOverflow = "এই মার্জিনে শিটে {n}টির মধ্যে মাত্র {fit}টি ধরে",
            PdfHint = "PDF পেতে প্রিন্ট উইন্ডোতে প্রিন্টার হিসেবে “PDF হিসেবে সংরক্ষণ” বেছে নিন।",
            NoBridge = "লেবেল প্রিন্টার কম্পিউটারের “Bridge” অ্যাপের মাধ্যমে যুক্ত হয়। Bridge না থাকলে সাধারণ প্রিন্টারে বা PDF-এ ছাপুন।",
            WhichPrice = "ট্যাগে সেই দামই থাকে, যা আজ এই আউটলেটের ক্যাশ রেজিস্টার নেবে।",
            NoPrice = "দাম নেই",
        },

        ["cs"] = new()
        {
            TplPromo = "Akce", FilterAll = "Vše ({n})", FilterChanged = "Cena se změnila ({n})",
            FilterChangedHint = "Zatím netištěné nebo vytištěné s jinou cenou", Category = "Kategorie",
            AllCategories = "Všechny kategorie", SelectAll = "Vybrat vše", SelectNone = "Vymazat",
            SelectedCount = "Vybráno: {n}", NothingSelected = "Vyberte alespoň jeden produkt",
            EmptyChanged = "Všechny cenovky jsou aktuální: od posledního tisku se ceny nezměnily.",
            StyleSection = "Vzhled cenovky", PromoText = "Text akce",
            PromoHint = "Stará cena je pole „Cena před slevou“ v kartě produktu; tiskne se, jen když je vyšší než aktuální.",
            PromoTextPlaceholder = "Akce", UnitPrice = "Cena za 1 kg / litr",
            UnitPriceHint = "Pro zboží na váhu a balení se známou hmotností",
            StoreName = "Název obchodu na cenovce", StoreNamePlaceholder = "např. Večerka na rohu",
            CutLines = "Ořezové čáry mezi cenovkami", PerKg = "za 1 kg", Per100g = "za 100 g", PerL = "za 1 l",
            SizeSheet = "Cenovky na listu A4", SizeRoll = "Role etiket a vlastní rozměr", PerSheet = "{n} na list",
            SheetOverflow = "S těmito okraji se na list vejde jen {fit} z {n}",
            PdfHint = "Pro PDF vyberte v okně tisku tiskárnu „Uložit jako PDF“.",
            NoBridge = "Tiskárna etiket se připojuje přes aplikaci „Bridge“ v počítači. Bez Bridge tiskněte na běžné tiskárně nebo do PDF.",
            WhichPrice = "Na cenovce je cena, kterou dnes naúčtuje pokladna této provozovny.",
            NoPrice = "bez ceny",
        },

        ["da"] = new()
        {
            TplPromo = "Tilbud", FilterAll = "Alle ({n})", FilterChanged = "Pris ændret ({n})",
            FilterChangedHint = "Endnu ikke udskrevet eller udskrevet med en anden pris", Category = "Kategori",
            AllCategories = "Alle kategorier", SelectAll = "Vælg alle", SelectNone = "Ryd",
            SelectedCount = "Valgt: {n}", NothingSelected = "Vælg mindst ét produkt",
            EmptyChanged = "Alle prisskilte er opdaterede: priserne er ikke ændret siden sidste udskrift.",
            StyleSection = "Prisskiltets udseende", PromoText = "Tilbudstekst",
            PromoHint = "Den gamle pris er feltet »Pris før rabat« på produktet; den udskrives kun, hvis den er højere end den nuværende.",
            PromoTextPlaceholder = "Tilbud", UnitPrice = "Pris pr. 1 kg / liter",
            UnitPriceHint = "Til varer solgt efter vægt og pakker med kendt vægt",
            StoreName = "Butikkens navn på skiltet", StoreNamePlaceholder = "fx Købmanden på hjørnet",
            CutLines = "Skærelinjer mellem skiltene", PerKg = "pr. 1 kg", Per100g = "pr. 100 g", PerL = "pr. 1 l",
            SizeSheet = "Prisskilte på A4-ark", SizeRoll = "Etiketrulle og eget format", PerSheet = "{n} pr. ark",
            SheetOverflow = "Med disse margener er der kun plads til {fit} af {n} på et ark",
            PdfHint = "For PDF vælger du printeren »Gem som PDF« i udskriftsvinduet.",
            NoBridge = "En etiketprinter forbindes via appen »Bridge« på computeren. Uden Bridge: udskriv på en almindelig printer eller til PDF.",
            WhichPrice = "Prisen på skiltet er den, som kassen på dette sted tager i dag.",
            NoPrice = "ingen pris",
        },

        ["de"] = new()
        {
            TplPromo = "Aktion", FilterAll = "Alle ({n})", FilterChanged = "Preis geändert ({n})",
            FilterChangedHint = "Noch nicht gedruckt oder mit anderem Preis gedruckt", Category = "Kategorie",
            AllCategories = "Alle Kategorien", SelectAll = "Alle auswählen", SelectNone = "Leeren",
            SelectedCount = "Ausgewählt: {n}", NothingSelected = "Wählen Sie mindestens einen Artikel",
            EmptyChanged = "Alle Preisschilder sind aktuell: Seit dem letzten Druck haben sich die Preise nicht geändert.",
            StyleSection = "Aussehen des Preisschilds", PromoText = "Aktionstext",
            PromoHint = "Der alte Preis ist das Feld „Preis vor Rabatt“ im Artikel; er wird nur gedruckt, wenn er höher als der aktuelle ist.",
            PromoTextPlaceholder = "Aktion", UnitPrice = "Preis pro 1 kg / Liter",
            UnitPriceHint = "Für Waren nach Gewicht und Packungen mit bekanntem Gewicht",
            StoreName = "Name des Geschäfts auf dem Schild", StoreNamePlaceholder = "z. B. Eckladen",
            CutLines = "Schnittlinien zwischen den Schildern", PerKg = "pro 1 kg", Per100g = "pro 100 g", PerL = "pro 1 l",
            SizeSheet = "Preisschilder auf A4-Bogen", SizeRoll = "Etikettenrolle und eigenes Format",
            PerSheet = "{n} pro Bogen",
            SheetOverflow = "Mit diesen Rändern passen nur {fit} von {n} auf einen Bogen",
            PdfHint = "Für ein PDF wählen Sie im Druckdialog den Drucker „Als PDF speichern“.",
            NoBridge = "Ein Etikettendrucker wird über die App „Bridge“ am Computer verbunden. Ohne Bridge: auf einem normalen Drucker oder als PDF drucken.",
            WhichPrice = "Auf dem Schild steht der Preis, den die Kasse dieses Standorts heute berechnet.",
            NoPrice = "ohne Preis",
        },

        ["el"] = new()
        {
            TplPromo = "Προσφορά", FilterAll = "Όλα ({n})", FilterChanged = "Άλλαξε η τιμή ({n})",
            FilterChangedHint = "Δεν έχουν εκτυπωθεί ή εκτυπώθηκαν με άλλη τιμή", Category = "Κατηγορία",
            AllCategories = "Όλες οι κατηγορίες", SelectAll = "Επιλογή όλων", SelectNone = "Καθαρισμός",
            SelectedCount = "Επιλεγμένα: {n}", NothingSelected = "Επιλέξτε τουλάχιστον ένα προϊόν",
            EmptyChanged = "Όλες οι ετικέτες είναι ενημερωμένες: οι τιμές δεν άλλαξαν από την τελευταία εκτύπωση.",
            StyleSection = "Εμφάνιση ετικέτας", PromoText = "Κείμενο προσφοράς",
            PromoHint = "Η παλιά τιμή είναι το πεδίο «Τιμή πριν την έκπτωση» του προϊόντος· εκτυπώνεται μόνο αν είναι υψηλότερη από την τρέχουσα.",
            PromoTextPlaceholder = "Προσφορά", UnitPrice = "Τιμή ανά 1 κιλό / λίτρο",
            UnitPriceHint = "Για προϊόντα με το κιλό και συσκευασίες με γνωστό βάρος",
            StoreName = "Όνομα καταστήματος στην ετικέτα", StoreNamePlaceholder = "π.χ. Μπακάλικο της γειτονιάς",
            CutLines = "Γραμμές κοπής ανάμεσα στις ετικέτες", PerKg = "ανά 1 kg", Per100g = "ανά 100 g", PerL = "ανά 1 l",
            SizeSheet = "Ετικέτες τιμής σε φύλλο A4", SizeRoll = "Ρολό ετικετών και δικό σας μέγεθος",
            PerSheet = "{n} ανά φύλλο",
            SheetOverflow = "Με αυτά τα περιθώρια χωρούν στο φύλλο μόνο {fit} από {n}",
            PdfHint = "Για PDF, επιλέξτε στο παράθυρο εκτύπωσης τον εκτυπωτή «Αποθήκευση ως PDF».",
            NoBridge = "Ο εκτυπωτής ετικετών συνδέεται μέσω της εφαρμογής «Bridge» στον υπολογιστή. Χωρίς Bridge, εκτυπώστε σε κοινό εκτυπωτή ή σε PDF.",
            WhichPrice = "Η τιμή στην ετικέτα είναι αυτή που θα χρεώσει σήμερα το ταμείο αυτού του σημείου.",
            NoPrice = "χωρίς τιμή",
        },

        ["es"] = new()
        {
            TplPromo = "Oferta", FilterAll = "Todos ({n})", FilterChanged = "Precio cambiado ({n})",
            FilterChangedHint = "Aún no impresas o impresas con otro precio", Category = "Categoría",
            AllCategories = "Todas las categorías", SelectAll = "Seleccionar todo", SelectNone = "Limpiar",
            SelectedCount = "Seleccionados: {n}", NothingSelected = "Selecciona al menos un producto",
            EmptyChanged = "Todas las etiquetas están al día: los precios no han cambiado desde la última impresión.",
            StyleSection = "Aspecto de la etiqueta", PromoText = "Texto de oferta",
            PromoHint = "El precio anterior es el campo «Precio antes del descuento» del producto; solo se imprime si es mayor que el actual.",
            PromoTextPlaceholder = "Oferta", UnitPrice = "Precio por 1 kg / litro",
            UnitPriceHint = "Para productos a peso y envases con peso conocido",
            StoreName = "Nombre de la tienda en la etiqueta", StoreNamePlaceholder = "p. ej., Tienda de la esquina",
            CutLines = "Líneas de corte entre etiquetas", PerKg = "por 1 kg", Per100g = "por 100 g", PerL = "por 1 l",
            SizeSheet = "Etiquetas en hoja A4", SizeRoll = "Rollo de etiquetas y tamaño propio",
            PerSheet = "{n} por hoja",
            SheetOverflow = "Con estos márgenes en una hoja caben solo {fit} de {n}",
            PdfHint = "Para obtener un PDF, elige la impresora «Guardar como PDF» en la ventana de impresión.",
            NoBridge = "La impresora de etiquetas se conecta mediante la aplicación «Bridge» del ordenador. Sin Bridge, imprime en una impresora normal o en PDF.",
            WhichPrice = "La etiqueta muestra el precio que la caja de este local cobrará hoy.",
            NoPrice = "sin precio",
        },

        ["fa"] = new()
        {
            TplPromo = "حراج", FilterAll = "همه ({n})", FilterChanged = "قیمت تغییر کرده ({n})",
            FilterChangedHint = "هنوز چاپ نشده یا با قیمت دیگری چاپ شده", Category = "دسته‌بندی",
            AllCategories = "همه دسته‌ها", SelectAll = "انتخاب همه", SelectNone = "پاک کردن",
            SelectedCount = "انتخاب‌شده: {n}", NothingSelected = "دست‌کم یک کالا انتخاب کنید",
            EmptyChanged = "همه برچسب‌ها به‌روزند: از آخرین چاپ قیمت‌ها تغییر نکرده است.",
            StyleSection = "ظاهر برچسب قیمت", PromoText = "متن حراج",
            PromoHint = "قیمت قدیم همان فیلد «قیمت قبل از تخفیف» در کارت کالاست؛ فقط وقتی از قیمت فعلی بیشتر باشد چاپ می‌شود.",
            PromoTextPlaceholder = "حراج", UnitPrice = "قیمت هر ۱ کیلو / ۱ لیتر",
            UnitPriceHint = "برای کالاهای وزنی و بسته‌های با وزن مشخص",
            StoreName = "نام فروشگاه روی برچسب", StoreNamePlaceholder = "مثلاً سوپری سر کوچه",
            CutLines = "خطوط برش بین برچسب‌ها", PerKg = "هر ۱ کیلو", Per100g = "هر ۱۰۰ گرم", PerL = "هر ۱ لیتر",
            SizeSheet = "برچسب قیمت روی برگ A4", SizeRoll = "رول لیبل و اندازه دلخواه",
            PerSheet = "{n} در هر برگ",
            SheetOverflow = "با این حاشیه‌ها فقط {fit} از {n} روی برگ جا می‌شود",
            PdfHint = "برای گرفتن PDF در پنجرهٔ چاپ چاپگر «ذخیره به‌صورت PDF» را انتخاب کنید.",
            NoBridge = "چاپگر لیبل از طریق برنامهٔ «Bridge» روی رایانه وصل می‌شود. بدون Bridge روی چاپگر معمولی یا به‌صورت PDF چاپ کنید.",
            WhichPrice = "قیمت روی برچسب همان قیمتی است که امروز صندوق این شعبه می‌زند.",
            NoPrice = "بدون قیمت",
        },

        ["fi"] = new()
        {
            TplPromo = "Tarjous", FilterAll = "Kaikki ({n})", FilterChanged = "Hinta muuttunut ({n})",
            FilterChangedHint = "Ei vielä tulostettu tai tulostettu eri hinnalla", Category = "Luokka",
            AllCategories = "Kaikki luokat", SelectAll = "Valitse kaikki", SelectNone = "Tyhjennä",
            SelectedCount = "Valittu: {n}", NothingSelected = "Valitse vähintään yksi tuote",
            EmptyChanged = "Kaikki hintalaput ovat ajan tasalla: hinnat eivät ole muuttuneet viime tulostuksen jälkeen.",
            StyleSection = "Hintalapun ulkoasu", PromoText = "Tarjousteksti",
            PromoHint = "Vanha hinta on tuotekortin kenttä ”Hinta ennen alennusta”; se tulostetaan vain, jos se on nykyistä hintaa korkeampi.",
            PromoTextPlaceholder = "Tarjous", UnitPrice = "Hinta per 1 kg / litra",
            UnitPriceHint = "Painon mukaan myytäville tuotteille ja tunnetun painon pakkauksille",
            StoreName = "Kaupan nimi lapussa", StoreNamePlaceholder = "esim. Kulmakauppa",
            CutLines = "Leikkausviivat lappujen välissä",
            SizeSheet = "Hintalaput A4-arkille", SizeRoll = "Tarrarulla ja oma koko", PerSheet = "{n} per arkki",
            SheetOverflow = "Näillä marginaaleilla arkille mahtuu vain {fit} / {n}",
            PdfHint = "PDF:ää varten valitse tulostusikkunassa tulostin ”Tallenna PDF-tiedostona”.",
            NoBridge = "Tarratulostin yhdistetään tietokoneen ”Bridge”-sovelluksella. Ilman Bridgeä tulosta tavalliselle tulostimelle tai PDF:ään.",
            WhichPrice = "Lapussa on hinta, jonka tämän toimipisteen kassa veloittaa tänään.",
            NoPrice = "ei hintaa",
        },

        ["fr"] = new()
        {
            TplPromo = "Promo", FilterAll = "Tous ({n})", FilterChanged = "Prix modifié ({n})",
            FilterChangedHint = "Pas encore imprimées ou imprimées avec un autre prix", Category = "Catégorie",
            AllCategories = "Toutes les catégories", SelectAll = "Tout sélectionner", SelectNone = "Effacer",
            SelectedCount = "Sélectionnés : {n}", NothingSelected = "Sélectionnez au moins un produit",
            EmptyChanged = "Toutes les étiquettes sont à jour : les prix n’ont pas changé depuis la dernière impression.",
            StyleSection = "Aspect de l’étiquette", PromoText = "Libellé de la promo",
            PromoHint = "L’ancien prix est le champ « Prix avant remise » du produit ; il n’est imprimé que s’il est supérieur au prix actuel.",
            PromoTextPlaceholder = "Promo", UnitPrice = "Prix au kg / au litre",
            UnitPriceHint = "Pour les produits vendus au poids et les emballages de poids connu",
            StoreName = "Nom du magasin sur l’étiquette", StoreNamePlaceholder = "p. ex. Épicerie du coin",
            CutLines = "Traits de coupe entre les étiquettes", PerKg = "pour 1 kg", Per100g = "pour 100 g", PerL = "pour 1 l",
            SizeSheet = "Étiquettes sur une feuille A4", SizeRoll = "Rouleau d’étiquettes et format libre",
            PerSheet = "{n} par feuille",
            SheetOverflow = "Avec ces marges, seules {fit} étiquettes sur {n} tiennent sur une feuille",
            PdfHint = "Pour obtenir un PDF, choisissez l’imprimante « Enregistrer au format PDF » dans la fenêtre d’impression.",
            NoBridge = "L’imprimante d’étiquettes se connecte via l’application « Bridge » de l’ordinateur. Sans Bridge, imprimez sur une imprimante classique ou en PDF.",
            WhichPrice = "Le prix de l’étiquette est celui que la caisse de ce point de vente encaissera aujourd’hui.",
            NoPrice = "sans prix",
        },

        ["he"] = new()
        {
            TplPromo = "מבצע", FilterAll = "הכול ({n})", FilterChanged = "המחיר השתנה ({n})",
            FilterChangedHint = "עדיין לא הודפסו או הודפסו במחיר אחר", Category = "קטגוריה",
            AllCategories = "כל הקטגוריות", SelectAll = "בחר הכול", SelectNone = "נקה",
            SelectedCount = "נבחרו: {n}", NothingSelected = "בחרו לפחות מוצר אחד",
            EmptyChanged = "כל שלטי המחיר מעודכנים: המחירים לא השתנו מאז ההדפסה האחרונה.",
            StyleSection = "עיצוב שלט המחיר", PromoText = "כיתוב המבצע",
            PromoHint = "המחיר הישן הוא השדה ״מחיר לפני הנחה״ בכרטיס המוצר; הוא מודפס רק אם הוא גבוה מהמחיר הנוכחי.",
            PromoTextPlaceholder = "מבצע", UnitPrice = "מחיר ל-1 ק״ג / ל-1 ליטר",
            UnitPriceHint = "למוצרים הנמכרים במשקל ולאריזות במשקל ידוע",
            StoreName = "שם החנות על השלט", StoreNamePlaceholder = "לדוגמה: המכולת השכונתית",
            CutLines = "קווי חיתוך בין השלטים", PerKg = "ל-1 ק״ג", Per100g = "ל-100 גרם", PerL = "ל-1 ליטר",
            SizeSheet = "שלטי מחיר על דף A4", SizeRoll = "גליל מדבקות וגודל מותאם", PerSheet = "{n} בדף",
            SheetOverflow = "עם השוליים האלה בדף נכנסים רק {fit} מתוך {n}",
            PdfHint = "כדי לקבל PDF בחרו בחלון ההדפסה במדפסת ״שמירה כ-PDF״.",
            NoBridge = "מדפסת מדבקות מתחברת דרך האפליקציה ״Bridge״ במחשב. בלי Bridge — הדפיסו במדפסת רגילה או ל-PDF.",
            WhichPrice = "המחיר בשלט הוא המחיר שהקופה בנקודה זו תחייב היום.",
            NoPrice = "ללא מחיר",
        },

        ["hi"] = new()
        {
            TplPromo = "सेल", FilterAll = "सभी ({n})", FilterChanged = "कीमत बदली ({n})",
            FilterChangedHint = "अभी प्रिंट नहीं हुए या अलग कीमत पर प्रिंट हुए", Category = "श्रेणी",
            AllCategories = "सभी श्रेणियाँ", SelectAll = "सभी चुनें", SelectNone = "साफ़ करें",
            SelectedCount = "चुने गए: {n}", NothingSelected = "कम से कम एक उत्पाद चुनें",
            EmptyChanged = "सभी प्राइस टैग अद्यतन हैं: पिछली प्रिंटिंग के बाद कीमतें नहीं बदलीं।",
            StyleSection = "प्राइस टैग का रूप", PromoText = "सेल का कैप्शन",
            PromoHint = "पुरानी कीमत उत्पाद कार्ड का “छूट से पहले की कीमत” फ़ील्ड है; यह तभी छपती है जब वर्तमान कीमत से अधिक हो।",
            PromoTextPlaceholder = "सेल", UnitPrice = "प्रति 1 किग्रा / 1 लीटर कीमत",
            UnitPriceHint = "तौल पर बिकने वाले सामान और ज्ञात वज़न वाले पैकेट के लिए",
            StoreName = "टैग पर दुकान का नाम", StoreNamePlaceholder = "जैसे, नुक्कड़ की दुकान",
            CutLines = "टैग के बीच कटिंग लाइनें", PerKg = "प्रति 1 किग्रा", Per100g = "प्रति 100 ग्रा",
            PerL = "प्रति 1 ली", SizeSheet = "A4 शीट पर प्राइस टैग", SizeRoll = "लेबल रोल और अपना साइज़",
            PerSheet = "प्रति शीट {n}",
            SheetOverflow = "इन मार्जिन के साथ शीट पर {n} में से केवल {fit} आते हैं",
            PdfHint = "PDF पाने के लिए प्रिंट विंडो में प्रिंटर “PDF के रूप में सहेजें” चुनें।",
            NoBridge = "लेबल प्रिंटर कंप्यूटर पर “Bridge” ऐप से जुड़ता है। Bridge न हो तो सामान्य प्रिंटर पर या PDF में प्रिंट करें।",
            WhichPrice = "टैग पर वही कीमत है जो आज इस आउटलेट का रजिस्टर लेगा।",
            NoPrice = "कीमत नहीं",
        },

        ["hr"] = new()
        {
            TplPromo = "Akcija", FilterAll = "Svi ({n})", FilterChanged = "Cijena promijenjena ({n})",
            FilterChangedHint = "Još nisu ispisani ili su ispisani s drugom cijenom", Category = "Kategorija",
            AllCategories = "Sve kategorije", SelectAll = "Označi sve", SelectNone = "Očisti",
            SelectedCount = "Odabrano: {n}", NothingSelected = "Označite barem jedan proizvod",
            EmptyChanged = "Svi cjenici su ažurni: cijene se nisu mijenjale od zadnjeg ispisa.",
            StyleSection = "Izgled cjenika", PromoText = "Natpis akcije",
            PromoHint = "Stara cijena je polje „Cijena prije popusta” u kartici proizvoda; ispisuje se samo ako je viša od trenutne.",
            PromoTextPlaceholder = "Akcija", UnitPrice = "Cijena za 1 kg / 1 l",
            UnitPriceHint = "Za robu na vagu i pakiranja poznate težine",
            StoreName = "Naziv trgovine na cjeniku", StoreNamePlaceholder = "npr. Trgovina na uglu",
            CutLines = "Linije rezanja između cjenika", PerKg = "za 1 kg", Per100g = "za 100 g", PerL = "za 1 l",
            SizeSheet = "Cjenici na A4 listu", SizeRoll = "Rolka naljepnica i vlastita veličina", PerSheet = "{n} po listu",
            SheetOverflow = "S ovim marginama na list stane samo {fit} od {n}",
            PdfHint = "Za PDF u prozoru ispisa odaberite pisač „Spremi kao PDF”.",
            NoBridge = "Pisač naljepnica povezuje se putem aplikacije „Bridge” na računalu. Bez Bridgea ispišite na običnom pisaču ili u PDF.",
            WhichPrice = "Na cjeniku je cijena koju će danas naplatiti blagajna ove poslovnice.",
            NoPrice = "bez cijene",
        },

        ["hu"] = new()
        {
            TplPromo = "Akció", FilterAll = "Mind ({n})", FilterChanged = "Az ár változott ({n})",
            FilterChangedHint = "Még nincs nyomtatva, vagy más árral lett nyomtatva", Category = "Kategória",
            AllCategories = "Minden kategória", SelectAll = "Összes kijelölése", SelectNone = "Törlés",
            SelectedCount = "Kijelölve: {n}", NothingSelected = "Jelöljön ki legalább egy terméket",
            EmptyChanged = "Minden árcédula naprakész: az árak nem változtak az utolsó nyomtatás óta.",
            StyleSection = "Az árcédula megjelenése", PromoText = "Akció felirata",
            PromoHint = "A régi ár a termékkártya „Kedvezmény előtti ár” mezője; csak akkor nyomtatódik, ha magasabb a jelenlegi árnál.",
            PromoTextPlaceholder = "Akció", UnitPrice = "Ár 1 kg / 1 liter után",
            UnitPriceHint = "Mérlegelt árukhoz és ismert tömegű csomagokhoz",
            StoreName = "Az üzlet neve az árcédulán", StoreNamePlaceholder = "pl. Sarki bolt",
            CutLines = "Vágóvonalak az árcédulák között", PerKg = "1 kg-onként", Per100g = "100 g-onként", PerL = "1 literenként",
            SizeSheet = "Árcédulák A4 lapon", SizeRoll = "Címketekercs és egyedi méret", PerSheet = "{n} laponként",
            SheetOverflow = "Ezekkel a margókkal egy lapra csak {fit} fér el {n}-ből",
            PdfHint = "PDF-hez a nyomtatási ablakban válassza a „Mentés PDF-ként” nyomtatót.",
            NoBridge = "A címkenyomtató a számítógépen futó „Bridge” alkalmazáson keresztül csatlakozik. Bridge nélkül nyomtasson hagyományos nyomtatón vagy PDF-be.",
            WhichPrice = "Az árcédulán az az ár szerepel, amelyet ennek a telephelynek a pénztára ma felszámít.",
            NoPrice = "nincs ár",
        },

        ["hy"] = new()
        {
            TplPromo = "Ակցիա", FilterAll = "Բոլորը ({n})", FilterChanged = "Գինը փոխվել է ({n})",
            FilterChangedHint = "Դեռ չի տպվել կամ տպվել է այլ գնով", Category = "Կատեգորիա",
            AllCategories = "Բոլոր կատեգորիաները", SelectAll = "Նշել բոլորը", SelectNone = "Մաքրել",
            SelectedCount = "Ընտրված է՝ {n}", NothingSelected = "Նշեք առնվազն մեկ ապրանք",
            EmptyChanged = "Բոլոր գնապիտակները արդիական են․ վերջին տպումից հետո գները չեն փոխվել։",
            StyleSection = "Գնապիտակի ձևավորում", PromoText = "Ակցիայի մակագրություն",
            PromoHint = "Հին գինը ապրանքի քարտի «Գինը զեղչից առաջ» դաշտն է․ տպվում է միայն եթե ավելի բարձր է ընթացիկից։",
            PromoTextPlaceholder = "Ակցիա", UnitPrice = "Գինը 1 կգ / 1 լ համար",
            UnitPriceHint = "Կշռային ապրանքների և հայտնի կշռով փաթեթների համար",
            StoreName = "Խանութի անունը գնապիտակի վրա", StoreNamePlaceholder = "օրինակ՝ «Տան մոտ»",
            CutLines = "Կտրման գծեր գնապիտակների միջև", PerKg = "1 կգ համար", Per100g = "100 գ համար", PerL = "1 լ համար",
            SizeSheet = "Գնապիտակներ A4 թերթի վրա", SizeRoll = "Պիտակների գալար և սեփական չափ",
            PerSheet = "{n} թերթի վրա",
            SheetOverflow = "Այս լուսանցքներով թերթին տեղավորվում է {n}-ից միայն {fit}-ը",
            PdfHint = "PDF ստանալու համար տպելու պատուհանում ընտրեք «Save as PDF» (Պահել որպես PDF) տպիչը։",
            NoBridge = "Պիտակների տպիչը միանում է համակարգչի «Bridge» հավելվածի միջոցով։ Bridge չկա՝ տպեք սովորական տպիչով կամ PDF-ով։",
            WhichPrice = "Գնապիտակի վրա այն գինն է, որը այսօր կհարվածի այս կետի դրամարկղը։",
            NoPrice = "առանց գնի",
        },

        ["id"] = new()
        {
            TplPromo = "Diskon", FilterAll = "Semua ({n})", FilterChanged = "Harga berubah ({n})",
            FilterChangedHint = "Belum dicetak atau dicetak dengan harga berbeda", Category = "Kategori",
            AllCategories = "Semua kategori", SelectAll = "Pilih semua", SelectNone = "Hapus",
            SelectedCount = "Dipilih: {n}", NothingSelected = "Pilih minimal satu produk",
            EmptyChanged = "Semua label harga sudah terbaru: harga tidak berubah sejak cetak terakhir.",
            StyleSection = "Tampilan label harga", PromoText = "Teks diskon",
            PromoHint = "Harga lama adalah kolom “Harga sebelum diskon” pada produk; hanya dicetak jika lebih tinggi dari harga saat ini.",
            PromoTextPlaceholder = "Diskon", UnitPrice = "Harga per 1 kg / liter",
            UnitPriceHint = "Untuk barang timbang dan kemasan dengan berat diketahui",
            StoreName = "Nama toko pada label", StoreNamePlaceholder = "mis. Toko Sebelah",
            CutLines = "Garis potong antar label", SizeSheet = "Label harga pada kertas A4",
            SizeRoll = "Gulungan label dan ukuran sendiri", PerSheet = "{n} per lembar",
            SheetOverflow = "Dengan margin ini hanya {fit} dari {n} yang muat di satu lembar",
            PdfHint = "Untuk mendapatkan PDF, pilih printer “Simpan sebagai PDF” di jendela cetak.",
            NoBridge = "Printer label terhubung lewat aplikasi “Bridge” di komputer. Tanpa Bridge, cetak di printer biasa atau ke PDF.",
            WhichPrice = "Harga pada label adalah harga yang akan ditagih kasir di gerai ini hari ini.",
            NoPrice = "tanpa harga",
        },

        ["it"] = new()
        {
            TplPromo = "Offerta", FilterAll = "Tutti ({n})", FilterChanged = "Prezzo cambiato ({n})",
            FilterChangedHint = "Non ancora stampati o stampati con un altro prezzo", Category = "Categoria",
            AllCategories = "Tutte le categorie", SelectAll = "Seleziona tutto", SelectNone = "Pulisci",
            SelectedCount = "Selezionati: {n}", NothingSelected = "Seleziona almeno un prodotto",
            EmptyChanged = "Tutti i cartellini sono aggiornati: i prezzi non sono cambiati dall’ultima stampa.",
            StyleSection = "Aspetto del cartellino", PromoText = "Testo dell’offerta",
            PromoHint = "Il prezzo vecchio è il campo «Prezzo prima dello sconto» del prodotto; viene stampato solo se è più alto di quello attuale.",
            PromoTextPlaceholder = "Offerta", UnitPrice = "Prezzo al kg / al litro",
            UnitPriceHint = "Per prodotti venduti a peso e confezioni di peso noto",
            StoreName = "Nome del negozio sul cartellino", StoreNamePlaceholder = "es. Alimentari da Mario",
            CutLines = "Linee di taglio tra i cartellini", PerKg = "al kg", Per100g = "ogni 100 g", PerL = "al litro",
            SizeSheet = "Cartellini su foglio A4", SizeRoll = "Rotolo di etichette e formato personalizzato",
            PerSheet = "{n} per foglio",
            SheetOverflow = "Con questi margini su un foglio ne entrano solo {fit} su {n}",
            PdfHint = "Per ottenere un PDF, scegli la stampante «Salva come PDF» nella finestra di stampa.",
            NoBridge = "La stampante di etichette si collega tramite l’app «Bridge» sul computer. Senza Bridge, stampa su una stampante normale o in PDF.",
            WhichPrice = "Il prezzo sul cartellino è quello che la cassa di questo punto vendita addebiterà oggi.",
            NoPrice = "senza prezzo",
        },

        ["ja"] = new()
        {
            TplPromo = "セール", FilterAll = "すべて（{n}）", FilterChanged = "価格変更あり（{n}）",
            FilterChangedHint = "未印刷、または異なる価格で印刷済み", Category = "カテゴリ",
            AllCategories = "すべてのカテゴリ", SelectAll = "すべて選択", SelectNone = "クリア",
            SelectedCount = "選択中：{n}", NothingSelected = "商品を1つ以上選択してください",
            EmptyChanged = "すべてのプライスカードは最新です。前回の印刷以降、価格は変わっていません。",
            StyleSection = "プライスカードの見た目", PromoText = "セールの文言",
            PromoHint = "旧価格は商品カードの「割引前価格」欄です。現在の価格より高い場合のみ印刷されます。",
            PromoTextPlaceholder = "セール", UnitPrice = "1kg／1Lあたりの価格",
            UnitPriceHint = "重量売りの商品や重量が分かるパッケージ向け",
            StoreName = "カードに入れる店名", StoreNamePlaceholder = "例：駅前ストア",
            CutLines = "カード間のカットライン", PerKg = "1kgあたり", Per100g = "100gあたり", PerL = "1Lあたり",
            SizeSheet = "A4用紙にプライスカード", SizeRoll = "ラベルロールとカスタムサイズ", PerSheet = "1枚に{n}枚",
            SheetOverflow = "この余白ではA4に{n}枚中{fit}枚しか収まりません",
            PdfHint = "PDFにするには、印刷画面でプリンターに「PDFとして保存」を選択してください。",
            NoBridge = "ラベルプリンターはパソコンの「Bridge」アプリ経由で接続します。Bridgeがない場合は通常のプリンターで印刷するかPDFにしてください。",
            WhichPrice = "カードの価格は、本日この店舗のレジで請求される価格です。",
            NoPrice = "価格なし",
        },

        ["ka"] = new()
        {
            TplPromo = "აქცია", FilterAll = "ყველა ({n})", FilterChanged = "ფასი შეიცვალა ({n})",
            FilterChangedHint = "ჯერ არ დაბეჭდილა ან დაბეჭდილია სხვა ფასით", Category = "კატეგორია",
            AllCategories = "ყველა კატეგორია", SelectAll = "ყველას მონიშვნა", SelectNone = "გასუფთავება",
            SelectedCount = "არჩეულია: {n}", NothingSelected = "მონიშნეთ მინიმუმ ერთი პროდუქტი",
            EmptyChanged = "ყველა ეტიკეტი აქტუალურია: ბოლო ბეჭდვის შემდეგ ფასები არ შეცვლილა.",
            StyleSection = "ეტიკეტის გაფორმება", PromoText = "აქციის წარწერა",
            PromoHint = "ძველი ფასი — პროდუქტის ბარათის ველი „ფასი ფასდაკლებამდე“; იბეჭდება მხოლოდ თუ მიმდინარე ფასზე მაღალია.",
            PromoTextPlaceholder = "აქცია", UnitPrice = "ფასი 1 კგ / 1 ლ-ზე",
            UnitPriceHint = "წონით გასაყიდი პროდუქტებისთვის და ცნობილი წონის შეფუთვებისთვის",
            StoreName = "მაღაზიის სახელი ეტიკეტზე", StoreNamePlaceholder = "მაგ., „სახლთან ახლოს“",
            CutLines = "ჭრის ხაზები ეტიკეტებს შორის", PerKg = "1 კგ-ზე", Per100g = "100 გ-ზე", PerL = "1 ლ-ზე",
            SizeSheet = "ფასების ეტიკეტები A4 ფურცელზე", SizeRoll = "ეტიკეტების რულონი და საკუთარი ზომა",
            PerSheet = "{n} ფურცელზე",
            SheetOverflow = "ამ ველებით ფურცელზე ჯდება {n}-დან მხოლოდ {fit}",
            PdfHint = "PDF-ის მისაღებად ბეჭდვის ფანჯარაში აირჩიეთ პრინტერი „Save as PDF“ (PDF-ად შენახვა).",
            NoBridge = "ეტიკეტების პრინტერი კომპიუტერზე უერთდება აპლიკაცია „Bridge“-ის მეშვეობით. Bridge-ის გარეშე — დაბეჭდეთ ჩვეულებრივ პრინტერზე ან PDF-ში.",
            WhichPrice = "ეტიკეტზე არის ფასი, რომელსაც დღეს ამ წერტილის სალარო დაჭრის.",
            NoPrice = "ფასის გარეშე",
        },

        ["kk"] = new()
        {
            TplPromo = "Акция", FilterAll = "Барлығы ({n})", FilterChanged = "Баға өзгерді ({n})",
            FilterChangedHint = "Әлі басылмаған немесе басқа бағамен басылған", Category = "Санат",
            AllCategories = "Барлық санаттар", SelectAll = "Барлығын белгілеу", SelectNone = "Тазалау",
            SelectedCount = "Таңдалды: {n}", NothingSelected = "Кемінде бір тауарды белгілеңіз",
            EmptyChanged = "Барлық жапсырмалар өзекті: соңғы баспадан бері бағалар өзгермеген.",
            StyleSection = "Баға жапсырмасының көрінісі", PromoText = "Акция жазуы",
            PromoHint = "Ескі баға — тауар карточкасындағы «Жеңілдікке дейінгі баға» өрісі; ағымдағы бағадан жоғары болғанда ғана басылады.",
            PromoTextPlaceholder = "Акция", UnitPrice = "1 кг / 1 л бағасы",
            UnitPriceHint = "Салмақпен сатылатын тауарлар мен салмағы белгілі қаптамалар үшін",
            StoreName = "Жапсырмадағы дүкен атауы", StoreNamePlaceholder = "мысалы, «Үй жанындағы дүкен»",
            CutLines = "Жапсырмалар арасындағы кесу сызықтары", PerKg = "1 кг үшін", Per100g = "100 г үшін", PerL = "1 л үшін",
            SizeSheet = "A4 парағындағы баға жапсырмалары", SizeRoll = "Жапсырма орамы және өз өлшемі", PerSheet = "парақта {n}",
            SheetOverflow = "Осындай шекпен парақта {n} жапсырманың тек {fit}-і сыяды",
            PdfHint = "PDF алу үшін басып шығару терезесінде «PDF ретінде сақтау» принтерін таңдаңыз.",
            NoBridge = "Жапсырма принтері компьютердегі «Bridge» қолданбасы арқылы қосылады. Bridge болмаса, қарапайым принтерде немесе PDF-ке басыңыз.",
            WhichPrice = "Жапсырмадағы баға — бүгін осы нүктенің кассасы өткізетін баға.",
            NoPrice = "бағасыз",
        },

        ["ko"] = new()
        {
            TplPromo = "세일", FilterAll = "전체({n})", FilterChanged = "가격 변경됨({n})",
            FilterChangedHint = "아직 인쇄하지 않았거나 다른 가격으로 인쇄됨", Category = "카테고리",
            AllCategories = "모든 카테고리", SelectAll = "전체 선택", SelectNone = "지우기",
            SelectedCount = "선택됨: {n}", NothingSelected = "상품을 하나 이상 선택하세요",
            EmptyChanged = "모든 가격표가 최신입니다. 마지막 인쇄 이후 가격이 바뀌지 않았습니다.",
            StyleSection = "가격표 디자인", PromoText = "세일 문구",
            PromoHint = "이전 가격은 상품 카드의 ‘할인 전 가격’ 항목이며, 현재 가격보다 높을 때만 인쇄됩니다.",
            PromoTextPlaceholder = "세일", UnitPrice = "1kg / 1L당 가격",
            UnitPriceHint = "무게로 판매하는 상품과 무게가 정해진 포장 상품용",
            StoreName = "가격표에 넣을 매장 이름", StoreNamePlaceholder = "예: 동네마트",
            CutLines = "가격표 사이 재단선", PerKg = "1kg당", Per100g = "100g당", PerL = "1L당",
            SizeSheet = "A4 용지에 가격표", SizeRoll = "라벨 롤 및 사용자 지정 크기", PerSheet = "용지당 {n}개",
            SheetOverflow = "이 여백에서는 한 장에 {n}개 중 {fit}개만 들어갑니다",
            PdfHint = "PDF로 받으려면 인쇄 창에서 프린터로 ‘PDF로 저장’을 선택하세요.",
            NoBridge = "라벨 프린터는 컴퓨터의 ‘Bridge’ 앱으로 연결합니다. Bridge가 없으면 일반 프린터로 인쇄하거나 PDF로 저장하세요.",
            WhichPrice = "가격표의 가격은 오늘 이 매장 계산대에서 청구되는 가격입니다.",
            NoPrice = "가격 없음",
        },

        ["lt"] = new()
        {
            TplPromo = "Akcija", FilterAll = "Visos ({n})", FilterChanged = "Kaina pasikeitė ({n})",
            FilterChangedHint = "Dar nespausdintos arba išspausdintos kita kaina", Category = "Kategorija",
            AllCategories = "Visos kategorijos", SelectAll = "Pažymėti visas", SelectNone = "Išvalyti",
            SelectedCount = "Pasirinkta: {n}", NothingSelected = "Pažymėkite bent vieną prekę",
            EmptyChanged = "Visos etiketės aktualios: nuo paskutinio spausdinimo kainos nesikeitė.",
            StyleSection = "Etiketės išvaizda", PromoText = "Akcijos užrašas",
            PromoHint = "Sena kaina — prekės kortelės laukas „Kaina prieš nuolaidą“; spausdinama tik jei didesnė už dabartinę.",
            PromoTextPlaceholder = "Akcija", UnitPrice = "Kaina už 1 kg / 1 l",
            UnitPriceHint = "Svoriu parduodamoms prekėms ir pakuotėms su žinomu svoriu",
            StoreName = "Parduotuvės pavadinimas etiketėje", StoreNamePlaceholder = "pvz., Kampinė parduotuvėlė",
            CutLines = "Pjovimo linijos tarp etikečių", PerKg = "už 1 kg", Per100g = "už 100 g", PerL = "už 1 l",
            SizeSheet = "Kainų etiketės A4 lape", SizeRoll = "Etikečių ritinys ir savas dydis", PerSheet = "{n} lape",
            SheetOverflow = "Su šiomis paraštėmis lape tilps tik {fit} iš {n}",
            PdfHint = "Norėdami gauti PDF, spausdinimo lange pasirinkite spausdintuvą „Įrašyti kaip PDF“.",
            NoBridge = "Etikečių spausdintuvas jungiamas per kompiuterio programą „Bridge“. Be Bridge spausdinkite įprastu spausdintuvu arba į PDF.",
            WhichPrice = "Etiketėje nurodyta kaina, kurią šiandien nuskaitys šio taško kasa.",
            NoPrice = "be kainos",
        },

        ["mk"] = new()
        {
            TplPromo = "Акција", FilterAll = "Сите ({n})", FilterChanged = "Цената е променета ({n})",
            FilterChangedHint = "Сè уште не се печатени или се печатени со друга цена", Category = "Категорија",
            AllCategories = "Сите категории", SelectAll = "Означи ги сите", SelectNone = "Исчисти",
            SelectedCount = "Избрани: {n}", NothingSelected = "Означете барем еден производ",
            EmptyChanged = "Сите ценовници се ажурни: цените не се менувале од последното печатење.",
            StyleSection = "Изглед на ценовникот", PromoText = "Натпис на акцијата",
            PromoHint = "Старата цена е полето „Цена пред попуст“ во картичката на производот; се печати само ако е повисока од тековната.",
            PromoTextPlaceholder = "Акција", UnitPrice = "Цена за 1 кг / 1 л",
            UnitPriceHint = "За стока на мерка и пакувања со позната тежина",
            StoreName = "Име на продавницата на ценовникот", StoreNamePlaceholder = "на пр. Продавница на аголот",
            CutLines = "Линии за сечење меѓу ценовниците", PerKg = "за 1 кг", Per100g = "за 100 г", PerL = "за 1 л",
            SizeSheet = "Ценовници на A4 лист", SizeRoll = "Ролна етикети и сопствена големина", PerSheet = "{n} по лист",
            SheetOverflow = "Со овие маргини на листот собираат само {fit} од {n}",
            PdfHint = "За да добиете PDF, во прозорецот за печатење изберете печатач „Зачувај како PDF“.",
            NoBridge = "Печатачот за етикети се поврзува преку апликацијата „Bridge“ на компјутерот. Без Bridge печатете на обичен печатач или во PDF.",
            WhichPrice = "На ценовникот е цената што денес ќе ја наплати касата на оваа продажна точка.",
            NoPrice = "без цена",
        },

        ["ms"] = new()
        {
            TplPromo = "Jualan", FilterAll = "Semua ({n})", FilterChanged = "Harga berubah ({n})",
            FilterChangedHint = "Belum dicetak atau dicetak dengan harga berbeza", Category = "Kategori",
            AllCategories = "Semua kategori", SelectAll = "Pilih semua", SelectNone = "Kosongkan",
            SelectedCount = "Dipilih: {n}", NothingSelected = "Pilih sekurang-kurangnya satu produk",
            EmptyChanged = "Semua label harga terkini: harga tidak berubah sejak cetakan terakhir.",
            StyleSection = "Rupa label harga", PromoText = "Teks jualan",
            PromoHint = "Harga lama ialah medan “Harga sebelum diskaun” pada produk; hanya dicetak jika lebih tinggi daripada harga semasa.",
            PromoTextPlaceholder = "Jualan", UnitPrice = "Harga seunit 1 kg / 1 liter",
            UnitPriceHint = "Untuk barang ditimbang dan bungkusan berat diketahui",
            StoreName = "Nama kedai pada label", StoreNamePlaceholder = "cth. Kedai Sudut",
            CutLines = "Garis potong antara label", SizeSheet = "Label harga pada kertas A4",
            SizeRoll = "Gulungan label dan saiz sendiri", PerSheet = "{n} sehelai",
            SheetOverflow = "Dengan margin ini hanya {fit} daripada {n} muat pada sehelai",
            PdfHint = "Untuk PDF, pilih pencetak “Save as PDF” (Simpan sebagai PDF) dalam tetingkap cetak.",
            NoBridge = "Pencetak label disambungkan melalui aplikasi “Bridge” pada komputer. Tanpa Bridge, cetak pada pencetak biasa atau ke PDF.",
            WhichPrice = "Harga pada label ialah harga yang akan dikenakan oleh daftar tunai di cawangan ini hari ini.",
            NoPrice = "tiada harga",
        },

        ["mt"] = new()
        {
            TplPromo = "Offerta", FilterAll = "Kollha ({n})", FilterChanged = "Il-prezz inbidel ({n})",
            FilterChangedHint = "Għadhom ma ġewx stampati jew ġew stampati b’prezz differenti", Category = "Kategorija",
            AllCategories = "Il-kategoriji kollha", SelectAll = "Agħżel kollox", SelectNone = "Neħħi",
            SelectedCount = "Magħżula: {n}", NothingSelected = "Agħżel mill-inqas prodott wieħed",
            EmptyChanged = "It-tikketti kollha huma aġġornati: il-prezzijiet ma nbidlux mill-aħħar stampar.",
            StyleSection = "Id-dehra tat-tikketta", PromoText = "Test tal-offerta",
            PromoHint = "Il-prezz il-qadim huwa l-qasam “Prezz qabel it-tnaqqis” tal-prodott; jiġi stampat biss jekk ikun ogħla mill-prezz attwali.",
            PromoTextPlaceholder = "Offerta", UnitPrice = "Prezz għal 1 kg / litru",
            UnitPriceHint = "Għal oġġetti bil-piż u pakketti b’piż magħruf",
            StoreName = "L-isem tal-ħanut fuq it-tikketta", StoreNamePlaceholder = "eż. Ħanut tal-kantuniera",
            CutLines = "Linji tal-qtugħ bejn it-tikketti", PerKg = "għal 1 kg", Per100g = "għal 100 g", PerL = "għal 1 l",
            SizeSheet = "Tikketti tal-prezz fuq folja A4", SizeRoll = "Rolla tat-tikketti u daqs personalizzat",
            PerSheet = "{n} għal kull folja",
            SheetOverflow = "B’dawn il-marġni jidħlu biss {fit} minn {n} fuq folja",
            PdfHint = "Biex tikseb PDF, agħżel l-istampatur “Save as PDF” (Issejvja bħala PDF) fit-tieqa tal-istampar.",
            NoBridge = "L-istampatur tat-tikketti jgħaqqad permezz tal-app “Bridge” fuq il-kompjuter. Mingħajr Bridge, stampa fuq stampatur tas-soltu jew f’PDF.",
            WhichPrice = "Il-prezz fuq it-tikketta huwa dak li l-kaxxa ta’ dan il-punt se tiċċarġja llum.",
            NoPrice = "mingħajr prezz",
        },

        ["nl"] = new()
        {
            TplPromo = "Actie", FilterAll = "Alle ({n})", FilterChanged = "Prijs gewijzigd ({n})",
            FilterChangedHint = "Nog niet geprint of met een andere prijs geprint", Category = "Categorie",
            AllCategories = "Alle categorieën", SelectAll = "Alles selecteren", SelectNone = "Wissen",
            SelectedCount = "Geselecteerd: {n}", NothingSelected = "Selecteer minstens één product",
            EmptyChanged = "Alle prijskaartjes zijn actueel: de prijzen zijn sinds de laatste afdruk niet gewijzigd.",
            StyleSection = "Uiterlijk van het prijskaartje", PromoText = "Actietekst",
            PromoHint = "De oude prijs is het veld ‘Prijs voor korting’ van het product; wordt alleen geprint als die hoger is dan de huidige prijs.",
            PromoTextPlaceholder = "Actie", UnitPrice = "Prijs per 1 kg / liter",
            UnitPriceHint = "Voor producten op gewicht en verpakkingen met bekend gewicht",
            StoreName = "Winkelnaam op het kaartje", StoreNamePlaceholder = "bijv. Buurtwinkel",
            CutLines = "Snijlijnen tussen de kaartjes", SizeSheet = "Prijskaartjes op A4-vel",
            SizeRoll = "Etikettenrol en eigen formaat", PerSheet = "{n} per vel",
            SheetOverflow = "Met deze marges passen er maar {fit} van {n} op een vel",
            PdfHint = "Kies voor een pdf in het printvenster de printer ‘Opslaan als pdf’.",
            NoBridge = "Een etikettenprinter wordt via de app ‘Bridge’ op de computer verbonden. Zonder Bridge: print op een gewone printer of naar pdf.",
            WhichPrice = "Op het kaartje staat de prijs die de kassa van dit verkooppunt vandaag rekent.",
            NoPrice = "geen prijs",
        },

        ["no"] = new()
        {
            TplPromo = "Tilbud", FilterAll = "Alle ({n})", FilterChanged = "Pris endret ({n})",
            FilterChangedHint = "Ikke skrevet ut ennå eller skrevet ut med en annen pris", Category = "Kategori",
            AllCategories = "Alle kategorier", SelectAll = "Velg alle", SelectNone = "Tøm",
            SelectedCount = "Valgt: {n}", NothingSelected = "Velg minst ett produkt",
            EmptyChanged = "Alle prisskilt er oppdaterte: prisene har ikke endret seg siden forrige utskrift.",
            StyleSection = "Prisskiltets utseende", PromoText = "Tilbudstekst",
            PromoHint = "Den gamle prisen er feltet «Pris før rabatt» på produktet; den skrives bare ut hvis den er høyere enn gjeldende pris.",
            PromoTextPlaceholder = "Tilbud", UnitPrice = "Pris per 1 kg / liter",
            UnitPriceHint = "For varer som selges etter vekt og pakninger med kjent vekt",
            StoreName = "Butikknavn på skiltet", StoreNamePlaceholder = "f.eks. Hjørnebutikken",
            CutLines = "Kuttlinjer mellom skiltene", SizeSheet = "Prisskilt på A4-ark",
            SizeRoll = "Etikettrull og egen størrelse", PerSheet = "{n} per ark",
            SheetOverflow = "Med disse margene får bare {fit} av {n} plass på et ark",
            PdfHint = "For PDF velger du skriveren «Lagre som PDF» i utskriftsvinduet.",
            NoBridge = "En etikettskriver kobles til via appen «Bridge» på datamaskinen. Uten Bridge: skriv ut på en vanlig skriver eller til PDF.",
            WhichPrice = "Prisen på skiltet er den kassen på dette stedet tar i dag.",
            NoPrice = "ingen pris",
        },

        ["pl"] = new()
        {
            TplPromo = "Promocja", FilterAll = "Wszystkie ({n})", FilterChanged = "Cena zmieniona ({n})",
            FilterChangedHint = "Jeszcze nie drukowane lub drukowane z inną ceną", Category = "Kategoria",
            AllCategories = "Wszystkie kategorie", SelectAll = "Zaznacz wszystko", SelectNone = "Wyczyść",
            SelectedCount = "Wybrano: {n}", NothingSelected = "Zaznacz co najmniej jeden produkt",
            EmptyChanged = "Wszystkie cenówki są aktualne: od ostatniego wydruku ceny się nie zmieniły.",
            StyleSection = "Wygląd cenówki", PromoText = "Napis promocji",
            PromoHint = "Stara cena to pole „Cena przed rabatem” w karcie produktu; drukuje się tylko wtedy, gdy jest wyższa od bieżącej.",
            PromoTextPlaceholder = "Promocja", UnitPrice = "Cena za 1 kg / litr",
            UnitPriceHint = "Dla towarów na wagę i opakowań o znanej wadze",
            StoreName = "Nazwa sklepu na cenówce", StoreNamePlaceholder = "np. Sklepik na rogu",
            CutLines = "Linie cięcia między cenówkami", PerKg = "za 1 kg", Per100g = "za 100 g", PerL = "za 1 l",
            SizeSheet = "Cenówki na arkuszu A4", SizeRoll = "Rolka etykiet i własny rozmiar",
            PerSheet = "{n} na arkusz",
            SheetOverflow = "Przy tych marginesach na arkuszu mieści się tylko {fit} z {n}",
            PdfHint = "Aby uzyskać PDF, w oknie drukowania wybierz drukarkę „Zapisz jako PDF”.",
            NoBridge = "Drukarka etykiet łączy się przez aplikację „Bridge” na komputerze. Bez Bridge drukuj na zwykłej drukarce lub do PDF.",
            WhichPrice = "Na cenówce jest cena, jaką dziś nabije kasa tego punktu.",
            NoPrice = "brak ceny",
        },

        ["pt"] = new()
        {
            TplPromo = "Promoção", FilterAll = "Todos ({n})", FilterChanged = "Preço alterado ({n})",
            FilterChangedHint = "Ainda não impressas ou impressas com outro preço", Category = "Categoria",
            AllCategories = "Todas as categorias", SelectAll = "Selecionar tudo", SelectNone = "Limpar",
            SelectedCount = "Selecionados: {n}", NothingSelected = "Selecione pelo menos um produto",
            EmptyChanged = "Todas as etiquetas estão atualizadas: os preços não mudaram desde a última impressão.",
            StyleSection = "Aparência da etiqueta", PromoText = "Texto da promoção",
            PromoHint = "O preço antigo é o campo «Preço antes do desconto» do produto; só é impresso se for maior que o atual.",
            PromoTextPlaceholder = "Promoção", UnitPrice = "Preço por 1 kg / litro",
            UnitPriceHint = "Para produtos vendidos a peso e embalagens de peso conhecido",
            StoreName = "Nome da loja na etiqueta", StoreNamePlaceholder = "ex.: Mercearia da Esquina",
            CutLines = "Linhas de corte entre etiquetas", PerKg = "por 1 kg", Per100g = "por 100 g", PerL = "por 1 l",
            SizeSheet = "Etiquetas em folha A4", SizeRoll = "Rolo de etiquetas e tamanho próprio",
            PerSheet = "{n} por folha",
            SheetOverflow = "Com essas margens, só cabem {fit} de {n} na folha",
            PdfHint = "Para obter um PDF, escolha a impressora «Salvar como PDF» na janela de impressão.",
            NoBridge = "A impressora de etiquetas conecta-se pelo aplicativo «Bridge» no computador. Sem o Bridge, imprima numa impressora comum ou em PDF.",
            WhichPrice = "O preço na etiqueta é o que o caixa deste ponto cobrará hoje.",
            NoPrice = "sem preço",
        },

        ["ro"] = new()
        {
            TplPromo = "Ofertă", FilterAll = "Toate ({n})", FilterChanged = "Preț modificat ({n})",
            FilterChangedHint = "Netipărite încă sau tipărite cu alt preț", Category = "Categorie",
            AllCategories = "Toate categoriile", SelectAll = "Selectează tot", SelectNone = "Golește",
            SelectedCount = "Selectate: {n}", NothingSelected = "Selectează cel puțin un produs",
            EmptyChanged = "Toate etichetele sunt la zi: prețurile nu s-au schimbat de la ultima tipărire.",
            StyleSection = "Aspectul etichetei", PromoText = "Text ofertă",
            PromoHint = "Prețul vechi este câmpul „Preț înainte de reducere” din produs; se tipărește doar dacă este mai mare decât cel curent.",
            PromoTextPlaceholder = "Ofertă", UnitPrice = "Preț pe 1 kg / litru",
            UnitPriceHint = "Pentru mărfuri la kilogram și ambalaje cu greutate cunoscută",
            StoreName = "Numele magazinului pe etichetă", StoreNamePlaceholder = "ex. Magazinul din colț",
            CutLines = "Linii de tăiere între etichete", PerKg = "pe 1 kg", Per100g = "pe 100 g", PerL = "pe 1 l",
            SizeSheet = "Etichete de preț pe foaie A4", SizeRoll = "Rolă de etichete și dimensiune proprie",
            PerSheet = "{n} pe foaie",
            SheetOverflow = "Cu aceste margini încap pe foaie doar {fit} din {n}",
            PdfHint = "Pentru PDF, alege imprimanta „Salvează ca PDF” în fereastra de tipărire.",
            NoBridge = "Imprimanta de etichete se conectează prin aplicația „Bridge” de pe computer. Fără Bridge, tipărește pe o imprimantă obișnuită sau în PDF.",
            WhichPrice = "Pe etichetă este prețul pe care casa acestui punct îl va încasa astăzi.",
            NoPrice = "fără preț",
        },

        ["ru"] = new()
        {
            TplPromo = "Акция", FilterAll = "Все ({n})", FilterChanged = "Цена изменилась ({n})",
            FilterChangedHint = "Ещё не печатались или напечатаны с другой ценой", Category = "Категория",
            AllCategories = "Все категории", SelectAll = "Отметить все", SelectNone = "Снять все",
            SelectedCount = "Выбрано: {n}", NothingSelected = "Отметьте хотя бы один товар",
            EmptyChanged = "Все ценники актуальны: с прошлой печати цены не менялись.",
            StyleSection = "Оформление ценника", PromoText = "Подпись акции",
            PromoHint = "Старая цена — поле «Цена до скидки» в карточке товара; печатается, только если она выше текущей.",
            PromoTextPlaceholder = "Акция", UnitPrice = "Цена за 1 кг / 1 л",
            UnitPriceHint = "Для весовых товаров и упаковок с указанным весом",
            StoreName = "Название магазина на ценнике", StoreNamePlaceholder = "например, «Продукты у дома»",
            CutLines = "Линии реза между ценниками", PerKg = "за 1 кг", Per100g = "за 100 г", PerL = "за 1 л",
            SizeSheet = "Ценники на листе A4", SizeRoll = "Рулон этикеток и свой размер",
            PerSheet = "{n} на листе",
            SheetOverflow = "С такими полями на лист помещается {fit} из {n}",
            PdfHint = "Чтобы получить PDF, в окне печати выберите принтер «Сохранить как PDF».",
            NoBridge = "Принтер этикеток подключается через приложение «Мост» на компьютере. Моста нет — печатайте на обычный принтер или в PDF.",
            WhichPrice = "На ценнике — цена, которую сегодня пробьёт касса этой точки.",
            NoPrice = "без цены",
        },

        ["sq"] = new()
        {
            TplPromo = "Ofertë", FilterAll = "Të gjitha ({n})", FilterChanged = "Çmimi ka ndryshuar ({n})",
            FilterChangedHint = "Ende të paprintuara ose të printuara me çmim tjetër", Category = "Kategoria",
            AllCategories = "Të gjitha kategoritë", SelectAll = "Zgjidh të gjitha", SelectNone = "Pastro",
            SelectedCount = "Të zgjedhura: {n}", NothingSelected = "Zgjidh të paktën një produkt",
            EmptyChanged = "Të gjitha etiketat janë të përditësuara: çmimet nuk kanë ndryshuar që nga printimi i fundit.",
            StyleSection = "Pamja e etiketës", PromoText = "Teksti i ofertës",
            PromoHint = "Çmimi i vjetër është fusha «Çmimi para uljes» te produkti; printohet vetëm nëse është më i lartë se aktuali.",
            PromoTextPlaceholder = "Ofertë", UnitPrice = "Çmimi për 1 kg / litër",
            UnitPriceHint = "Për mallra me peshë dhe paketime me peshë të njohur",
            StoreName = "Emri i dyqanit në etiketë", StoreNamePlaceholder = "p.sh. Dyqani i lagjes",
            CutLines = "Vija prerjeje midis etiketave", PerKg = "për 1 kg", Per100g = "për 100 g", PerL = "për 1 l",
            SizeSheet = "Etiketa çmimi në fletë A4", SizeRoll = "Rrotull etiketash dhe madhësi e vetë",
            PerSheet = "{n} për fletë",
            SheetOverflow = "Me këto margjina në një fletë hyjnë vetëm {fit} nga {n}",
            PdfHint = "Për të marrë PDF, zgjidh printerin «Ruaj si PDF» te dritarja e printimit.",
            NoBridge = "Printeri i etiketave lidhet përmes aplikacionit «Bridge» në kompjuter. Pa Bridge, printo në printer të zakonshëm ose në PDF.",
            WhichPrice = "Çmimi në etiketë është ai që kasa e kësaj pike do të faturojë sot.",
            NoPrice = "pa çmim",
        },

        ["sr"] = new()
        {
            TplPromo = "Akcija", FilterAll = "Svi ({n})", FilterChanged = "Cena promenjena ({n})",
            FilterChangedHint = "Još nisu štampani ili su štampani sa drugom cenom", Category = "Kategorija",
            AllCategories = "Sve kategorije", SelectAll = "Označi sve", SelectNone = "Očisti",
            SelectedCount = "Izabrano: {n}", NothingSelected = "Označite bar jedan proizvod",
            EmptyChanged = "Svi cenovnici su ažurni: cene se nisu menjale od poslednje štampe.",
            StyleSection = "Izgled cenovnika", PromoText = "Natpis akcije",
            PromoHint = "Stara cena je polje „Cena pre popusta“ u kartici proizvoda; štampa se samo ako je viša od trenutne.",
            PromoTextPlaceholder = "Akcija", UnitPrice = "Cena za 1 kg / 1 l",
            UnitPriceHint = "Za robu na meru i pakovanja poznate težine",
            StoreName = "Naziv prodavnice na cenovniku", StoreNamePlaceholder = "npr. Prodavnica na uglu",
            CutLines = "Linije sečenja između cenovnika", PerKg = "za 1 kg", Per100g = "za 100 g", PerL = "za 1 l",
            SizeSheet = "Cenovnici na A4 listu", SizeRoll = "Rolna nalepnica i sopstvena veličina",
            PerSheet = "{n} po listu",
            SheetOverflow = "Sa ovim marginama na list staje samo {fit} od {n}",
            PdfHint = "Da biste dobili PDF, u prozoru za štampu izaberite štampač „Sačuvaj kao PDF“.",
            NoBridge = "Štampač nalepnica se povezuje preko aplikacije „Bridge“ na računaru. Bez Bridge-a štampajte na običnom štampaču ili u PDF.",
            WhichPrice = "Na cenovniku je cena koju će danas naplatiti kasa ove prodajne tačke.",
            NoPrice = "bez cene",
        },

        ["sv"] = new()
        {
            TplPromo = "Rea", FilterAll = "Alla ({n})", FilterChanged = "Pris ändrat ({n})",
            FilterChangedHint = "Inte utskrivna ännu eller utskrivna med annat pris", Category = "Kategori",
            AllCategories = "Alla kategorier", SelectAll = "Markera alla", SelectNone = "Rensa",
            SelectedCount = "Valda: {n}", NothingSelected = "Välj minst en produkt",
            EmptyChanged = "Alla prislappar är aktuella: priserna har inte ändrats sedan senaste utskriften.",
            StyleSection = "Prislappens utseende", PromoText = "Text för rea",
            PromoHint = "Det gamla priset är fältet ”Pris före rabatt” på produkten; det skrivs bara ut om det är högre än nuvarande pris.",
            PromoTextPlaceholder = "Rea", UnitPrice = "Pris per 1 kg / liter",
            UnitPriceHint = "För varor som säljs på vikt och förpackningar med känd vikt",
            StoreName = "Butikens namn på lappen", StoreNamePlaceholder = "t.ex. Hörnbutiken",
            CutLines = "Skärlinjer mellan prislapparna", SizeSheet = "Prislappar på A4-ark",
            SizeRoll = "Etikettrulle och eget format", PerSheet = "{n} per ark",
            SheetOverflow = "Med dessa marginaler ryms bara {fit} av {n} på ett ark",
            PdfHint = "För PDF, välj skrivaren ”Spara som PDF” i utskriftsfönstret.",
            NoBridge = "En etikettskrivare ansluts via appen ”Bridge” på datorn. Utan Bridge: skriv ut på en vanlig skrivare eller till PDF.",
            WhichPrice = "Priset på lappen är det som kassan på den här platsen tar betalt för i dag.",
            NoPrice = "inget pris",
        },

        ["th"] = new()
        {
            TplPromo = "โปรโมชั่น", FilterAll = "ทั้งหมด ({n})", FilterChanged = "ราคาเปลี่ยน ({n})",
            FilterChangedHint = "ยังไม่เคยพิมพ์ หรือพิมพ์ด้วยราคาอื่น", Category = "หมวดหมู่",
            AllCategories = "ทุกหมวดหมู่", SelectAll = "เลือกทั้งหมด", SelectNone = "ล้าง",
            SelectedCount = "เลือกแล้ว: {n}", NothingSelected = "เลือกสินค้าอย่างน้อยหนึ่งรายการ",
            EmptyChanged = "ป้ายราคาทั้งหมดเป็นปัจจุบัน: ราคาไม่เปลี่ยนตั้งแต่การพิมพ์ครั้งล่าสุด",
            StyleSection = "รูปแบบป้ายราคา", PromoText = "ข้อความโปรโมชั่น",
            PromoHint = "ราคาเดิมคือช่อง “ราคาก่อนลด” ในการ์ดสินค้า จะพิมพ์ก็ต่อเมื่อสูงกว่าราคาปัจจุบัน",
            PromoTextPlaceholder = "โปรโมชั่น", UnitPrice = "ราคาต่อ 1 กก. / 1 ลิตร",
            UnitPriceHint = "สำหรับสินค้าที่ขายตามน้ำหนักและบรรจุภัณฑ์ที่ทราบน้ำหนัก",
            StoreName = "ชื่อร้านบนป้าย", StoreNamePlaceholder = "เช่น ร้านหัวมุม",
            CutLines = "เส้นตัดระหว่างป้าย", PerKg = "ต่อ 1 กก.", Per100g = "ต่อ 100 ก.", PerL = "ต่อ 1 ล.",
            SizeSheet = "ป้ายราคาบนกระดาษ A4", SizeRoll = "ม้วนฉลากและขนาดกำหนดเอง", PerSheet = "{n} ต่อแผ่น",
            SheetOverflow = "ด้วยขอบกระดาษนี้ วางได้เพียง {fit} จาก {n} ป้ายต่อแผ่น",
            PdfHint = "หากต้องการ PDF ให้เลือกเครื่องพิมพ์ “บันทึกเป็น PDF” ในหน้าต่างพิมพ์",
            NoBridge = "เครื่องพิมพ์ฉลากเชื่อมต่อผ่านแอป “Bridge” บนคอมพิวเตอร์ หากไม่มี Bridge ให้พิมพ์ด้วยเครื่องพิมพ์ทั่วไปหรือเป็น PDF",
            WhichPrice = "ราคาบนป้ายคือราคาที่แคชเชียร์ของสาขานี้จะคิดในวันนี้",
            NoPrice = "ไม่มีราคา",
        },

        ["tr"] = new()
        {
            TplPromo = "İndirim", FilterAll = "Tümü ({n})", FilterChanged = "Fiyatı değişen ({n})",
            FilterChangedHint = "Henüz basılmadı veya farklı fiyatla basıldı", Category = "Kategori",
            AllCategories = "Tüm kategoriler", SelectAll = "Tümünü seç", SelectNone = "Temizle",
            SelectedCount = "Seçilen: {n}", NothingSelected = "En az bir ürün seçin",
            EmptyChanged = "Tüm etiketler güncel: son baskıdan beri fiyatlar değişmedi.",
            StyleSection = "Etiket görünümü", PromoText = "İndirim yazısı",
            PromoHint = "Eski fiyat, ürün kartındaki “İndirim öncesi fiyat” alanıdır; yalnızca güncel fiyattan yüksekse basılır.",
            PromoTextPlaceholder = "İndirim", UnitPrice = "1 kg / 1 litre fiyatı",
            UnitPriceHint = "Tartılı ürünler ve ağırlığı belli paketler için",
            StoreName = "Etiketteki mağaza adı", StoreNamePlaceholder = "örn. Köşe Bakkal",
            CutLines = "Etiketler arasında kesim çizgileri", PerKg = "1 kg için", Per100g = "100 g için", PerL = "1 l için",
            SizeSheet = "A4 sayfada fiyat etiketleri", SizeRoll = "Etiket rulosu ve özel boyut", PerSheet = "Sayfada {n} adet",
            SheetOverflow = "Bu kenar boşluklarıyla sayfaya {n} etiketten yalnızca {fit} tanesi sığıyor",
            PdfHint = "PDF almak için yazdırma penceresinde yazıcı olarak “PDF olarak kaydet” seçin.",
            NoBridge = "Etiket yazıcısı bilgisayardaki “Bridge” uygulaması üzerinden bağlanır. Bridge yoksa normal yazıcıya veya PDF’ye yazdırın.",
            WhichPrice = "Etiketteki fiyat, bu noktanın kasasının bugün vuracağı fiyattır.",
            NoPrice = "fiyat yok",
        },

        ["uk"] = new()
        {
            TplPromo = "Акція", FilterAll = "Усі ({n})", FilterChanged = "Ціна змінилася ({n})",
            FilterChangedHint = "Ще не друкувалися або надруковані з іншою ціною", Category = "Категорія",
            AllCategories = "Усі категорії", SelectAll = "Позначити всі", SelectNone = "Зняти всі",
            SelectedCount = "Вибрано: {n}", NothingSelected = "Позначте хоча б один товар",
            EmptyChanged = "Усі цінники актуальні: з минулого друку ціни не змінювалися.",
            StyleSection = "Оформлення цінника", PromoText = "Напис акції",
            PromoHint = "Стара ціна — поле «Ціна до знижки» в картці товару; друкується, лише якщо вона вища за поточну.",
            PromoTextPlaceholder = "Акція", UnitPrice = "Ціна за 1 кг / 1 л",
            UnitPriceHint = "Для вагових товарів і упаковок із зазначеною вагою",
            StoreName = "Назва магазину на цінику", StoreNamePlaceholder = "наприклад, «Продукти біля дому»",
            CutLines = "Лінії різу між цінниками", PerKg = "за 1 кг", Per100g = "за 100 г", PerL = "за 1 л",
            SizeSheet = "Цінники на аркуші A4", SizeRoll = "Рулон етикеток і власний розмір", PerSheet = "{n} на аркуші",
            SheetOverflow = "З такими полями на аркуш вміщується {fit} із {n}",
            PdfHint = "Щоб отримати PDF, у вікні друку виберіть принтер «Зберегти як PDF».",
            NoBridge = "Принтер етикеток підключається через застосунок «Bridge» на комп’ютері. Немає Bridge — друкуйте на звичайний принтер або в PDF.",
            WhichPrice = "На цінику — ціна, яку сьогодні пробʼє каса цієї точки.",
            NoPrice = "без ціни",
        },

        ["ur"] = new()
        {
            TplPromo = "سیل", FilterAll = "سب ({n})", FilterChanged = "قیمت بدل گئی ({n})",
            FilterChangedHint = "ابھی پرنٹ نہیں ہوئے یا مختلف قیمت پر پرنٹ ہوئے", Category = "زمرہ",
            AllCategories = "تمام زمرے", SelectAll = "سب منتخب کریں", SelectNone = "صاف کریں",
            SelectedCount = "منتخب: {n}", NothingSelected = "کم از کم ایک پروڈکٹ منتخب کریں",
            EmptyChanged = "تمام پرائس ٹیگ تازہ ہیں: آخری پرنٹ کے بعد قیمتیں نہیں بدلیں۔",
            StyleSection = "پرائس ٹیگ کی شکل", PromoText = "سیل کا عنوان",
            PromoHint = "پرانی قیمت پروڈکٹ کارڈ کا “رعایت سے پہلے کی قیمت” خانہ ہے؛ یہ صرف تب چھپتی ہے جب موجودہ قیمت سے زیادہ ہو۔",
            PromoTextPlaceholder = "سیل", UnitPrice = "فی 1 کلو / 1 لیٹر قیمت",
            UnitPriceHint = "وزن پر بکنے والی اشیا اور معلوم وزن والے پیکٹوں کے لیے",
            StoreName = "ٹیگ پر دکان کا نام", StoreNamePlaceholder = "مثلاً، کونے کی دکان",
            CutLines = "ٹیگز کے درمیان کٹنگ لائنیں", PerKg = "فی 1 کلو", Per100g = "فی 100 گرام", PerL = "فی 1 لیٹر",
            SizeSheet = "A4 شیٹ پر پرائس ٹیگ", SizeRoll = "لیبل رول اور اپنا سائز", PerSheet = "فی شیٹ {n}",
            SheetOverflow = "ان مارجن کے ساتھ شیٹ پر {n} میں سے صرف {fit} آتے ہیں",
            PdfHint = "PDF حاصل کرنے کے لیے پرنٹ ونڈو میں پرنٹر “PDF کے طور پر محفوظ کریں” منتخب کریں۔",
            NoBridge = "لیبل پرنٹر کمپیوٹر پر ایپ “Bridge” کے ذریعے جڑتا ہے۔ Bridge نہ ہو تو عام پرنٹر پر یا PDF میں پرنٹ کریں۔",
            WhichPrice = "ٹیگ پر وہی قیمت ہے جو آج اس آؤٹ لیٹ کا کیش رجسٹر وصول کرے گا۔",
            NoPrice = "قیمت نہیں",
        },

        ["uz"] = new()
        {
            TplPromo = "Aksiya", FilterAll = "Barchasi ({n})", FilterChanged = "Narx oʻzgargan ({n})",
            FilterChangedHint = "Hali chop etilmagan yoki boshqa narxda chop etilgan", Category = "Kategoriya",
            AllCategories = "Barcha kategoriyalar", SelectAll = "Hammasini belgilash", SelectNone = "Tozalash",
            SelectedCount = "Tanlandi: {n}", NothingSelected = "Kamida bitta mahsulotni belgilang",
            EmptyChanged = "Barcha yorliqlar dolzarb: oxirgi chopdan beri narxlar oʻzgarmagan.",
            StyleSection = "Narx yorligʻining koʻrinishi", PromoText = "Aksiya yozuvi",
            PromoHint = "Eski narx — mahsulot kartasidagi “Chegirmadan oldingi narx” maydoni; faqat joriy narxdan yuqori boʻlsa chop etiladi.",
            PromoTextPlaceholder = "Aksiya", UnitPrice = "1 kg / 1 l narxi",
            UnitPriceHint = "Ogʻirlik bilan sotiladigan tovarlar va ogʻirligi maʼlum qadoqlar uchun",
            StoreName = "Yorliqdagi doʻkon nomi", StoreNamePlaceholder = "masalan, Uy yonidagi doʻkon",
            CutLines = "Yorliqlar orasidagi kesish chiziqlari", PerKg = "1 kg uchun", Per100g = "100 g uchun", PerL = "1 l uchun",
            SizeSheet = "A4 varagʻidagi narx yorliqlari", SizeRoll = "Yorliq lentasi va oʻz oʻlchami", PerSheet = "varaqda {n} ta",
            SheetOverflow = "Bunday chekka bilan varaqqa {n} tadan faqat {fit} tasi sigʻadi",
            PdfHint = "PDF olish uchun chop etish oynasida “PDF sifatida saqlash” printerini tanlang.",
            NoBridge = "Yorliq printeri kompyuterdagi “Bridge” ilovasi orqali ulanadi. Bridge boʻlmasa, oddiy printerda yoki PDF ga chop eting.",
            WhichPrice = "Yorliqdagi narx — bugun shu nuqta kassasi urib beradigan narx.",
            NoPrice = "narxsiz",
        },

        ["vi"] = new()
        {
            TplPromo = "Giảm giá", FilterAll = "Tất cả ({n})", FilterChanged = "Giá đã đổi ({n})",
            FilterChangedHint = "Chưa in hoặc đã in với giá khác", Category = "Danh mục",
            AllCategories = "Tất cả danh mục", SelectAll = "Chọn tất cả", SelectNone = "Bỏ chọn",
            SelectedCount = "Đã chọn: {n}", NothingSelected = "Chọn ít nhất một sản phẩm",
            EmptyChanged = "Mọi tem giá đều mới nhất: giá không đổi kể từ lần in trước.",
            StyleSection = "Kiểu tem giá", PromoText = "Chữ khuyến mãi",
            PromoHint = "Giá cũ là trường “Giá trước giảm” của sản phẩm; chỉ in khi cao hơn giá hiện tại.",
            PromoTextPlaceholder = "Giảm giá", UnitPrice = "Giá trên 1 kg / 1 lít",
            UnitPriceHint = "Cho hàng bán theo cân và gói đã biết trọng lượng",
            StoreName = "Tên cửa hàng trên tem", StoreNamePlaceholder = "vd: Tạp hóa đầu ngõ",
            CutLines = "Đường cắt giữa các tem", PerKg = "trên 1 kg", Per100g = "trên 100 g", PerL = "trên 1 l",
            SizeSheet = "Tem giá trên giấy A4", SizeRoll = "Cuộn nhãn và kích thước riêng", PerSheet = "{n} tem mỗi tờ",
            SheetOverflow = "Với lề này, một tờ chỉ chứa được {fit}/{n} tem",
            PdfHint = "Để có PDF, hãy chọn máy in “Save as PDF” (Lưu dưới dạng PDF) trong cửa sổ in.",
            NoBridge = "Máy in nhãn kết nối qua ứng dụng “Bridge” trên máy tính. Không có Bridge thì in bằng máy in thường hoặc ra PDF.",
            WhichPrice = "Giá trên tem là giá mà máy tính tiền của điểm bán này sẽ tính hôm nay.",
            NoPrice = "chưa có giá",
        },

        ["zh"] = new()
        {
            TplPromo = "促销", FilterAll = "全部（{n}）", FilterChanged = "价格已变（{n}）",
            FilterChangedHint = "尚未打印，或打印时价格不同", Category = "分类",
            AllCategories = "所有分类", SelectAll = "全选", SelectNone = "清除",
            SelectedCount = "已选：{n}", NothingSelected = "请至少选择一件商品",
            EmptyChanged = "所有价签均为最新：自上次打印以来价格未变。",
            StyleSection = "价签样式", PromoText = "促销文字",
            PromoHint = "原价即商品卡片中的“折前价”；仅当高于现价时才会打印。",
            PromoTextPlaceholder = "促销", UnitPrice = "每1公斤/每1升单价",
            UnitPriceHint = "适用于称重商品和重量已知的包装商品",
            StoreName = "价签上的店名", StoreNamePlaceholder = "例如：街角小店",
            CutLines = "价签之间的裁切线", PerKg = "每1公斤", Per100g = "每100克", PerL = "每1升",
            SizeSheet = "A4纸上的价签", SizeRoll = "标签卷和自定义尺寸", PerSheet = "每页{n}张",
            SheetOverflow = "按此页边距，一页只能放下{n}张中的{fit}张",
            PdfHint = "如需PDF，请在打印窗口中选择打印机“另存为PDF”。",
            NoBridge = "标签打印机通过电脑上的“Bridge”应用连接。没有Bridge时，请用普通打印机打印或保存为PDF。",
            WhichPrice = "价签上的价格是该门店收银台今天收取的价格。",
            NoPrice = "无价格",
        },
    };

    /// <summary>Локаль ценника; без перевода — английские тексты, целиком (фильтры /  подписи
    /// печатного листа / стили / пояснения).</summary>
    public static PosPriceTagTexts ForLocale(string locale)
    {
        // Cuts the tag down to its primary language subtag. Null becomes an empty string, outer
        // spaces are dropped, and the text is lowercased with the invariant culture, so a Turkish
        // current culture still turns "IT" into "it" and not a dotless-i form. Both '-' and '_'
        // count as separators, so "pt-BR" gives "pt", " EN_us " gives "en" and "zh-Hant-TW" gives
        // "zh". Split always returns at least one element, so [0] never throws. Null, "" and "-fr"
        // all yield "", which has no key and so ends in English.
        var lang = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Maps alternative codes onto keys the table uses. "nb" (Norwegian Bokmål) reads the "no"
        // entry, and the older ISO 639 codes "iw" and "in" read "he" and "id". Any other code
        // passes through unchanged. A code with no key, such as "nn" or "sk", therefore falls back
        // to English and not to a related language. A new arm is only useful if its target already
        // has a table entry, because pointing at a missing key just yields English.
        lang = lang switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            _ => lang,
        };
        // Returns the shared instance for the language, or En when the code has no entry. For
        // example, "de-AT" becomes "de", a key, so German texts come back. "nb-NO" becomes "nb"
        // and then "no", which gives Norwegian. "xx" has no key and gets the English set. No
        // object is created per call, so two calls for the same language return the very same
        // reference. The table is only read here, which Dictionary allows from several threads at
        // once as long as nothing writes to it.
        return ByLocale.TryGetValue(lang, out var t) ? t : En;
    }

    /// <summary>
    /// English value "Sale". PromoTextPlaceholder holds the same English word, but the two are
    /// separate properties, so a translation may word them differently. A locale entry that omits
    /// TplPromo shows "Sale" even when its PromoTextPlaceholder is translated. The text holds no
    /// token, so it is used as is, without Fill.
    /// </summary>
    public string TplPromo { get; init; } = "Sale";
    /// <summary>
    /// Label with a count: Fill(FilterAll, "n", "42") gives "All (42)". Fill replaces every
    /// occurrence of the exact token using ordinal comparison. When the token is absent it returns
    /// the text unchanged, so calling it on a text without {n} does nothing. The braces stay ASCII
    /// even where a translation wraps them in full-width parentheses, as "全部（{n}）" does, so the
    /// match still succeeds.
    /// </summary>
    public string FilterAll { get; init; } = "All ({n})";
    /// <summary>
    /// Same {n} convention as FilterAll: Fill(FilterChanged, "n", "3") gives "Price changed (3)".
    /// Fill takes the value as a ready string, so number formatting, digit grouping and native
    /// digits are up to the caller. Fill itself converts nothing.
    /// </summary>
    public string FilterChanged { get; init; } = "Price changed ({n})";
    /// <summary>
    /// Says that the changed filter covers two groups: items never printed and items last printed
    /// at another price. This record carries only the wording. If what counts as changed is ever
    /// redefined, this text and each translation of it must be reworded to match.
    /// </summary>
    public string FilterChangedHint { get; init; } = "Not printed yet or printed with a different price";
    /// <summary>
    /// Plain label with no token. Like most labels here it is used without Fill.
    /// </summary>
    public string Category { get; init; } = "Category";
    /// <summary>
    /// Text for the option that sets no category limit. It carries no token and pairs with the
    /// Category label above.
    /// </summary>
    public string AllCategories { get; init; } = "All categories";
    /// <summary>
    /// Plain label, no token. SelectNone below is its counterpart.
    /// </summary>
    public string SelectAll { get; init; } = "Select all";
    /// <summary>
    /// The English text is "Clear" and not a literal "select none". Translations vary between a
    /// "clear" wording and a "deselect all" wording, so the property name does not predict the
    /// exact text.
    /// </summary>
    public string SelectNone { get; init; } = "Clear";
    /// <summary>
    /// Running count of ticked items: Fill(SelectedCount, "n", "0") gives "Selected: 0". Some
    /// translations put a space before the colon ("Sélectionnés : {n}") or use a full-width one
    /// ("已选：{n}"). Building the string by appending the count to a fixed English-style prefix would
    /// therefore break them, so the token has to go through Fill.
    /// </summary>
    public string SelectedCount { get; init; } = "Selected: {n}";
    /// <summary>
    /// Message for when no product is ticked. It has no {n} and is a complete instruction, so it is
    /// shown without substitution.
    /// </summary>
    public string NothingSelected { get; init; } = "Select at least one product";
    /// <summary>
    /// Message for when the changed filter finds nothing; it states that no price changed since the
    /// last print. Each string already ends with its language's own sentence mark, for example "।"
    /// in Hindi, "۔" in Urdu and "。" in Japanese. A caller adding its own full stop would double
    /// it.
    /// </summary>
    public string EmptyChanged { get; init; } =
        "All price tags are up to date: prices have not changed since the last print.";
    /// <summary>
    /// Heading text for the settings about the tag's look. It has no token and no trailing
    /// punctuation in English.
    /// </summary>
    public string StyleSection { get; init; } = "Price tag look";
    /// <summary>
    /// Label of the promotion caption field. PromoTextPlaceholder gives the field's sample word and
    /// PromoHint explains the old price, so these three texts are best reworded together.
    /// </summary>
    public string PromoText { get; init; } = "Sale caption";
    /// <summary>
    /// The \" pairs are C# escapes that produce plain double quotes. Translations use their own
    /// quotation marks («», „“, 「」, ‘’), which need no escaping. The sentence says an old price is
    /// printed only when it is higher than the current one. Only the wording lives here, so a
    /// change to that printing rule means rewording this text in English and in every locale entry.
    /// </summary>
    public string PromoHint { get; init; } =
        "The old price is the \"Compare-at price\" of the product; it is printed only when it is higher than the current price.";
    /// <summary>
    /// An empty string gets no special handling here. An entry that set this to "" would return ""
    /// and not the English word, because an object initializer overrides the default with whatever
    /// value it assigns.
    /// </summary>
    public string PromoTextPlaceholder { get; init; } = "Sale";
    /// <summary>
    /// Label for the option to show a price per kilogram or litre. Each translation writes its own
    /// unit words inside it ("Prix au kg / au litre"). It is separate from the PerKg, Per100g and
    /// PerL suffixes, which carry their unit text on their own.
    /// </summary>
    public string UnitPrice { get; init; } = "Price per kg / litre";
    /// <summary>
    /// Explains which goods the unit-price option is meant for: items sold by weight and packs
    /// whose weight is known. Plain text, no token.
    /// </summary>
    public string UnitPriceHint { get; init; } = "For goods sold by weight and packages with a known weight";
    /// <summary>
    /// Label of the field for a store name printed on the tag. Plain text.
    /// </summary>
    public string StoreName { get; init; } = "Store name on the tag";
    /// <summary>
    /// Sample name only. Translations use a name that sounds local instead of rendering "Corner
    /// Shop" word for word, and some wrap it in their own quotation marks, such as «Продукты у
    /// дома».
    /// </summary>
    public string StoreNamePlaceholder { get; init; } = "e.g. Corner Shop";
    /// <summary>
    /// Label of the switch for cut lines between tags on a sheet. Plain text, no token.
    /// </summary>
    public string CutLines { get; init; } = "Cut lines between tags";
    /// <summary>
    /// Unit suffix for prices per kilogram, English "per 1 kg". Per100g and PerL follow with the
    /// same role. A locale entry that does not assign these three keeps the English strings, even
    /// while its other labels are translated.
    /// </summary>
    public string PerKg { get; init; } = "per 1 kg";
    /// <summary>
    /// Suffix for a 100 g base. This record supplies the 1 kg and 100 g wordings side by side and
    /// does not choose between them.
    /// </summary>
    public string Per100g { get; init; } = "per 100 g";
    /// <summary>
    /// Suffix for prices per litre, the volume counterpart of PerKg. Each translation uses its own
    /// abbreviation, such as "1L당" or "ต่อ 1 ล.".
    /// </summary>
    public string PerL { get; init; } = "per 1 l";
    /// <summary>
    /// Label of the sheet layout. The paper size is written into the text, so a different paper
    /// size would need new wording in every entry and not just a new value elsewhere.
    /// </summary>
    public string SizeSheet { get; init; } = "Price tags on an A4 sheet";
    /// <summary>
    /// Label of the roll and custom-size layout, the alternative to SizeSheet. Plain text.
    /// </summary>
    public string SizeRoll { get; init; } = "Label roll and custom size";
    /// <summary>
    /// {n} is the number of tags on one sheet: Fill(PerSheet, "n", "8") gives "8 per sheet". Word
    /// order differs by language; Azerbaijani "vərəqdə {n}" puts the number last. That is why the
    /// count goes in through a token and is not concatenated onto a fixed phrase.
    /// </summary>
    public string PerSheet { get; init; } = "{n} per sheet";
    /// <summary>
    /// Needs two Fill calls, one per name: Fill(Fill(SheetOverflow, "fit", "6"), "n", "8") gives
    /// "Only 6 of 8 fit on a sheet with these margins". With numeric values the tokens cannot
    /// collide, so the order of the two calls does not matter. Several translations reverse the
    /// tokens, for example Azerbaijani and Japanese put {n} before {fit], so values must be passed
    /// by name, never by position.
    /// </summary>
    public string SheetOverflow { get; init; } = "Only {fit} of {n} fit on a sheet with these margins";
    /// <summary>
    /// Names the PDF choice as it appears in the print window. Some translations give the English
    /// name followed by a local gloss in parentheses. Others give only a translated name, so the
    /// text may not match the exact label the user sees.
    /// </summary>
    public string PdfHint { get; init; } =
        "To get a PDF, choose \"Save as PDF\" as the printer in the print window.";
    /// <summary>
    /// The companion app's name is written inside each translation and is not a separate property.
    /// Renaming the app therefore means editing this string in English and in every locale entry.
    /// It is two sentences in one string, with no token.
    /// </summary>
    public string NoBridge { get; init; } = "A label printer is connected through the Bridge app on a computer. No Bridge — print on an office printer or to PDF.";
    /// <summary>
    /// States which price the tag shows: the one the register at this location charges today. Like
    /// PromoHint it is wording only, and the two texts should stay consistent about which price is
    /// current.
    /// </summary>
    public string WhichPrice { get; init; } =
        "The price on the tag is the price the register charges at this location today.";
    /// <summary>
    /// Text for an item that has no price. Unlike the labels above, it starts with a lowercase
    /// letter in English, and it holds no token.
    /// </summary>
    public string NoPrice { get; init; } = "no price";

    /// <summary><c>{n}</c>/<c>{fit}</c> внутри текста подставляет вызывающий.</summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
