/*
 * Serves a second module's texts the same way as EgaisStrings, from one GarvoraStringTable over
 * this assembly's resource "Garvora.Tsd.Strings.LookupStrings". Properties call Table.Get on each
 * access, and methods pass named value pairs to Table.Format. Keys and AllKeys repeat the key
 * names as constants and as a list, while the member literals are written separately, so the three
 * stay aligned only by hand. Keys such as Remove and Cancel share their names with EgaisStrings
 * but are resolved in this class's own table. A module initializer registers the table with
 * GarvoraStrings when the module loads.
 */
using Garvora.UI.Localization;

namespace Garvora.Tsd.Strings;

/// <summary>Атрибутированные строки модуля «Просмотр».</summary>
public static class LookupStrings
{
    /// <summary>Таблица модуля.</summary>
    public static readonly GarvoraStringTable Table =
        new(typeof(LookupStrings).Assembly, "Garvora.Tsd.Strings.LookupStrings", "tsdLookup");

    /// <summary>Все атрибутированные ключи модуля.</summary>
    public static readonly string[] AllKeys =
    {
        "ScanPrompt", "Price", "NoPrice", "StockTitle", "OnHand", "Reserved", "Available",
        "ThisWarehouse", "LotsTitle", "LotRow", "NoLotNumber", "NoExpiry", "CellsTitle", "BarcodesTitle",
        "FlagMarking", "FlagWeighted", "FlagShelfLife", "OfflineCard", "OfflineHint",
        "Looking", "LookupFailed", "UnknownTitle", "SearchingGlobal", "GlobalFound", "GlobalNone",
        "CreateProduct", "AttachToProduct", "QueuedForLater", "PendingTitle", "SortOut", "Discard",
        "NoRightCreate", "CreateDisabled", "Name", "Unit", "PriceField", "Category",
        "Barcode", "Photo", "TakePhoto", "RetakePhoto", "RemovePhoto", "Shoot", "Create",
        "NameRequired", "PriceRequired", "UnitPcs", "UnitKg", "UnitG", "UnitL", "UnitMl",
        "Created", "CreatedNoMenu", "PhotoFailed", "BarcodeTaken", "SaveFailed",
        "SearchProduct", "SearchHint", "NoResults", "Attached", "NeedsNetwork",
        "CollectHint", "CollectCount", "ClearList", "ClearConfirm", "ExportCsv", "CsvTitle",
        "ToSession", "ToSessionTitle", "SessionCreated", "NotInCatalog", "Remove", "Cancel", "Close",
        "EmptyList",
    };

    /// <summary>Ключи «Просмотра».</summary>
    public static class Keys
    {
        /// <summary>
        /// Each constant is built with nameof, so Keys.ScanPrompt holds "ScanPrompt". These keys
        /// are looked up in the table under "Garvora.Tsd.Strings.LookupStrings", so they may repeat
        /// EGAIS key names without sharing their text.
        /// </summary>
        public const string ScanPrompt = nameof(ScanPrompt);
        /// <summary>
        /// As in EgaisStrings the values are const, so code built against them holds a copy and
        /// sees a renamed key only after rebuilding.
        /// </summary>
        public const string Price = nameof(Price);
        public const string NoPrice = nameof(NoPrice);
        public const string StockTitle = nameof(StockTitle);
        public const string OnHand = nameof(OnHand);
        public const string Reserved = nameof(Reserved);
        public const string Available = nameof(Available);
        public const string ThisWarehouse = nameof(ThisWarehouse);
        public const string LotsTitle = nameof(LotsTitle);
        public const string LotRow = nameof(LotRow);
        public const string NoLotNumber = nameof(NoLotNumber);
        public const string NoExpiry = nameof(NoExpiry);
        public const string CellsTitle = nameof(CellsTitle);
        public const string BarcodesTitle = nameof(BarcodesTitle);
        public const string FlagMarking = nameof(FlagMarking);
        public const string FlagWeighted = nameof(FlagWeighted);
        public const string FlagShelfLife = nameof(FlagShelfLife);
        public const string OfflineCard = nameof(OfflineCard);
        public const string OfflineHint = nameof(OfflineHint);
        public const string Looking = nameof(Looking);
        public const string LookupFailed = nameof(LookupFailed);
        public const string UnknownTitle = nameof(UnknownTitle);
        public const string SearchingGlobal = nameof(SearchingGlobal);
        public const string GlobalFound = nameof(GlobalFound);
        public const string GlobalNone = nameof(GlobalNone);
        public const string CreateProduct = nameof(CreateProduct);
        public const string AttachToProduct = nameof(AttachToProduct);
        public const string QueuedForLater = nameof(QueuedForLater);
        public const string PendingTitle = nameof(PendingTitle);
        public const string SortOut = nameof(SortOut);
        public const string Discard = nameof(Discard);
        public const string NoRightCreate = nameof(NoRightCreate);
        public const string CreateDisabled = nameof(CreateDisabled);
        /// <summary>
        /// Inside Keys, nameof(Name) resolves to this constant rather than to the outer class's
        /// Name property, so its value is just "Name".
        /// </summary>
        public const string Name = nameof(Name);
        public const string Unit = nameof(Unit);
        public const string PriceField = nameof(PriceField);
        public const string Category = nameof(Category);
        public const string Barcode = nameof(Barcode);
        public const string Photo = nameof(Photo);
        public const string TakePhoto = nameof(TakePhoto);
        public const string RetakePhoto = nameof(RetakePhoto);
        public const string RemovePhoto = nameof(RemovePhoto);
        public const string Shoot = nameof(Shoot);
        public const string Create = nameof(Create);
        public const string NameRequired = nameof(NameRequired);
        public const string PriceRequired = nameof(PriceRequired);
        /// <summary>
        /// The five unit keys are separate entries, each with its own text, and UnitPcs through
        /// UnitMl map one to one onto the properties further down.
        /// </summary>
        public const string UnitPcs = nameof(UnitPcs);
        public const string UnitKg = nameof(UnitKg);
        public const string UnitG = nameof(UnitG);
        public const string UnitL = nameof(UnitL);
        public const string UnitMl = nameof(UnitMl);
        public const string Created = nameof(Created);
        public const string CreatedNoMenu = nameof(CreatedNoMenu);
        public const string PhotoFailed = nameof(PhotoFailed);
        public const string BarcodeTaken = nameof(BarcodeTaken);
        public const string SaveFailed = nameof(SaveFailed);
        public const string SearchProduct = nameof(SearchProduct);
        public const string SearchHint = nameof(SearchHint);
        public const string NoResults = nameof(NoResults);
        public const string Attached = nameof(Attached);
        public const string NeedsNetwork = nameof(NeedsNetwork);
        public const string CollectHint = nameof(CollectHint);
        public const string CollectCount = nameof(CollectCount);
        public const string ClearList = nameof(ClearList);
        public const string ClearConfirm = nameof(ClearConfirm);
        public const string ExportCsv = nameof(ExportCsv);
        public const string CsvTitle = nameof(CsvTitle);
        public const string ToSession = nameof(ToSession);
        public const string ToSessionTitle = nameof(ToSessionTitle);
        public const string SessionCreated = nameof(SessionCreated);
        public const string NotInCatalog = nameof(NotInCatalog);
        /// <summary>
        /// Remove and Cancel repeat keys of EgaisStrings.Keys with the same values; Close and
        /// EmptyList exist only here.
        /// </summary>
        public const string Remove = nameof(Remove);
        public const string Cancel = nameof(Cancel);
        public const string Close = nameof(Close);
        public const string EmptyList = nameof(EmptyList);
    }

    /// <summary>
    /// Each property calls Table.Get again on every access, so a caller that keeps the string keeps
    /// the text of that one read. The key literal is typed here again instead of using
    /// Keys.ScanPrompt.
    /// </summary>
    public static string ScanPrompt => Table.Get("ScanPrompt");

    public static string Price => Table.Get("Price");

    public static string NoPrice => Table.Get("NoPrice");

    public static string StockTitle => Table.Get("StockTitle");

    public static string OnHand => Table.Get("OnHand");

    public static string Reserved => Table.Get("Reserved");

    public static string Available => Table.Get("Available");

    public static string ThisWarehouse => Table.Get("ThisWarehouse");

    public static string LotsTitle => Table.Get("LotsTitle");

    /// <summary>
    /// LotRow sends three pairs in the order lot, date, q: LotRow("A1", d, 24) passes ("lot",
    /// "A1"), ("date", d), ("q", 24). All three parameters are object, so a misordered call still
    /// compiles and puts values under the wrong names.
    /// </summary>
    public static string LotRow(object lot, object date, object q)
        => Table.Format("LotRow", ("lot", lot), ("date", date), ("q", q));

    public static string NoLotNumber => Table.Get("NoLotNumber");

    public static string NoExpiry => Table.Get("NoExpiry");

    public static string CellsTitle => Table.Get("CellsTitle");

    public static string BarcodesTitle => Table.Get("BarcodesTitle");

    public static string FlagMarking => Table.Get("FlagMarking");

    public static string FlagWeighted => Table.Get("FlagWeighted");

    public static string FlagShelfLife => Table.Get("FlagShelfLife");

    /// <summary>
    /// OfflineCard takes its value under "time"; OfflineHint beside it takes none.
    /// </summary>
    public static string OfflineCard(object time)
        => Table.Format("OfflineCard", ("time", time));

    public static string OfflineHint => Table.Get("OfflineHint");

    public static string Looking => Table.Get("Looking");

    /// <summary>
    /// LookupFailed, PhotoFailed and SaveFailed each send their value as ("reason", x) to their own
    /// key.
    /// </summary>
    public static string LookupFailed(object reason)
        => Table.Format("LookupFailed", ("reason", reason));

    /// <summary>
    /// UnknownTitle(c) sends ("code", c). The object is passed on as is, and how it turns into text
    /// is left to Table.Format.
    /// </summary>
    public static string UnknownTitle(object code)
        => Table.Format("UnknownTitle", ("code", code));

    public static string SearchingGlobal => Table.Get("SearchingGlobal");

    /// <summary>
    /// GlobalFound, BarcodeTaken and Attached each carry one value under "name"; GlobalNone and
    /// SearchingGlobal carry none.
    /// </summary>
    public static string GlobalFound(object name)
        => Table.Format("GlobalFound", ("name", name));

    public static string GlobalNone => Table.Get("GlobalNone");

    public static string CreateProduct => Table.Get("CreateProduct");

    public static string AttachToProduct => Table.Get("AttachToProduct");

    public static string QueuedForLater => Table.Get("QueuedForLater");

    /// <summary>
    /// PendingTitle(5) sends ("n", 5); SessionCreated uses the same name for its own key.
    /// </summary>
    public static string PendingTitle(object n)
        => Table.Format("PendingTitle", ("n", n));

    public static string SortOut => Table.Get("SortOut");

    public static string Discard => Table.Get("Discard");

    public static string NoRightCreate => Table.Get("NoRightCreate");

    public static string CreateDisabled => Table.Get("CreateDisabled");

    /// <summary>
    /// The Name property and the Keys.Name constant share an identifier but not a scope. Outside
    /// code reads LookupStrings.Name for the text and LookupStrings.Keys.Name for the key.
    /// </summary>
    public static string Name => Table.Get("Name");

    public static string Unit => Table.Get("Unit");

    /// <summary>
    /// PriceField is its own key, apart from Price, so the two members can return different texts.
    /// </summary>
    public static string PriceField => Table.Get("PriceField");

    public static string Category => Table.Get("Category");

    public static string Barcode => Table.Get("Barcode");

    public static string Photo => Table.Get("Photo");

    public static string TakePhoto => Table.Get("TakePhoto");

    public static string RetakePhoto => Table.Get("RetakePhoto");

    public static string RemovePhoto => Table.Get("RemovePhoto");

    public static string Shoot => Table.Get("Shoot");

    public static string Create => Table.Get("Create");

    public static string NameRequired => Table.Get("NameRequired");

    public static string PriceRequired => Table.Get("PriceRequired");

    /// <summary>
    /// UnitPcs, UnitKg, UnitG, UnitL and UnitMl are plain texts with no values; the caller chooses
    /// which one to show.
    /// </summary>
    public static string UnitPcs => Table.Get("UnitPcs");

    public static string UnitKg => Table.Get("UnitKg");

    public static string UnitG => Table.Get("UnitG");

    public static string UnitL => Table.Get("UnitL");

    public static string UnitMl => Table.Get("UnitMl");

    public static string Created => Table.Get("Created");

    public static string CreatedNoMenu => Table.Get("CreatedNoMenu");

    public static string PhotoFailed(object reason)
        => Table.Format("PhotoFailed", ("reason", reason));

    /// <summary>
    /// BarcodeTaken(x) sends ("name", x) under its own key, unlike the "reason" pair of PhotoFailed
    /// above and SaveFailed below.
    /// </summary>
    public static string BarcodeTaken(object name)
        => Table.Format("BarcodeTaken", ("name", name));

    public static string SaveFailed(object reason)
        => Table.Format("SaveFailed", ("reason", reason));

    public static string SearchProduct => Table.Get("SearchProduct");

    public static string SearchHint => Table.Get("SearchHint");

    public static string NoResults => Table.Get("NoResults");

    public static string Attached(object name)
        => Table.Format("Attached", ("name", name));

    public static string NeedsNetwork => Table.Get("NeedsNetwork");

    public static string CollectHint => Table.Get("CollectHint");

    /// <summary>
    /// CollectCount(3, 12) sends ("n", 3) then ("q", 12). LotRow uses the same name q, here under a
    /// different key.
    /// </summary>
    public static string CollectCount(object n, object q)
        => Table.Format("CollectCount", ("n", n), ("q", q));

    public static string ClearList => Table.Get("ClearList");

    public static string ClearConfirm => Table.Get("ClearConfirm");

    public static string ExportCsv => Table.Get("ExportCsv");

    public static string CsvTitle => Table.Get("CsvTitle");

    public static string ToSession => Table.Get("ToSession");

    public static string ToSessionTitle => Table.Get("ToSessionTitle");

    /// <summary>
    /// SessionCreated(7) sends ("n", 7) to the "SessionCreated" entry.
    /// </summary>
    public static string SessionCreated(object n)
        => Table.Format("SessionCreated", ("n", n));

    public static string NotInCatalog => Table.Get("NotInCatalog");

    /// <summary>
    /// Remove and Cancel read this class's table, so their text is independent of the same-named
    /// members of EgaisStrings.
    /// </summary>
    public static string Remove => Table.Get("Remove");

    public static string Cancel => Table.Get("Cancel");

    public static string Close => Table.Get("Close");

    /// <summary>
    /// EmptyList is the last member. A new text needs its key in AllKeys, in Keys and as a member
    /// literal, all spelled the same.
    /// </summary>
    public static string EmptyList => Table.Get("EmptyList");

    // Таблица модуля регистрируется при загрузке сборки.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
