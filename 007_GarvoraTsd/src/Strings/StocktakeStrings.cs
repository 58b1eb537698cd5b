/*
 * Exposes the stocktake screen's UI texts as static members, each of which reads one key from a
 * single GarvoraStringTable. A member either returns plain text through Get or returns a filled-in
 * message through Format, which receives (name, value) pairs. The table is built from this
 * assembly's embedded resources. A module initializer hands it to GarvoraStrings when the module
 * loads, so the registry and the accessors share one instance. Every key name is written three
 * times, as a literal in its accessor, in AllKeys and in the nested Keys constants, and nothing
 * here ties them together, so adding, renaming or removing a key means editing all three places by
 * hand.
 */
using Garvora.UI.Localization;

namespace Garvora.Tsd.Strings;

/// <summary>
/// TSD sayım ekranının UI kabuğu sözlüğü.
/// </summary>
public static class StocktakeStrings
{
    /// <summary>
    /// Each accessor is an expression-bodied property, so Get runs again on every read and nothing
    /// is cached here. A caller that stores the returned string keeps that text even if a later
    /// read would return something else.
    /// </summary>
    public static string NewStocktake => Table.Get("NewStocktake");
    public static string OpenStocktakes => Table.Get("OpenStocktakes");
    public static string NoOpen => Table.Get("NoOpen");
    public static string Join => Table.Get("Join");
    public static string JoinHint => Table.Get("JoinHint");

    public static string ScopeTitle => Table.Get("ScopeTitle");
    public static string ScopeFull => Table.Get("ScopeFull");
    public static string ScopeCategories => Table.Get("ScopeCategories");
    public static string ScopeSuppliers => Table.Get("ScopeSuppliers");
    public static string ScopeCells => Table.Get("ScopeCells");
    public static string ScopeProducts => Table.Get("ScopeProducts");

    public static string PickAtLeastOne => Table.Get("PickAtLeastOne");

    public static string RuleTitle => Table.Get("RuleTitle");
    public static string RuleSumZones => Table.Get("RuleSumZones");
    public static string RuleLastRecount => Table.Get("RuleLastRecount");

    /// <summary>
    /// BlindOn and BlindOff are two separate keys rather than one message with a flag, so the
    /// screen has to pick one of them from its own state.
    /// </summary>
    public static string BlindOn => Table.Get("BlindOn");

    public static string BlindOff => Table.Get("BlindOff");
    public static string Start => Table.Get("Start");

    /// <summary>
    /// Format gets the key and one (name, value) pair. The value is typed object and is passed on
    /// without conversion, so Zone(3) sends ("zone", 3) and any rendering of the 3 happens inside
    /// Format.
    /// </summary>
    public static string Zone(object zone) => Table.Format("Zone", ("zone", zone));
    public static string ZoneMine => Table.Get("ZoneMine");
    public static string ZoneChange => Table.Get("ZoneChange");
    public static string ZoneField => Table.Get("ZoneField");
    public static string Save => Table.Get("Save");

    public static string TabCount => Table.Get("TabCount");
    /// <summary>
    /// The three tab labels each take one count and share the placeholder name n. That name is a
    /// string literal, so the compiler does not check it against anything.
    /// </summary>
    public static string TabRemaining(object n) => Table.Format("TabRemaining", ("n", n));
    public static string TabDiscrepancies(object n) => Table.Format("TabDiscrepancies", ("n", n));
    public static string TabRecount(object n) => Table.Format("TabRecount", ("n", n));

    /// <summary>
    /// Two arguments become two pairs in this order: Progress(12, 40) passes ("done", 12) and then
    /// ("total", 40). ProgressNoScope is the one-argument form, used when no total is passed.
    /// </summary>
    public static string Progress(object done, object total) => Table.Format("Progress", ("done", done), ("total", total));
    public static string ProgressNoScope(object n) => Table.Format("ProgressNoScope", ("n", n));

    public static string Multiscan => Table.Get("Multiscan");

    public static string MultiscanTitle => Table.Get("MultiscanTitle");
    /// <summary>
    /// BoxesRow takes the box count and the per value as two pairs. BoxesNoPack is the same message
    /// without the per value.
    /// </summary>
    public static string BoxesRow(object boxes, object per) => Table.Format("BoxesRow", ("boxes", boxes), ("per", per));
    public static string BoxesNoPack(object boxes) => Table.Format("BoxesNoPack", ("boxes", boxes));

    public static string SsccNeedsProduct(object n) => Table.Format("SsccNeedsProduct", ("n", n));
    public static string UnresolvedCodes(object n) => Table.Format("UnresolvedCodes", ("n", n));
    public static string ConfirmAdd => Table.Get("ConfirmAdd");

    /// <summary>
    /// Mine, total and book quantity are three separate one-argument messages, so a screen that
    /// shows them together has to compose them itself.
    /// </summary>
    public static string CountedMine(object mine) => Table.Format("CountedMine", ("mine", mine));
    public static string CountedTotal(object total) => Table.Format("CountedTotal", ("total", total));
    public static string BookQty(object qty) => Table.Format("BookQty", ("qty", qty));
    public static string EnterCount => Table.Get("EnterCount");

    public static string SetCountHint => Table.Get("SetCountHint");

    public static string NothingRemaining => Table.Get("NothingRemaining");
    public static string ZeroRemaining => Table.Get("ZeroRemaining");
    public static string ZeroRemainingConfirm(object n) => Table.Format("ZeroRemainingConfirm", ("n", n));
    public static string ZeroDone(object n) => Table.Format("ZeroDone", ("n", n));
    public static string NoDiscrepancies => Table.Get("NoDiscrepancies");
    public static string DiscrepanciesHidden => Table.Get("DiscrepanciesHidden");
    /// <summary>
    /// Delta passes the difference as given. Any sign or number formatting comes from the caller or
    /// from Format, not from this accessor.
    /// </summary>
    public static string Delta(object delta) => Table.Format("Delta", ("delta", delta));

    public static string RecountSelf => Table.Get("RecountSelf");
    public static string RecountSend(object n) => Table.Format("RecountSend", ("n", n));
    public static string RecountTitle(object n) => Table.Format("RecountTitle", ("n", n));
    public static string RecountSent => Table.Get("RecountSent");
    /// <summary>
    /// RecountFailed forwards whatever reason object the caller supplies, unchanged, as the value
    /// of the reason pair.
    /// </summary>
    public static string RecountFailed(object reason) => Table.Format("RecountFailed", ("reason", reason));
    public static string RecountNotYours => Table.Get("RecountNotYours");
    public static string NoRecount => Table.Get("NoRecount");

    /// <summary>
    /// Take, Taken and NeedsNetwork also exist in TasksStrings, but that class reads them from its
    /// own table with the id tsdTasks. The two sets of accessors are therefore independent and can
    /// return different text for the same key name.
    /// </summary>
    public static string Take => Table.Get("Take");
    public static string Taken => Table.Get("Taken");

    public static string RecountEnter => Table.Get("RecountEnter");
    public static string RecountDone => Table.Get("RecountDone");
    public static string RecountSaved => Table.Get("RecountSaved");
    public static string NeedsNetwork => Table.Get("NeedsNetwork");

    public static string UnknownCodes(object n) => Table.Format("UnknownCodes", ("n", n));
    public static string LateLines(object n) => Table.Format("LateLines", ("n", n));
    public static string Pending(object n) => Table.Format("Pending", ("n", n));

    public static string ShowCode => Table.Get("ShowCode");
    public static string ShowCodeHint => Table.Get("ShowCodeHint");
    public static string Reopen => Table.Get("Reopen");
    public static string Posted => Table.Get("Posted");

    /// <summary>
    /// The category labels are plain lookups with no mapping from any category value in this class,
    /// so choosing the right label for an item is left to the caller.
    /// </summary>
    public static string CatMeat => Table.Get("CatMeat");
    public static string CatFish => Table.Get("CatFish");
    public static string CatDairy => Table.Get("CatDairy");
    public static string CatVegetables => Table.Get("CatVegetables");
    public static string CatGrocery => Table.Get("CatGrocery");
    public static string CatFrozen => Table.Get("CatFrozen");
    public static string CatBakery => Table.Get("CatBakery");
    public static string CatBeverage => Table.Get("CatBeverage");
    public static string CatAlcohol => Table.Get("CatAlcohol");
    public static string CatSpice => Table.Get("CatSpice");
    public static string CatNonfood => Table.Get("CatNonfood");
    public static string CatOther => Table.Get("CatOther");

    public static string BindCode => Table.Get("BindCode");
    /// <summary>
    /// BindSessionOnly is one of three two-argument messages here, alongside Progress and BoxesRow.
    /// Its name and reason are passed in that order as separate pairs, while BindCode takes no
    /// argument.
    /// </summary>
    public static string BindSessionOnly(object name, object reason) => Table.Format("BindSessionOnly", ("name", name), ("reason", reason));

    /// <summary>
    /// ModuleInitializer makes the runtime call RegisterTable once when this module loads. Reading
    /// Table inside it runs the class's static field initializers first, so GarvoraStrings receives
    /// the same instance that every accessor here reads.
    /// </summary>
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// The resource base name and the short id must stay in step with the embedded resources and
    /// with what GarvoraStrings looks up by that id; renaming either one breaks lookup for every
    /// key in this class.
    /// </summary>
    public static readonly GarvoraStringTable Table = new(
        typeof(StocktakeStrings).Assembly,
        "Garvora.Tsd.Strings.StocktakeStrings",
        "tsdStocktake");

    /// <summary><see cref="Keys"/> ile birebir.</summary>
    public static readonly string[] AllKeys =
    {
        "NewStocktake", "OpenStocktakes", "NoOpen", "Join", "JoinHint",
        "ScopeTitle", "ScopeFull", "ScopeCategories", "ScopeSuppliers", "ScopeCells",
        "ScopeProducts", "PickAtLeastOne", "RuleTitle", "RuleSumZones", "RuleLastRecount", "BlindOn", "BlindOff",
        "Start", "Zone", "ZoneMine", "ZoneChange", "ZoneField", "Save",
        "TabCount", "TabRemaining", "TabDiscrepancies", "TabRecount", "Progress", "ProgressNoScope",
        "Multiscan", "MultiscanTitle", "BoxesRow", "BoxesNoPack", "SsccNeedsProduct", "UnresolvedCodes", "ConfirmAdd",
        "CountedMine", "CountedTotal", "BookQty", "EnterCount", "SetCountHint",
        "NothingRemaining", "ZeroRemaining", "ZeroRemainingConfirm", "ZeroDone",
        "NoDiscrepancies", "DiscrepanciesHidden", "Delta",
        "RecountSelf", "RecountSend", "RecountTitle", "RecountSent", "RecountFailed", "RecountNotYours", "NoRecount",
        "Take", "Taken", "RecountEnter", "RecountDone", "RecountSaved", "NeedsNetwork",
        "UnknownCodes", "LateLines", "Pending", "ShowCode", "ShowCodeHint", "Reopen", "Posted",
        "CatMeat", "CatFish", "CatDairy", "CatVegetables", "CatGrocery", "CatFrozen", "CatBakery",
        "CatBeverage", "CatAlcohol", "CatSpice", "CatNonfood", "CatOther", "BindCode", "BindSessionOnly",
    };

    /// <summary>String sabitleri — anahtarın adını birebir taşır.</summary>
    public static class Keys
    {
        /// <summary>
        /// The nested class holds the key names as compile-time constants, for code that needs a
        /// key where only a constant is allowed, such as a switch label or an attribute argument.
        /// The accessors above use their own literals instead of these constants, so a constant and
        /// its accessor can drift apart unnoticed.
        /// </summary>
        public const string NewStocktake = "NewStocktake";
        public const string OpenStocktakes = "OpenStocktakes";
        public const string NoOpen = "NoOpen";
        public const string Join = "Join";
        public const string JoinHint = "JoinHint";

        public const string ScopeTitle = "ScopeTitle";
        public const string ScopeFull = "ScopeFull";
        public const string ScopeCategories = "ScopeCategories";
        public const string ScopeSuppliers = "ScopeSuppliers";
        public const string ScopeCells = "ScopeCells";
        public const string ScopeProducts = "ScopeProducts";
        public const string PickAtLeastOne = "PickAtLeastOne";
        public const string RuleTitle = "RuleTitle";
        public const string RuleSumZones = "RuleSumZones";
        public const string RuleLastRecount = "RuleLastRecount";
        public const string BlindOn = "BlindOn";
        public const string BlindOff = "BlindOff";
        public const string Start = "Start";

        public const string Zone = "Zone";
        public const string ZoneMine = "ZoneMine";
        public const string ZoneChange = "ZoneChange";
        public const string ZoneField = "ZoneField";
        public const string Save = "Save";

        public const string TabCount = "TabCount";
        public const string TabRemaining = "TabRemaining";
        public const string TabDiscrepancies = "TabDiscrepancies";
        public const string TabRecount = "TabRecount";
        public const string Progress = "Progress";
        public const string ProgressNoScope = "ProgressNoScope";

        public const string Multiscan = "Multiscan";
        public const string MultiscanTitle = "MultiscanTitle";
        public const string BoxesRow = "BoxesRow";
        public const string BoxesNoPack = "BoxesNoPack";
        public const string SsccNeedsProduct = "SsccNeedsProduct";
        public const string UnresolvedCodes = "UnresolvedCodes";
        public const string ConfirmAdd = "ConfirmAdd";

        public const string CountedMine = "CountedMine";
        public const string CountedTotal = "CountedTotal";
        public const string BookQty = "BookQty";
        public const string EnterCount = "EnterCount";
        public const string SetCountHint = "SetCountHint";
        public const string NothingRemaining = "NothingRemaining";
        public const string ZeroRemaining = "ZeroRemaining";
        public const string ZeroRemainingConfirm = "ZeroRemainingConfirm";
        public const string ZeroDone = "ZeroDone";
        public const string NoDiscrepancies = "NoDiscrepancies";
        public const string DiscrepanciesHidden = "DiscrepanciesHidden";
        public const string Delta = "Delta";

        public const string RecountSelf = "RecountSelf";
        public const string RecountSend = "RecountSend";
        public const string RecountTitle = "RecountTitle";
        public const string RecountSent = "RecountSent";
        public const string RecountFailed = "RecountFailed";
        public const string RecountNotYours = "RecountNotYours";
        public const string NoRecount = "NoRecount";

        public const string Take = "Take";
        public const string Taken = "Taken";
        public const string RecountEnter = "RecountEnter";
        public const string RecountDone = "RecountDone";
        public const string RecountSaved = "RecountSaved";
        public const string NeedsNetwork = "NeedsNetwork";
        public const string UnknownCodes = "UnknownCodes";
        public const string LateLines = "LateLines";
        public const string Pending = "Pending";
        public const string ShowCode = "ShowCode";
        public const string ShowCodeHint = "ShowCodeHint";
        public const string Reopen = "Reopen";
        public const string Posted = "Posted";

        /// <summary>
        /// Every constant's value equals its own name, which lets AllKeys, Keys and the accessor
        /// literals be compared by eye when checking that all three still agree.
        /// </summary>
        public const string CatMeat = "CatMeat";
        public const string CatFish = "CatFish";
        public const string CatDairy = "CatDairy";
        public const string CatVegetables = "CatVegetables";
        public const string CatGrocery = "CatGrocery";
        public const string CatFrozen = "CatFrozen";
        public const string CatBakery = "CatBakery";
        public const string CatBeverage = "CatBeverage";
        public const string CatAlcohol = "CatAlcohol";
        public const string CatSpice = "CatSpice";
        public const string CatNonfood = "CatNonfood";
        public const string CatOther = "CatOther";

        /// <summary>
        /// These two are also the last entries in AllKeys. When adding a key, put it in the
        /// accessor list, in AllKeys and in this class together.
        /// </summary>
        public const string BindCode = "BindCode";
        public const string BindSessionOnly = "BindSessionOnly";
    }
}
