/*
 * Declares the string table for the shell's texts and every key name it holds. Table is built from
 * this class's assembly, the literal base name Garvora.Tsd.Strings.TsdShellStrings and the
 * argument "tsdShell". The key names are repeated twice: AllKeys holds them as an array that can
 * be walked, and the nested Keys class holds them as compile-time constants. The module
 * initializer at the end passes Table to GarvoraStrings.Register. The other part of this partial
 * class reads the same Table instance through typed properties and formatting methods.
 */
namespace Garvora.Tsd.Strings
{
public static partial class TsdShellStrings
{
    /// <summary>
    /// The assembly argument comes from typeof(TsdShellStrings), so moving this class into another
    /// project changes which assembly is passed. The base name is literal text and is not derived
    /// from the namespace, so renaming the namespace or the class leaves it unchanged. Every
    /// accessor in both parts, and the registration call, use this one shared instance.
    /// </summary>
    public static readonly global::Garvora.UI.Localization.GarvoraStringTable Table = new(typeof(TsdShellStrings).Assembly, "Garvora.Tsd.Strings.TsdShellStrings", "tsdShell");

    /// <summary>
    /// Lists the same names as Keys, in the same order, for code that must go through every key
    /// instead of naming one. A new key belongs here, as a constant in Keys, and as an accessor in
    /// the other part. No code here compares the three.
    /// </summary>
    public static readonly string[] AllKeys = ["ModeTitle", "ModeDesc", "OpenWarehouse", "SwitchMode", "Title", "PickWarehouse", "PrimaryWarehouse", "ChangeWarehouse", "NoWarehouses", "NoAccess", "NoAccessHint", "SignInRequired", "LoadFailed", "Retry", "Back", "SyncedAt", "SyncNever", "Syncing", "Offline", "QueueWaiting", "QueueFailed", "QueueTitle", "QueueAck", "AuthRequired", "Operations", "Sessions", "NoSessions", "ContinueSession", "Mine", "LinesCount", "ScanJoin", "Tasks", "Scanner", "ReasonForbidden", "ReasonDisabled", "ReasonCells", "ReasonVertical", "ReasonNotInstalled", "ReasonOffline", "ReasonUnknown", "OpPriceCheck", "OpBarcodeCollect", "OpReceipt", "OpPutaway", "OpTransferOut", "OpTransferIn", "OpRelocation", "OpPicking", "OpStocktake", "OpWriteoff", "OpReturn", "OpRepricing", "OpLabelAudit", "OpMarkingAggregate", "OpMarkingDisaggregate", "OpMarkingIntroduce", "OpEgais", "OpVetis", "StatusOpen", "StatusSubmitted", "StatusPosted", "StatusCancelled", "ScanHint", "CodeField", "Add", "Camera", "Quantity", "UndoLast", "UnknownCode", "NotProductCode", "BadScan", "SeveralProducts", "LinePending", "LineRejected", "Submit", "Post", "Posted", "PostNeedsNetwork", "PostFailed", "CancelSession", "CancelConfirm", "Yes", "No", "SubmittedNote", "SessionError", "EmptyLines", "CameraDenied", "OpPurchaseOrder", "Language", "LanguageSystem", "PoSupplier", "PoPickSupplier", "PoNoSuppliers", "PoViaEmail", "PoViaManual", "PoEmpty", "PoLines", "PoSend", "PoSaveDraft", "PoSent", "PoDrafted", "PoFailed", "PoNote", "PoStock", "PoClear", "StocktakeOpenConflict", "OpCutting", "CutInput", "CutPickInput", "CutInputQty", "CutTemplate", "CutNoTemplate", "CutAddOutput", "CutOutputs", "CutEmpty", "CutYield", "CutShare", "CutByWeight", "CutTotals", "CutExceeds", "CutPosted", "CutForbidden", "CutNotFound", "CutRemove", "CutNote", "CutErrNoInput", "CutErrNoOutputs", "CutErrBadQty", "CutErrDuplicate", "CutErrOutputIsInput", "CutErrBadShare", "CutErrSharesNot100", "CutErrNoPricedOutput"];

    /// <summary>
    /// Each constant equals its own identifier and is a compile-time const, so it can be used in
    /// switch labels and attribute arguments. The constants sit in a nested class because the other
    /// part of TsdShellStrings already declares properties and methods with these same names, and a
    /// constant cannot share a name with a property or method in the same type.
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// These values must match the entries in AllKeys and the literals passed to Table.Get and
        /// Table.Format in the other part. Those accessors write the key as a string literal rather
        /// than using these constants, so renaming a constant here does not carry over to them.
        /// </summary>
        public const string ModeTitle = "ModeTitle";
        public const string ModeDesc = "ModeDesc";

        public const string OpenWarehouse = "OpenWarehouse";

        public const string SwitchMode = "SwitchMode";

        public const string Title = "Title";

        public const string PickWarehouse = "PickWarehouse";

        public const string PrimaryWarehouse = "PrimaryWarehouse";

        public const string ChangeWarehouse = "ChangeWarehouse";

        public const string NoWarehouses = "NoWarehouses";

        public const string NoAccess = "NoAccess";

        public const string NoAccessHint = "NoAccessHint";

        public const string SignInRequired = "SignInRequired";

        public const string LoadFailed = "LoadFailed";

        public const string Retry = "Retry";

        public const string Back = "Back";

        /// <summary>
        /// Some keys have an accessor that formats arguments instead of returning plain text:
        /// SyncedAt here and, further down, QueueWaiting, QueueFailed, LinesCount, UnknownCode,
        /// SeveralProducts, LineRejected, PostFailed, SessionError, PoLines, PoSent, PoDrafted,
        /// PoFailed, PoStock, CutOutputs, CutYield, CutTotals, CutPosted and CutNotFound.
        /// </summary>
        public const string SyncedAt = "SyncedAt";

        public const string SyncNever = "SyncNever";

        public const string Syncing = "Syncing";

        public const string Offline = "Offline";

        public const string QueueWaiting = "QueueWaiting";

        public const string QueueFailed = "QueueFailed";

        public const string QueueTitle = "QueueTitle";

        public const string QueueAck = "QueueAck";

        public const string AuthRequired = "AuthRequired";

        public const string Operations = "Operations";

        public const string Sessions = "Sessions";

        public const string NoSessions = "NoSessions";

        public const string ContinueSession = "ContinueSession";

        public const string Mine = "Mine";

        public const string LinesCount = "LinesCount";

        public const string ScanJoin = "ScanJoin";

        public const string Tasks = "Tasks";

        public const string Scanner = "Scanner";

        public const string ReasonForbidden = "ReasonForbidden";

        public const string ReasonDisabled = "ReasonDisabled";

        public const string ReasonCells = "ReasonCells";

        public const string ReasonVertical = "ReasonVertical";

        public const string ReasonNotInstalled = "ReasonNotInstalled";

        public const string ReasonOffline = "ReasonOffline";

        public const string ReasonUnknown = "ReasonUnknown";

        /// <summary>
        /// The Op-prefixed keys run from here through OpVetis. OpPurchaseOrder and OpCutting come
        /// later, after CameraDenied and StocktakeOpenConflict, so searching by prefix rather than
        /// by position finds all of them.
        /// </summary>
        public const string OpPriceCheck = "OpPriceCheck";

        public const string OpBarcodeCollect = "OpBarcodeCollect";

        public const string OpReceipt = "OpReceipt";

        public const string OpPutaway = "OpPutaway";

        public const string OpTransferOut = "OpTransferOut";

        public const string OpTransferIn = "OpTransferIn";

        public const string OpRelocation = "OpRelocation";

        public const string OpPicking = "OpPicking";

        public const string OpStocktake = "OpStocktake";

        public const string OpWriteoff = "OpWriteoff";

        public const string OpReturn = "OpReturn";

        public const string OpRepricing = "OpRepricing";

        public const string OpLabelAudit = "OpLabelAudit";

        public const string OpMarkingAggregate = "OpMarkingAggregate";

        public const string OpMarkingDisaggregate = "OpMarkingDisaggregate";

        public const string OpMarkingIntroduce = "OpMarkingIntroduce";

        public const string OpEgais = "OpEgais";

        public const string OpVetis = "OpVetis";

        public const string StatusOpen = "StatusOpen";

        public const string StatusSubmitted = "StatusSubmitted";

        public const string StatusPosted = "StatusPosted";

        public const string StatusCancelled = "StatusCancelled";

        public const string ScanHint = "ScanHint";

        public const string CodeField = "CodeField";

        public const string Add = "Add";

        public const string Camera = "Camera";

        public const string Quantity = "Quantity";

        public const string UndoLast = "UndoLast";

        public const string UnknownCode = "UnknownCode";

        public const string NotProductCode = "NotProductCode";

        public const string BadScan = "BadScan";

        public const string SeveralProducts = "SeveralProducts";

        public const string LinePending = "LinePending";

        public const string LineRejected = "LineRejected";

        public const string Submit = "Submit";

        public const string Post = "Post";

        public const string Posted = "Posted";

        public const string PostNeedsNetwork = "PostNeedsNetwork";

        public const string PostFailed = "PostFailed";

        public const string CancelSession = "CancelSession";

        public const string CancelConfirm = "CancelConfirm";

        public const string Yes = "Yes";

        public const string No = "No";

        public const string SubmittedNote = "SubmittedNote";

        /// <summary>
        /// This key is also reached from SessionErrorText in the other part. That method formats it
        /// with the raw code as the reason when CodeKey finds no key for the code.
        /// </summary>
        public const string SessionError = "SessionError";

        public const string EmptyLines = "EmptyLines";

        public const string CameraDenied = "CameraDenied";

        public const string OpPurchaseOrder = "OpPurchaseOrder";

        public const string Language = "Language";

        public const string LanguageSystem = "LanguageSystem";

        public const string PoSupplier = "PoSupplier";

        public const string PoPickSupplier = "PoPickSupplier";

        public const string PoNoSuppliers = "PoNoSuppliers";

        public const string PoViaEmail = "PoViaEmail";

        public const string PoViaManual = "PoViaManual";

        public const string PoEmpty = "PoEmpty";

        public const string PoLines = "PoLines";

        public const string PoSend = "PoSend";

        public const string PoSaveDraft = "PoSaveDraft";

        public const string PoSent = "PoSent";

        public const string PoDrafted = "PoDrafted";

        public const string PoFailed = "PoFailed";

        public const string PoNote = "PoNote";

        public const string PoStock = "PoStock";

        public const string PoClear = "PoClear";

        public const string StocktakeOpenConflict = "StocktakeOpenConflict";

        public const string OpCutting = "OpCutting";

        public const string CutInput = "CutInput";

        public const string CutPickInput = "CutPickInput";

        public const string CutInputQty = "CutInputQty";

        public const string CutTemplate = "CutTemplate";

        public const string CutNoTemplate = "CutNoTemplate";

        public const string CutAddOutput = "CutAddOutput";

        public const string CutOutputs = "CutOutputs";

        public const string CutEmpty = "CutEmpty";

        public const string CutYield = "CutYield";

        public const string CutShare = "CutShare";

        public const string CutByWeight = "CutByWeight";

        public const string CutTotals = "CutTotals";

        public const string CutExceeds = "CutExceeds";

        public const string CutPosted = "CutPosted";

        public const string CutForbidden = "CutForbidden";

        public const string CutNotFound = "CutNotFound";

        public const string CutRemove = "CutRemove";

        public const string CutNote = "CutNote";

        /// <summary>
        /// The CutErr keys close both Keys and AllKeys. A key added at the end of one list should
        /// also go at the end of the other, so the two orders stay aligned.
        /// </summary>
        public const string CutErrNoInput = "CutErrNoInput";

        public const string CutErrNoOutputs = "CutErrNoOutputs";

        public const string CutErrBadQty = "CutErrBadQty";

        public const string CutErrDuplicate = "CutErrDuplicate";

        public const string CutErrOutputIsInput = "CutErrOutputIsInput";

        public const string CutErrBadShare = "CutErrBadShare";

        public const string CutErrSharesNot100 = "CutErrSharesNot100";

        public const string CutErrNoPricedOutput = "CutErrNoPricedOutput";
    }

    /// <summary>
    /// This runs once when the module loads, before any other code in this module runs. The table
    /// is therefore registered with GarvoraStrings even if nothing has touched TsdShellStrings yet.
    /// Reading Table here triggers this class's static initialization, so Table is constructed
    /// before Register receives it. For the attribute to be accepted, the method must stay static,
    /// parameterless and void-returning, and be accessible within the module.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => global::Garvora.UI.Localization.GarvoraStrings.Register(Table);
}
}
