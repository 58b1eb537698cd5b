/*
 * Supplies the captions of a delivery-progress screen in English, Russian, Georgian and Turkish.
 * ForLocale maps a language code to one of four shared static instances. Each instance wraps one
 * key-to-text table, and every property reads its key through T, which falls back to the English
 * table when the key is absent. Texts with {name}-style placeholders come back unfilled, so
 * callers pass them through Fill with the matching pairs. The static tables must be initialised
 * before the four instances that wrap them, which the declaration order at the bottom ensures.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Business.Delivery;

/// <summary>
/// Локализованные подписи страницы прогресса доставки: ключи — фразы экрана (этапы,
/// местоположение, ETA, код вручения, фото). Сетки Ru/Ka/Tr; недостающий ключ берётся
/// из английской.
/// </summary>
public sealed class DeliveryProgressText
{
    /// <summary>
    /// The locale table this instance reads from. The constructor is private and is called only by
    /// the four static fields at the end, so there is exactly one instance per table and nothing is
    /// allocated per lookup.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;

    /// <summary>
    /// Stores the table reference as given, without copying it or checking that it is complete.
    /// </summary>
    private DeliveryProgressText(IReadOnlyDictionary<string, string> t) => _t = t;

    /// <summary>
    /// Looks the key up in the locale table first and indexes En only on a miss. A key absent from
    /// both tables throws KeyNotFoundException. For EnLabels both lookups hit the same table, so a
    /// miss there throws directly.
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) ? v : En[key];

    /// <summary>
    /// Exposes the same dictionary T reads, not a copy, so callers can enumerate the raw keys and
    /// templates of this locale.
    /// </summary>
    internal IReadOnlyDictionary<string, string> Table => _t;

    /// <summary>
    /// Every property resolves its key on each read rather than caching it. Templates with
    /// placeholders are returned exactly as stored.
    /// </summary>
    public string Title => T("title");                          // «Доставка»
    public string Courier => T("courier");                      // «Курьер: {name}»
    public string StepAssigned => T("stepAssigned");            // «Курьер назначен»
    public string StepPicked => T("stepPicked");                // «Забрал»
    public string StepOnway => T("stepOnway");                  // «В пути»
    public string StepDelivered => T("stepDelivered");          // «Вручил»
    /// <summary>
    /// The {age} placeholder must be filled by the caller through Fill. Otherwise the braces are
    /// shown literally.
    /// </summary>
    public string LastPoint => T("lastPoint");                  // «Последняя точка {age}»
    public string LastPointNow => T("lastPointNow");            // «Последняя точка только что»
    public string TrackNone => T("trackNone");                  // нет точки от курьера вообще
    public string TrackStale => T("trackStale");                // точка слишком давно
    public string TrackFailed => T("trackFailed");              // не удалось обновить местоположение
    public string TrackRefresh => T("trackRefresh");            // «Где курьер»
    public string Eta => T("eta");                              // «Будет примерно через {min} мин»
    public string EtaStraight => T("etaStraight");              // «… (оценка по прямой)»
    public string EtaSoon => T("etaSoon");                      // «Будет с минуты на минуту»
    public string MinAgo => T("minAgo");                        // «{n} мин назад»
    /// <summary>
    /// This template needs two pairs, h and m. For example, Fill(HourAgo, ("h", 1), ("m", 5)) in
    /// English gives "1 h 5 min ago". Leaving out either pair leaves its braces in the text.
    /// </summary>
    public string HourAgo => T("hourAgo");                      // «{h} ч {m} мин назад»
    public string PodTitle => T("podTitle");                    // «Вручение»
    public string PinVerified => T("pinVerified");              // «Код подтверждён»
    public string PinWrong => T("pinWrong");                    // «Введён неверный код»
    public string PinMissing => T("pinMissing");                // «Закрыто без кода»
    /// <summary>
    /// Carries the same wording as PinMissing in all four tables. Changing the text of one
    /// therefore means editing that key in each table separately.
    /// </summary>
    public string PinSkipped => T("pinSkipped");                // «Закрыто без кода»
    public string PinNotIssued => T("pinNotIssued");            // «Код не выдавался»
    public string PinSystem => T("pinSystem");                  // «Закрыто интеграцией»
    public string PinAwaiting => T("pinAwaiting");              // у гостя есть код — курьер спросит у двери
    public string Reason => T("reason");                        // «Причина: {r}»
    public string ByOwner => T("byOwner");                      // «закрыл владелец»
    public string ByDispatcher => T("byDispatcher");            // «закрыл диспетчер»
    public string ClosedByDispatcherReason => T("closedByDispatcherReason"); // «закрыто диспетчером»
    /// <summary>
    /// Example: Fill(Failures, ("n", 2), ("max", 3)) on the English table yields "Wrong codes: 2 of
    /// 3". The Turkish table yields "Yanlış kod: 2 / 3".
    /// </summary>
    public string Failures => T("failures");                    // «Неверных кодов: {n} из {max}»
    public string Blocked => T("blocked");                      // «Ввод кода заблокирован…»
    public string PhotoUploaded => T("photoUploaded");          // «Фото»
    public string PhotoPending => T("photoPending");            // «Фото в пути»
    public string PhotoFailed => T("photoFailed");              // «Фото не загружено»
    public string PhotoNone => T("photoNone");                  // «Без фото»
    public string ShowPhoto => T("showPhoto");                  // «Показать фото»
    public string HidePhoto => T("hidePhoto");                  // «Скрыть фото»
    public string PhotoLoading => T("photoLoading");            // «Загружаем фото…»
    public string PhotoMissing => T("photoMissing");            // «Фото ещё не дошло»
    public string PhotoForbidden => T("photoForbidden");        // «Фото видят сотрудники с разделом…»
    public string PhotoError => T("photoError");                // «Фото не загрузилось»

    /// <summary>Подстановка значений вместо <c>{key}</c>-плейсхолдеров шаблона.</summary>
    public static string Fill(string template, params (string key, object value)[] pairs)
    {
        // Works on a local copy of the reference. Strings are immutable, so the caller's template
        // stays unchanged.
        var s = template;
        // Pairs are applied in order to the text as it grows. A value that itself contains a later
        // pair's placeholder gets replaced as well. If the same key appears twice, the first pair
        // wins, because its placeholder is already gone when the second runs.
        foreach (var (key, value) in pairs)
            s = s.Replace("{" + key + "}", value?.ToString() ?? "", StringComparison.Ordinal);
        // With no pairs, the template is returned as passed.
        return s;
    }

    /// <summary>
    /// Сетка по коду языка покупателя (префиксы <c>ru</c>/<c>ka</c>/<c>tr</c>, остальное — английская).
    /// </summary>
    public static DeliveryProgressText ForLocale(string code)
    {
        // Null becomes an empty string so the prefix checks cannot throw. Lowercasing with the
        // invariant culture lets "RU", "ru-RU" and "Ru" all match the same way on any server
        // culture.
        var c = (code ?? "").ToLowerInvariant();
        // Only the first letters are compared, in the order ru, ka, tr. "ru-RU" selects Ru and
        // "tr-TR" selects Tr, while "en-US", "de" or an empty code fall through to EnLabels.
        return c.StartsWith("ru", StringComparison.Ordinal) ? Ru
            : c.StartsWith("ka", StringComparison.Ordinal) ? Ka
            : c.StartsWith("tr", StringComparison.Ordinal) ? Tr
            : EnLabels;
    }

    /// <summary>
    /// Serves both as the table behind EnLabels and as the fallback T indexes for every locale. A
    /// key missing here and in a locale table makes T throw. Ordinal keys are case-sensitive, so
    /// "Title" would not find "title".
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "Delivery", ["courier"] = "Courier: {name}",
        ["stepAssigned"] = "Courier assigned", ["stepPicked"] = "Picked up", ["stepOnway"] = "On the way", ["stepDelivered"] = "Delivered",
        ["lastPoint"] = "Last location {age}", ["lastPointNow"] = "Last location just now",
        ["trackNone"] = "No location from the courier yet",
        ["trackStale"] = "The location is old — the courier's phone may be offline",
        ["trackFailed"] = "Couldn't refresh the location — showing the last known one",
        ["trackRefresh"] = "Where is the courier",
        ["eta"] = "Arrives in about {min} min", ["etaStraight"] = "About {min} min (straight-line estimate)",
        ["etaSoon"] = "Arriving any minute",
        ["minAgo"] = "{n} min ago", ["hourAgo"] = "{h} h {m} min ago",
        ["podTitle"] = "Handover",
        ["pinVerified"] = "Code confirmed", ["pinWrong"] = "Wrong code entered",
        ["pinMissing"] = "Closed without the code", ["pinSkipped"] = "Closed without the code", ["pinNotIssued"] = "Code not issued",
        ["pinSystem"] = "Closed by integration",
        ["pinAwaiting"] = "The guest has a code — the courier asks for it at the door",
        ["reason"] = "Reason: {r}", ["byOwner"] = "closed by the owner", ["byDispatcher"] = "closed by a dispatcher",
        ["closedByDispatcherReason"] = "closed by dispatcher",
        ["failures"] = "Wrong codes: {n} of {max}",
        ["blocked"] = "Code entry blocked — waiting for the dispatcher",
        ["photoUploaded"] = "Photo", ["photoPending"] = "Photo on its way", ["photoFailed"] = "Photo not uploaded",
        ["photoNone"] = "No photo", ["showPhoto"] = "Show photo", ["hidePhoto"] = "Hide photo",
        ["photoLoading"] = "Loading the photo…", ["photoMissing"] = "The photo hasn't arrived yet",
        ["photoForbidden"] = "The photo is visible to staff with the Orders section for this location",
        ["photoError"] = "Couldn't load the photo"
    };

    /// <summary>
    /// Keys must match the English spelling exactly. Any key missing or misspelled here silently
    /// shows the English text through T instead of throwing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RuTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "Доставка", ["courier"] = "Курьер: {name}",
        ["stepAssigned"] = "Курьер назначен", ["stepPicked"] = "Забрал", ["stepOnway"] = "В пути", ["stepDelivered"] = "Вручил",
        ["lastPoint"] = "Последняя точка {age}", ["lastPointNow"] = "Последняя точка только что",
        ["trackNone"] = "Курьер ещё не прислал местоположение",
        ["trackStale"] = "Точка давно не обновлялась — телефон курьера, возможно, без сети",
        ["trackFailed"] = "Не удалось обновить местоположение — показано последнее известное",
        ["trackRefresh"] = "Где курьер",
        ["eta"] = "Будет примерно через {min} мин", ["etaStraight"] = "Примерно {min} мин (оценка по прямой)",
        ["etaSoon"] = "Будет с минуты на минуту",
        ["minAgo"] = "{n} мин назад", ["hourAgo"] = "{h} ч {m} мин назад",
        ["podTitle"] = "Вручение",
        ["pinVerified"] = "Код подтверждён", ["pinWrong"] = "Введён неверный код",
        ["pinMissing"] = "Закрыто без кода", ["pinSkipped"] = "Закрыто без кода", ["pinNotIssued"] = "Код не выдавался",
        ["pinSystem"] = "Закрыто интеграцией",
        ["pinAwaiting"] = "У гостя есть код — курьер спросит его у двери",
        ["reason"] = "Причина: {r}", ["byOwner"] = "закрыл владелец", ["byDispatcher"] = "закрыл диспетчер",
        ["closedByDispatcherReason"] = "закрыто диспетчером",
        ["failures"] = "Неверных кодов: {n} из {max}",
        ["blocked"] = "Ввод кода заблокирован — ждёт решения диспетчера",
        ["photoUploaded"] = "Фото", ["photoPending"] = "Фото в пути", ["photoFailed"] = "Фото не загружено",
        ["photoNone"] = "Без фото", ["showPhoto"] = "Показать фото", ["hidePhoto"] = "Скрыть фото",
        ["photoLoading"] = "Загружаем фото…", ["photoMissing"] = "Фото ещё не дошло",
        ["photoForbidden"] = "Фото видят сотрудники с разделом «Заказы» на этой точке",
        ["photoError"] = "Фото не загрузилось"
    };

    /// <summary>
    /// Same key set as the English table. The byDispatcher and closedByDispatcherReason entries
    /// share the same wording here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KaTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "მიწოდება", ["courier"] = "კურიერი: {name}",
        ["stepAssigned"] = "კურიერი დაინიშნა", ["stepPicked"] = "აიღო", ["stepOnway"] = "გზაშია", ["stepDelivered"] = "ჩააბარა",
        ["lastPoint"] = "ბოლო მდებარეობა {age}", ["lastPointNow"] = "ბოლო მდებარეობა ახლახან",
        ["trackNone"] = "კურიერს მდებარეობა ჯერ არ გამოუგზავნია",
        ["trackStale"] = "მდებარეობა დიდი ხანია არ განახლებულა — კურიერის ტელეფონი შესაძლოა ქსელის გარეშეა",
        ["trackFailed"] = "მდებარეობა ვერ განახლდა — ნაჩვენებია ბოლო ცნობილი",
        ["trackRefresh"] = "სად არის კურიერი",
        ["eta"] = "მოვა დაახლოებით {min} წუთში", ["etaStraight"] = "დაახლოებით {min} წთ (შეფასება პირდაპირი ხაზით)",
        ["etaSoon"] = "მოვა ნებისმიერ წუთს",
        ["minAgo"] = "{n} წთ-ის წინ", ["hourAgo"] = "{h} სთ {m} წთ-ის წინ",
        ["podTitle"] = "ჩაბარება",
        ["pinVerified"] = "კოდი დადასტურდა", ["pinWrong"] = "შეყვანილია არასწორი კოდი",
        ["pinMissing"] = "დაიხურა კოდის გარეშე", ["pinSkipped"] = "დაიხურა კოდის გარეშე", ["pinNotIssued"] = "კოდი არ გაცემულა",
        ["pinSystem"] = "დახურა ინტეგრაციამ",
        ["pinAwaiting"] = "სტუმარს აქვს კოდი — კურიერი კართან მოითხოვს",
        ["reason"] = "მიზეზი: {r}", ["byOwner"] = "დახურა მფლობელმა", ["byDispatcher"] = "დახურა დისპეტჩერმა",
        ["closedByDispatcherReason"] = "დახურა დისპეტჩერმა",
        ["failures"] = "არასწორი კოდები: {n} / {max}",
        ["blocked"] = "კოდის შეყვანა დაბლოკილია — ელოდება დისპეტჩერს",
        ["photoUploaded"] = "ფოტო", ["photoPending"] = "ფოტო გზაშია", ["photoFailed"] = "ფოტო არ აიტვირთა",
        ["photoNone"] = "ფოტოს გარეშე", ["showPhoto"] = "ფოტოს ჩვენება", ["hidePhoto"] = "ფოტოს დამალვა",
        ["photoLoading"] = "ფოტო იტვირთება…", ["photoMissing"] = "ფოტო ჯერ არ მოსულა",
        ["photoForbidden"] = "ფოტოს ხედავენ ამ წერტილის „შეკვეთების“ განყოფილების მქონე თანამშრომლები",
        ["photoError"] = "ფოტო ვერ ჩაიტვირთა"
    };

    /// <summary>
    /// Same key set again. As in the Georgian table, the two dispatcher-related keys share the same
    /// wording.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TrTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "Teslimat", ["courier"] = "Kurye: {name}",
        ["stepAssigned"] = "Kurye atandı", ["stepPicked"] = "Teslim aldı", ["stepOnway"] = "Yolda", ["stepDelivered"] = "Teslim etti",
        ["lastPoint"] = "Son konum {age}", ["lastPointNow"] = "Son konum az önce",
        ["trackNone"] = "Kurye henüz konum göndermedi",
        ["trackStale"] = "Konum eski — kuryenin telefonu çevrimdışı olabilir",
        ["trackFailed"] = "Konum yenilenemedi — bilinen son konum gösteriliyor",
        ["trackRefresh"] = "Kurye nerede",
        ["eta"] = "Yaklaşık {min} dk içinde gelir", ["etaStraight"] = "Yaklaşık {min} dk (kuş uçuşu tahmin)",
        ["etaSoon"] = "Her an gelebilir",
        ["minAgo"] = "{n} dk önce", ["hourAgo"] = "{h} sa {m} dk önce",
        ["podTitle"] = "Teslim",
        ["pinVerified"] = "Kod doğrulandı", ["pinWrong"] = "Yanlış kod girildi",
        ["pinMissing"] = "Kodsuz kapatıldı", ["pinSkipped"] = "Kodsuz kapatıldı", ["pinNotIssued"] = "Kod verilmedi",
        ["pinSystem"] = "Entegrasyon kapattı",
        ["pinAwaiting"] = "Misafirin bir kodu var — kurye kapıda soracak",
        ["reason"] = "Neden: {r}", ["byOwner"] = "işletme sahibi kapattı", ["byDispatcher"] = "dağıtım sorumlusu kapattı",
        ["closedByDispatcherReason"] = "dağıtım sorumlusu kapattı",
        ["failures"] = "Yanlış kod: {n} / {max}",
        ["blocked"] = "Kod girişi engellendi — dağıtım sorumlusu bekleniyor",
        ["photoUploaded"] = "Fotoğraf", ["photoPending"] = "Fotoğraf yolda", ["photoFailed"] = "Fotoğraf yüklenmedi",
        ["photoNone"] = "Fotoğraf yok", ["showPhoto"] = "Fotoğrafı göster", ["hidePhoto"] = "Fotoğrafı gizle",
        ["photoLoading"] = "Fotoğraf yükleniyor…", ["photoMissing"] = "Fotoğraf henüz ulaşmadı",
        ["photoForbidden"] = "Fotoğrafı bu şubede Siparişler bölümüne erişimi olan çalışanlar görür",
        ["photoError"] = "Fotoğraf yüklenemedi"
    };

    /// <summary>
    /// Static readonly initialisers run in textual order, so these instances must stay below the
    /// tables they wrap. Moved above them, the constructor would receive null, and every property
    /// read on that instance would throw NullReferenceException inside T.
    /// </summary>
    internal static readonly DeliveryProgressText EnLabels = new(En);
    /// <summary>
    /// These instances are the only values ForLocale returns, so every caller with the same
    /// language shares them.
    /// </summary>
    internal static readonly DeliveryProgressText Ru = new(RuTable);
    internal static readonly DeliveryProgressText Ka = new(KaTable);
    internal static readonly DeliveryProgressText Tr = new(TrTable);
}
