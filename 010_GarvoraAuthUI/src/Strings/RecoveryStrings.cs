using Garvora.UI.Localization;

namespace Garvora.UI.Strings;

/// <summary>
/// What the user can do about a failure, one text per <c>UserFailure</c> category, beside
/// <see cref="UiStrings"/>. The table ships no resource files yet, so each text reads as its key
/// until one is added.
/// </summary>
public static class RecoveryStrings
{
    public static readonly GarvoraStringTable Table = new(typeof(RecoveryStrings).Assembly, $"{typeof(RecoveryStrings).Namespace}.RecoveryStrings", "recovery");

    public static string Network => Table.Get(Keys.Network);
    public static string Session => Table.Get(Keys.Session);
    public static string Denied => Table.Get(Keys.Denied);
    public static string NotFound => Table.Get(Keys.NotFound);
    public static string Conflict => Table.Get(Keys.Conflict);
    public static string Invalid => Table.Get(Keys.Invalid);
    public static string Busy => Table.Get(Keys.Busy);
    public static string Service => Table.Get(Keys.Service);
    public static string Journal => Table.Get(Keys.Journal);
    public static string FileSave => Table.Get(Keys.FileSave);
    public static string EmailTaken => Table.Get(Keys.EmailTaken);
    public static string Unknown => Table.Get(Keys.Unknown);

    public static readonly string[] AllKeys =
    {
        Keys.Network, Keys.Session, Keys.Denied, Keys.NotFound, Keys.Conflict, Keys.Invalid,
        Keys.Busy, Keys.Service, Keys.Journal, Keys.FileSave, Keys.EmailTaken, Keys.Unknown,
    };

    /// <summary>Key names, one constant per string.</summary>
    public static class Keys
    {
        public const string Network = "Network";
        public const string Session = "Session";
        public const string Denied = "Denied";
        public const string NotFound = "NotFound";
        public const string Conflict = "Conflict";
        public const string Invalid = "Invalid";
        public const string Busy = "Busy";
        public const string Service = "Service";
        public const string Journal = "Journal";
        public const string FileSave = "FileSave";
        public const string EmailTaken = "EmailTaken";
        public const string Unknown = "Unknown";
    }

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
