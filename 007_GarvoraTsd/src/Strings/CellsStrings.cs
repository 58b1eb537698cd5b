/*
 * Exposes the cell-level texts as typed members over one GarvoraStringTable and registers it with
 * GarvoraStrings when the module loads; its keys cover putaway, moves between cells and a count by
 * cells. Each text is reachable three ways: as a literal in AllKeys, as a constant in Keys, and
 * through an accessor property or method, and only hand editing keeps the three in step.
 * Parameterless texts are read with Table.Get on every access. Texts with values go through
 * Table.Format, which receives each argument paired with a fixed name such as n, qty or cell. The
 * layout matches BatchesStrings and differs only in resource name, table identifier and keys.
 */
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garvora.UI.Localization;

namespace Garvora.Tsd.Strings
{
    /// <summary>
    /// Every member is static, so the class is used only through its type name and one table serves
    /// all callers.
    /// </summary>
    public static class CellsStrings
    {
        /// <summary>
        /// Set up by the static initializer before RegisterTable or any accessor reads it. It is
        /// the only object the accessors touch, so changing the dotted name or "tsdCells" redirects
        /// every text in the class at once.
        /// </summary>
        public static readonly GarvoraStringTable Table = new GarvoraStringTable(
            typeof(CellsStrings).Assembly,
            "Garvora.Tsd.Strings.CellsStrings",
            "tsdCells");

        /// <summary>
        /// Holds the same names as Keys, in the same order, but as separate literals, so a key
        /// added only to Keys will not show up when code enumerates this array.
        /// </summary>
        public static readonly string[] AllKeys = new[]
        {
            "TabPutaway", "TabMove", "TabLines", "TabFind", "ScanProductFirst",
            "ScanFromFirst", "FromCell", "Change", "PickCell", "PickProduct",
            "Placed", "Moved", "MovedAll", "SkippedMarked", "CellInfo",
            "TakeAllUnplaced", "TakeAllInCell", "ScanTargetCell",
            "ScanOrPickTargetCell", "ClearProduct", "Suggestions", "AlreadyHere",
            "EmptyCell", "OverCapacity", "NoSuggestions", "FromReceipt",
            "ReceivedLeft", "UnplacedTitle", "UnplacedQty", "AllPlaced",
            "MoveAll", "MoveAllCancel", "MoveAllHint", "InCellTitle",
            "NothingInCell", "FilledCells", "UnitsInCell", "NeedMarking",
            "DuplicateCode", "OtherWarehouse", "UnknownCell", "SameCell",
            "OverSource", "OverUnplaced", "ScanRequired", "SessionClosed",
            "NothingToUndo", "PendingLines", "UnplacedShort", "FindHint",
            "FromCopy", "NotInCells", "StockTotal", "CellEmpty", "Finish",
            "Reopen", "PostedPutaway", "PostedRelocation", "SubmittedForPost",
            "SubmittedOffline", "PostCellRequired", "PostCellUnknown", "NoLayout",
            "PutawayReceived", "CountByCells", "CountByCellsHint", "CountTitle",
            "ContinueCount", "CellsInScope", "ContinueButton", "NewCount",
            "PickZonesOrScan", "ScannedCells", "Clear", "CellAdded",
            "ScanCellLabel", "BlindOn", "BlindOff", "StartCount", "CellTitle",
            "NoCell", "CellsProgress", "ScanLabel", "NotInScope",
            "CountingCell", "ScanCellFirst", "CountedIn", "CellCounted",
            "TabCell", "TabCells", "TabDiff", "CellNothingYet",
            "CountedOfExpected", "RecountCell", "StateDone", "StateDiff",
            "StateStarted", "StateNotStarted", "DiffHidden", "NoDiffs",
            "NoCellsDone", "CountPosted", "CloseConfirm", "CloseWithMissing",
            "NextCell", "AllCellsDone",
        };

        /// <summary>
        /// The constants are declared several to a line. Each value equals its constant's name, so
        /// a key can be found by text search in either form.
        /// </summary>
        public static class Keys
        {
            public const string TabPutaway = "TabPutaway"; public const string TabMove = "TabMove"; public const string TabLines = "TabLines"; public const string TabFind = "TabFind"; public const string ScanProductFirst = "ScanProductFirst";
            public const string ScanFromFirst = "ScanFromFirst"; public const string FromCell = "FromCell"; public const string Change = "Change"; public const string PickCell = "PickCell"; public const string PickProduct = "PickProduct";
            public const string Placed = "Placed"; public const string Moved = "Moved"; public const string MovedAll = "MovedAll"; public const string SkippedMarked = "SkippedMarked"; public const string CellInfo = "CellInfo";
            public const string TakeAllUnplaced = "TakeAllUnplaced"; public const string TakeAllInCell = "TakeAllInCell"; public const string ScanTargetCell = "ScanTargetCell"; public const string ScanOrPickTargetCell = "ScanOrPickTargetCell"; public const string ClearProduct = "ClearProduct";
            public const string Suggestions = "Suggestions"; public const string AlreadyHere = "AlreadyHere"; public const string EmptyCell = "EmptyCell"; public const string OverCapacity = "OverCapacity"; public const string NoSuggestions = "NoSuggestions";
            public const string FromReceipt = "FromReceipt"; public const string ReceivedLeft = "ReceivedLeft"; public const string UnplacedTitle = "UnplacedTitle"; public const string UnplacedQty = "UnplacedQty"; public const string AllPlaced = "AllPlaced";
            public const string MoveAll = "MoveAll"; public const string MoveAllCancel = "MoveAllCancel"; public const string MoveAllHint = "MoveAllHint"; public const string InCellTitle = "InCellTitle"; public const string NothingInCell = "NothingInCell";
            public const string FilledCells = "FilledCells"; public const string UnitsInCell = "UnitsInCell"; public const string NeedMarking = "NeedMarking"; public const string DuplicateCode = "DuplicateCode"; public const string OtherWarehouse = "OtherWarehouse";
            public const string UnknownCell = "UnknownCell"; public const string SameCell = "SameCell"; public const string OverSource = "OverSource"; public const string OverUnplaced = "OverUnplaced"; public const string ScanRequired = "ScanRequired";
            public const string SessionClosed = "SessionClosed"; public const string NothingToUndo = "NothingToUndo"; public const string PendingLines = "PendingLines"; public const string UnplacedShort = "UnplacedShort"; public const string FindHint = "FindHint";
            public const string FromCopy = "FromCopy"; public const string NotInCells = "NotInCells"; public const string StockTotal = "StockTotal"; public const string CellEmpty = "CellEmpty"; public const string Finish = "Finish";
            public const string Reopen = "Reopen"; public const string PostedPutaway = "PostedPutaway"; public const string PostedRelocation = "PostedRelocation"; public const string SubmittedForPost = "SubmittedForPost"; public const string SubmittedOffline = "SubmittedOffline";
            public const string PostCellRequired = "PostCellRequired"; public const string PostCellUnknown = "PostCellUnknown"; public const string NoLayout = "NoLayout"; public const string PutawayReceived = "PutawayReceived"; public const string CountByCells = "CountByCells";
            public const string CountByCellsHint = "CountByCellsHint"; public const string CountTitle = "CountTitle"; public const string ContinueCount = "ContinueCount"; public const string CellsInScope = "CellsInScope"; public const string ContinueButton = "ContinueButton";
            public const string NewCount = "NewCount"; public const string PickZonesOrScan = "PickZonesOrScan"; public const string ScannedCells = "ScannedCells"; public const string Clear = "Clear"; public const string CellAdded = "CellAdded";
            public const string ScanCellLabel = "ScanCellLabel"; public const string BlindOn = "BlindOn"; public const string BlindOff = "BlindOff"; public const string StartCount = "StartCount"; public const string CellTitle = "CellTitle";
            public const string NoCell = "NoCell"; public const string CellsProgress = "CellsProgress"; public const string ScanLabel = "ScanLabel"; public const string NotInScope = "NotInScope"; public const string CountingCell = "CountingCell";
            public const string ScanCellFirst = "ScanCellFirst"; public const string CountedIn = "CountedIn"; public const string CellCounted = "CellCounted"; public const string TabCell = "TabCell"; public const string TabCells = "TabCells";
            public const string TabDiff = "TabDiff"; public const string CellNothingYet = "CellNothingYet"; public const string CountedOfExpected = "CountedOfExpected"; public const string RecountCell = "RecountCell"; public const string StateDone = "StateDone";
            public const string StateDiff = "StateDiff"; public const string StateStarted = "StateStarted"; public const string StateNotStarted = "StateNotStarted"; public const string DiffHidden = "DiffHidden"; public const string NoDiffs = "NoDiffs";
            public const string NoCellsDone = "NoCellsDone"; public const string CountPosted = "CountPosted"; public const string CloseConfirm = "CloseConfirm"; public const string CloseWithMissing = "CloseWithMissing"; public const string NextCell = "NextCell"; public const string AllCellsDone = "AllCellsDone";
        }

        // Таб «Размещение».
        public static string TabPutaway => Table.Get(Keys.TabPutaway);
        public static string TabMove => Table.Get(Keys.TabMove);
        /// <summary>
        /// TabLines passes its count as n; an int argument is boxed into object before Format sees
        /// it.
        /// </summary>
        public static string TabLines(object n) => Table.Format(Keys.TabLines, ("n", n));
        public static string TabFind => Table.Get(Keys.TabFind);
        public static string ScanProductFirst => Table.Get(Keys.ScanProductFirst);
        public static string ScanFromFirst => Table.Get(Keys.ScanFromFirst);
        /// <summary>
        /// FromCell, PickProduct, CellInfo and the other texts that take one cell pass it as cell,
        /// so the same cell value can be handed to any of them.
        /// </summary>
        public static string FromCell(object cell) => Table.Format(Keys.FromCell, ("cell", cell));
        public static string Change => Table.Get(Keys.Change);
        /// <summary>
        /// PickCell and Placed both pass name and qty, and Placed adds the target as cell. For
        /// example, Placed("X", 4, "A-01") gives Format name=X, qty=4, cell=A-01.
        /// </summary>
        public static string PickCell(object name, object qty) => Table.Format(Keys.PickCell, ("name", name), ("qty", qty));
        public static string PickProduct(object cell) => Table.Format(Keys.PickProduct, ("cell", cell));
        public static string Placed(object name, object qty, object cell) => Table.Format(Keys.Placed, ("name", name), ("qty", qty), ("cell", cell));
        /// <summary>
        /// Moved carries four values, name, qty, from for the source and cell for the target, in
        /// that parameter order. All four are object, so a call that swaps from and cell still
        /// compiles but shows the two cells the other way round.
        /// </summary>
        public static string Moved(object name, object qty, object from, object cell) => Table.Format(Keys.Moved, ("name", name), ("qty", qty), ("from", from), ("cell", cell));
        /// <summary>
        /// MovedAll passes its count as n rather than qty, alongside from and cell. For example,
        /// MovedAll("A-01", "B-02", 7) gives from=A-01, cell=B-02, n=7.
        /// </summary>
        public static string MovedAll(object from, object cell, object n) => Table.Format(Keys.MovedAll, ("from", from), ("cell", cell), ("n", n));
        public static string SkippedMarked(object skipped) => Table.Format(Keys.SkippedMarked, ("skipped", skipped));
        public static string CellInfo(object cell) => Table.Format(Keys.CellInfo, ("cell", cell));
        public static string TakeAllUnplaced(object qty) => Table.Format(Keys.TakeAllUnplaced, ("qty", qty));
        public static string TakeAllInCell(object qty) => Table.Format(Keys.TakeAllInCell, ("qty", qty));
        public static string ScanTargetCell => Table.Get(Keys.ScanTargetCell);
        public static string ScanOrPickTargetCell => Table.Get(Keys.ScanOrPickTargetCell);
        public static string ClearProduct => Table.Get(Keys.ClearProduct);
        public static string Suggestions => Table.Get(Keys.Suggestions);
        /// <summary>
        /// AlreadyHere passes only qty; no cell value reaches Format from this method.
        /// </summary>
        public static string AlreadyHere(object qty) => Table.Format(Keys.AlreadyHere, ("qty", qty));
        public static string EmptyCell => Table.Get(Keys.EmptyCell);
        public static string OverCapacity => Table.Get(Keys.OverCapacity);
        public static string NoSuggestions => Table.Get(Keys.NoSuggestions);
        public static string FromReceipt => Table.Get(Keys.FromReceipt);
        /// <summary>
        /// ReceivedLeft is the only putaway text with two quantities, qty and left. The method
        /// attaches the names itself, so Format tells the two apart by name, not by position.
        /// </summary>
        public static string ReceivedLeft(object qty, object left) => Table.Format(Keys.ReceivedLeft, ("qty", qty), ("left", left));
        /// <summary>
        /// UnplacedTitle passes its value as n and UnplacedQty passes it as qty, so a value passed
        /// to one is named differently from the same value passed to the other.
        /// </summary>
        public static string UnplacedTitle(object n) => Table.Format(Keys.UnplacedTitle, ("n", n));
        public static string UnplacedQty(object qty) => Table.Format(Keys.UnplacedQty, ("qty", qty));
        public static string AllPlaced => Table.Get(Keys.AllPlaced);
        public static string MoveAll(object cell) => Table.Format(Keys.MoveAll, ("cell", cell));
        public static string MoveAllCancel => Table.Get(Keys.MoveAllCancel);
        /// <summary>
        /// MoveAll and MoveAllHint both take the cell, while MoveAllCancel takes nothing and reads
        /// through Table.Get.
        /// </summary>
        public static string MoveAllHint(object cell) => Table.Format(Keys.MoveAllHint, ("cell", cell));
        public static string InCellTitle(object cell) => Table.Format(Keys.InCellTitle, ("cell", cell));
        public static string NothingInCell(object cell) => Table.Format(Keys.NothingInCell, ("cell", cell));
        public static string FilledCells => Table.Get(Keys.FilledCells);
        public static string UnitsInCell(object qty) => Table.Format(Keys.UnitsInCell, ("qty", qty));
        public static string NeedMarking(object name) => Table.Format(Keys.NeedMarking, ("name", name));
        public static string DuplicateCode => Table.Get(Keys.DuplicateCode);
        public static string OtherWarehouse => Table.Get(Keys.OtherWarehouse);
        public static string UnknownCell(object cell) => Table.Format(Keys.UnknownCell, ("cell", cell));
        public static string SameCell => Table.Get(Keys.SameCell);
        /// <summary>
        /// OverSource takes the cell before the quantity, the reverse of PickCell's name-then-qty
        /// order, so check parameter order when copying a call between them.
        /// </summary>
        public static string OverSource(object cell, object qty) => Table.Format(Keys.OverSource, ("cell", cell), ("qty", qty));
        public static string OverUnplaced(object qty) => Table.Format(Keys.OverUnplaced, ("qty", qty));
        public static string ScanRequired => Table.Get(Keys.ScanRequired);
        public static string SessionClosed => Table.Get(Keys.SessionClosed);
        public static string NothingToUndo => Table.Get(Keys.NothingToUndo);
        /// <summary>
        /// PendingLines is a Format call among the fixed status texts around it, which all read
        /// through Table.Get.
        /// </summary>
        public static string PendingLines(object n) => Table.Format(Keys.PendingLines, ("n", n));
        public static string UnplacedShort => Table.Get(Keys.UnplacedShort);
        public static string FindHint => Table.Get(Keys.FindHint);
        public static string FromCopy => Table.Get(Keys.FromCopy);
        public static string NotInCells => Table.Get(Keys.NotInCells);
        public static string StockTotal(object qty) => Table.Format(Keys.StockTotal, ("qty", qty));
        public static string CellEmpty => Table.Get(Keys.CellEmpty);
        public static string Finish => Table.Get(Keys.Finish);
        public static string Reopen => Table.Get(Keys.Reopen);
        public static string PostedPutaway => Table.Get(Keys.PostedPutaway);
        public static string PostedRelocation => Table.Get(Keys.PostedRelocation);
        public static string SubmittedForPost => Table.Get(Keys.SubmittedForPost);
        public static string SubmittedOffline => Table.Get(Keys.SubmittedOffline);
        public static string PostCellRequired => Table.Get(Keys.PostCellRequired);
        public static string PostCellUnknown => Table.Get(Keys.PostCellUnknown);
        public static string NoLayout => Table.Get(Keys.NoLayout);
        public static string PutawayReceived => Table.Get(Keys.PutawayReceived);

        // Таб «Инвентаризация».
        public static string CountByCells => Table.Get(Keys.CountByCells);
        public static string CountByCellsHint => Table.Get(Keys.CountByCellsHint);
        public static string CountTitle => Table.Get(Keys.CountTitle);
        public static string ContinueCount => Table.Get(Keys.ContinueCount);
        /// <summary>
        /// CellsInScope and StartCount both pass their number as n.
        /// </summary>
        public static string CellsInScope(object n) => Table.Format(Keys.CellsInScope, ("n", n));
        public static string ContinueButton => Table.Get(Keys.ContinueButton);
        public static string NewCount => Table.Get(Keys.NewCount);
        public static string PickZonesOrScan => Table.Get(Keys.PickZonesOrScan);
        /// <summary>
        /// ScannedCells takes one value named list and does not join or format it, so a caller that
        /// passes a collection relies on Format to turn it into text.
        /// </summary>
        public static string ScannedCells(object list) => Table.Format(Keys.ScannedCells, ("list", list));
        public static string Clear => Table.Get(Keys.Clear);
        /// <summary>
        /// CellAdded, CellTitle, NotInScope, CountingCell, ScanCellFirst, CloseConfirm and NextCell
        /// each pass a single value named cell.
        /// </summary>
        public static string CellAdded(object cell) => Table.Format(Keys.CellAdded, ("cell", cell));
        public static string ScanCellLabel => Table.Get(Keys.ScanCellLabel);
        public static string BlindOn => Table.Get(Keys.BlindOn);
        public static string BlindOff => Table.Get(Keys.BlindOff);
        public static string StartCount(object n) => Table.Format(Keys.StartCount, ("n", n));
        public static string CellTitle(object cell) => Table.Format(Keys.CellTitle, ("cell", cell));
        public static string NoCell => Table.Get(Keys.NoCell);
        /// <summary>
        /// CellsProgress passes done and total as separate values and computes no ratio. For
        /// example, CellsProgress(3, 10) hands Format done=3, total=10.
        /// </summary>
        public static string CellsProgress(object done, object total) => Table.Format(Keys.CellsProgress, ("done", done), ("total", total));
        public static string ScanLabel => Table.Get(Keys.ScanLabel);
        public static string NotInScope(object cell) => Table.Format(Keys.NotInScope, ("cell", cell));
        public static string CountingCell(object cell) => Table.Format(Keys.CountingCell, ("cell", cell));
        public static string ScanCellFirst(object cell) => Table.Format(Keys.ScanCellFirst, ("cell", cell));
        /// <summary>
        /// CountedIn mirrors Placed, with name, qty and cell under the same three names and in the
        /// same parameter order.
        /// </summary>
        public static string CountedIn(object name, object qty, object cell) => Table.Format(Keys.CountedIn, ("name", name), ("qty", qty), ("cell", cell));
        public static string CellCounted => Table.Get(Keys.CellCounted);
        public static string TabCell => Table.Get(Keys.TabCell);
        public static string TabCells => Table.Get(Keys.TabCells);
        /// <summary>
        /// TabDiff passes n and is the only tab title here with a value; TabCell and TabCells take
        /// nothing.
        /// </summary>
        public static string TabDiff(object n) => Table.Format(Keys.TabDiff, ("n", n));
        public static string CellNothingYet => Table.Get(Keys.CellNothingYet);
        /// <summary>
        /// CountedOfExpected passes counted and expected side by side, and no difference between
        /// them is computed in this class.
        /// </summary>
        public static string CountedOfExpected(object counted, object expected) => Table.Format(Keys.CountedOfExpected, ("counted", counted), ("expected", expected));
        public static string RecountCell => Table.Get(Keys.RecountCell);
        public static string StateDone => Table.Get(Keys.StateDone);
        /// <summary>
        /// Of the four State accessors only StateDiff takes a value, so it alone goes through
        /// Format.
        /// </summary>
        public static string StateDiff(object n) => Table.Format(Keys.StateDiff, ("n", n));
        public static string StateStarted => Table.Get(Keys.StateStarted);
        public static string StateNotStarted => Table.Get(Keys.StateNotStarted);
        public static string DiffHidden => Table.Get(Keys.DiffHidden);
        public static string NoDiffs => Table.Get(Keys.NoDiffs);
        public static string NoCellsDone => Table.Get(Keys.NoCellsDone);
        public static string CountPosted => Table.Get(Keys.CountPosted);
        /// <summary>
        /// CloseConfirm passes a cell and CloseWithMissing passes a count named n, and each reads
        /// its own key.
        /// </summary>
        public static string CloseConfirm(object cell) => Table.Format(Keys.CloseConfirm, ("cell", cell));
        public static string CloseWithMissing(object n) => Table.Format(Keys.CloseWithMissing, ("n", n));
        public static string NextCell(object cell) => Table.Format(Keys.NextCell, ("cell", cell));
        /// <summary>
        /// AllCellsDone is the last key in both Keys and AllKeys, so a key added after it must go
        /// into both lists and get an accessor here.
        /// </summary>
        public static string AllCellsDone => Table.Get(Keys.AllCellsDone);

        /// <summary>
        /// Runs when the module loads, so the table is in GarvoraStrings before any code in this
        /// assembly runs. Both string classes register this way, each from its own initializer.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterTable() => GarvoraStrings.Register(Table);
    }
}
