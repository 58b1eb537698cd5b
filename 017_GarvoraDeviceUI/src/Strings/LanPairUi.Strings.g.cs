using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Device.UI.Strings;

public static class LanPairStrings
{
    public static string CheckTitle => Table.Get("CheckTitle");
    public static string CheckBody(object fp) => Table.Format("CheckBody", ("fp", fp));
    public static string Matches => Table.Get("Matches");
    public static string Differs => Table.Get("Differs");
    public static string Rejected => Table.Get("Rejected");
    public static string ChangedDuringPair => Table.Get("ChangedDuringPair");
    public static string EchoAbandoned => Table.Get("EchoAbandoned");
    public static string EchoLeft => Table.Get("EchoLeft");
    public static string OldBridge => Table.Get("OldBridge");
    public static string NoSecure => Table.Get("NoSecure");
    public static string Unreachable => Table.Get("Unreachable");
    public static string InvalidPin => Table.Get("InvalidPin");
    public static string RateLimited => Table.Get("RateLimited");
    public static string Network => Table.Get("Network");
    public static string CertChangedTitle => Table.Get("CertChangedTitle");
    public static string CertChangedBody(object fp) => Table.Format("CertChangedBody", ("fp", fp));
    public static string Repair => Table.Get("Repair");
    public static string Secured(object fp) => Table.Format("Secured", ("fp", fp));
    public static string LegacyPlain => Table.Get("LegacyPlain");
    public static string PointBridges => Table.Get("PointBridges");
    public static string DeviceSectionTitle => Table.Get("DeviceSectionTitle");
    public static string DeviceAutostartTitle => Table.Get("DeviceAutostartTitle");
    public static string DeviceAutostartHint => Table.Get("DeviceAutostartHint");
    public static string DeviceWifiKeepAliveTitle => Table.Get("DeviceWifiKeepAliveTitle");
    public static string DeviceWifiKeepAliveHint => Table.Get("DeviceWifiKeepAliveHint");
    public static string DeviceBackgroundModeTitle => Table.Get("DeviceBackgroundModeTitle");
    public static string DeviceBackgroundModeHint => Table.Get("DeviceBackgroundModeHint");
    public static string DeviceNotificationChannelName => Table.Get("DeviceNotificationChannelName");
    public static string DeviceNotificationChannelDesc => Table.Get("DeviceNotificationChannelDesc");
    public static string DeviceNotificationText => Table.Get("DeviceNotificationText");
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
    public static readonly GarvoraStringTable Table = new(
        typeof(LanPairStrings).Assembly, "Garvora.Device.UI.Strings.LanPairStrings", "device");
    public static readonly string[] AllKeys = ["CheckTitle", "CheckBody", "Matches", "Differs", "Rejected", "ChangedDuringPair", "EchoAbandoned", "EchoLeft", "OldBridge", "NoSecure", "Unreachable", "InvalidPin", "RateLimited", "Network", "CertChangedTitle", "CertChangedBody", "Repair", "Secured", "LegacyPlain", "PointBridges", "DeviceSectionTitle", "DeviceAutostartTitle", "DeviceAutostartHint", "DeviceWifiKeepAliveTitle", "DeviceWifiKeepAliveHint", "DeviceBackgroundModeTitle", "DeviceBackgroundModeHint", "DeviceNotificationChannelName", "DeviceNotificationChannelDesc", "DeviceNotificationText"];
    public static class Keys
    {
        public const string CheckTitle = "CheckTitle";
        public const string CheckBody = "CheckBody";
        public const string Matches = "Matches";
        public const string Differs = "Differs";
        public const string Rejected = "Rejected";
        public const string ChangedDuringPair = "ChangedDuringPair";
        public const string EchoAbandoned = "EchoAbandoned";
        public const string EchoLeft = "EchoLeft";
        public const string OldBridge = "OldBridge";
        public const string NoSecure = "NoSecure";
        public const string Unreachable = "Unreachable";
        public const string InvalidPin = "InvalidPin";
        public const string RateLimited = "RateLimited";
        public const string Network = "Network";
        public const string CertChangedTitle = "CertChangedTitle";
        public const string CertChangedBody = "CertChangedBody";
        public const string Repair = "Repair";
        public const string Secured = "Secured";
        public const string LegacyPlain = "LegacyPlain";
        public const string PointBridges = "PointBridges";
        public const string DeviceSectionTitle = "DeviceSectionTitle";
        public const string DeviceAutostartTitle = "DeviceAutostartTitle";
        public const string DeviceAutostartHint = "DeviceAutostartHint";
        public const string DeviceWifiKeepAliveTitle = "DeviceWifiKeepAliveTitle";
        public const string DeviceWifiKeepAliveHint = "DeviceWifiKeepAliveHint";
        public const string DeviceBackgroundModeTitle = "DeviceBackgroundModeTitle";
        public const string DeviceBackgroundModeHint = "DeviceBackgroundModeHint";
        public const string DeviceNotificationChannelName = "DeviceNotificationChannelName";
        public const string DeviceNotificationChannelDesc = "DeviceNotificationChannelDesc";
        public const string DeviceNotificationText = "DeviceNotificationText";
    }
}
