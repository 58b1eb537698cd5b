/*
 * Gives the receiving screens typed access to their localized texts. One GarvoraStringTable holds
 * every text in this group. Plain properties fetch a text by key through Table.Get, and methods
 * with arguments pass named values to Table.Format. The same key strings appear three times: in
 * AllKeys, in the property bodies and in the nested Keys constants. In this class those three
 * lists hold the same keys in the same order, so adding or renaming a text means editing all
 * three. A module initializer hands the table to GarvoraStrings when the module loads.
 */
using Garvora.UI.Localization;

namespace Garvora.Tsd.Strings;

/// <summary>
/// The class holds no state beyond its two readonly fields. Every property and method is
/// expression-bodied, so its body runs again on each access and the text is fetched from Table each
/// time rather than stored here.
/// </summary>
public static class ReceivingStrings
{
    /// <summary>
    /// Built during the class's static initialization from this assembly, a name equal to the
    /// class's full name and a third identifier. Renaming the namespace or class does not change
    /// the second argument, which stays fixed. RegisterTable reads this field, and reading a static
    /// field forces these initializers to run first, so registration never sees a null table.
    /// </summary>
    public static readonly GarvoraStringTable Table =
        new(typeof(ReceivingStrings).Assembly, "Garvora.Tsd.Strings.ReceivingStrings", "tsdReceiving");

    /// <summary>
    /// Lists every key of the group as data, in the same sections the properties and Keys use.
    /// Nothing in this class reads the array. A key left out of it can still be reached through its
    /// property or constant, so a gap here is easy to miss.
    /// </summary>
    public static readonly string[] AllKeys =
    {
        // Основания приёмки
        "BasesTitle",
        "BasisPurchaseOrder",
        "BasisInvoice",
        "BasisInvoiceHint",
        "BasisNone",
        "BasisNoneHint",
        "PoListTitle",
        "PoNone",
        "PoNoSupplier",
        "PoLines",
        "PoExpected",
        "PoOverdue",
        "BasesOffline",
        "BasesFailed",
        "InvoiceUnavailableCloud",

        // Счёт
        "InvoiceTitle",
        "InvoiceHint",
        "InvoiceAddPage",
        "InvoicePages",
        "InvoiceRemovePage",
        "InvoiceRecognize",
        "InvoiceUploading",
        "InvoiceRecognizing",
        "InvoiceLinesFound",
        "InvoiceFailed",
        "InvoiceTimeout",
        "InvoiceReviewTitle",
        "InvoiceDocNumber",
        "InvoiceMatched",
        "InvoiceChoose",
        "InvoiceNotInCatalog",
        "InvoiceSkip",
        "InvoiceStart",
        "InvoicePlanEmpty",

        // Приёмка по заказу
        "TabLines",
        "TabPlan",
        "TabDiscrepancies",
        "BlindNote",
        "Progress",
        "PlanFact",
        "StatusShort",
        "StatusOver",
        "StatusExtra",
        "StatusWaiting",
        "StatusMatch",
        "StatusUnknown",
        "NoDiscrepancies",
        "Packs",
        "PacksHint",

        // Партии
        "BatchTitle",
        "BatchLot",
        "BatchExpiry",
        "BatchExpiryRequired",
        "BatchExpiryBad",
        "BatchSave",
        "BatchExpired",
        "BatchChip",
        "BatchChange",

        // Соучастники
        "Participants",
        "JoinTitle",
        "JoinHint",
        "LateAfterSubmit",

        // Решение менеджера
        "WaitingManager",
        "PostedDocs",
        "PoReceivedFull",
        "PoReceivedPartial",

        // Накладная-счёт
        "ActButton",
        "ActSaved",
        "ActFailed",
        "ActNoPlan",

        // Тупики
        "BoxLater",
        "Reopen",

        // Режим подбора
        "ExtraScan",
        "OverPlanScan",

        // Объединение заказов
        "BasisPoLabel",
        "BasisMergedLabel",
        "MergeTitle",
        "MergeHint",
        "MergeStart",
        "SubstituteHint",
        "SubstituteNo",
        "SubstituteDone",
        "LineWarehouse",
        "LineWarehouseOwn",
        "MergeLimit",

        // Итоги по заказам
        "PoOrdersTitle",
        "PoOrderReceived",
        "PoOrderPartial",
        "PoOrderUnchanged",

        // Выбор склада
        "LineWarehouseTo",

        // Общее
        "BasisInvoiceLabel",
        "BasisNoneLabel",
        "Loading",
        "Close",
    };

    /// <summary>
    /// Each plain property is a single Table.Get call whose key literal matches the property name.
    /// The literal, not the property name, decides which text comes back, so renaming only the
    /// property leaves the lookup unchanged.
    /// </summary>
    public static string BasesTitle => Table.Get("BasesTitle");

    public static string BasisPurchaseOrder => Table.Get("BasisPurchaseOrder");

    public static string BasisInvoice => Table.Get("BasisInvoice");

    public static string BasisInvoiceHint => Table.Get("BasisInvoiceHint");

    public static string BasisNone => Table.Get("BasisNone");

    public static string BasisNoneHint => Table.Get("BasisNoneHint");

    public static string PoListTitle => Table.Get("PoListTitle");

    public static string PoNone => Table.Get("PoNone");

    public static string PoNoSupplier => Table.Get("PoNoSupplier");

    /// <summary>
    /// Texts with slots go through Table.Format, with each argument paired with a name. For
    /// PoLines(3, 10) the table receives ("n", 3) and ("total", 10). Arguments are typed object, so
    /// numbers, dates and strings pass without conversion here, and any formatting is left to the
    /// table.
    /// </summary>
    public static string PoLines(object n, object total) =>
        Table.Format("PoLines", ("n", n), ("total", total));

    /// <summary>
    /// The value goes to the table under "date" untouched. A DateTime arrives boxed and is not
    /// turned into text in this class.
    /// </summary>
    public static string PoExpected(object date) =>
        Table.Format("PoExpected", ("date", date));

    public static string PoOverdue => Table.Get("PoOverdue");

    public static string BasesOffline => Table.Get("BasesOffline");

    /// <summary>
    /// The reason is forwarded as given, under "reason". InvoiceFailed and ActFailed below follow
    /// the same pattern with the same slot name.
    /// </summary>
    public static string BasesFailed(object reason) =>
        Table.Format("BasesFailed", ("reason", reason));

    public static string InvoiceUnavailableCloud => Table.Get("InvoiceUnavailableCloud");

    public static string InvoiceTitle => Table.Get("InvoiceTitle");

    public static string InvoiceHint => Table.Get("InvoiceHint");

    public static string InvoiceAddPage => Table.Get("InvoiceAddPage");

    /// <summary>
    /// Single slot "n": InvoicePages(2) sends ("n", 2).
    /// </summary>
    public static string InvoicePages(object n) =>
        Table.Format("InvoicePages", ("n", n));

    public static string InvoiceRemovePage => Table.Get("InvoiceRemovePage");

    public static string InvoiceRecognize => Table.Get("InvoiceRecognize");

    public static string InvoiceUploading => Table.Get("InvoiceUploading");

    public static string InvoiceRecognizing => Table.Get("InvoiceRecognizing");

    /// <summary>
    /// The count goes under "n", the same slot name most count-taking methods here use.
    /// </summary>
    public static string InvoiceLinesFound(object n) =>
        Table.Format("InvoiceLinesFound", ("n", n));

    public static string InvoiceFailed(object reason) =>
        Table.Format("InvoiceFailed", ("reason", reason));

    public static string InvoiceTimeout => Table.Get("InvoiceTimeout");

    public static string InvoiceReviewTitle => Table.Get("InvoiceReviewTitle");

    /// <summary>
    /// The document number is passed under "number", the same slot name BasisInvoiceLabel uses.
    /// </summary>
    public static string InvoiceDocNumber(object number) =>
        Table.Format("InvoiceDocNumber", ("number", number));

    public static string InvoiceMatched => Table.Get("InvoiceMatched");

    public static string InvoiceChoose => Table.Get("InvoiceChoose");

    public static string InvoiceNotInCatalog => Table.Get("InvoiceNotInCatalog");

    public static string InvoiceSkip => Table.Get("InvoiceSkip");

    public static string InvoiceStart => Table.Get("InvoiceStart");

    public static string InvoicePlanEmpty => Table.Get("InvoicePlanEmpty");

    public static string TabLines => Table.Get("TabLines");

    public static string TabPlan => Table.Get("TabPlan");

    /// <summary>
    /// Unlike TabLines and TabPlan, this tab caption takes a count under "n", so it goes through
    /// Format rather than Get.
    /// </summary>
    public static string TabDiscrepancies(object n) =>
        Table.Format("TabDiscrepancies", ("n", n));

    public static string BlindNote => Table.Get("BlindNote");

    /// <summary>
    /// Two slots, filled in parameter order: Progress(4, 12) sends ("done", 4) then ("total", 12).
    /// Swapped arguments at a call site swap the numbers in the text, since nothing here compares
    /// them.
    /// </summary>
    public static string Progress(object done, object total) =>
        Table.Format("Progress", ("done", done), ("total", total));

    /// <summary>
    /// The slot names are "q" and "total": PlanFact(5, 8) sends ("q", 5) and ("total", 8).
    /// </summary>
    public static string PlanFact(object q, object total) =>
        Table.Format("PlanFact", ("q", q), ("total", total));

    /// <summary>
    /// StatusShort and StatusOver both send one value under "q". The method called, not the value,
    /// picks the key, so StatusShort(2) and StatusOver(2) pass identical data to different texts.
    /// </summary>
    public static string StatusShort(object q) =>
        Table.Format("StatusShort", ("q", q));

    public static string StatusOver(object q) =>
        Table.Format("StatusOver", ("q", q));

    /// <summary>
    /// StatusExtra, StatusWaiting, StatusMatch and StatusUnknown take no value. Choosing among the
    /// status texts is left to the caller, which picks the member to call.
    /// </summary>
    public static string StatusExtra => Table.Get("StatusExtra");

    public static string StatusWaiting => Table.Get("StatusWaiting");

    public static string StatusMatch => Table.Get("StatusMatch");

    public static string StatusUnknown => Table.Get("StatusUnknown");

    public static string NoDiscrepancies => Table.Get("NoDiscrepancies");

    public static string Packs => Table.Get("Packs");

    /// <summary>
    /// Takes a quantity under "q", while Packs above has no slot. They are separate keys, not one
    /// text with an optional value.
    /// </summary>
    public static string PacksHint(object q) =>
        Table.Format("PacksHint", ("q", q));

    /// <summary>
    /// The item name goes under "name", as in ExtraScan, OverPlanScan, SubstituteDone and
    /// LineWarehouseTo.
    /// </summary>
    public static string BatchTitle(object name) =>
        Table.Format("BatchTitle", ("name", name));

    public static string BatchLot => Table.Get("BatchLot");

    public static string BatchExpiry => Table.Get("BatchExpiry");

    public static string BatchExpiryRequired => Table.Get("BatchExpiryRequired");

    public static string BatchExpiryBad => Table.Get("BatchExpiryBad");

    public static string BatchSave => Table.Get("BatchSave");

    public static string BatchExpired => Table.Get("BatchExpired");

    /// <summary>
    /// BatchChip("L7", d) sends ("lot", "L7") and ("date", d). Either argument may be any object,
    /// including null, since nothing here checks it.
    /// </summary>
    public static string BatchChip(object lot, object date) =>
        Table.Format("BatchChip", ("lot", lot), ("date", date));

    public static string BatchChange => Table.Get("BatchChange");

    /// <summary>
    /// The count goes under "n" with no checks; zero or a negative value reaches the table as is.
    /// </summary>
    public static string Participants(object n) =>
        Table.Format("Participants", ("n", n));

    public static string JoinTitle => Table.Get("JoinTitle");

    public static string JoinHint => Table.Get("JoinHint");

    /// <summary>
    /// One value under "n"; this class only renders the text and does not track submission.
    /// </summary>
    public static string LateAfterSubmit(object n) =>
        Table.Format("LateAfterSubmit", ("n", n));

    public static string WaitingManager => Table.Get("WaitingManager");

    /// <summary>
    /// The document value goes under "doc" as given.
    /// </summary>
    public static string PostedDocs(object doc) =>
        Table.Format("PostedDocs", ("doc", doc));

    public static string PoReceivedFull => Table.Get("PoReceivedFull");

    /// <summary>
    /// PoReceivedPartial takes a count under "n", while PoReceivedFull above takes none.
    /// </summary>
    public static string PoReceivedPartial(object n) =>
        Table.Format("PoReceivedPartial", ("n", n));

    public static string ActButton => Table.Get("ActButton");

    /// <summary>
    /// The file value goes under "file"; no path handling happens here.
    /// </summary>
    public static string ActSaved(object file) =>
        Table.Format("ActSaved", ("file", file));

    public static string ActFailed(object reason) =>
        Table.Format("ActFailed", ("reason", reason));

    public static string ActNoPlan => Table.Get("ActNoPlan");

    public static string BoxLater => Table.Get("BoxLater");

    public static string Reopen => Table.Get("Reopen");

    /// <summary>
    /// ExtraScan and OverPlanScan share the slot name "name" and differ only in key.
    /// </summary>
    public static string ExtraScan(object name) =>
        Table.Format("ExtraScan", ("name", name));

    public static string OverPlanScan(object name) =>
        Table.Format("OverPlanScan", ("name", name));

    /// <summary>
    /// The supplier goes under "supplier". BasisMergedLabel below adds a count "n" ahead of it.
    /// </summary>
    public static string BasisPoLabel(object supplier) =>
        Table.Format("BasisPoLabel", ("supplier", supplier));

    /// <summary>
    /// BasisMergedLabel(3, s) sends ("n", 3) and ("supplier", s) in that order.
    /// </summary>
    public static string BasisMergedLabel(object n, object supplier) =>
        Table.Format("BasisMergedLabel", ("n", n), ("supplier", supplier));

    public static string MergeTitle => Table.Get("MergeTitle");

    public static string MergeHint => Table.Get("MergeHint");

    public static string MergeStart => Table.Get("MergeStart");

    public static string SubstituteHint => Table.Get("SubstituteHint");

    public static string SubstituteNo => Table.Get("SubstituteNo");

    /// <summary>
    /// Two slots: the substituted item under "name" and the planned one under "planned".
    /// </summary>
    public static string SubstituteDone(object name, object planned) =>
        Table.Format("SubstituteDone", ("name", name), ("planned", planned));

    public static string LineWarehouse => Table.Get("LineWarehouse");

    public static string LineWarehouseOwn => Table.Get("LineWarehouseOwn");

    /// <summary>
    /// The count goes under "n". This class enforces no limit; it only builds the text.
    /// </summary>
    public static string MergeLimit(object n) =>
        Table.Format("MergeLimit", ("n", n));

    public static string PoOrdersTitle => Table.Get("PoOrdersTitle");

    /// <summary>
    /// PoOrderReceived, PoOrderPartial and PoOrderUnchanged each pass one value under "no" and
    /// differ only in key. The caller picks the outcome by choosing which method to call.
    /// </summary>
    public static string PoOrderReceived(object no) =>
        Table.Format("PoOrderReceived", ("no", no));

    public static string PoOrderPartial(object no) =>
        Table.Format("PoOrderPartial", ("no", no));

    public static string PoOrderUnchanged(object no) =>
        Table.Format("PoOrderUnchanged", ("no", no));

    /// <summary>
    /// Takes a name under "name", unlike LineWarehouse and LineWarehouseOwn, which have no slot.
    /// </summary>
    public static string LineWarehouseTo(object name) =>
        Table.Format("LineWarehouseTo", ("name", name));

    /// <summary>
    /// The number goes under "number"; BasisNoneLabel, the plain property below it, has no slot.
    /// </summary>
    public static string BasisInvoiceLabel(object number) =>
        Table.Format("BasisInvoiceLabel", ("number", number));

    public static string BasisNoneLabel => Table.Get("BasisNoneLabel");

    public static string Loading => Table.Get("Loading");

    /// <summary>
    /// The last plain lookup. Like the others, it calls Table.Get on every access.
    /// </summary>
    public static string Close => Table.Get("Close");

    /// <summary>Ключи UI-строк.</summary>
    public static class Keys
    {
        /// <summary>
        /// Each constant's value matches its name and the literals in AllKeys and the property
        /// bodies. Being const, a value is copied into calling code at compile time, so changing
        /// one needs other assemblies that use it to be recompiled. Constants can also serve as
        /// switch labels and attribute arguments.
        /// </summary>
        public const string BasesTitle = "BasesTitle";
        public const string BasisPurchaseOrder = "BasisPurchaseOrder";
        public const string BasisInvoice = "BasisInvoice";
        public const string BasisInvoiceHint = "BasisInvoiceHint";
        public const string BasisNone = "BasisNone";
        public const string BasisNoneHint = "BasisNoneHint";
        public const string PoListTitle = "PoListTitle";
        public const string PoNone = "PoNone";
        public const string PoNoSupplier = "PoNoSupplier";
        public const string PoLines = "PoLines";
        public const string PoExpected = "PoExpected";
        public const string PoOverdue = "PoOverdue";
        public const string BasesOffline = "BasesOffline";
        public const string BasesFailed = "BasesFailed";
        public const string InvoiceUnavailableCloud = "InvoiceUnavailableCloud";

        /// <summary>
        /// Blank lines split the constants into the same groups as the commented sections of
        /// AllKeys; this group starts with the invoice keys.
        /// </summary>
        public const string InvoiceTitle = "InvoiceTitle";
        public const string InvoiceHint = "InvoiceHint";
        public const string InvoiceAddPage = "InvoiceAddPage";
        public const string InvoicePages = "InvoicePages";
        public const string InvoiceRemovePage = "InvoiceRemovePage";
        public const string InvoiceRecognize = "InvoiceRecognize";
        public const string InvoiceUploading = "InvoiceUploading";
        public const string InvoiceRecognizing = "InvoiceRecognizing";
        public const string InvoiceLinesFound = "InvoiceLinesFound";
        public const string InvoiceFailed = "InvoiceFailed";
        public const string InvoiceTimeout = "InvoiceTimeout";
        public const string InvoiceReviewTitle = "InvoiceReviewTitle";
        public const string InvoiceDocNumber = "InvoiceDocNumber";
        public const string InvoiceMatched = "InvoiceMatched";
        public const string InvoiceChoose = "InvoiceChoose";
        public const string InvoiceNotInCatalog = "InvoiceNotInCatalog";
        public const string InvoiceSkip = "InvoiceSkip";
        public const string InvoiceStart = "InvoiceStart";
        public const string InvoicePlanEmpty = "InvoicePlanEmpty";

        /// <summary>
        /// These start the group matching the order-receiving section of AllKeys, from the tab keys
        /// through PacksHint.
        /// </summary>
        public const string TabLines = "TabLines";
        public const string TabPlan = "TabPlan";
        public const string TabDiscrepancies = "TabDiscrepancies";
        public const string BlindNote = "BlindNote";
        public const string Progress = "Progress";
        public const string PlanFact = "PlanFact";
        public const string StatusShort = "StatusShort";
        public const string StatusOver = "StatusOver";
        public const string StatusExtra = "StatusExtra";
        public const string StatusWaiting = "StatusWaiting";
        public const string StatusMatch = "StatusMatch";
        public const string StatusUnknown = "StatusUnknown";
        public const string NoDiscrepancies = "NoDiscrepancies";
        public const string Packs = "Packs";
        public const string PacksHint = "PacksHint";

        /// <summary>
        /// These start the group matching the batch section of AllKeys, which the Batch methods
        /// above use.
        /// </summary>
        public const string BatchTitle = "BatchTitle";
        public const string BatchLot = "BatchLot";
        public const string BatchExpiry = "BatchExpiry";
        public const string BatchExpiryRequired = "BatchExpiryRequired";
        public const string BatchExpiryBad = "BatchExpiryBad";
        public const string BatchSave = "BatchSave";
        public const string BatchExpired = "BatchExpired";
        public const string BatchChip = "BatchChip";
        public const string BatchChange = "BatchChange";

        public const string Participants = "Participants";
        public const string JoinTitle = "JoinTitle";
        public const string JoinHint = "JoinHint";
        public const string LateAfterSubmit = "LateAfterSubmit";

        public const string WaitingManager = "WaitingManager";
        public const string PostedDocs = "PostedDocs";
        public const string PoReceivedFull = "PoReceivedFull";
        public const string PoReceivedPartial = "PoReceivedPartial";

        public const string ActButton = "ActButton";
        public const string ActSaved = "ActSaved";
        public const string ActFailed = "ActFailed";
        public const string ActNoPlan = "ActNoPlan";

        public const string BoxLater = "BoxLater";
        public const string Reopen = "Reopen";

        public const string ExtraScan = "ExtraScan";
        public const string OverPlanScan = "OverPlanScan";

        /// <summary>
        /// The merge group holds the most keys after the invoice and order sections, including the
        /// substitute and warehouse keys.
        /// </summary>
        public const string BasisPoLabel = "BasisPoLabel";
        public const string BasisMergedLabel = "BasisMergedLabel";
        public const string MergeTitle = "MergeTitle";
        public const string MergeHint = "MergeHint";
        public const string MergeStart = "MergeStart";
        public const string SubstituteHint = "SubstituteHint";
        public const string SubstituteNo = "SubstituteNo";
        public const string SubstituteDone = "SubstituteDone";
        public const string LineWarehouse = "LineWarehouse";
        public const string LineWarehouseOwn = "LineWarehouseOwn";
        public const string MergeLimit = "MergeLimit";

        public const string PoOrdersTitle = "PoOrdersTitle";
        public const string PoOrderReceived = "PoOrderReceived";
        public const string PoOrderPartial = "PoOrderPartial";
        public const string PoOrderUnchanged = "PoOrderUnchanged";

        public const string LineWarehouseTo = "LineWarehouseTo";

        public const string BasisInvoiceLabel = "BasisInvoiceLabel";
        public const string BasisNoneLabel = "BasisNoneLabel";
        public const string Loading = "Loading";
        /// <summary>
        /// The last constant, matching the last entry of AllKeys and the last property above.
        /// </summary>
        public const string Close = "Close";
    }

    /// <summary>
    /// Runs once when the module loads, before any code in it runs, so GarvoraStrings knows this
    /// table before the first screen asks for a receiving text. Because it depends on module load
    /// and not on a static constructor, the table is registered even if ReceivingStrings itself is
    /// never touched first.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
