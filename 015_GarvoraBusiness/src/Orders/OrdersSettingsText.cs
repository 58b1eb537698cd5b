/*
 * Holds the Orders settings sheet text in three languages, one string table per language.
 * ForLocale picks one of three shared instances from a locale code. Each property looks its key up
 * in that instance's table and falls back to the English table. Two desktop-only strings are not
 * in the tables and are chosen by comparing the instance's identity. Fill substitutes {name}
 * placeholders, and SoundMode, SoundHint and SlaLabel turn setting values into display text.
 */
namespace Garvora.Business.Orders;

/// <summary>
/// The user-facing text of the Orders settings sheet in English, Russian and Georgian.
/// </summary>
public sealed class OrdersSettingsText
{
    /// <summary>
    /// The English table is both the text for English and the fallback for every other table, so a
    /// key missing here makes any lookup of it throw. Keys are compared ordinally, so "Open" would
    /// not match "open".
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> En =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["open"] = "Order settings",
            ["soundOffBadge"] = "sound off",
            ["title"] = "Order settings",
            ["soundTitle"] = "New order sound on this phone",
            ["soundOff"] = "Off",
            ["soundOnce"] = "Once",
            ["soundRepeat"] = "Until opened",
            ["soundHintOff"] = "New orders arrive silently. Push notifications are set up in the system settings.",
            ["soundHintOnce"] = "A new order rings once.",
            ["soundHintRepeat"] = "Rings every 10 seconds until the order is opened or accepted.",
            ["soundNote"] = "Plays while the Orders tab is open; in the background you get a notification. Volume is the system notification volume; silent mode and Do Not Disturb mean no sound.",
            ["soundTest"] = "Test sound",
            ["soundTestMuted"] = "The phone is in silent mode or Do Not Disturb",
            ["acceptTitle"] = "Accepting orders",
            ["location"] = "Location",
            ["loading"] = "Loading settings…",
            ["loadFailed"] = "Could not load the location settings",
            ["retry"] = "Retry",
            ["autoAccept"] = "Put a guest order in work right away",
            ["autoOn"] = "On: the order is in work the moment it arrives.",
            ["autoOff"] = "Off: the order reaches the kitchen screen, the POS and couriers only after it is accepted in Orders.",
            ["sla"] = "Alert if not accepted within",
            ["slaOff"] = "Off",
            ["slaMinutes"] = "{min} min",
            ["slaField"] = "Minutes (0–1440)",
            ["slaSave"] = "Save",
            ["slaHint"] = "Counted from checkout. When the time is up, Orders keeps ringing until the order is accepted and the owner gets a notification.",
            ["saving"] = "Saving…",
            ["sent"] = "Sent — applies within a minute",
            ["saved"] = "Saved",
            ["undo"] = "Undo",
            ["failed"] = "{what}: not saved — check the connection and retry",
            ["whatAuto"] = "Auto-accept",
            ["whatSla"] = "Acceptance time",
            ["noRights"] = "Auto-accept and acceptance time are changed by the owner and staff with location settings access.",
        };

    /// <summary>
    /// Russian table, with the same key set as En; a key left out here shows its English text
    /// instead of failing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RuTable =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["open"] = "Настройки заказов",
            ["soundOffBadge"] = "звук выключен",
            ["title"] = "Настройки заказов",
            ["soundTitle"] = "Звук нового заказа на этом телефоне",
            ["soundOff"] = "Выкл",
            ["soundOnce"] = "Один раз",
            ["soundRepeat"] = "Пока не открою",
            ["soundHintOff"] = "Новые заказы приходят без звука. Уведомления настраиваются в системных настройках.",
            ["soundHintOnce"] = "Новый заказ звучит один раз.",
            ["soundHintRepeat"] = "Звучит каждые 10 секунд, пока заказ не открыт или не принят.",
            ["soundNote"] = "Звучит, пока открыта вкладка «Заказы»; в фоне приходит уведомление. Громкость — системная громкость уведомлений; в беззвучном режиме и «Не беспокоить» звука нет.",
            ["soundTest"] = "Проверить звук",
            ["soundTestMuted"] = "Телефон в беззвучном режиме или «Не беспокоить»",
            ["acceptTitle"] = "Приём заказов",
            ["location"] = "Точка",
            ["loading"] = "Загружаем настройки…",
            ["loadFailed"] = "Не удалось прочитать настройки точки",
            ["retry"] = "Повторить",
            ["autoAccept"] = "Сразу брать заказ гостя в работу",
            ["autoOn"] = "Включено: заказ в работе с момента, как его оформили.",
            ["autoOff"] = "Выключено: заказ попадает на кухонный экран, кассу и курьерам только после приёма в «Заказах».",
            ["sla"] = "Тревога, если не принят за",
            ["slaOff"] = "Выкл",
            ["slaMinutes"] = "{min} мин",
            ["slaField"] = "Минут (0–1440)",
            ["slaSave"] = "Сохранить",
            ["slaHint"] = "Отсчёт от оформления. Когда срок вышел, «Заказы» звонят, пока заказ не примут, а владелец получает уведомление.",
            ["saving"] = "Сохраняем…",
            ["sent"] = "Отправлено — применится в течение минуты",
            ["saved"] = "Сохранено",
            ["undo"] = "Вернуть",
            ["failed"] = "{what}: не сохранилось — проверьте связь и повторите",
            ["whatAuto"] = "Автопринятие",
            ["whatSla"] = "Срок принятия",
            ["noRights"] = "Автопринятие и срок принятия меняют владелец и сотрудники с доступом к настройкам точки.",
        };

    /// <summary>
    /// Georgian table, with the same key set as En and the same fallback to English for a missing
    /// key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KaTable =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["open"] = "შეკვეთების პარამეტრები",
            ["soundOffBadge"] = "ხმა გამორთულია",
            ["title"] = "შეკვეთების პარამეტრები",
            ["soundTitle"] = "ახალი შეკვეთის ხმა ამ ტელეფონზე",
            ["soundOff"] = "გამორთ.",
            ["soundOnce"] = "ერთხელ",
            ["soundRepeat"] = "გახსნამდე",
            ["soundHintOff"] = "ახალი შეკვეთები ხმის გარეშე მოდის. შეტყობინებები სისტემის პარამეტრებში იმართება.",
            ["soundHintOnce"] = "ახალი შეკვეთა ერთხელ ჟღერს.",
            ["soundHintRepeat"] = "ჟღერს ყოველ 10 წამში, სანამ შეკვეთას არ გახსნით ან არ მიიღებთ.",
            ["soundNote"] = "ჟღერს, სანამ „შეკვეთების“ ჩანართი ღიაა; ფონურ რეჟიმში მოდის შეტყობინება. ხმის დონე — სისტემური შეტყობინებების ხმა; უხმო რეჟიმსა და „არ შემაწუხოთ“-ში ხმა არ არის.",
            ["soundTest"] = "ხმის შემოწმება",
            ["soundTestMuted"] = "ტელეფონი უხმო რეჟიმშია ან ჩართულია „არ შემაწუხოთ“",
            ["acceptTitle"] = "შეკვეთების მიღება",
            ["location"] = "ლოკაცია",
            ["loading"] = "პარამეტრები იტვირთება…",
            ["loadFailed"] = "ლოკაციის პარამეტრების წაკითხვა ვერ მოხერხდა",
            ["retry"] = "გამეორება",
            ["autoAccept"] = "სტუმრის შეკვეთა მაშინვე სამუშაოში",
            ["autoOn"] = "ჩართულია: შეკვეთა სამუშაოშია გაფორმებისთანავე.",
            ["autoOff"] = "გამორთულია: შეკვეთა სამზარეულოს ეკრანზე, სალაროსა და კურიერებთან მხოლოდ „შეკვეთებში“ მიღების შემდეგ ხვდება.",
            ["sla"] = "განგაში, თუ არ მიიღეს",
            ["slaOff"] = "გამორთ.",
            ["slaMinutes"] = "{min} წთ",
            ["slaField"] = "წუთი (0–1440)",
            ["slaSave"] = "შენახვა",
            ["slaHint"] = "ითვლება გაფორმებიდან. ვადის ამოწურვისას „შეკვეთები“ რეკავს, სანამ შეკვეთას არ მიიღებენ, მფლობელი კი შეტყობინებას იღებს.",
            ["saving"] = "ინახება…",
            ["sent"] = "გაიგზავნა — ერთ წუთში გამოიყენება",
            ["saved"] = "შენახულია",
            ["undo"] = "დაბრუნება",
            ["failed"] = "{what}: არ შეინახა — შეამოწმეთ კავშირი და გაიმეორეთ",
            ["whatAuto"] = "ავტომიღება",
            ["whatSla"] = "მიღების ვადა",
            ["noRights"] = "ავტომიღებასა და მიღების ვადას ცვლიან მფლობელი და ლოკაციის პარამეტრებზე წვდომის მქონე თანამშრომლები.",
        };

    /// <summary>
    /// Static initializers run in textual order, so the three tables above already exist when these
    /// instances are built; moving these lines above the tables would pass null to the constructor.
    /// The constructor is private, so these three are the only instances.
    /// </summary>
    internal static readonly OrdersSettingsText EnLabels = new(En);
    internal static readonly OrdersSettingsText Ru = new(RuTable);
    internal static readonly OrdersSettingsText Ka = new(KaTable);

    /// <summary>
    /// The table this instance reads from, fixed at construction.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;

    private OrdersSettingsText(IReadOnlyDictionary<string, string> t) => _t = t;

    /// <summary>
    /// Looks in this language's table first and then in En. If the key is in neither, the En
    /// indexer throws KeyNotFoundException rather than returning an empty string.
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) ? v : En[key];

    /// <summary>The entry table of this language.</summary>
    internal IReadOnlyDictionary<string, string> Table => _t;

    /// <summary>
    /// Each property does a fresh lookup on every read; nothing is cached.
    /// </summary>
    public string Open => T("open");
    public string SoundOffBadge => T("soundOffBadge");
    public string Title => T("title");
    public string SoundTitle => T("soundTitle");
    /// <summary>
    /// Not in the tables: Ru and Ka are recognized by reference, and any other instance, which can
    /// only be EnLabels, gets the English text.
    /// </summary>
    public string SoundTitlePc => this switch { _ when ReferenceEquals(this, Ru) => "Звук нового заказа на этом компьютере", _ when ReferenceEquals(this, Ka) => "ახალი შეკვეთის ხმა ამ კომპიუტერზე", _ => "New order sound on this computer" };
    public string SoundOff => T("soundOff");
    public string SoundOnce => T("soundOnce");
    public string SoundRepeat => T("soundRepeat");
    public string SoundHintOff => T("soundHintOff");
    public string SoundHintOnce => T("soundHintOnce");
    public string SoundHintRepeat => T("soundHintRepeat");
    public string SoundNote => T("soundNote");
    /// <summary>
    /// Chosen the same way as SoundTitlePc, by instance identity rather than by table key, so
    /// adding a language means adding a case here as well.
    /// </summary>
    public string SoundNotePc => this switch { _ when ReferenceEquals(this, Ru) => "Звучит, пока открыта вкладка «Заказы». Громкость — системная громкость Windows; без звука в системе звука нет.", _ when ReferenceEquals(this, Ka) => "ჟღერს, სანამ „შეკვეთები“ ჩანართი ღიაა. ხმა — Windows-ის სისტემური ხმა; სისტემაში ხმის გარეშე ხმა არ იქნება.", _ => "Plays while the Orders tab is open. Volume is the Windows system volume; when the system is muted there is no sound." };
    public string SoundTest => T("soundTest");
    public string SoundTestMuted => T("soundTestMuted");
    public string AcceptTitle => T("acceptTitle");
    public string Location => T("location");
    public string Loading => T("loading");
    public string LoadFailed => T("loadFailed");
    public string Retry => T("retry");
    public string AutoAccept => T("autoAccept");
    public string AutoOn => T("autoOn");
    public string AutoOff => T("autoOff");
    public string Sla => T("sla");
    public string SlaOff => T("slaOff");
    /// <summary>
    /// This is a template with a {min} placeholder, not finished text; SlaLabel fills it.
    /// </summary>
    public string SlaMinutes => T("slaMinutes");
    public string SlaField => T("slaField");
    public string SlaSave => T("slaSave");
    public string SlaHint => T("slaHint");
    public string Saving => T("saving");
    public string Sent => T("sent");
    public string Saved => T("saved");
    public string Undo => T("undo");
    /// <summary>
    /// A template with a {what} placeholder that a caller must fill through Fill before showing it.
    /// </summary>
    public string Failed => T("failed");
    public string WhatAuto => T("whatAuto");
    public string WhatSla => T("whatSla");
    public string NoRights => T("noRights");

    /// <summary>The entry's text with its {name} placeholders filled in.</summary>
    public static string Fill(string template, params (string Name, object? Value)[] pairs)
    {
        // Strings are immutable, so each Replace returns a new string and the template passed in
        // stays unchanged.
        var s = template;
        // Pairs are applied in order, and each one replaces every occurrence of its placeholder. A
        // placeholder with no matching pair is left as literal text. For example, Fill("{min}
        // min", ("min", 15)) gives "15 min".
        foreach (var (name, value) in pairs)
            s = s.Replace("{" + name + "}", value?.ToString() ?? "", StringComparison.Ordinal);
        // A null value becomes an empty string, so "{what}: not saved" with a null value yields ":
        // not saved".
        return s;
    }

    /// <summary>
    /// Maps a locale code to one of the three shared instances by its leading letters.
    /// </summary>
    public static OrdersSettingsText ForLocale(string code)
    {
        // Null is treated as an empty code, and lowercasing makes the match case-insensitive, so
        // "RU-ru" and "ru" give the same result.
        var l = (code ?? "").ToLowerInvariant();
        // Matching is by prefix only: "ru-RU" gives Ru, "ka-GE" gives Ka, and "", "en-US" or any
        // other code gives EnLabels.
        return l.StartsWith("ru", StringComparison.Ordinal) ? Ru
            : l.StartsWith("ka", StringComparison.Ordinal) ? Ka
            : EnLabels;
    }

    /// <summary>
    /// Off and Repeat have their own labels. Any other value, including a number outside the enum's
    /// named members, shows the Once label.
    /// </summary>
    public string SoundMode(ArrivalSoundMode m) => m switch
    {
        ArrivalSoundMode.Off => SoundOff,
        ArrivalSoundMode.Repeat => SoundRepeat,
        _ => SoundOnce,
    };

    /// <summary>
    /// Uses the same mapping as SoundMode, so the hint shown always matches the mode label; unnamed
    /// values get the Once hint.
    /// </summary>
    public string SoundHint(ArrivalSoundMode m) => m switch
    {
        ArrivalSoundMode.Off => SoundHintOff,
        ArrivalSoundMode.Repeat => SoundHintRepeat,
        _ => SoundHintOnce,
    };

    /// <summary>The selected time, with 0 shown as Off.</summary>
    public string SlaLabel(int n) => n == 0 ? SlaOff : Fill(SlaMinutes, ("min", n));
}
