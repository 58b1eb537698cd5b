/*
 * Exposes the app's shared interface strings as typed static members over one GarvoraStringTable.
 * Plain texts are properties that call Table.Get with their key constant, and the two texts that
 * carry a value are methods that pass named arguments to Table.Format. A module initializer
 * registers the table with GarvoraStrings before other code in the assembly runs, so
 * GarvoraStrings can resolve these keys. AllKeys repeats every key constant so the whole set can
 * be walked in one pass.
 */
using Garvora.UI.Localization;

namespace Garvora.UI.Strings;

/// <summary>
/// Every shared-chrome string the app renders: settings menu, theming, common
/// verbs, banners, staff.
///
/// Use <c>UiStrings.ThemeTitle</c> in code and <c>{c:Loc ThemeTitle}</c> in
/// XAML.
/// </summary>
public static class UiStrings
{
    /// <summary>
    /// Resource base name resolves to "Garvora.UI.Strings.UiStrings", so the resource files must
    /// sit in this namespace folder under that name. The properties below read through the table on
    /// every access rather than caching a value.
    /// </summary>
    public static readonly GarvoraStringTable Table = new(typeof(UiStrings).Assembly, $"{typeof(UiStrings).Namespace}.UiStrings", "ui");

    /// <summary>
    /// A caller that keeps the returned string keeps the text of that moment, since only the
    /// property itself goes back to Table.Get; each property uses the key constant of the same
    /// name.
    /// </summary>
    public static string ThemeTitle => Table.Get(Keys.ThemeTitle);
    public static string ThemeSystem => Table.Get(Keys.ThemeSystem);
    public static string ThemeLight => Table.Get(Keys.ThemeLight);
    public static string ThemeDark => Table.Get(Keys.ThemeDark);
    public static string SizeTitle => Table.Get(Keys.SizeTitle);
    public static string SizeNormal => Table.Get(Keys.SizeNormal);
    public static string SizeLarger => Table.Get(Keys.SizeLarger);
    public static string LanguageTitle => Table.Get(Keys.LanguageTitle);
    public static string LanguageSystem => Table.Get(Keys.LanguageSystem);
    public static string LanguageHint => Table.Get(Keys.LanguageHint);
    public static string Settings => Table.Get(Keys.Settings);
    public static string Back => Table.Get(Keys.Back);
    public static string Close => Table.Get(Keys.Close);
    public static string Cancel => Table.Get(Keys.Cancel);
    public static string Confirm => Table.Get(Keys.Confirm);
    public static string Ok => Table.Get(Keys.Ok);
    public static string Yes => Table.Get(Keys.Yes);
    public static string No => Table.Get(Keys.No);
    public static string Done => Table.Get(Keys.Done);
    public static string Save => Table.Get(Keys.Save);
    public static string Delete => Table.Get(Keys.Delete);
    public static string Undo => Table.Get(Keys.Undo);
    public static string Retry => Table.Get(Keys.Retry);
    public static string Refresh => Table.Get(Keys.Refresh);
    public static string More => Table.Get(Keys.More);
    public static string Search => Table.Get(Keys.Search);
    public static string ClearSearch => Table.Get(Keys.ClearSearch);
    public static string NothingFound => Table.Get(Keys.NothingFound);
    public static string Loading => Table.Get(Keys.Loading);
    public static string LoadFailed => Table.Get(Keys.LoadFailed);
    public static string SomethingWentWrong => Table.Get(Keys.SomethingWentWrong);
    public static string Offline => Table.Get(Keys.Offline);
    public static string NoConnection => Table.Get(Keys.NoConnection);
    /// <summary>
    /// The time argument is typed object, so a DateTime or a preformatted string both fit; it
    /// reaches Table.Format paired with the name "time", which is how the entry refers to it, and
    /// how the value is rendered is left to Format.
    /// </summary>
    public static string OfflineDataAsOf(object time) =>
        Table.Format(Keys.OfflineDataAsOf, new (string, object)[] { ("time", time) });
    public static string OfflineNoCopy => Table.Get(Keys.OfflineNoCopy);
    public static string WaitingForConnection => Table.Get(Keys.WaitingForConnection);
    /// <summary>
    /// Same pattern with the single name "n": for example, NotSent(3) hands ("n", 3) to
    /// Table.Format.
    /// </summary>
    public static string NotSent(object n) =>
        Table.Format(Keys.NotSent, new (string, object)[] { ("n", n) });
    public static string JournalWriteFailed => Table.Get(Keys.JournalWriteFailed);
    public static string StaffNoLocations => Table.Get(Keys.StaffNoLocations);
    public static string StaffLocationsFailed => Table.Get(Keys.StaffLocationsFailed);
    public static string TouchKeyboard => Table.Get(Keys.TouchKeyboard);

    /// <summary>
    /// All 41 key constants, in the same order as the members above. The list is written out by
    /// hand rather than built from Keys, so a new string needs its constant, its member and an
    /// entry here.
    /// </summary>
    public static readonly string[] AllKeys =
    {
        Keys.ThemeTitle, Keys.ThemeSystem, Keys.ThemeLight, Keys.ThemeDark,
        Keys.SizeTitle, Keys.SizeNormal, Keys.SizeLarger,
        Keys.LanguageTitle, Keys.LanguageSystem, Keys.LanguageHint,
        Keys.Settings, Keys.Back, Keys.Close, Keys.Cancel, Keys.Confirm,
        Keys.Ok, Keys.Yes, Keys.No, Keys.Done, Keys.Save, Keys.Delete,
        Keys.Undo, Keys.Retry, Keys.Refresh, Keys.More, Keys.Search,
        Keys.ClearSearch, Keys.NothingFound, Keys.Loading, Keys.LoadFailed,
        Keys.SomethingWentWrong, Keys.Offline, Keys.NoConnection,
        Keys.OfflineDataAsOf, Keys.OfflineNoCopy, Keys.WaitingForConnection,
        Keys.NotSent, Keys.JournalWriteFailed, Keys.StaffNoLocations,
        Keys.StaffLocationsFailed, Keys.TouchKeyboard,
    };

    /// <summary>Key names, one constant per string.</summary>
    public static class Keys
    {
        /// <summary>
        /// Each value is spelled like its constant's name, and that string is the entry name in the
        /// resource files and the name written in a XAML reference. Changing a value breaks both
        /// lookups, while renaming only the identifier does not.
        /// </summary>
        public const string ThemeTitle = "ThemeTitle";
        public const string ThemeSystem = "ThemeSystem";
        public const string ThemeLight = "ThemeLight";
        public const string ThemeDark = "ThemeDark";
        public const string SizeTitle = "SizeTitle";
        public const string SizeNormal = "SizeNormal";
        public const string SizeLarger = "SizeLarger";
        public const string LanguageTitle = "LanguageTitle";
        public const string LanguageSystem = "LanguageSystem";
        public const string LanguageHint = "LanguageHint";
        public const string Settings = "Settings";
        public const string Back = "Back";
        public const string Close = "Close";
        public const string Cancel = "Cancel";
        public const string Confirm = "Confirm";
        public const string Ok = "Ok";
        public const string Yes = "Yes";
        public const string No = "No";
        public const string Done = "Done";
        public const string Save = "Save";
        public const string Delete = "Delete";
        public const string Undo = "Undo";
        public const string Retry = "Retry";
        public const string Refresh = "Refresh";
        public const string More = "More";
        public const string Search = "Search";
        public const string ClearSearch = "ClearSearch";
        public const string NothingFound = "NothingFound";
        public const string Loading = "Loading";
        public const string LoadFailed = "LoadFailed";
        public const string SomethingWentWrong = "SomethingWentWrong";
        public const string Offline = "Offline";
        public const string NoConnection = "NoConnection";
        /// <summary>
        /// OfflineDataAsOf and NotSent name entries that carry a placeholder; read them through the
        /// methods above, which supply the value.
        /// </summary>
        public const string OfflineDataAsOf = "OfflineDataAsOf";
        public const string OfflineNoCopy = "OfflineNoCopy";
        public const string WaitingForConnection = "WaitingForConnection";
        public const string NotSent = "NotSent";
        public const string JournalWriteFailed = "JournalWriteFailed";
        public const string StaffNoLocations = "StaffNoLocations";
        public const string StaffLocationsFailed = "StaffLocationsFailed";
        public const string TouchKeyboard = "TouchKeyboard";
    }

    /// <summary>
    /// The runtime calls this once, before other code in the assembly runs. Reading Table here also
    /// runs the static initializers of UiStrings, so the table exists by the time
    /// GarvoraStrings.Register receives it.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
