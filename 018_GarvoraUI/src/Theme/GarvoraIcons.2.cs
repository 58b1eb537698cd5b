namespace Garvora.UI.Theme;

/// <summary>
/// Глифы шрифта Segoe Fluent Icons для значков интерфейса.
/// Ключи концепций навигации сопоставляются с глифами в <see cref="ForConcept"/>.
/// </summary>
public static class GarvoraIcons
{
    /// <summary>Семейство шрифта значков (с запасным Segoe MDL2 Assets).</summary>
    public const string FontFamily = "Segoe Fluent Icons, Segoe MDL2 Assets";

    /// <summary>Заказы.</summary>
    public const string Orders = "\uE8FD";
    /// <summary>Карта.</summary>
    public const string Map = "\uE707";
    /// <summary>Начисления.</summary>
    public const string Earnings = "\uE8C7";
    /// <summary>Настройки.</summary>
    public const string Settings = "\uE713";
    /// <summary>Клиенты.</summary>
    public const string Clients = "\uEA37";
    /// <summary>Пайплайн заведений.</summary>
    public const string Pipeline = "\uE71C";
    /// <summary>Флаеры.</summary>
    public const string Flyers = "\uE8A5";
    /// <summary>Ещё.</summary>
    public const string More = "\uE712";
    /// <summary>Столы.</summary>
    public const string Tables = "\uECA5";
    /// <summary>Скан.</summary>
    public const string Scan = "\uE8FE";
    /// <summary>Добавить.</summary>
    public const string Add = "\uE710";
    /// <summary>Меню.</summary>
    public const string Menu = "\uE82D";
    /// <summary>Наклейки и ценники.</summary>
    public const string Labels = "\uE8EC";
    /// <summary>Коды.</summary>
    public const string Codes = "\uED14";
    /// <summary>Локации.</summary>
    public const string Locations = "\uE719";
    /// <summary>Телефон.</summary>
    public const string Phone = "\uE717";
    /// <summary>Профиль.</summary>
    public const string Account = "\uE77B";
    /// <summary>Дом.</summary>
    public const string Home = "\uE80F";
    /// <summary>Клавиатура набора.</summary>
    public const string Dialpad = "\uE75F";
    /// <summary>История.</summary>
    public const string History = "\uE81C";
    /// <summary>Контакты.</summary>
    public const string Contacts = "\uE716";
    /// <summary>Поиск.</summary>
    public const string Search = "\uE721";
    /// <summary>Назад.</summary>
    public const string Back = "\uE72B";
    /// <summary>Обновить.</summary>
    public const string Refresh = "\uE72C";
    /// <summary>Поделиться.</summary>
    public const string Share = "\uE72D";
    /// <summary>Микрофон (вкл.).</summary>
    public const string Mic = "\uE720";
    /// <summary>Микрофон выключен.</summary>
    public const string MicOff = "\uEC54";
    /// <summary>Источник аудио.</summary>
    public const string Audio = "\uE767";
    /// <summary>Поставить на удержание.</summary>
    public const string Hold = "\uE769";
    /// <summary>Снять с удержания.</summary>
    public const string Resume = "\uE768";
    /// <summary>Перевод звонка.</summary>
    public const string Transfer = "\uE7F2";
    /// <summary>Завершить звонок.</summary>
    public const string CallEnd = "\uE778";
    /// <summary>Свернуть.</summary>
    public const string Minimize = "\uE70D";
    /// <summary>Редактировать устройство.</summary>
    public const string DeviceEdit = "\uE70F";
    /// <summary>Устройство — Android.</summary>
    public const string DeviceAndroid = "\uE8EA";
    /// <summary>Устройство — iOS.</summary>
    public const string DeviceIos = "\uE8EA";
    /// <summary>Устройство — компьютер.</summary>
    public const string DeviceDesktop = "\uE7F4";
    /// <summary>Устройство — браузер.</summary>
    public const string DeviceBrowser = "\uE774";
    /// <summary>Устройство — расширение.</summary>
    public const string DeviceExtension = "\uEA86";
    /// <summary>Устройство — DeskPhone.</summary>
    public const string DeviceDeskPhone = "\uE717";
    /// <summary>Устройство — не определено.</summary>
    public const string DeviceUnknown = "\uE772";

    /// <summary>Глиф иконки навигации по ключу концепции; неизвестная — <c>null</c>.</summary>
    public static string? ForConcept(string concept) => concept switch
    {
        "orders" => Orders,
        "map" => Map,
        "earnings" => Earnings,
        "settings" => Settings,
        "clients" => Clients,
        "pipeline" => Pipeline,
        "flyers" => Flyers,
        "more" => More,
        "tables" => Tables,
        "scan" => Scan,
        "add" => Add,
        "menu" => Menu,
        "labels" => Labels,
        "codes" => Codes,
        "locations" => Locations,
        "phone" => Phone,
        "account" => Account,
        "home" => Home,
        "dialpad" => Dialpad,
        "history" => History,
        "contacts" => Contacts,
        "search" => Search,
        "back" => Back,
        "refresh" => Refresh,
        "share" => Share,
        "mic" => Mic,
        "micOff" => MicOff,
        "audio" => Audio,
        "hold" => Hold,
        "resume" => Resume,
        "transfer" => Transfer,
        "callEnd" => CallEnd,
        "minimize" => Minimize,
        "deviceEdit" => DeviceEdit,
        "deviceAndroid" => DeviceAndroid,
        "deviceIos" => DeviceIos,
        "deviceDesktop" => DeviceDesktop,
        "deviceBrowser" => DeviceBrowser,
        "deviceExtension" => DeviceExtension,
        "deviceDeskPhone" => DeviceDeskPhone,
        "deviceUnknown" => DeviceUnknown,
        _ => null,
    };
}
