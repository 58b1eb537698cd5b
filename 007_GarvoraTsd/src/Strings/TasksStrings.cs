/*
 * Supplies the hand terminal's task screens with UI texts, each static member reading one key from
 * the table registered under the id tsdTasks. A member returns plain text through Get or a
 * filled-in message through Format with named argument pairs. The table comes from this assembly's
 * embedded resources and is registered with GarvoraStrings by a module initializer as the module
 * loads. Key names are written in the accessors, in AllKeys and in Keys with nothing linking them,
 * so any key change has to be made in all three places by hand.
 */
using Garvora.UI.Localization;

namespace Garvora.Tsd.Strings;

/// <summary>
/// El terminalinin görev ekranlarının UI kabuğu sözlüğü.
/// </summary>
public static class TasksStrings
{
    // ────────────────────────────────── GÖRÜNÜM ──────────────────────────────────

    public static string TabJournal => Table.Get("TabJournal");
    /// <summary>
    /// Like every accessor in this class, this one runs Get on each read, so the text is looked up
    /// at the moment it is shown rather than stored.
    /// </summary>
    public static string TabReports => Table.Get("TabReports");

    public static string FilterMine => Table.Get("FilterMine");
    public static string FilterAll => Table.Get("FilterAll");
    public static string TasksEmpty => Table.Get("TasksEmpty");
    public static string TasksEmptyAll => Table.Get("TasksEmptyAll");

    /// <summary>
    /// SavedCopy and DueAt take a time as object and do no formatting of their own.
    /// TasksScreens.Time and DateTime produce HH:mm and dd.MM HH:mm strings that a caller can pass
    /// in here.
    /// </summary>
    public static string SavedCopy(object time) => Table.Format("SavedCopy", ("time", time));

    public static string KindRecount => Table.Get("KindRecount");

    // ────────────────────────── DURUM / ÖNCELİK ETİKETLERİ ──────────────────────────

    public static string TaskNew => Table.Get("TaskNew");
    public static string TaskInProgress => Table.Get("TaskInProgress");
    public static string PrioUrgent => Table.Get("PrioUrgent");
    public static string PrioHigh => Table.Get("PrioHigh");
    public static string DueAt(object time) => Table.Format("DueAt", ("time", time));
    public static string Overdue => Table.Get("Overdue");
    public static string ItemsCount(object n) => Table.Format("ItemsCount", ("n", n));
    public static string TakenByMe => Table.Get("TakenByMe");
    public static string TakenByOther => Table.Get("TakenByOther");

    // ─────────────────────────── İŞ BUTONLARI / HATALAR ───────────────────────────

    public static string Open => Table.Get("Open");
    public static string Release => Table.Get("Release");
    public static string Done => Table.Get("Done");
    /// <summary>
    /// These share key names with StocktakeStrings but resolve against this class's tsdTasks table,
    /// so the task screens and the stocktake screen each get their own text.
    /// </summary>
    public static string Take => Table.Get("Take");
    public static string Taken => Table.Get("Taken");
    public static string TakenByAnother => Table.Get("TakenByAnother");
    public static string TakeForbidden => Table.Get("TakeForbidden");
    public static string NeedsNetwork => Table.Get("NeedsNetwork");
    /// <summary>
    /// ActionFailed forwards the caller's reason object unchanged as the value of the reason pair.
    /// </summary>
    public static string ActionFailed(object reason) => Table.Format("ActionFailed", ("reason", reason));
    public static string SessionOpenFailed => Table.Get("SessionOpenFailed");
    public static string NoScreen => Table.Get("NoScreen");

    // ────────────────────────────── GÖREV GÜNLÜĞÜ ──────────────────────────────

    public static string ClosesOnPost => Table.Get("ClosesOnPost");
    public static string Today => Table.Get("Today");
    public static string Yesterday => Table.Get("Yesterday");
    public static string JournalEmpty => Table.Get("JournalEmpty");
    /// <summary>
    /// JournalStats(5, 120) passes ("s", 5) and then ("n", 120). The placeholder names are short
    /// literals that the compiler does not check.
    /// </summary>
    public static string JournalStats(object s, object n) => Table.Format("JournalStats", ("s", s), ("n", n));
    public static string PerHour(object n) => Table.Format("PerHour", ("n", n));
    public static string NotAccepted(object n) => Table.Format("NotAccepted", ("n", n));

    // ───────────────────────────── EL RAPORLARI ─────────────────────────────

    public static string RepStock => Table.Get("RepStock");
    public static string RepUncounted => Table.Get("RepUncounted");
    public static string RepDiff => Table.Get("RepDiff");
    public static string Search => Table.Get("Search");
    public static string RepExpiry => Table.Get("RepExpiry");

    // ───────────────────────────── STOK RAPORU ─────────────────────────────

    public static string StockSummary(object n, object neg) => Table.Format("StockSummary", ("n", n), ("neg", neg));

    // ──────────────────────────── EKSİK SAYIM ────────────────────────────

    public static string NoOpenStocktake => Table.Get("NoOpenStocktake");
    public static string UncountedHint => Table.Get("UncountedHint");
    public static string AllCounted => Table.Get("AllCounted");
    public static string BlindHidden => Table.Get("BlindHidden");

    // ───────────────────────────── FARK RAPORU ─────────────────────────────

    public static string DiffRow(object fact, object plan) => Table.Format("DiffRow", ("fact", fact), ("plan", plan));
    /// <summary>
    /// NoDiff is the plain counterpart of DiffRow, which passes fact and then plan as two separate
    /// pairs.
    /// </summary>
    public static string NoDiff => Table.Get("NoDiff");

    // ─────────────────────────── SKT İZCİLİĞİ ───────────────────────────

    public static string Expired => Table.Get("Expired");
    public static string ExpiresToday => Table.Get("ExpiresToday");
    /// <summary>
    /// ExpiresIn passes its single value as n, while Expired and ExpiresToday take none, so
    /// choosing among the three is up to the caller.
    /// </summary>
    public static string ExpiresIn(object n) => Table.Format("ExpiresIn", ("n", n));
    public static string NoExpiry => Table.Get("NoExpiry");
    public static string Lot(object lot) => Table.Format("Lot", ("lot", lot));

    public static string UnsentCounts(object n) => Table.Format("UnsentCounts", ("n", n));

    // ─────────────────────────── UYARI KANALI ───────────────────────────

    public static string ChannelName => Table.Get("ChannelName");

    /// <summary>
    /// The channel and push texts take no arguments, so any varying detail in a notification has to
    /// be added by the caller.
    /// </summary>
    public static string ChannelDesc => Table.Get("ChannelDesc");

    public static string PushTitle => Table.Get("PushTitle");
    public static string PushBody => Table.Get("PushBody");

    /// <summary>
    /// The runtime calls RegisterTable once as the module loads. Reading Table here runs the static
    /// field initializers first, so GarvoraStrings receives the same instance the accessors use.
    /// </summary>
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// The resource base name and the id tsdTasks must match the embedded resources and whatever
    /// GarvoraStrings looks up by id, and changing either breaks every key of this class. AllKeys
    /// is not in accessor order (Take comes before Open, RepExpiry before Search), so code must not
    /// rely on the two lining up by position.
    /// </summary>
    public static readonly GarvoraStringTable Table = new(
        typeof(TasksStrings).Assembly,
        "Garvora.Tsd.Strings.TasksStrings",
        "tsdTasks");

    /// <summary><see cref="Keys"/> ile birebir.</summary>
    public static readonly string[] AllKeys =
    {
        "TabJournal", "TabReports", "FilterMine", "FilterAll",
        "TasksEmpty", "TasksEmptyAll", "SavedCopy", "KindRecount",
        "TaskNew", "TaskInProgress", "PrioUrgent", "PrioHigh", "DueAt", "Overdue", "ItemsCount",
        "TakenByMe", "TakenByOther", "Take", "Open", "Release", "Done", "Taken", "TakenByAnother",
        "TakeForbidden", "NeedsNetwork", "ActionFailed", "SessionOpenFailed", "NoScreen",
        "ClosesOnPost", "Today", "Yesterday", "JournalEmpty", "JournalStats", "PerHour", "NotAccepted",
        "RepStock", "RepUncounted", "RepDiff", "RepExpiry", "Search",
        "StockSummary",
        "NoOpenStocktake", "UncountedHint", "AllCounted", "BlindHidden",
        "DiffRow", "NoDiff",
        "Expired", "ExpiresToday", "ExpiresIn", "NoExpiry", "Lot", "UnsentCounts",
        "ChannelName", "ChannelDesc", "PushTitle", "PushBody",
    };

    /// <summary>String sabitleri — anahtarın adını birebir taşır.</summary>
    public static class Keys
    {
        /// <summary>
        /// Each name is repeated here as a constant for places that need a compile-time value. No
        /// accessor above reads these constants, so a typo in either place goes unnoticed by the
        /// compiler.
        /// </summary>
        public const string TabJournal = "TabJournal";
        public const string TabReports = "TabReports";
        public const string FilterMine = "FilterMine";
        public const string FilterAll = "FilterAll";
        public const string TasksEmpty = "TasksEmpty";
        public const string TasksEmptyAll = "TasksEmptyAll";
        public const string SavedCopy = "SavedCopy";
        public const string KindRecount = "KindRecount";
        public const string TaskNew = "TaskNew";
        public const string TaskInProgress = "TaskInProgress";
        public const string PrioUrgent = "PrioUrgent";
        public const string PrioHigh = "PrioHigh";
        public const string DueAt = "DueAt";
        public const string Overdue = "Overdue";
        public const string ItemsCount = "ItemsCount";
        public const string TakenByMe = "TakenByMe";
        public const string TakenByOther = "TakenByOther";
        public const string Take = "Take";
        public const string Open = "Open";
        public const string Release = "Release";
        public const string Done = "Done";
        public const string Taken = "Taken";
        public const string TakenByAnother = "TakenByAnother";
        public const string TakeForbidden = "TakeForbidden";
        public const string NeedsNetwork = "NeedsNetwork";
        public const string ActionFailed = "ActionFailed";
        public const string SessionOpenFailed = "SessionOpenFailed";
        public const string NoScreen = "NoScreen";
        public const string ClosesOnPost = "ClosesOnPost";
        public const string Today = "Today";
        public const string Yesterday = "Yesterday";
        public const string JournalEmpty = "JournalEmpty";
        public const string JournalStats = "JournalStats";
        public const string PerHour = "PerHour";
        public const string NotAccepted = "NotAccepted";
        public const string RepStock = "RepStock";
        public const string RepUncounted = "RepUncounted";
        public const string RepDiff = "RepDiff";
        public const string RepExpiry = "RepExpiry";
        public const string Search = "Search";
        public const string StockSummary = "StockSummary";
        public const string NoOpenStocktake = "NoOpenStocktake";
        public const string UncountedHint = "UncountedHint";
        public const string AllCounted = "AllCounted";
        public const string BlindHidden = "BlindHidden";
        public const string DiffRow = "DiffRow";
        public const string NoDiff = "NoDiff";
        public const string Expired = "Expired";
        public const string ExpiresToday = "ExpiresToday";
        public const string ExpiresIn = "ExpiresIn";
        public const string NoExpiry = "NoExpiry";
        public const string Lot = "Lot";
        public const string UnsentCounts = "UnsentCounts";
        public const string ChannelName = "ChannelName";
        public const string ChannelDesc = "ChannelDesc";
        public const string PushTitle = "PushTitle";
        public const string PushBody = "PushBody";
    }
}
