/*
 * Holds the delivery-settings screen's text in four tables: English, Russian, Georgian and
 * Turkish. All four tables use the same ordinal string keys, and each table is wrapped by one
 * static instance of the class. ForLocale picks an instance from the language prefix of a locale
 * code and falls back to English. Each property looks up its key in the chosen table and falls
 * back to the English table when the key is absent there. A few strings carry named placeholders
 * such as {name}, {n}, {min} and {max}, which callers substitute with Fill after reading the
 * property.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Business.Delivery;

/// <summary>
/// The constructor is private, so the four static instances below are the only instances that can
/// exist, and callers get one through ForLocale or the internal fields.
/// </summary>
public sealed class DeliverySettingsText
{
    /// <summary>
    /// English table, and also the fallback for every other table through T. Any key read through T
    /// must exist here, or the lookup throws KeyNotFoundException. StringComparer.Ordinal makes
    /// keys case-sensitive, so "Title" does not match "title". The ranges and defaults written
    /// inside strings such as "retries", "retrySec", "waitMin" and "offerSecHint" are display text
    /// only; nothing in this class checks values against them. Placeholders appear in "saveTarget"
    /// ({name}), "defaultValue" and "zoneUnnamed" ({n}) and "rangeError" ({min}, {max}).
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "Delivery",
        ["open"] = "Delivery settings",
        ["openHint"] = "Auto-dispatch, offer to courier, proof of delivery, zones",
        ["loading"] = "Loading…",
        ["loadError"] = "Could not load the delivery settings",
        ["retry"] = "Try again",
        ["save"] = "Save",
        ["saving"] = "Saving…",
        ["saved"] = "Delivery settings saved",
        ["notSaved"] = "Delivery settings: not saved. Check the connection and try again.",
        ["saveTarget"] = "Saves to: {name}",
        ["offNote"] = "Delivery is off for this location — the settings apply once it is on.",
        ["autoTitle"] = "Courier auto-dispatch",
        ["autoToggle"] = "Assign couriers automatically",
        ["autoHint"] = "When a delivery order is ready, the best online courier is assigned automatically (by distance, load and zone). Off = manual dispatch.",
        ["retryTitle"] = "No free courier: retry auto-dispatch",
        ["retryHint"] = "If no courier can take a ready order, the server tries again on schedule. 0 = do not retry — the order goes straight to the dispatcher.",
        ["retries"] = "Retries (0–10)",
        ["retrySec"] = "Interval, sec (30–900)",
        ["waitMin"] = "Customer unavailable: courier waits, min (1–60)",
        ["waitHint"] = "After this time the dispatcher decides: try again or bring the order back to the venue.",
        ["defaultValue"] = "Default: {n}",
        ["rangeError"] = "Enter a whole number from {min} to {max}",
        ["offerTitle"] = "Courier accepts the order",
        ["offerToggle"] = "Offer orders to couriers instead of assigning them",
        ["offerHint"] = "The order is first offered to the best courier: they accept or decline within the set time. After 3 unanswered offers the dispatcher gets an alert.",
        ["offerSec"] = "Time to answer, seconds",
        ["offerSecHint"] = "From 20 to 180, default 45.",
        ["needsAuto"] = "Works when auto-dispatch is on.",
        ["podTitle"] = "Proof of delivery",
        ["podHint"] = "How the courier confirms the hand-over. The customer sees the code on their order page.",
        ["podPin"] = "Customer code (4 digits)",
        ["podPinHint"] = "Required: the order cannot be closed without the correct code; after 5 wrong codes only the dispatcher can close it.",
        ["podPhoto"] = "Delivery photo",
        ["podPhotoHint"] = "Required: the courier cannot close the order until the photo has uploaded.",
        ["podOff"] = "Off",
        ["podOptional"] = "Optional",
        ["podRequired"] = "Required",
        ["podApplies"] = "Applies to orders whose courier leaves after saving.",
        ["zonesTitle"] = "Delivery zones",
        ["zonesHint"] = "Each zone has its own fee, minimum order and time. An address outside every zone is blocked.",
        ["zonesEmpty"] = "No zones — the general delivery fee applies.",
        ["zoneUnnamed"] = "Zone {n}",
        ["zoneLegacy"] = "Delivery area",
        ["zoneFee"] = "Fee",
        ["zoneMin"] = "Min order",
        ["zoneEta"] = "Time",
        ["zoneOff"] = "Off",
        ["zoneIncomplete"] = "Zone is not finished on the map",
        ["zonesOpenWeb"] = "Edit zones in the web admin",
        ["mapHint"] = "Zone borders (scheme). The dot is the venue.",
        ["tariffTitle"] = "General delivery fee",
        ["tariffFee"] = "Fee",
        ["tariffFree"] = "Free from",
        ["tariffMin"] = "Min order",
        ["tariffRadius"] = "Radius",
        ["tariffPerKm"] = "Per km",
        ["notSet"] = "—",
        ["km"] = "km",
        ["minutes"] = "min",
        ["discardTitle"] = "Unsaved changes",
        ["discardText"] = "Save the delivery settings before closing?",
        ["discardSave"] = "Save",
        ["discardDrop"] = "Don't save",
        ["cancel"] = "Cancel",
    };

    /// <summary>
    /// Russian table with the same key set as En. If a key is dropped here, T serves the English
    /// string for it instead of failing. Placeholder names must stay in the Latin form used by En,
    /// because Fill matches them ordinally.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RuTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "Доставка",
        ["open"] = "Настройки доставки",
        ["openHint"] = "Автоназначение, предложение курьеру, вручение, зоны",
        ["loading"] = "Загрузка…",
        ["loadError"] = "Не удалось загрузить настройки доставки",
        ["retry"] = "Повторить",
        ["save"] = "Сохранить",
        ["saving"] = "Сохранение…",
        ["saved"] = "Настройки доставки сохранены",
        ["notSaved"] = "Настройки доставки: не сохранилось. Проверьте связь и повторите.",
        ["saveTarget"] = "Сохранится в: {name}",
        ["offNote"] = "Доставка у точки выключена — настройки заработают, когда её включат.",
        ["autoTitle"] = "Автоназначение курьера",
        ["autoToggle"] = "Назначать курьера автоматически",
        ["autoHint"] = "Когда заказ готов к выдаче — автоматически назначается лучший курьер на линии (по расстоянию, загрузке и зоне). Выкл — ручное назначение.",
        ["retryTitle"] = "Нет свободного курьера: повтор автоназначения",
        ["retryHint"] = "Если готовый заказ некому назначить, сервер повторит попытку по расписанию. 0 — не повторять: заказ сразу уходит диспетчеру.",
        ["retries"] = "Повторов (0–10)",
        ["retrySec"] = "Интервал, сек (30–900)",
        ["waitMin"] = "Клиент недоступен: курьер ждёт, мин (1–60)",
        ["waitHint"] = "После этого времени решает диспетчер: попробовать ещё раз или вернуть заказ в заведение.",
        ["defaultValue"] = "По умолчанию: {n}",
        ["rangeError"] = "Введите целое число от {min} до {max}",
        ["offerTitle"] = "Курьер принимает заказ",
        ["offerToggle"] = "Предлагать заказ курьеру, а не назначать сразу",
        ["offerHint"] = "Заказ сначала предлагается лучшему курьеру: он принимает или отклоняет его за заданное время. После 3 предложений без ответа диспетчер получает тревогу.",
        ["offerSec"] = "Время на ответ, секунд",
        ["offerSecHint"] = "От 20 до 180, по умолчанию 45.",
        ["needsAuto"] = "Работает при включённом автоназначении.",
        ["podTitle"] = "Подтверждение вручения",
        ["podHint"] = "Чем курьер подтверждает, что отдал заказ. Код гость видит на странице заказа.",
        ["podPin"] = "Код гостя (4 цифры)",
        ["podPinHint"] = "Обязательно: без верного кода заказ не закрыть; после 5 неверных кодов закрыть может только диспетчер.",
        ["podPhoto"] = "Фото вручения",
        ["podPhotoHint"] = "Обязательно: курьер не закроет заказ, пока фото не загрузится.",
        ["podOff"] = "Выкл",
        ["podOptional"] = "По желанию",
        ["podRequired"] = "Обязательно",
        ["podApplies"] = "Действует на заказы, курьер которых выезжает после сохранения.",
        ["zonesTitle"] = "Зоны доставки",
        ["zonesHint"] = "У каждой зоны свои тариф, минимальный заказ и время. Адрес вне всех зон блокируется.",
        ["zonesEmpty"] = "Зон нет — действует общий тариф доставки.",
        ["zoneUnnamed"] = "Зона {n}",
        ["zoneLegacy"] = "Зона доставки",
        ["zoneFee"] = "Тариф",
        ["zoneMin"] = "Мин. заказ",
        ["zoneEta"] = "Время",
        ["zoneOff"] = "Выкл",
        ["zoneIncomplete"] = "Зона не дорисована на карте",
        ["zonesOpenWeb"] = "Изменить зоны в веб-админке",
        ["mapHint"] = "Границы зон (схема). Точка — заведение.",
        ["tariffTitle"] = "Общий тариф доставки",
        ["tariffFee"] = "Тариф",
        ["tariffFree"] = "Бесплатно от",
        ["tariffMin"] = "Мин. заказ",
        ["tariffRadius"] = "Радиус",
        ["tariffPerKm"] = "За км",
        ["notSet"] = "—",
        ["km"] = "км",
        ["minutes"] = "мин",
        ["discardTitle"] = "Изменения не сохранены",
        ["discardText"] = "Сохранить настройки доставки перед выходом?",
        ["discardSave"] = "Сохранить",
        ["discardDrop"] = "Не сохранять",
        ["cancel"] = "Отмена",
    };

    /// <summary>
    /// Georgian table with the same key set as En. Its placeholders keep the English names inside
    /// the translated sentences, for example "{min}-დან {max}-მდე" in "rangeError", so the same
    /// Fill call works for every language.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KaTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "მიწოდება",
        ["open"] = "მიწოდების პარამეტრები",
        ["openHint"] = "ავტოდანიშვნა, შეთავაზება კურიერს, გადაცემის დადასტურება, ზონები",
        ["loading"] = "იტვირთება…",
        ["loadError"] = "მიწოდების პარამეტრები ვერ ჩაიტვირთა",
        ["retry"] = "ხელახლა ცდა",
        ["save"] = "შენახვა",
        ["saving"] = "ინახება…",
        ["saved"] = "მიწოდების პარამეტრები შენახულია",
        ["notSaved"] = "მიწოდების პარამეტრები: ვერ შეინახა. შეამოწმეთ კავშირი და სცადეთ ხელახლა.",
        ["saveTarget"] = "შეინახება: {name}",
        ["offNote"] = "ამ ობიექტზე მიწოდება გამორთულია — პარამეტრები ჩართვის შემდეგ იმოქმედებს.",
        ["autoTitle"] = "კურიერის ავტოდანიშვნა",
        ["autoToggle"] = "კურიერის ავტომატური დანიშვნა",
        ["autoHint"] = "როცა შეკვეთა მზადაა, ავტომატურად ინიშნება საუკეთესო ონლაინ კურიერი (მანძილის, დატვირთვისა და ზონის მიხედვით). გამორთული — ხელით დანიშვნა.",
        ["retryTitle"] = "თავისუფალი კურიერი არ არის: ავტოდანიშვნის გამეორება",
        ["retryHint"] = "თუ მზა შეკვეთის დანიშვნა ვერ ხერხდება, სერვერი განრიგით გაიმეორებს. 0 — არ გაიმეოროს: შეკვეთა პირდაპირ დისპეტჩერთან მიდის.",
        ["retries"] = "გამეორებები (0–10)",
        ["retrySec"] = "ინტერვალი, წმ (30–900)",
        ["waitMin"] = "კლიენტი მიუწვდომელია: კურიერი ელოდება, წთ (1–60)",
        ["waitHint"] = "ამ დროის შემდეგ დისპეტჩერი წყვეტს: კიდევ ცდა თუ შეკვეთის დაბრუნება.",
        ["defaultValue"] = "ნაგულისხმევი: {n}",
        ["rangeError"] = "შეიყვანეთ მთელი რიცხვი {min}-დან {max}-მდე",
        ["offerTitle"] = "კურიერი იღებს შეკვეთას",
        ["offerToggle"] = "შეკვეთის შეთავაზება კურიერისთვის, დანიშვნის ნაცვლად",
        ["offerHint"] = "შეკვეთა ჯერ საუკეთესო კურიერს ეთავაზება: ის იღებს ან უარყოფს მითითებულ დროში. 3 უპასუხო შეთავაზების შემდეგ დისპეტჩერი იღებს გაფრთხილებას.",
        ["offerSec"] = "პასუხის დრო, წამი",
        ["offerSecHint"] = "20-დან 180-მდე, ნაგულისხმევი 45.",
        ["needsAuto"] = "მუშაობს ჩართული ავტოდანიშვნისას.",
        ["podTitle"] = "მიწოდების დადასტურება",
        ["podHint"] = "როგორ ადასტურებს კურიერი შეკვეთის გადაცემას. კოდს სტუმარი ხედავს შეკვეთის გვერდზე.",
        ["podPin"] = "სტუმრის კოდი (4 ციფრი)",
        ["podPinHint"] = "სავალდებულო: სწორი კოდის გარეშე შეკვეთა არ დაიხურება; 5 არასწორი კოდის შემდეგ დახურვა მხოლოდ დისპეტჩერს შეუძლია.",
        ["podPhoto"] = "მიწოდების ფოტო",
        ["podPhotoHint"] = "სავალდებულო: კურიერი ვერ დახურავს შეკვეთას, სანამ ფოტო არ აიტვირთება.",
        ["podOff"] = "გამორთ.",
        ["podOptional"] = "სურვილისამებრ",
        ["podRequired"] = "სავალდებულო",
        ["podApplies"] = "მოქმედებს შეკვეთებზე, რომელთა კურიერი შენახვის შემდეგ გადის.",
        ["zonesTitle"] = "მიწოდების ზონები",
        ["zonesHint"] = "თითოეულ ზონას აქვს თავისი ტარიფი, მინ. შეკვეთა და დრო. ყველა ზონის გარეთ მისამართი იბლოკება.",
        ["zonesEmpty"] = "ზონები არ არის — მოქმედებს მიწოდების საერთო ტარიფი.",
        ["zoneUnnamed"] = "ზონა {n}",
        ["zoneLegacy"] = "მიწოდების ზონა",
        ["zoneFee"] = "ტარიფი",
        ["zoneMin"] = "მინ. შეკვეთა",
        ["zoneEta"] = "დრო",
        ["zoneOff"] = "გამორთ.",
        ["zoneIncomplete"] = "ზონა რუკაზე ბოლომდე არ არის დახაზული",
        ["zonesOpenWeb"] = "ზონების შეცვლა ვებ-ადმინში",
        ["mapHint"] = "ზონების საზღვრები (სქემა). წერტილი — დაწესებულება.",
        ["tariffTitle"] = "მიწოდების საერთო ტარიფი",
        ["tariffFee"] = "ტარიფი",
        ["tariffFree"] = "უფასოდ",
        ["tariffMin"] = "მინ. შეკვეთა",
        ["tariffRadius"] = "რადიუსი",
        ["tariffPerKm"] = "კმ-ზე",
        ["notSet"] = "—",
        ["km"] = "კმ",
        ["minutes"] = "წთ",
        ["discardTitle"] = "ცვლილებები არ არის შენახული",
        ["discardText"] = "შევინახოთ მიწოდების პარამეტრები გასვლამდე?",
        ["discardSave"] = "შენახვა",
        ["discardDrop"] = "არ შევინახოთ",
        ["cancel"] = "გაუქმება",
    };

    /// <summary>
    /// Turkish table with the same key set as En. Its "rangeError" places {min} and {max} in a
    /// different word order than English. This is harmless because Fill replaces placeholders by
    /// name, not by position.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TrTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "Teslimat",
        ["open"] = "Teslimat ayarları",
        ["openHint"] = "Otomatik atama, kuryeye teklif, teslimat kanıtı, bölgeler",
        ["loading"] = "Yükleniyor…",
        ["loadError"] = "Teslimat ayarları yüklenemedi",
        ["retry"] = "Tekrar dene",
        ["save"] = "Kaydet",
        ["saving"] = "Kaydediliyor…",
        ["saved"] = "Teslimat ayarları kaydedildi",
        ["notSaved"] = "Teslimat ayarları: kaydedilemedi. Bağlantıyı kontrol edip tekrar deneyin.",
        ["saveTarget"] = "Kaydedileceği yer: {name}",
        ["offNote"] = "Bu noktada teslimat kapalı — ayarlar açıldığında geçerli olur.",
        ["autoTitle"] = "Kurye otomatik atama",
        ["autoToggle"] = "Kuryeyi otomatik ata",
        ["autoHint"] = "Teslimat siparişi hazır olduğunda en uygun çevrimiçi kurye otomatik atanır (mesafe, yük ve bölgeye göre). Kapalı — elle atama.",
        ["retryTitle"] = "Boş kurye yok: otomatik atamayı tekrarla",
        ["retryHint"] = "Hazır sipariş atanamazsa sunucu planlı olarak tekrar dener. 0 — tekrar etme: sipariş doğrudan dağıtım sorumlusuna gider.",
        ["retries"] = "Tekrar (0–10)",
        ["retrySec"] = "Aralık, sn (30–900)",
        ["waitMin"] = "Müşteriye ulaşılamıyor: kurye bekler, dk (1–60)",
        ["waitHint"] = "Bu süreden sonra dağıtım sorumlusu karar verir: tekrar denemek ya da siparişi geri getirmek.",
        ["defaultValue"] = "Varsayılan: {n}",
        ["rangeError"] = "{min} ile {max} arasında bir tam sayı girin",
        ["offerTitle"] = "Kurye siparişi kabul eder",
        ["offerToggle"] = "Siparişi atamak yerine kuryeye teklif et",
        ["offerHint"] = "Sipariş önce en uygun kuryeye teklif edilir: belirlenen sürede kabul eder ya da reddeder. 3 yanıtsız tekliften sonra dağıtım sorumlusu uyarı alır.",
        ["offerSec"] = "Yanıt süresi, saniye",
        ["offerSecHint"] = "20 ile 180 arası, varsayılan 45.",
        ["needsAuto"] = "Otomatik atama açıkken çalışır.",
        ["podTitle"] = "Teslimat kanıtı",
        ["podHint"] = "Kuryenin teslimi nasıl onayladığı. Müşteri kodu sipariş sayfasında görür.",
        ["podPin"] = "Müşteri kodu (4 hane)",
        ["podPinHint"] = "Zorunlu: doğru kod olmadan sipariş kapatılamaz; 5 yanlış koddan sonra yalnızca dağıtım sorumlusu kapatabilir.",
        ["podPhoto"] = "Teslimat fotoğrafı",
        ["podPhotoHint"] = "Zorunlu: fotoğraf yüklenene kadar kurye siparişi kapatamaz.",
        ["podOff"] = "Kapalı",
        ["podOptional"] = "İsteğe bağlı",
        ["podRequired"] = "Zorunlu",
        ["podApplies"] = "Kayıttan sonra kuryesi yola çıkan siparişlere uygulanır.",
        ["zonesTitle"] = "Teslimat bölgeleri",
        ["zonesHint"] = "Her bölgenin kendi ücreti, minimum siparişi ve süresi vardır. Tüm bölgelerin dışındaki adres engellenir.",
        ["zonesEmpty"] = "Bölge yok — genel teslimat ücreti geçerli.",
        ["zoneUnnamed"] = "Bölge {n}",
        ["zoneLegacy"] = "Teslimat alanı",
        ["zoneFee"] = "Ücret",
        ["zoneMin"] = "Min. sipariş",
        ["zoneEta"] = "Süre",
        ["zoneOff"] = "Kapalı",
        ["zoneIncomplete"] = "Bölge haritada tamamlanmamış",
        ["zonesOpenWeb"] = "Bölgeleri web panelinde düzenle",
        ["mapHint"] = "Bölge sınırları (şema). Nokta — işletme.",
        ["tariffTitle"] = "Genel teslimat ücreti",
        ["tariffFee"] = "Ücret",
        ["tariffFree"] = "Ücretsiz",
        ["tariffMin"] = "Min. sipariş",
        ["tariffRadius"] = "Yarıçap",
        ["tariffPerKm"] = "Km başına",
        ["notSet"] = "—",
        ["km"] = "km",
        ["minutes"] = "dk",
        ["discardTitle"] = "Kaydedilmemiş değişiklikler",
        ["discardText"] = "Çıkmadan önce teslimat ayarları kaydedilsin mi?",
        ["discardSave"] = "Kaydet",
        ["discardDrop"] = "Kaydetme",
        ["cancel"] = "Vazgeç",
    };

    /// <summary>
    /// Static field initializers run in textual order, so the four tables above are already built
    /// when these instances are constructed. If these lines were moved above the tables, each
    /// instance would capture a null table and every property read would throw. EnLabels wraps the
    /// same En dictionary that T uses as its fallback, so for this instance both lookups hit one
    /// table.
    /// </summary>
    internal static readonly DeliverySettingsText EnLabels = new(En);
    internal static readonly DeliverySettingsText Ru = new(RuTable);
    internal static readonly DeliverySettingsText Ka = new(KaTable);
    internal static readonly DeliverySettingsText Tr = new(TrTable);

    /// <summary>
    /// Stores the table reference as given; the instance reads from that dictionary on every
    /// property access.
    /// </summary>
    private DeliverySettingsText(IReadOnlyDictionary<string, string> t) => _t = t;
    private readonly IReadOnlyDictionary<string, string> _t;
    /// <summary>
    /// Exposes the raw per-language table without the English fallback. A key missing from a
    /// translation is simply absent here, whereas the properties would return the English text for
    /// it.
    /// </summary>
    internal IReadOnlyDictionary<string, string> Table => _t;
    /// <summary>
    /// Tries this instance's table first, then En. For example, Ru.Title finds "title" in RuTable
    /// and returns it; if RuTable lacked "title", En["title"] would supply "Delivery". A key found
    /// in neither table throws KeyNotFoundException, so any new property needs its key added at
    /// least to En.
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) ? v : En[key];

    /// <summary>
    /// Each property re-runs the lookup on every access rather than caching. Strings are returned
    /// exactly as stored, with any placeholders still unreplaced.
    /// </summary>
    public string Title => T("title");
    public string Open => T("open");
    public string OpenHint => T("openHint");
    public string Loading => T("loading");
    public string LoadError => T("loadError");
    public string Retry => T("retry");
    public string Save => T("save");
    public string Saving => T("saving");
    public string Saved => T("saved");
    public string NotSaved => T("notSaved");
    /// <summary>
    /// Returned with the literal "{name}" in it; pass it through Fill with a ("name", …) pair to
    /// get, in English, "Saves to: " followed by the value.
    /// </summary>
    public string SaveTarget => T("saveTarget");
    public string OffNote => T("offNote");
    public string AutoTitle => T("autoTitle");
    public string AutoToggle => T("autoToggle");
    public string AutoHint => T("autoHint");
    public string RetryTitle => T("retryTitle");
    public string RetryHint => T("retryHint");
    public string Retries => T("retries");
    public string RetrySec => T("retrySec");
    public string WaitMin => T("waitMin");
    public string WaitHint => T("waitHint");
    /// <summary>
    /// Contains "{n}"; for example, Fill(DefaultValue, ("n", 45)) on EnLabels gives "Default: 45".
    /// </summary>
    public string DefaultValue => T("defaultValue");
    /// <summary>
    /// Contains "{min}" and "{max}", which both need a pair in the same Fill call. If only one is
    /// supplied, the other brace token stays visible in the text.
    /// </summary>
    public string RangeError => T("rangeError");
    public string OfferTitle => T("offerTitle");
    public string OfferToggle => T("offerToggle");
    public string OfferHint => T("offerHint");
    public string OfferSec => T("offerSec");
    public string OfferSecHint => T("offerSecHint");
    /// <summary>
    /// This string describes a dependency on auto-dispatch, but nothing in this class enforces it;
    /// it is only text.
    /// </summary>
    public string NeedsAuto => T("needsAuto");
    public string PodTitle => T("podTitle");
    public string PodHint => T("podHint");
    public string PodPin => T("podPin");
    public string PodPinHint => T("podPinHint");
    public string PodPhoto => T("podPhoto");
    public string PodPhotoHint => T("podPhotoHint");
    public string PodOff => T("podOff");
    public string PodOptional => T("podOptional");
    public string PodRequired => T("podRequired");
    public string PodApplies => T("podApplies");
    public string ZonesTitle => T("zonesTitle");
    public string ZonesHint => T("zonesHint");
    public string ZonesEmpty => T("zonesEmpty");
    /// <summary>
    /// Contains "{n}"; Fill(ZoneUnnamed, ("n", 2)) on Ru gives "Зона 2".
    /// </summary>
    public string ZoneUnnamed => T("zoneUnnamed");
    public string ZoneLegacy => T("zoneLegacy");
    public string ZoneFee => T("zoneFee");
    public string ZoneMin => T("zoneMin");
    public string ZoneEta => T("zoneEta");
    public string ZoneOff => T("zoneOff");
    public string ZoneIncomplete => T("zoneIncomplete");
    public string ZonesOpenWeb => T("zonesOpenWeb");
    public string MapHint => T("mapHint");
    public string TariffTitle => T("tariffTitle");
    public string TariffFee => T("tariffFee");
    public string TariffFree => T("tariffFree");
    public string TariffMin => T("tariffMin");
    public string TariffRadius => T("tariffRadius");
    public string TariffPerKm => T("tariffPerKm");
    /// <summary>
    /// This string is a dash used as a display value, distinct from the "podOff" and "zoneOff"
    /// labels.
    /// </summary>
    public string NotSet => T("notSet");
    public string Km => T("km");
    public string Minutes => T("minutes");
    public string DiscardTitle => T("discardTitle");
    public string DiscardText => T("discardText");
    public string DiscardSave => T("discardSave");
    public string DiscardDrop => T("discardDrop");
    public string Cancel => T("cancel");

    /// <summary>
    /// Static helper that can be used on any template string, not only the ones from this class.
    /// Pairs are applied one after another to the running result, each replacing every occurrence
    /// of "{key}".
    /// </summary>
    public static string Fill(string template, params (string key, object? value)[] pairs)
    {
        // Works on a local copy of the reference; strings are immutable, so the caller's template
        // is never changed.
        var s = template;
        // Worked example: Fill("Enter a whole number from {min} to {max}", ("min", 30), ("max",
        // 900)) first gives "…from 30 to {max}" and then "…from 30 to 900". Because later pairs
        // run on earlier output, a value that itself contains "{max}" and is inserted by the "min"
        // pair would also be replaced. A key with no matching token in the template changes
        // nothing.
        foreach (var (k, v) in pairs)
            s = s.Replace("{" + k + "}", v?.ToString() ?? "", StringComparison.Ordinal);
        return s;
    }

    /// <summary>
    /// Chooses the instance by language prefix only, so region or script suffixes do not matter.
    /// </summary>
    public static DeliverySettingsText ForLocale(string code)
    {
        // A null code is treated as empty. ToLowerInvariant makes the match case-insensitive in a
        // culture-independent way, so "RU-ru" and "ru" both select Russian.
        var c = (code ?? "").ToLowerInvariant();
        // Prefix checks: "ru-RU" returns Ru, "ka-GE" or "KA" returns Ka, and "tr_TR" returns Tr.
        // Any code whose first two characters after lowercasing are one of these also matches,
        // since only the first two characters are compared. The three prefixes cannot overlap, so
        // the order of the checks does not change the result.
        if (c.StartsWith("ru", StringComparison.Ordinal)) return Ru;
        if (c.StartsWith("ka", StringComparison.Ordinal)) return Ka;
        if (c.StartsWith("tr", StringComparison.Ordinal)) return Tr;
        // Everything else, including "" from a null code, "en-US" and any unlisted language such
        // as "de", falls back to English.
        return EnLabels;
    }
}
