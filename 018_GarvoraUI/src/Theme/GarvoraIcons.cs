/*
 * Provides icon glyphs as one-character strings for the fonts named in FontFamily, and maps
 * concept keys to those glyphs through ForConcept. The comma-separated FontFamily list lets WPF
 * fall back to the second font when the first is missing. Each constant is a single UTF-16
 * character in the private use range U+E000–U+F8FF, so it shows as an icon only when rendered with
 * one of these fonts. Callers either use a constant directly or look one up by key at run time.
 */
namespace Garvora.UI.Theme;

/// <summary>
/// Фирменные коды иконок Segoe Fluent Icons, устанавливаемого с Windows 11.
/// </summary>
public static class GarvoraIcons
{
    /// <summary>Основной семейство для десктопных приложений Garvora.</summary>
    public const string FontFamily = "Segoe Fluent Icons, Segoe MDL2 Assets";

    /// <summary>
    /// These are compile-time constants, so they can appear in switch arms and attribute arguments.
    /// They are copied into every assembly that references them, so changing a value requires
    /// rebuilding those assemblies.
    /// </summary>
    public const string Orders = "\uE8FD";
    public const string Map = "\uE707";
    public const string Earnings = "\uE8C7";
    public const string Settings = "\uE713";
    public const string Clients = "\uEA37";
    public const string Pipeline = "\uE71C";
    public const string Flyers = "\uE8A5";
    public const string More = "\uE712";
    public const string Tables = "\uECA5";
    public const string Scan = "\uE8FE";
    public const string Add = "\uE710";
    public const string Menu = "\uE82D";
    public const string Labels = "\uE8EC";
    public const string Codes = "\uED14";
    public const string Locations = "\uE719";
    public const string Phone = "\uE717";
    public const string Account = "\uE77B";
    public const string Home = "\uE80F";
    public const string Dialpad = "\uE75F";
    public const string History = "\uE81C";
    public const string Calendar = "\uE787";
    public const string Contacts = "\uE716";
    public const string Search = "\uE721";
    public const string Back = "\uE72B";
    public const string Refresh = "\uE72C";
    public const string Share = "\uE72D";
    public const string Mic = "\uE720";
    public const string MicOff = "\uEC54";
    public const string Audio = "\uE767";
    public const string Hold = "\uE769";
    public const string Resume = "\uE768";
    public const string Transfer = "\uE7F2";
    public const string CallEnd = "\uE778";
    public const string Minimize = "\uE70D";
    /// <summary>
    /// DeviceEdit and Compose share one code, so both show the same glyph.
    /// </summary>
    public const string DeviceEdit = "\uE70F";
    /// <summary>
    /// DeviceAndroid and DeviceIos hold the same code.
    /// </summary>
    public const string DeviceAndroid = "\uE8EA";
    public const string DeviceIos = "\uE8EA";
    public const string DeviceDesktop = "\uE7F4";
    /// <summary>
    /// DeviceBrowser and OpenWeb share one code.
    /// </summary>
    public const string DeviceBrowser = "\uE774";
    public const string DeviceExtension = "\uEA86";
    /// <summary>
    /// DeviceDeskPhone holds the same code as Phone.
    /// </summary>
    public const string DeviceDeskPhone = "\uE717";
    public const string DeviceUnknown = "\uE772";
    /// <summary>
    /// Mail, Inbox and MarkUnread share one code, so these three keys return equal strings.
    /// </summary>
    public const string Mail = "\uE715";
    public const string Inbox = "\uE715";
    public const string Send = "\uE724";
    public const string Drafts = "\uE70B";
    public const string ScheduleSend = "\uE823";
    public const string Snooze = "\uE708";
    public const string Trash = "\uE74D";
    public const string Folder = "\uE8B7";
    public const string Reply = "\uE97A";
    public const string ReplyAll = "\uE8C2";
    public const string Forward = "\uE89C";
    public const string Compose = "\uE70F";
    public const string Attach = "\uE723";
    public const string Star = "\uE734";
    public const string MarkUnread = "\uE715";
    public const string Translate = "\uE8C1";
    public const string OpenWeb = "\uE774";
    public const string Language = "\uF2B7";
    public const string ZoomIn = "\uE8A3";
    public const string ZoomOut = "\uE71F";
    public const string CrosshairGps = "\uE81D";
    public const string FitPage = "\uE9A6";

    /// <summary>
    /// Each key is the matching constant's name with its first letter lowercased, compared
    /// ordinally and case-sensitively. So "micOff" returns MicOff, while "micoff" or "MicOff"
    /// returns null, as does any unknown key or a null argument. A new constant becomes reachable
    /// here only once its arm is added.
    /// </summary>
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
        "calendar" => Calendar,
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
        "mail" => Mail,
        "inbox" => Inbox,
        "send" => Send,
        "drafts" => Drafts,
        "scheduleSend" => ScheduleSend,
        "snooze" => Snooze,
        "trash" => Trash,
        "folder" => Folder,
        "reply" => Reply,
        "replyAll" => ReplyAll,
        "forward" => Forward,
        "compose" => Compose,
        "attach" => Attach,
        "star" => Star,
        "markUnread" => MarkUnread,
        "translate" => Translate,
        "openWeb" => OpenWeb,
        "language" => Language,
        "zoomIn" => ZoomIn,
        "zoomOut" => ZoomOut,
        "crosshairGps" => CrosshairGps,
        "fitPage" => FitPage,
        _ => null
    };
}
