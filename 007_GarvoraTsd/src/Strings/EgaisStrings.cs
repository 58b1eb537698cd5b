/*
 * Exposes one module's localized texts as static C# members, all backed by a single
 * GarvoraStringTable built from this assembly's resource "Garvora.Tsd.Strings.EgaisStrings". Plain
 * texts are properties that call Table.Get with their key. Texts that need runtime values are
 * methods that pass the key and named value pairs to Table.Format. The Keys class and the AllKeys
 * array repeat the same key names as constants and as a list, but no code ties them to the
 * literals the members use, so all three must be edited together. A module initializer registers
 * the table with GarvoraStrings when the module loads.
 */
using Garvora.UI.Localization;

namespace Garvora.Tsd.Strings;

/// <summary>Атрибутированные строки модуля ЕГАИС.</summary>
public static class EgaisStrings
{
    /// <summary>Таблица модуля.</summary>
    public static readonly GarvoraStringTable Table =
        new(typeof(EgaisStrings).Assembly, "Garvora.Tsd.Strings.EgaisStrings", "tsdEgais");

    /// <summary>Все атрибутированные ключи модуля.</summary>
    public static readonly string[] AllKeys =
    {
        "Title", "BridgeIntro", "SearchBridge", "Searching", "SearchNone",
        "Candidate", "HostLabel", "PinLabel", "PinHint", "FingerprintCheck", "FpRead", "FpMatches",
        "FpDiffers", "FpConfirmed", "FpNeedConfirm", "FpMismatch", "Pair", "PairBadPin", "PairRateLimited",
        "PairNoTls", "PairFailed", "PairFpChanged", "PairFpEchoAbandoned", "PairFpEchoLeft", "Unpair",
        "StatusChecking", "StatusReady", "StatusUtmDown", "ReasonUnreachable", "ReasonNotPaired",
        "ReasonNoDevice", "ReasonOldBridge", "ReasonGrantMissing", "ReasonGrantStale", "ReasonNoSection",
        "ReasonReadOnly", "ReasonWrongOwner", "ReasonOutOfScope", "ReasonRepair", "ReasonUnlinked",
        "ReasonCertChanged", "ReasonUnverified", "ReasonRefused",
        "TabWaybills", "TabWriteoff", "LoadWaybills", "WaybillsHint", "WaybillsEmpty", "WaybillRow",
        "MarksCount", "NoRegId", "ScanMarks", "ProgressMarks", "PosWaiting", "PosShort", "PosComplete", "PosOver",
        "MarkAccepted",
        "MarkDuplicate", "MarkExtra", "MarkNotMark", "ExtraTitle", "ExtraHint", "UnmarkedQty", "AcceptAllUnmarked",
        "CountFirst",
        "MakeAct", "RejectAll", "ActConfirmTitle", "ActAccepted", "ActDifferences", "ActRejected", "ActIrreversible",
        "Send", "Cancel",
        "SentQueued", "SentDuplicate", "Uncertain", "CheckStatus", "StatusWaiting", "StatusAccepted", "StatusRejected",
        "SendFailed",
        "WriteoffHint", "WriteoffNote", "WriteoffEmpty", "DueIn", "Overdue", "MarkUnknown", "LoadRests", "AlreadyListed",
        "ReasonLabel", "WriteoffSend", "WriteoffConfirm", "Remove",
    };

    /// <summary>Ключи модуля ЕГАИС.</summary>
    public static class Keys
    {
        /// <summary>
        /// Each constant is built with nameof, so its value is exactly its own identifier, for
        /// example Keys.Title holds "Title". Renaming a constant therefore renames the key it
        /// stands for. The key must still match the resource entry under
        /// "Garvora.Tsd.Strings.EgaisStrings" and the matching literal in AllKeys and in the
        /// property below.
        /// </summary>
        public const string Title = nameof(Title);
        /// <summary>
        /// Being const, each value is copied into any code compiled against it. A rename here
        /// reaches callers in other assemblies only once they are rebuilt; callers in this assembly
        /// pick it up on their next build.
        /// </summary>
        public const string BridgeIntro = nameof(BridgeIntro);
        public const string SearchBridge = nameof(SearchBridge);
        public const string Searching = nameof(Searching);
        public const string SearchNone = nameof(SearchNone);
        public const string Candidate = nameof(Candidate);
        public const string HostLabel = nameof(HostLabel);
        public const string PinLabel = nameof(PinLabel);
        public const string PinHint = nameof(PinHint);
        public const string FingerprintCheck = nameof(FingerprintCheck);
        public const string FpRead = nameof(FpRead);
        public const string FpMatches = nameof(FpMatches);
        public const string FpDiffers = nameof(FpDiffers);
        public const string FpConfirmed = nameof(FpConfirmed);
        public const string FpNeedConfirm = nameof(FpNeedConfirm);
        public const string FpMismatch = nameof(FpMismatch);
        public const string Pair = nameof(Pair);
        public const string PairBadPin = nameof(PairBadPin);
        public const string PairRateLimited = nameof(PairRateLimited);
        public const string PairNoTls = nameof(PairNoTls);
        public const string PairFailed = nameof(PairFailed);
        public const string PairFpChanged = nameof(PairFpChanged);
        public const string PairFpEchoAbandoned = nameof(PairFpEchoAbandoned);
        public const string PairFpEchoLeft = nameof(PairFpEchoLeft);
        public const string Unpair = nameof(Unpair);
        public const string StatusChecking = nameof(StatusChecking);
        public const string StatusReady = nameof(StatusReady);
        public const string StatusUtmDown = nameof(StatusUtmDown);
        public const string ReasonUnreachable = nameof(ReasonUnreachable);
        public const string ReasonNotPaired = nameof(ReasonNotPaired);
        public const string ReasonNoDevice = nameof(ReasonNoDevice);
        public const string ReasonOldBridge = nameof(ReasonOldBridge);
        public const string ReasonGrantMissing = nameof(ReasonGrantMissing);
        public const string ReasonGrantStale = nameof(ReasonGrantStale);
        public const string ReasonNoSection = nameof(ReasonNoSection);
        public const string ReasonReadOnly = nameof(ReasonReadOnly);
        public const string ReasonWrongOwner = nameof(ReasonWrongOwner);
        public const string ReasonOutOfScope = nameof(ReasonOutOfScope);
        public const string ReasonRepair = nameof(ReasonRepair);
        public const string ReasonUnlinked = nameof(ReasonUnlinked);
        public const string ReasonCertChanged = nameof(ReasonCertChanged);
        public const string ReasonUnverified = nameof(ReasonUnverified);
        public const string ReasonRefused = nameof(ReasonRefused);
        public const string TabWaybills = nameof(TabWaybills);
        public const string TabWriteoff = nameof(TabWriteoff);
        public const string LoadWaybills = nameof(LoadWaybills);
        public const string WaybillsHint = nameof(WaybillsHint);
        public const string WaybillsEmpty = nameof(WaybillsEmpty);
        public const string WaybillRow = nameof(WaybillRow);
        public const string MarksCount = nameof(MarksCount);
        public const string NoRegId = nameof(NoRegId);
        public const string ScanMarks = nameof(ScanMarks);
        public const string ProgressMarks = nameof(ProgressMarks);
        public const string PosWaiting = nameof(PosWaiting);
        public const string PosShort = nameof(PosShort);
        public const string PosComplete = nameof(PosComplete);
        public const string PosOver = nameof(PosOver);
        public const string MarkAccepted = nameof(MarkAccepted);
        public const string MarkDuplicate = nameof(MarkDuplicate);
        public const string MarkExtra = nameof(MarkExtra);
        public const string MarkNotMark = nameof(MarkNotMark);
        public const string ExtraTitle = nameof(ExtraTitle);
        public const string ExtraHint = nameof(ExtraHint);
        public const string UnmarkedQty = nameof(UnmarkedQty);
        public const string AcceptAllUnmarked = nameof(AcceptAllUnmarked);
        public const string CountFirst = nameof(CountFirst);
        public const string MakeAct = nameof(MakeAct);
        public const string RejectAll = nameof(RejectAll);
        public const string ActConfirmTitle = nameof(ActConfirmTitle);
        public const string ActAccepted = nameof(ActAccepted);
        public const string ActDifferences = nameof(ActDifferences);
        public const string ActRejected = nameof(ActRejected);
        public const string ActIrreversible = nameof(ActIrreversible);
        public const string Send = nameof(Send);
        public const string Cancel = nameof(Cancel);
        public const string SentQueued = nameof(SentQueued);
        public const string SentDuplicate = nameof(SentDuplicate);
        public const string Uncertain = nameof(Uncertain);
        public const string CheckStatus = nameof(CheckStatus);
        public const string StatusWaiting = nameof(StatusWaiting);
        public const string StatusAccepted = nameof(StatusAccepted);
        public const string StatusRejected = nameof(StatusRejected);
        public const string SendFailed = nameof(SendFailed);
        public const string WriteoffHint = nameof(WriteoffHint);
        public const string WriteoffNote = nameof(WriteoffNote);
        public const string WriteoffEmpty = nameof(WriteoffEmpty);
        public const string DueIn = nameof(DueIn);
        public const string Overdue = nameof(Overdue);
        public const string MarkUnknown = nameof(MarkUnknown);
        public const string LoadRests = nameof(LoadRests);
        public const string AlreadyListed = nameof(AlreadyListed);
        public const string ReasonLabel = nameof(ReasonLabel);
        public const string WriteoffSend = nameof(WriteoffSend);
        public const string WriteoffConfirm = nameof(WriteoffConfirm);
        /// <summary>
        /// Remove, like Cancel, also appears in LookupStrings.Keys with the same value. Each class
        /// reads its own table, so the shared key name does not make the texts shared.
        /// </summary>
        public const string Remove = nameof(Remove);
    }

    /// <summary>
    /// The expression-bodied property keeps no copy, so Table.Get runs on every read, and a caller
    /// that stores the result keeps the text from that one read. The literal "Title" is written out
    /// rather than taken from Keys.Title, so the two agree only by hand.
    /// </summary>
    public static string Title => Table.Get("Title");

    public static string BridgeIntro => Table.Get("BridgeIntro");

    public static string SearchBridge => Table.Get("SearchBridge");

    public static string Searching => Table.Get("Searching");

    public static string SearchNone => Table.Get("SearchNone");

    /// <summary>
    /// Texts that carry a runtime value are methods. Candidate(x) hands Table.Format the key
    /// "Candidate" and the pair ("host", x), so the value travels under the name host rather than
    /// by position. The parameter is object, so any type is accepted and a value type is boxed.
    /// </summary>
    public static string Candidate(object host)
        => Table.Format("Candidate", ("host", host));

    public static string HostLabel => Table.Get("HostLabel");

    public static string PinLabel => Table.Get("PinLabel");

    public static string PinHint => Table.Get("PinHint");

    /// <summary>
    /// FingerprintCheck and FpConfirmed both send their value under the name "fp". FpRead,
    /// FpMatches, FpDiffers, FpNeedConfirm and FpMismatch take no value and stay plain properties.
    /// </summary>
    public static string FingerprintCheck(object fp)
        => Table.Format("FingerprintCheck", ("fp", fp));

    public static string FpRead => Table.Get("FpRead");

    public static string FpMatches => Table.Get("FpMatches");

    public static string FpDiffers => Table.Get("FpDiffers");

    public static string FpConfirmed(object fp)
        => Table.Format("FpConfirmed", ("fp", fp));

    public static string FpNeedConfirm => Table.Get("FpNeedConfirm");

    public static string FpMismatch => Table.Get("FpMismatch");

    public static string Pair => Table.Get("Pair");

    public static string PairBadPin => Table.Get("PairBadPin");

    public static string PairRateLimited => Table.Get("PairRateLimited");

    public static string PairNoTls => Table.Get("PairNoTls");

    /// <summary>
    /// PairFailed is the only Pair text that takes a value, passed as ("reason", reason).
    /// StatusUtmDown, ReasonUnreachable, ReasonRefused, StatusRejected, SendFailed and
    /// WriteoffConfirm below use the same name.
    /// </summary>
    public static string PairFailed(object reason)
        => Table.Format("PairFailed", ("reason", reason));

    public static string PairFpChanged => Table.Get("PairFpChanged");

    public static string PairFpEchoAbandoned => Table.Get("PairFpEchoAbandoned");

    public static string PairFpEchoLeft => Table.Get("PairFpEchoLeft");

    public static string Unpair => Table.Get("Unpair");

    public static string StatusChecking => Table.Get("StatusChecking");

    public static string StatusReady => Table.Get("StatusReady");

    /// <summary>
    /// StatusUtmDown takes a reason, while StatusChecking and StatusReady do not. The object is
    /// passed on as is, and how it becomes text is left to Table.Format.
    /// </summary>
    public static string StatusUtmDown(object reason)
        => Table.Format("StatusUtmDown", ("reason", reason));

    /// <summary>
    /// ReasonUnreachable and ReasonRefused further down are the two Reason texts built with Format;
    /// the rest of the Reason group are properties. Adding a value to one of those means turning it
    /// into a method and changing every caller.
    /// </summary>
    public static string ReasonUnreachable(object reason)
        => Table.Format("ReasonUnreachable", ("reason", reason));

    public static string ReasonNotPaired => Table.Get("ReasonNotPaired");

    public static string ReasonNoDevice => Table.Get("ReasonNoDevice");

    public static string ReasonOldBridge => Table.Get("ReasonOldBridge");

    public static string ReasonGrantMissing => Table.Get("ReasonGrantMissing");

    public static string ReasonGrantStale => Table.Get("ReasonGrantStale");

    public static string ReasonNoSection => Table.Get("ReasonNoSection");

    public static string ReasonReadOnly => Table.Get("ReasonReadOnly");

    public static string ReasonWrongOwner => Table.Get("ReasonWrongOwner");

    public static string ReasonOutOfScope => Table.Get("ReasonOutOfScope");

    public static string ReasonRepair => Table.Get("ReasonRepair");

    public static string ReasonUnlinked => Table.Get("ReasonUnlinked");

    public static string ReasonCertChanged => Table.Get("ReasonCertChanged");

    public static string ReasonUnverified => Table.Get("ReasonUnverified");

    public static string ReasonRefused(object reason)
        => Table.Format("ReasonRefused", ("reason", reason));

    /// <summary>
    /// TabWaybills starts the texts that follow the pairing and status group. They read the same
    /// Table as everything above, so the whole class draws on one resource set.
    /// </summary>
    public static string TabWaybills => Table.Get("TabWaybills");

    public static string TabWriteoff => Table.Get("TabWriteoff");

    public static string LoadWaybills => Table.Get("LoadWaybills");

    public static string WaybillsHint => Table.Get("WaybillsHint");

    public static string WaybillsEmpty => Table.Get("WaybillsEmpty");

    /// <summary>
    /// With two values the pairs go in the order number, date: WaybillRow(17, d) sends ("number",
    /// 17) then ("date", d). Both parameters are object, so swapping the arguments at a call site
    /// still compiles and puts each value under the wrong name.
    /// </summary>
    public static string WaybillRow(object number, object date)
        => Table.Format("WaybillRow", ("number", number), ("date", date));

    /// <summary>
    /// MarksCount(12) sends ("n", 12). PosShort, ExtraTitle, ActDifferences and WriteoffSend reuse
    /// the name n, each in its own key's text.
    /// </summary>
    public static string MarksCount(object n)
        => Table.Format("MarksCount", ("n", n));

    public static string NoRegId => Table.Get("NoRegId");

    public static string ScanMarks => Table.Get("ScanMarks");

    /// <summary>
    /// ProgressMarks(3, 10) sends ("done", 3) and ("total", 10). ActDifferences reuses these two
    /// names and adds n.
    /// </summary>
    public static string ProgressMarks(object done, object total)
        => Table.Format("ProgressMarks", ("done", done), ("total", total));

    public static string PosWaiting => Table.Get("PosWaiting");

    /// <summary>
    /// PosShort is the only Pos text with a value; PosWaiting, PosComplete and PosOver are plain
    /// properties.
    /// </summary>
    public static string PosShort(object n)
        => Table.Format("PosShort", ("n", n));

    public static string PosComplete => Table.Get("PosComplete");

    public static string PosOver => Table.Get("PosOver");

    /// <summary>
    /// MarkAccepted passes its argument as ("name", x). The other Mark texts here, and MarkUnknown
    /// further down, take no value.
    /// </summary>
    public static string MarkAccepted(object name)
        => Table.Format("MarkAccepted", ("name", name));

    public static string MarkDuplicate => Table.Get("MarkDuplicate");

    public static string MarkExtra => Table.Get("MarkExtra");

    public static string MarkNotMark => Table.Get("MarkNotMark");

    /// <summary>
    /// ExtraTitle(4) sends ("n", 4) to the "ExtraTitle" entry; ExtraHint next to it needs no value.
    /// </summary>
    public static string ExtraTitle(object n)
        => Table.Format("ExtraTitle", ("n", n));

    public static string ExtraHint => Table.Get("ExtraHint");

    public static string UnmarkedQty => Table.Get("UnmarkedQty");

    public static string AcceptAllUnmarked => Table.Get("AcceptAllUnmarked");

    public static string CountFirst => Table.Get("CountFirst");

    public static string MakeAct => Table.Get("MakeAct");

    public static string RejectAll => Table.Get("RejectAll");

    public static string ActConfirmTitle => Table.Get("ActConfirmTitle");

    public static string ActAccepted => Table.Get("ActAccepted");

    /// <summary>
    /// Three object parameters are easy to misorder. ActDifferences(8, 10, 2) sends done = 8, total
    /// = 10, n = 2, while (10, 8, 2) would compile and swap done and total. Named arguments at call
    /// sites keep them straight.
    /// </summary>
    public static string ActDifferences(object done, object total, object n)
        => Table.Format("ActDifferences", ("done", done), ("total", total), ("n", n));

    public static string ActRejected => Table.Get("ActRejected");

    public static string ActIrreversible => Table.Get("ActIrreversible");

    /// <summary>
    /// Cancel also exists in LookupStrings, where it is read from that class's own table, so the
    /// two texts can differ.
    /// </summary>
    public static string Send => Table.Get("Send");

    public static string Cancel => Table.Get("Cancel");

    public static string SentQueued => Table.Get("SentQueued");

    public static string SentDuplicate => Table.Get("SentDuplicate");

    public static string Uncertain => Table.Get("Uncertain");

    public static string CheckStatus => Table.Get("CheckStatus");

    public static string StatusWaiting => Table.Get("StatusWaiting");

    public static string StatusAccepted => Table.Get("StatusAccepted");

    /// <summary>
    /// StatusRejected takes a reason, while StatusWaiting and StatusAccepted do not; SendFailed
    /// below follows the same pattern.
    /// </summary>
    public static string StatusRejected(object reason)
        => Table.Format("StatusRejected", ("reason", reason));

    public static string SendFailed(object reason)
        => Table.Format("SendFailed", ("reason", reason));

    /// <summary>
    /// WriteoffHint, WriteoffNote and WriteoffEmpty are plain texts; only WriteoffSend and
    /// WriteoffConfirm further down take values.
    /// </summary>
    public static string WriteoffHint => Table.Get("WriteoffHint");

    public static string WriteoffNote => Table.Get("WriteoffNote");

    public static string WriteoffEmpty => Table.Get("WriteoffEmpty");

    /// <summary>
    /// DueIn and Overdue both send their value under "h", so DueIn(5) and Overdue(5) pass the same
    /// pair ("h", 5) to different keys.
    /// </summary>
    public static string DueIn(object h)
        => Table.Format("DueIn", ("h", h));

    public static string Overdue(object h)
        => Table.Format("Overdue", ("h", h));

    public static string MarkUnknown => Table.Get("MarkUnknown");

    public static string LoadRests => Table.Get("LoadRests");

    public static string AlreadyListed => Table.Get("AlreadyListed");

    public static string ReasonLabel => Table.Get("ReasonLabel");

    /// <summary>
    /// WriteoffSend(3) sends ("n", 3). WriteoffConfirm adds the reason as a second pair, in the
    /// order n, reason.
    /// </summary>
    public static string WriteoffSend(object n)
        => Table.Format("WriteoffSend", ("n", n));

    public static string WriteoffConfirm(object n, object reason)
        => Table.Format("WriteoffConfirm", ("n", n), ("reason", reason));

    /// <summary>
    /// Remove closes the list of members. A new text needs its key added to AllKeys, to Keys and as
    /// a member here, with the same literal in all three.
    /// </summary>
    public static string Remove => Table.Get("Remove");

    // Таблица модуля регистрируется при загрузке сборки.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
