/*
 * Exposes the shell's texts as static members that read from Table, which is declared in the other
 * part of this partial class. Each property returns its text through Table.Get and is evaluated on
 * every read. Each method with parameters passes every argument to Table.Format as a pair of
 * placeholder name and value. CodeText and SessionErrorText first map a code through
 * TsdShellText.CodeKey, use Table's indexer when a key comes back, and fall back otherwise. Keys
 * are written as string literals that match the names in AllKeys and Keys.
 */
namespace Garvora.Tsd.Strings
{
public static partial class TsdShellStrings
{
    /// <summary>
    /// The pattern is { } key matches only a non-null result. When CodeKey returns null, the code
    /// is returned unchanged. When CodeKey returns a key, the text comes from Table's indexer
    /// rather than Table.Get.
    /// </summary>
    public static string CodeText(string code) => Garvora.Tsd.Shell.TsdShellText.CodeKey(code) is { } key ? Table[key] : code;

    /// <summary>
    /// Does the same lookup as CodeText, but wraps an unmapped code instead of showing it bare. For
    /// code "X" with no key from CodeKey, the result is SessionError("X"), which calls
    /// Table.Format("SessionError", ("reason", "X")).
    /// </summary>
    public static string SessionErrorText(string code) => Garvora.Tsd.Shell.TsdShellText.CodeKey(code) is { } key ? Table[key] : SessionError(code);

    /// <summary>
    /// Nothing is cached here. Each read calls Table.Get again and returns whatever the table gives
    /// at that moment.
    /// </summary>
    public static string ModeTitle => Table.Get("ModeTitle");

    public static string ModeDesc => Table.Get("ModeDesc");

    public static string OpenWarehouse => Table.Get("OpenWarehouse");

    public static string SwitchMode => Table.Get("SwitchMode");

    public static string Title => Table.Get("Title");

    public static string PickWarehouse => Table.Get("PickWarehouse");

    public static string PrimaryWarehouse => Table.Get("PrimaryWarehouse");

    public static string ChangeWarehouse => Table.Get("ChangeWarehouse");

    public static string NoWarehouses => Table.Get("NoWarehouses");

    public static string NoAccess => Table.Get("NoAccess");

    public static string NoAccessHint => Table.Get("NoAccessHint");

    public static string SignInRequired => Table.Get("SignInRequired");

    public static string LoadFailed => Table.Get("LoadFailed");

    public static string Retry => Table.Get("Retry");

    public static string Back => Table.Get("Back");

    /// <summary>
    /// The parameter is typed object, so any value can be passed, and rendering it is left to
    /// Table.Format. The value is paired with the name "time". Every formatting method below
    /// follows this pattern with its own names.
    /// </summary>
    public static string SyncedAt(object time) => Table.Format("SyncedAt", ("time", time));

    public static string SyncNever => Table.Get("SyncNever");

    public static string Syncing => Table.Get("Syncing");

    public static string Offline => Table.Get("Offline");

    /// <summary>
    /// QueueWaiting and QueueFailed use the placeholder name "n". LinesCount, PoLines, CutOutputs
    /// and CutPosted use "n" as well.
    /// </summary>
    public static string QueueWaiting(object n) => Table.Format("QueueWaiting", ("n", n));

    public static string QueueFailed(object n) => Table.Format("QueueFailed", ("n", n));

    public static string QueueTitle => Table.Get("QueueTitle");

    public static string QueueAck => Table.Get("QueueAck");

    public static string AuthRequired => Table.Get("AuthRequired");

    public static string Operations => Table.Get("Operations");

    public static string Sessions => Table.Get("Sessions");

    public static string NoSessions => Table.Get("NoSessions");

    public static string ContinueSession => Table.Get("ContinueSession");

    public static string Mine => Table.Get("Mine");

    public static string LinesCount(object n) => Table.Format("LinesCount", ("n", n));

    public static string ScanJoin => Table.Get("ScanJoin");

    public static string Tasks => Table.Get("Tasks");

    public static string Scanner => Table.Get("Scanner");

    public static string ReasonForbidden => Table.Get("ReasonForbidden");

    public static string ReasonDisabled => Table.Get("ReasonDisabled");

    public static string ReasonCells => Table.Get("ReasonCells");

    public static string ReasonVertical => Table.Get("ReasonVertical");

    public static string ReasonNotInstalled => Table.Get("ReasonNotInstalled");

    public static string ReasonOffline => Table.Get("ReasonOffline");

    public static string ReasonUnknown => Table.Get("ReasonUnknown");

    public static string OpPriceCheck => Table.Get("OpPriceCheck");

    public static string OpBarcodeCollect => Table.Get("OpBarcodeCollect");

    public static string OpReceipt => Table.Get("OpReceipt");

    public static string OpPutaway => Table.Get("OpPutaway");

    public static string OpTransferOut => Table.Get("OpTransferOut");

    public static string OpTransferIn => Table.Get("OpTransferIn");

    public static string OpRelocation => Table.Get("OpRelocation");

    public static string OpPicking => Table.Get("OpPicking");

    public static string OpStocktake => Table.Get("OpStocktake");

    public static string OpWriteoff => Table.Get("OpWriteoff");

    public static string OpReturn => Table.Get("OpReturn");

    public static string OpRepricing => Table.Get("OpRepricing");

    public static string OpLabelAudit => Table.Get("OpLabelAudit");

    public static string OpMarkingAggregate => Table.Get("OpMarkingAggregate");

    public static string OpMarkingDisaggregate => Table.Get("OpMarkingDisaggregate");

    public static string OpMarkingIntroduce => Table.Get("OpMarkingIntroduce");

    public static string OpEgais => Table.Get("OpEgais");

    public static string OpVetis => Table.Get("OpVetis");

    public static string StatusOpen => Table.Get("StatusOpen");

    public static string StatusSubmitted => Table.Get("StatusSubmitted");

    public static string StatusPosted => Table.Get("StatusPosted");

    public static string StatusCancelled => Table.Get("StatusCancelled");

    public static string ScanHint => Table.Get("ScanHint");

    public static string CodeField => Table.Get("CodeField");

    public static string Add => Table.Get("Add");

    public static string Camera => Table.Get("Camera");

    public static string Quantity => Table.Get("Quantity");

    public static string UndoLast => Table.Get("UndoLast");

    /// <summary>
    /// The code is passed as given. Unlike CodeText above, this method does no mapping through
    /// CodeKey.
    /// </summary>
    public static string UnknownCode(object code) => Table.Format("UnknownCode", ("code", code));

    public static string NotProductCode => Table.Get("NotProductCode");

    public static string BadScan => Table.Get("BadScan");

    public static string SeveralProducts(object name) => Table.Format("SeveralProducts", ("name", name));

    public static string LinePending => Table.Get("LinePending");

    public static string LineRejected(object reason) => Table.Format("LineRejected", ("reason", reason));

    public static string Submit => Table.Get("Submit");

    public static string Post => Table.Get("Post");

    public static string Posted => Table.Get("Posted");

    public static string PostNeedsNetwork => Table.Get("PostNeedsNetwork");

    public static string PostFailed(object reason) => Table.Format("PostFailed", ("reason", reason));

    public static string CancelSession => Table.Get("CancelSession");

    public static string CancelConfirm => Table.Get("CancelConfirm");

    public static string Yes => Table.Get("Yes");

    public static string No => Table.Get("No");

    public static string SubmittedNote => Table.Get("SubmittedNote");

    /// <summary>
    /// This method is also the fallback in SessionErrorText, which passes the unmapped code as the
    /// reason.
    /// </summary>
    public static string SessionError(object reason) => Table.Format("SessionError", ("reason", reason));

    public static string EmptyLines => Table.Get("EmptyLines");

    public static string CameraDenied => Table.Get("CameraDenied");

    public static string OpPurchaseOrder => Table.Get("OpPurchaseOrder");

    public static string Language => Table.Get("Language");

    public static string LanguageSystem => Table.Get("LanguageSystem");

    public static string PoSupplier => Table.Get("PoSupplier");

    public static string PoPickSupplier => Table.Get("PoPickSupplier");

    public static string PoNoSuppliers => Table.Get("PoNoSuppliers");

    public static string PoViaEmail => Table.Get("PoViaEmail");

    public static string PoViaManual => Table.Get("PoViaManual");

    public static string PoEmpty => Table.Get("PoEmpty");

    public static string PoLines(object n) => Table.Format("PoLines", ("n", n));

    public static string PoSend => Table.Get("PoSend");

    public static string PoSaveDraft => Table.Get("PoSaveDraft");

    /// <summary>
    /// PoSent and PoDrafted use the placeholder name "no", which differs from the "n" used by the
    /// counting methods.
    /// </summary>
    public static string PoSent(object no) => Table.Format("PoSent", ("no", no));

    public static string PoDrafted(object no) => Table.Format("PoDrafted", ("no", no));

    public static string PoFailed(object reason) => Table.Format("PoFailed", ("reason", reason));

    public static string PoNote => Table.Get("PoNote");

    public static string PoStock(object qty) => Table.Format("PoStock", ("qty", qty));

    public static string PoClear => Table.Get("PoClear");

    public static string StocktakeOpenConflict => Table.Get("StocktakeOpenConflict");

    public static string OpCutting => Table.Get("OpCutting");

    public static string CutInput => Table.Get("CutInput");

    public static string CutPickInput => Table.Get("CutPickInput");

    public static string CutInputQty => Table.Get("CutInputQty");

    public static string CutTemplate => Table.Get("CutTemplate");

    public static string CutNoTemplate => Table.Get("CutNoTemplate");

    public static string CutAddOutput => Table.Get("CutAddOutput");

    public static string CutOutputs(object n) => Table.Format("CutOutputs", ("n", n));

    public static string CutEmpty => Table.Get("CutEmpty");

    /// <summary>
    /// Uses the same placeholder name "pct" that CutTotals uses for its last argument.
    /// </summary>
    public static string CutYield(object pct) => Table.Format("CutYield", ("pct", pct));

    public static string CutShare => Table.Get("CutShare");

    public static string CutByWeight => Table.Get("CutByWeight");

    /// <summary>
    /// This is the only method with more than one placeholder. It passes four separate tuples,
    /// named input, outputs, loss and pct, in that order.
    /// </summary>
    public static string CutTotals(object input, object outputs, object loss, object pct) => Table.Format("CutTotals", ("input", input), ("outputs", outputs), ("loss", loss), ("pct", pct));

    public static string CutExceeds => Table.Get("CutExceeds");

    public static string CutPosted(object n) => Table.Format("CutPosted", ("n", n));

    public static string CutForbidden => Table.Get("CutForbidden");

    /// <summary>
    /// The id is taken as object, so numeric and text identifiers both pass through here without
    /// conversion.
    /// </summary>
    public static string CutNotFound(object id) => Table.Format("CutNotFound", ("id", id));

    public static string CutRemove => Table.Get("CutRemove");

    public static string CutNote => Table.Get("CutNote");

    public static string CutErrNoInput => Table.Get("CutErrNoInput");

    public static string CutErrNoOutputs => Table.Get("CutErrNoOutputs");

    public static string CutErrBadQty => Table.Get("CutErrBadQty");

    public static string CutErrDuplicate => Table.Get("CutErrDuplicate");

    public static string CutErrOutputIsInput => Table.Get("CutErrOutputIsInput");

    public static string CutErrBadShare => Table.Get("CutErrBadShare");

    public static string CutErrSharesNot100 => Table.Get("CutErrSharesNot100");

    /// <summary>
    /// This last accessor matches the last entry of AllKeys. A key added to the table has no
    /// accessor until one is written here.
    /// </summary>
    public static string CutErrNoPricedOutput => Table.Get("CutErrNoPricedOutput");
}
}
