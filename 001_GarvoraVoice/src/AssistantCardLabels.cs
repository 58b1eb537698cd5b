/*
 * Holds one fixed set of card labels per supported locale family and picks one from a locale
 * string. ForLocale reduces a tag such as "uk-UA" to its family and returns one of five shared
 * static instances. Any family it does not recognise gets En. Callers then read the plain string
 * properties directly. They pass server-supplied machine codes to StateLabel or VerdictLabel,
 * which look them up in that instance's States or Verdicts dictionaries. Nothing is mutated after
 * the static initialisers run, so one instance serves every card rendered for that locale.
 */
namespace Garvora.Voice;

using System;
using System.Collections.Generic;


/// <summary>
/// UI labels for assistant cards rendered from server metadata payloads.
///
/// Why: localizable user-facing text must NOT come from server chat_text.
/// Cards bind to the action lifecycle state / preview status (a machine code)
/// and render the label from THIS catalog for the operator's locale.
/// Unknown keys fall back to the raw code by design.
/// </summary>
public sealed record AssistantCardLabels
{
    /// <summary>
    /// Every label is `required`, so each catalog below must set all twenty strings and both
    /// dictionaries or it will not compile. A new label added here forces a translation into all
    /// five instances at build time rather than showing up blank at run time.
    /// </summary>
    public required string PreviewTitle { get; init; }
    public required string PlanTitle { get; init; }
    public required string PlanConfirm { get; init; }
    public required string PlanCancel { get; init; }
    public required string RejectedHeading { get; init; }
    public required string WritesDisabled { get; init; }
    public required string Expired { get; init; }
    public required string OperationCode { get; init; }
    public required string Yes { get; init; }
    public required string No { get; init; }
    public required string NotSet { get; init; }
    public required string ConsultOfferDefault { get; init; }
    public required string ConsultOfferFollowup { get; init; }
    public required string UnsupportedTitle { get; init; }
    public required string UnsupportedBody { get; init; }
    public required string OpenInWebAdmin { get; init; }
    public required string AskQuantity { get; init; }
    public required string ChooseItem { get; init; }
    public required string ChooseCategory { get; init; }
    public required string ChooseLocation { get; init; }
    /// <summary>
    /// Keyed by the action lifecycle state code. Each catalog builds it with
    /// StringComparer.Ordinal, so lookups are exact and case-sensitive: "Applied" or "applied "
    /// does not match "applied". Keys here are not checked by `required`; a code missing from one
    /// locale's dictionary compiles fine and renders as the raw code only in that locale.
    /// </summary>
    public required IReadOnlyDictionary<string, string> States { get; init; }
    /// <summary>
    /// Keyed by the verdict code, with the same ordinal, case-sensitive matching as States. All
    /// five catalogs currently define the same nine keys.
    /// </summary>
    public required IReadOnlyDictionary<string, string> Verdicts { get; init; }

    /// <summary>
    /// Returns the localized text when the code is present. Otherwise it returns the code
    /// unchanged, and null becomes the empty string, so the result is never null. For example, with
    /// En, "conflict" gives "Data changed — request a new preview", "archived" gives "archived",
    /// and null gives "". The null check comes first because Dictionary.TryGetValue throws on a
    /// null key.
    /// </summary>
    public string StateLabel(string? state) =>
        (state != null && States.TryGetValue(state, out var l)) ? l : (state ?? "");

    /// <summary>
    /// Same lookup and fallback as StateLabel, but against Verdicts. For example, with Ru,
    /// "other_plan" gives "На другом тарифе", while "OTHER_PLAN" matches nothing under ordinal
    /// comparison and comes back as "OTHER_PLAN".
    /// </summary>
    public string VerdictLabel(string? verdict) =>
        (verdict != null && Verdicts.TryGetValue(verdict, out var l)) ? l : (verdict ?? "");

    /// <summary>Locale family (en/ru/ka/tr/uk; uk-UA -> uk), falls back
    /// to English.</summary>
    public static AssistantCardLabels ForLocale(string? locale)
    {
        // Null is treated as "en". The tag is split on both '-' and '_', only the first segment is
        // kept, and that segment is lower-cased with invariant rules so culture settings cannot
        // alter it. Traces: "uk-UA" gives "uk", "RU_ru" gives "ru", "pt-BR" gives "pt", and ""
        // gives "" because Split returns one empty segment. Index 0 always exists, so no tag can
        // make this line throw.
        string fam = ((locale ?? "en").Split(new[] { '-', '_' })[0]).ToLowerInvariant();
        // Only exact family strings match. Anything else, including "", "pt", or a three-letter
        // code such as "ukr", falls to the discard arm and gets En. The returned value is the
        // shared static instance, not a new object.
        return fam switch
        {
            "ru" => Ru,
            "ka" => Ka,
            "tr" => Tr,
            "uk" => Uk,
            _ => En,
        };
    }

    /// <summary>
    /// Doubles as the fallback catalog for every unrecognised locale, so it is the one set of
    /// labels that must stay complete. Its dictionaries are created once in the static initializer
    /// and then shared by every caller through the read-only interface.
    /// </summary>
    public static readonly AssistantCardLabels En = new()
    {
        PreviewTitle = "Preview changes",
        PlanTitle = "Change plan",
        PlanConfirm = "Apply plan",
        PlanCancel = "Cancel",
        RejectedHeading = "Cannot be changed",
        WritesDisabled = "Preview only: writes are disabled",
        Expired = "Preview expired",
        OperationCode = "Code",
        Yes = "Yes",
        No = "No",
        NotSet = "Not set",
        ConsultOfferDefault = "Set up now",
        ConsultOfferFollowup = "Yes, set it up",
        UnsupportedTitle = "Unavailable in this app",
        UnsupportedBody = "This action is not available in this app. Open the section in the web admin.",
        OpenInWebAdmin = "Open in web admin",
        AskQuantity = "How many should I add?",
        ChooseItem = "Which item?",
        ChooseCategory = "Which category?",
        ChooseLocation = "Which location?",
        States = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["pending"] = "Awaiting confirmation",
            ["applied"] = "Applied",
            ["submitted"] = "Submitted — applying shortly",
            ["partial"] = "Partially applied",
            ["rejected"] = "Rejected",
            ["cancelled"] = "Cancelled",
            ["conflict"] = "Data changed — request a new preview",
            ["executing"] = "Applying…",
            ["uncertain"] = "Outcome unknown — check manually",
            ["skipped"] = "Skipped",
        },
        Verdicts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["available"] = "Available",
            ["available_disabled"] = "Available (disabled)",
            ["needs_setup"] = "Needs setup",
            ["other_vertical"] = "Other business type",
            ["other_country"] = "Unavailable in your country",
            ["other_cloud"] = "Unavailable in this region",
            ["other_plan"] = "Requires another plan",
            ["not_supported"] = "Not supported",
            ["planned"] = "Planned",
        },
    };

    /// <summary>
    /// Returned for the "ru" family. Its States and Verdicts key sets match En exactly. A new state
    /// or verdict code has to be added here and in the other four catalogs; otherwise this locale
    /// alone shows the bare code through StateLabel or VerdictLabel.
    /// </summary>
    public static readonly AssistantCardLabels Ru = new()
    {
        PreviewTitle = "Предпросмотр изменений",
        PlanTitle = "План изменений",
        PlanConfirm = "Применить план",
        PlanCancel = "Отмена",
        RejectedHeading = "Нельзя изменить",
        WritesDisabled = "Только предпросмотр: запись выключена",
        Expired = "Срок предпросмотра истёк",
        OperationCode = "Код",
        Yes = "Да",
        No = "Нет",
        NotSet = "Не задано",
        ConsultOfferDefault = "Настроить сейчас",
        ConsultOfferFollowup = "Да, настрой",
        UnsupportedTitle = "Недоступно в этом приложении",
        UnsupportedBody = "В этом приложении нельзя выполнить это действие. Откройте раздел в веб-версии админки.",
        OpenInWebAdmin = "Открыть в веб-админке",
        AskQuantity = "Сколько добавить?",
        ChooseItem = "Какую позицию выбрать?",
        ChooseCategory = "В какую категорию добавить?",
        ChooseLocation = "Для какой точки выполнить?",
        States = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["pending"] = "Ожидает подтверждения",
            ["applied"] = "Применено",
            ["submitted"] = "Передано — применится через несколько секунд",
            ["partial"] = "Применено частично",
            ["rejected"] = "Отклонено",
            ["cancelled"] = "Отменено",
            ["conflict"] = "Данные изменились — запросите новый план",
            ["executing"] = "Выполняется…",
            ["uncertain"] = "Исход неизвестен — проверьте вручную",
            ["skipped"] = "Пропущено",
        },
        Verdicts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["available"] = "Доступно",
            ["available_disabled"] = "Доступно (выключено)",
            ["needs_setup"] = "Нужна настройка",
            ["other_vertical"] = "Для другого типа бизнеса",
            ["other_country"] = "Недоступно в вашей стране",
            ["other_cloud"] = "Недоступно в этом облаке",
            ["other_plan"] = "На другом тарифе",
            ["not_supported"] = "Нет такого функционала",
            ["planned"] = "В планах",
        },
    };

    /// <summary>
    /// Returned for the "ka" family, for example "ka-GE" or "KA". It keeps the same ten state keys
    /// and nine verdict keys as En, so any code that resolves in one catalog resolves in all.
    /// </summary>
    public static readonly AssistantCardLabels Ka = new()
    {
        PreviewTitle = "ცვლილებების წინასწარი ნახვა",
        PlanTitle = "ცვლილებების გეგმა",
        PlanConfirm = "გეგმის გამოყენება",
        PlanCancel = "გაუქმება",
        RejectedHeading = "შეცვლა შეუძლებელია",
        WritesDisabled = "მხოლოდ წინასწარი ნახვა: ჩაწერა გამორთულია",
        Expired = "წინასწარი ნახვის ვადა ამოიწურა",
        OperationCode = "კოდი",
        Yes = "დიახ",
        No = "არა",
        NotSet = "არ არის მითითებული",
        ConsultOfferDefault = "ახლა დაყენება",
        ConsultOfferFollowup = "დიახ, დააყენე",
        UnsupportedTitle = "ამ აპში მიუწვდომელია",
        UnsupportedBody = "ეს მოქმედება ამ აპში მიუწვდომელია. გახსენით განყოფილება ვებ-ადმინში.",
        OpenInWebAdmin = "ვებ-ადმინში გახსნა",
        AskQuantity = "რამდენი დავამატო?",
        ChooseItem = "რომელი პოზიცია?",
        ChooseCategory = "რომელ კატეგორიაში დავამატო?",
        ChooseLocation = "რომელი ფილიალისთვის?",
        States = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["pending"] = "ელოდება დადასტურებას",
            ["applied"] = "გამოყენებულია",
            ["submitted"] = "გაგზავნილია — აისახება რამდენიმე წამში",
            ["partial"] = "ნაწილობრივ გამოყენებულია",
            ["rejected"] = "უარყოფილია",
            ["cancelled"] = "გაუქმებულია",
            ["conflict"] = "მონაცემები შეიცვალა — მოითხოვეთ ახალი გეგმა",
            ["executing"] = "მუშავდება…",
            ["uncertain"] = "შედეგი უცნობია — შეამოწმეთ ხელით",
            ["skipped"] = "გამოტოვებულია",
        },
        Verdicts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["available"] = "ხელმისაწვდომია",
            ["available_disabled"] = "ხელმისაწვდომია (გამორთულია)",
            ["needs_setup"] = "საჭიროებს დაყენებას",
            ["other_vertical"] = "სხვა ტიპის ბიზნესისთვის",
            ["other_country"] = "თქვენს ქვეყანაში მიუწვდომელია",
            ["other_cloud"] = "ამ რეგიონში მიუწვდომელია",
            ["other_plan"] = "საჭიროებს სხვა ტარიფს",
            ["not_supported"] = "არ არის მხარდაჭერილი",
            ["planned"] = "დაგეგმილია",
        },
    };

    /// <summary>
    /// Returned for the "tr" family. Like the others, it is a static readonly field initialised
    /// once, and it does not depend on the other catalogs, so the order in which these fields are
    /// declared does not matter.
    /// </summary>
    public static readonly AssistantCardLabels Tr = new()
    {
        PreviewTitle = "Değişiklik önizlemesi",
        PlanTitle = "Değişiklik planı",
        PlanConfirm = "Planı uygula",
        PlanCancel = "İptal",
        RejectedHeading = "Değiştirilemez",
        WritesDisabled = "Yalnızca önizleme: yazma kapalı",
        Expired = "Önizlemenin süresi doldu",
        OperationCode = "Kod",
        Yes = "Evet",
        No = "Hayır",
        NotSet = "Belirtilmedi",
        ConsultOfferDefault = "Şimdi ayarla",
        ConsultOfferFollowup = "Evet, ayarla",
        UnsupportedTitle = "Bu uygulamada kullanılamaz",
        UnsupportedBody = "Bu işlem bu uygulamada yapılamaz. Bölümü web yönetim panelinde açın.",
        OpenInWebAdmin = "Web yönetiminde aç",
        AskQuantity = "Kaç adet ekleyeyim?",
        ChooseItem = "Hangi ürün?",
        ChooseCategory = "Hangi kategoriye ekleyeyim?",
        ChooseLocation = "Hangi şube için?",
        States = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["pending"] = "Onay bekliyor",
            ["applied"] = "Uygulandı",
            ["submitted"] = "Gönderildi — yakında uygulanacak",
            ["partial"] = "Kısmen uygulandı",
            ["rejected"] = "Reddedildi",
            ["cancelled"] = "İptal edildi",
            ["conflict"] = "Veriler değişti — yeni plan isteyin",
            ["executing"] = "Uygulanıyor…",
            ["uncertain"] = "Sonuç bilinmiyor — elle kontrol edin",
            ["skipped"] = "Atlandı",
        },
        Verdicts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["available"] = "Kullanılabilir",
            ["available_disabled"] = "Kullanılabilir (kapalı)",
            ["needs_setup"] = "Kurulum gerekli",
            ["other_vertical"] = "Diğer işletme türü",
            ["other_country"] = "Ülkenizde kullanılamaz",
            ["other_cloud"] = "Bu bölgede kullanılamaz",
            ["other_plan"] = "Farklı tarife gerekli",
            ["not_supported"] = "Desteklenmiyor",
            ["planned"] = "Planlandı",
        },
    };

    /// <summary>
    /// Returned for the "uk" family, which is how "uk-UA" and "uk_UA" both resolve here. It mirrors
    /// the En key sets, so the fallback behaviour of StateLabel and VerdictLabel is the same across
    /// all five catalogs.
    /// </summary>
    public static readonly AssistantCardLabels Uk = new()
    {
        PreviewTitle = "Попередній перегляд змін",
        PlanTitle = "План змін",
        PlanConfirm = "Застосувати план",
        PlanCancel = "Скасувати",
        RejectedHeading = "Не можна змінити",
        WritesDisabled = "Лише перегляд: запис вимкнено",
        Expired = "Термін перегляду минув",
        OperationCode = "Код",
        Yes = "Так",
        No = "Ні",
        NotSet = "Не задано",
        ConsultOfferDefault = "Налаштувати зараз",
        ConsultOfferFollowup = "Так, налаштуй",
        UnsupportedTitle = "Недоступно в цьому застосунку",
        UnsupportedBody = "Цю дію не можна виконати в цьому застосунку. Відкрийте розділ у веб-адмінці.",
        OpenInWebAdmin = "Відкрити у веб-адмінці",
        AskQuantity = "Скільки додати?",
        ChooseItem = "Яку позицію вибрати?",
        ChooseCategory = "До якої категорії додати?",
        ChooseLocation = "Для якої точки виконати?",
        States = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["pending"] = "Очікує підтвердження",
            ["applied"] = "Застосовано",
            ["submitted"] = "Надіслано — застосується за кілька секунд",
            ["partial"] = "Застосовано частково",
            ["rejected"] = "Відхилено",
            ["cancelled"] = "Скасовано",
            ["conflict"] = "Дані змінилися — запросіть новий план",
            ["executing"] = "Виконується…",
            ["uncertain"] = "Результат невідомий — перевірте вручну",
            ["skipped"] = "Пропущено",
        },
        Verdicts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["available"] = "Доступно",
            ["available_disabled"] = "Доступно (вимкнено)",
            ["needs_setup"] = "Потрібне налаштування",
            ["other_vertical"] = "Для іншого типу бізнесу",
            ["other_country"] = "Недоступно у вашій країні",
            ["other_cloud"] = "Недоступно в цьому регіоні",
            ["other_plan"] = "Потрібен інший тариф",
            ["not_supported"] = "Не підтримується",
            ["planned"] = "У планах",
        },
    };
}
