/*
 * Keeps one string table per supported locale and wraps each in a CouriersText instance built once
 * during static initialization. ForLocale picks one of the four shared instances from a locale
 * code's prefix, and each property fetches its key from that instance's table on every read,
 * falling back to the English table. Callers take the returned template and pass it through Fill
 * with the placeholder names noted beside the properties. The tables and instances are static and
 * no shown code writes to them after initialization, so all screens using the same locale share
 * one object.
 */
namespace Garvora.Business.Delivery;

/// The couriers screen's own strings — EN / RU / KA / TR, one view each.
/// Locale falls back to English; missing keys come from the English table
/// rather than showing raw ids in an admin's face. Placeholders are wrapped in
/// braces and a caller substitutes with <see cref="Fill"/>.
public sealed class CouriersText
{
    /// <summary>
    /// The selected locale's table, set once by the constructor; lookups in it are case-sensitive
    /// because every table is built with the ordinal comparer.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;
    /// <summary>
    /// Private, so the four static instances near the end of the class are the only ones the shown
    /// code creates.
    /// </summary>
    private CouriersText(IReadOnlyDictionary<string, string> t) => _t = t;
    /// <summary>
    /// A miss in the locale table falls through to the English indexer, which throws
    /// KeyNotFoundException when the key is absent there too; so every key a property asks for must
    /// exist in En, while a translated table may lack some. For example, a Russian table without
    /// "sos" would yield English "SOS".
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) ? v : En[key];

    /// <summary>
    /// Returns the locale's own table without the English fill-in, so a key missing from a
    /// translation is also missing here.
    /// </summary>
    internal IReadOnlyDictionary<string, string> Table => _t;

    /// <summary>
    /// Each property does a fresh lookup per access rather than caching, so one dictionary read per
    /// use; the key strings must match the table keys exactly, including case.
    /// </summary>
    public string Title => T("title");
    public string Open => T("open");
    public string Close => T("close");
    public string Refresh => T("refresh");
    public string Loading => T("loading");
    /// <summary>
    /// Example: Fill(Summary, ("on", 3), ("n", 5), ("free", 2)) on English gives "On duty 3 of 5 ·
    /// free 2".
    /// </summary>
    public string Summary => T("summary");       // {on}, {n}, {free}
    public string Empty => T("empty");
    public string EmptyHint => T("emptyHint");
    public string StateLive => T("stateLive");
    public string StateOnShift => T("stateOnShift");
    public string StateOnBreak => T("stateOnBreak");
    /// <summary>
    /// StateSeen and StateOffline carry identical wording in each of the four tables, so a label
    /// alone cannot tell these two states apart.
    /// </summary>
    public string StateSeen => T("stateSeen");
    public string StateOffline => T("stateOffline");
    public string Free => T("free");
    public string Busy => T("busy");
    public string Sos => T("sos");
    public string AgeNow => T("ageNow");
    public string AgeMin => T("ageMin");         // {n}
    public string AgeHour => T("ageHour");       // {n}
    public string AgeDays => T("ageDays");       // {n}
    public string NoPosition => T("noPosition");
    public string NoPositionMap => T("noPositionMap");   // {n}
    public string InTransit => T("inTransit");
    public string WaitingPickup => T("waitingPickup");
    public string NoOrders => T("noOrders");
    public string LoadOtherPoints => T("loadOtherPoints"); // {n}
    public string Assign => T("assign");
    public string AssignTitle => T("assignTitle");         // {name}
    public string AssignEmpty => T("assignEmpty");
    public string AssignSent => T("assignSent");           // {order}, {name}
    public string Cancel => T("cancel");
    public string OpenOrder => T("openOrder");
    public string Venue => T("venue");
    public string MapTitle => T("mapTitle");
    public string ListTitle => T("listTitle");
    public string NoVenue => T("noVenue");
    public string StaleSnapshot => T("staleSnapshot"); // {age}
    public string FailOffline => T("failOffline");
    public string FailSession => T("failSession");
    public string FailForbidden => T("failForbidden");
    public string FailUnavailable => T("failUnavailable");
    public string FailServer => T("failServer");
    public string FailRejected => T("failRejected");
    public string Location => T("location");

    /// Substitutes `{name}` placeholders with the supplied values.
    public static string Fill(string template, params (string Key, object? Value)[] pairs)
    {
        // Pairs are applied one after another to the running text, so a value that itself contains
        // a later key's placeholder, such as "{n}", would be replaced by that later pair.
        var text = template;
        foreach (var (key, value) in pairs)
            text = text.Replace("{" + key + "}", value?.ToString() ?? "", StringComparison.Ordinal);
        return text;
    }

    /// Returns the localized strings for <paramref name="code"/>; English when
    /// the code is missing or unrecognized.
    public static CouriersText ForLocale(string? code)
    {
        // Null becomes an empty string, and lowercasing with the invariant culture lets "RU-ru" or
        // "TR" match; the checks look only at the first two characters, so "ru", "ru-RU" and
        // "ru_KZ" all pick Russian.
        var lc = (code ?? "").ToLowerInvariant();
        if (lc.StartsWith("ru", StringComparison.Ordinal)) return Ru;
        if (lc.StartsWith("ka", StringComparison.Ordinal)) return Ka;
        if (lc.StartsWith("tr", StringComparison.Ordinal)) return Tr;
        // Anything that did not match, including "en", an empty string or an unknown code such as
        // "de", gets English.
        return EnLabels;
    }

    /// <summary>
    /// Besides being the English locale, this is the fallback source that T reads on every miss, so
    /// adding a property means adding its key here first or that property throws for every locale
    /// lacking it.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> En =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = "Couriers",
            ["open"] = "Couriers",
            ["close"] = "Close",
            ["refresh"] = "Refresh",
            ["loading"] = "Loading couriers…",
            ["summary"] = "On duty {on} of {n} · free {free}",
            ["empty"] = "No couriers at this location",
            ["emptyHint"] = "Add a staff member with the Courier position in Staff — they will appear here once they go on duty.",
            ["stateLive"] = "On duty",
            ["stateOnShift"] = "On shift, no location",
            ["stateOnBreak"] = "On break",
            ["stateSeen"] = "Off duty",
            ["stateOffline"] = "Off duty",
            ["free"] = "free",
            ["busy"] = "busy",
            ["sos"] = "SOS",
            ["ageNow"] = "just now",
            ["ageMin"] = "{n} min ago",
            ["ageHour"] = "{n} h ago",
            ["ageDays"] = "{n} d ago",
            ["noPosition"] = "no location — the courier app is not sending it",
            ["noPositionMap"] = "Not on the map without location: {n}",
            ["inTransit"] = "On the way",
            ["waitingPickup"] = "Waiting for pick-up",
            ["noOrders"] = "No current orders",
            ["loadOtherPoints"] = "Orders at all locations: {n}",
            ["assign"] = "Assign order",
            ["assignTitle"] = "Assign to {name}",
            ["assignEmpty"] = "No ready delivery orders without a courier",
            ["assignSent"] = "Order {order} → {name}",
            ["cancel"] = "Cancel",
            ["openOrder"] = "Open",
            ["venue"] = "Venue",
            ["mapTitle"] = "Map",
            ["listTitle"] = "List",
            ["noVenue"] = "The venue has no coordinates — set the address in Locations",
            ["staleSnapshot"] = "Updated {age}",
            ["failOffline"] = "No connection — showing the last list",
            ["failSession"] = "Session expired — sign in again",
            ["failForbidden"] = "You don't have access to couriers of this location",
            ["failUnavailable"] = "Couriers are not available on the server yet",
            ["failServer"] = "The server did not respond — try again",
            ["failRejected"] = "The request was rejected",
            ["location"] = "Location",
        };

    /// <summary>
    /// Placeholder names must stay identical to the English ones because callers pass the same keys
    /// to Fill whatever the locale; only the surrounding words and their order may change.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RuTable =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = "Курьеры",
            ["open"] = "Курьеры",
            ["close"] = "Закрыть",
            ["refresh"] = "Обновить",
            ["loading"] = "Загружаем курьеров…",
            ["summary"] = "На линии {on} из {n} · свободно {free}",
            ["empty"] = "У точки нет курьеров",
            ["emptyHint"] = "Добавьте сотрудника с должностью «Курьер» в «Сотрудниках» — он появится здесь, когда выйдет на линию.",
            ["stateLive"] = "На линии",
            ["stateOnShift"] = "На смене, без геопозиции",
            ["stateOnBreak"] = "Перерыв",
            ["stateSeen"] = "Не на линии",
            ["stateOffline"] = "Не на линии",
            ["free"] = "свободен",
            ["busy"] = "занят",
            ["sos"] = "SOS",
            ["ageNow"] = "только что",
            ["ageMin"] = "{n} мин назад",
            ["ageHour"] = "{n} ч назад",
            ["ageDays"] = "{n} дн назад",
            ["noPosition"] = "нет геопозиции — приложение курьера её не передаёт",
            ["noPositionMap"] = "Без геопозиции и не на карте: {n}",
            ["inTransit"] = "В пути",
            ["waitingPickup"] = "Ждут выдачи",
            ["noOrders"] = "Текущих заказов нет",
            ["loadOtherPoints"] = "Заказов по всем точкам: {n}",
            ["assign"] = "Назначить заказ",
            ["assignTitle"] = "Назначить: {name}",
            ["assignEmpty"] = "Нет готовых заказов доставки без курьера",
            ["assignSent"] = "Заказ {order} → {name}",
            ["cancel"] = "Отмена",
            ["openOrder"] = "Открыть",
            ["venue"] = "Заведение",
            ["mapTitle"] = "Карта",
            ["listTitle"] = "Список",
            ["noVenue"] = "У точки нет координат — укажите адрес в «Локациях»",
            ["staleSnapshot"] = "Обновлено {age}",
            ["failOffline"] = "Нет сети — показан прошлый список",
            ["failSession"] = "Сессия истекла — войдите снова",
            ["failForbidden"] = "Нет доступа к курьерам этой точки",
            ["failUnavailable"] = "Курьеры пока недоступны на сервере",
            ["failServer"] = "Сервер не ответил — попробуйте ещё раз",
            ["failRejected"] = "Запрос отклонён",
            ["location"] = "Точка",
        };

    /// <summary>
    /// The summary here lays out "{on} / {n}" differently from English, which works because Fill
    /// replaces by name rather than by position.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KaTable =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = "კურიერები",
            ["open"] = "კურიერები",
            ["close"] = "დახურვა",
            ["refresh"] = "განახლება",
            ["loading"] = "კურიერები იტვირთება…",
            ["summary"] = "ხაზზე {on} / {n} · თავისუფალი {free}",
            ["empty"] = "ამ ლოკაციას კურიერები არ ჰყავს",
            ["emptyHint"] = "„თანამშრომლებში“ დაამატეთ თანამშრომელი თანამდებობით „კურიერი“ — ის აქ გამოჩნდება, როცა ხაზზე გავა.",
            ["stateLive"] = "ხაზზეა",
            ["stateOnShift"] = "ცვლაშია, მდებარეობის გარეშე",
            ["stateOnBreak"] = "შესვენება",
            ["stateSeen"] = "ხაზზე არ არის",
            ["stateOffline"] = "ხაზზე არ არის",
            ["free"] = "თავისუფალია",
            ["busy"] = "დაკავებულია",
            ["sos"] = "SOS",
            ["ageNow"] = "ახლახან",
            ["ageMin"] = "{n} წთ-ის წინ",
            ["ageHour"] = "{n} სთ-ის წინ",
            ["ageDays"] = "{n} დღის წინ",
            ["noPosition"] = "მდებარეობა არ არის — კურიერის აპი მას არ აგზავნის",
            ["noPositionMap"] = "რუკაზე არ ჩანს მდებარეობის გარეშე: {n}",
            ["inTransit"] = "გზაშია",
            ["waitingPickup"] = "ელოდება გატანას",
            ["noOrders"] = "მიმდინარე შეკვეთები არ არის",
            ["loadOtherPoints"] = "შეკვეთები ყველა ლოკაციაზე: {n}",
            ["assign"] = "შეკვეთის მინიჭება",
            ["assignTitle"] = "მინიჭება: {name}",
            ["assignEmpty"] = "კურიერის გარეშე მზა მიტანის შეკვეთები არ არის",
            ["assignSent"] = "შეკვეთა {order} → {name}",
            ["cancel"] = "გაუქმება",
            ["openOrder"] = "გახსნა",
            ["venue"] = "დაწესებულება",
            ["mapTitle"] = "რუკა",
            ["listTitle"] = "სია",
            ["noVenue"] = "ლოკაციას კოორდინატები არ აქვს — მიუთითეთ მისამართი „ლოკაციებში“",
            ["staleSnapshot"] = "განახლდა {age}",
            ["failOffline"] = "კავშირი არ არის — ნაჩვენებია ბოლო სია",
            ["failSession"] = "სესია ამოიწურა — შედით ხელახლა",
            ["failForbidden"] = "ამ ლოკაციის კურიერებზე წვდომა არ გაქვთ",
            ["failUnavailable"] = "კურიერები სერვერზე ჯერ ხელმისაწვდომი არ არის",
            ["failServer"] = "სერვერმა არ უპასუხა — სცადეთ ხელახლა",
            ["failRejected"] = "მოთხოვნა უარყოფილია",
            ["location"] = "ლოკაცია",
        };

    /// <summary>
    /// A translator may add punctuation around a placeholder, as staleSnapshot does with its colon,
    /// as long as the braced name itself is unchanged.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TrTable =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = "Kuryeler",
            ["open"] = "Kuryeler",
            ["close"] = "Kapat",
            ["refresh"] = "Yenile",
            ["loading"] = "Kuryeler yükleniyor…",
            ["summary"] = "Görevde {on} / {n} · müsait {free}",
            ["empty"] = "Bu şubede kurye yok",
            ["emptyHint"] = "Personel bölümünde Kurye pozisyonunda bir çalışan ekleyin — göreve başladığında burada görünür.",
            ["stateLive"] = "Görevde",
            ["stateOnShift"] = "Vardiyada, konum yok",
            ["stateOnBreak"] = "Molada",
            ["stateSeen"] = "Görevde değil",
            ["stateOffline"] = "Görevde değil",
            ["free"] = "müsait",
            ["busy"] = "meşgul",
            ["sos"] = "SOS",
            ["ageNow"] = "az önce",
            ["ageMin"] = "{n} dk önce",
            ["ageHour"] = "{n} sa önce",
            ["ageDays"] = "{n} gün önce",
            ["noPosition"] = "konum yok — kurye uygulaması göndermiyor",
            ["noPositionMap"] = "Konumu olmadığı için haritada değil: {n}",
            ["inTransit"] = "Yolda",
            ["waitingPickup"] = "Teslim alınmayı bekliyor",
            ["noOrders"] = "Güncel sipariş yok",
            ["loadOtherPoints"] = "Tüm şubelerdeki siparişler: {n}",
            ["assign"] = "Sipariş ata",
            ["assignTitle"] = "Ata: {name}",
            ["assignEmpty"] = "Kuryesi olmayan hazır teslimat siparişi yok",
            ["assignSent"] = "Sipariş {order} → {name}",
            ["cancel"] = "İptal",
            ["openOrder"] = "Aç",
            ["venue"] = "İşletme",
            ["mapTitle"] = "Harita",
            ["listTitle"] = "Liste",
            ["noVenue"] = "Şubenin koordinatı yok — adresi Şubeler bölümünde girin",
            ["staleSnapshot"] = "Güncellendi: {age}",
            ["failOffline"] = "Bağlantı yok — son liste gösteriliyor",
            ["failSession"] = "Oturum süresi doldu — yeniden giriş yapın",
            ["failForbidden"] = "Bu şubenin kuryelerine erişiminiz yok",
            ["failUnavailable"] = "Kuryeler sunucuda henüz kullanılamıyor",
            ["failServer"] = "Sunucu yanıt vermedi — tekrar deneyin",
            ["failRejected"] = "İstek reddedildi",
            ["location"] = "Şube",
        };

    /// <summary>
    /// Static field initializers run in source order, so the four tables above are already assigned
    /// when these constructors run; moving these lines above the tables would hand null to the
    /// constructor and make every property throw a NullReferenceException.
    /// </summary>
    internal static readonly CouriersText EnLabels = new(En);
    internal static readonly CouriersText Ru = new(RuTable);
    internal static readonly CouriersText Ka = new(KaTable);
    internal static readonly CouriersText Tr = new(TrTable);
}
