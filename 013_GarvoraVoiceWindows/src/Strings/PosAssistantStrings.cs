/*
 * Gives the POS assistant typed access to its translated texts. At module load, a module
 * initializer registers one shared string table with the global string registry. That table is
 * built from this assembly, the resource base name
 * "Garvora.Voice.Windows.Strings.PosAssistantStrings" and a catalog tag. Each accessor passes its
 * own name as the key: plain texts go through Table.Get, and texts with placeholders go through
 * Table.Format with named value pairs. AllKeys and the nested Keys class repeat the same key
 * names, so adding or renaming a key means editing the array, the accessor, the constant and the
 * resource entries together.
 */
using Garvora.UI.Localization;

namespace Garvora.Voice.Windows.Strings;

/// <summary>
/// Strings catalog for the POS assistant.
/// </summary>
public static class PosAssistantStrings
{
    /// <summary>Every key, in declaration order.</summary>
    public static readonly string[] AllKeys =
    [
        "PosTarget", "PosTargetChange", "PosDeviceTitle", "PosDeviceStateDesign", "PosDeviceStateLocked",
        "PosShowNumbers", "PosEnterCode", "PosNumberTitle", "PosNumberDeferredPayment", "PosNumberDeferredBusy",
        "PosNumberSkipped", "PosNumberAgain", "PosNumberExpired", "PosCodeTitle", "PosCodeField",
        "PosCodePlaceholder", "PosCodeHelp", "PosCodeHelpText", "PosOfflineTitle", "PosOfflineHint",
        "PosOfflineSince", "PosScopeDevice", "PosScopeWorkspace", "PosScopeWorkspaceHint", "PosWarnDesign",
        "PosWarnLocked", "PosWarnOtherForms", "PosApplied", "PosApplyDeferred", "PosApplyWaiting",
        "PosApplySilent", "PosErrStale", "PosErrNoRights", "PosErrOffline", "PosErrNoFile",
        "PosErrDeviceGone", "PosErrSaveFailed", "PosRebuild", "PosUndo", "PosArrangeTitle",
        "PosArrangeHint", "A11yArrangeItem", "PosArrangeLeft", "PosArrangeRight", "PosArrangeSize",
        "SizeIcon", "SizeSm", "SizeMd", "SizeLg", "PosArrangeHide",
        "PosArrangeRequired", "PosArrangePinned", "PosArrangeMoney", "PosArrangeHidden", "PosArrangeRestore",
        "PosArrangeLimit", "PosArrangeReset", "Done", "Cancel",
    ];

    /// <summary>Translation table for this catalog.</summary>
    public static readonly GarvoraStringTable Table = new(
        typeof(PosAssistantStrings).Assembly,
        typeof(PosAssistantStrings).Namespace! + "." + nameof(PosAssistantStrings),
        "voice-pos-assistant");

    /// <summary>Registers this catalog with <see cref="GarvoraStrings"/> when the assembly loads.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// The pair name "name" must match the placeholder used in the translated text. The argument is
    /// typed object and handed on unchanged, so PosTarget("Till 2") passes the pair ("name", "Till
    /// 2") and leaves formatting to Table.Format.
    /// </summary>
    public static string PosTarget(object name) => Table.Format("PosTarget", ("name", name));
    /// <summary>
    /// Each parameterless accessor is an expression-bodied property, so every read calls Table.Get
    /// again instead of returning a stored string.
    /// </summary>
    public static string PosTargetChange => Table.Get("PosTargetChange");
    public static string PosDeviceTitle => Table.Get("PosDeviceTitle");
    public static string PosDeviceStateDesign => Table.Get("PosDeviceStateDesign");
    public static string PosDeviceStateLocked => Table.Get("PosDeviceStateLocked");
    public static string PosShowNumbers => Table.Get("PosShowNumbers");
    public static string PosEnterCode => Table.Get("PosEnterCode");
    /// <summary>
    /// The PosNumber texts from here to PosNumberExpired are plain lookups; none of them takes a
    /// value to insert.
    /// </summary>
    public static string PosNumberTitle => Table.Get("PosNumberTitle");
    public static string PosNumberDeferredPayment => Table.Get("PosNumberDeferredPayment");
    public static string PosNumberDeferredBusy => Table.Get("PosNumberDeferredBusy");
    public static string PosNumberSkipped => Table.Get("PosNumberSkipped");
    public static string PosNumberAgain => Table.Get("PosNumberAgain");
    public static string PosNumberExpired => Table.Get("PosNumberExpired");
    public static string PosCodeTitle => Table.Get("PosCodeTitle");
    public static string PosCodeField => Table.Get("PosCodeField");
    public static string PosCodePlaceholder => Table.Get("PosCodePlaceholder");
    public static string PosCodeHelp => Table.Get("PosCodeHelp");
    public static string PosCodeHelpText => Table.Get("PosCodeHelpText");
    public static string PosOfflineTitle => Table.Get("PosOfflineTitle");
    public static string PosOfflineHint => Table.Get("PosOfflineHint");
    /// <summary>
    /// The time is passed as an object under the name "time", so how it is rendered is decided
    /// inside Table.Format, not here.
    /// </summary>
    public static string PosOfflineSince(object time) => Table.Format("PosOfflineSince", ("time", time));
    public static string PosScopeDevice => Table.Get("PosScopeDevice");
    /// <summary>
    /// Unlike PosScopeDevice just above, the workspace variant needs the workspace value inserted
    /// under the placeholder "workspace".
    /// </summary>
    public static string PosScopeWorkspace(object workspace) => Table.Format("PosScopeWorkspace", ("workspace", workspace));
    /// <summary>
    /// The count goes in under "count". Any plural handling is left to the table and its resources,
    /// since this accessor only passes the value.
    /// </summary>
    public static string PosScopeWorkspaceHint(object count) => Table.Format("PosScopeWorkspaceHint", ("count", count));
    public static string PosWarnDesign => Table.Get("PosWarnDesign");
    public static string PosWarnLocked => Table.Get("PosWarnLocked");
    public static string PosWarnOtherForms => Table.Get("PosWarnOtherForms");
    /// <summary>
    /// The same "time" placeholder name as PosOfflineSince, but under a different key, so each text
    /// can place the time in its own way.
    /// </summary>
    public static string PosApplied(object time) => Table.Format("PosApplied", ("time", time));
    public static string PosApplyDeferred => Table.Get("PosApplyDeferred");
    public static string PosApplyWaiting => Table.Get("PosApplyWaiting");
    public static string PosApplySilent => Table.Get("PosApplySilent");
    /// <summary>
    /// The PosErr accessors are all plain lookups; the calling code picks which one to show.
    /// </summary>
    public static string PosErrStale => Table.Get("PosErrStale");
    public static string PosErrNoRights => Table.Get("PosErrNoRights");
    public static string PosErrOffline => Table.Get("PosErrOffline");
    public static string PosErrNoFile => Table.Get("PosErrNoFile");
    public static string PosErrDeviceGone => Table.Get("PosErrDeviceGone");
    public static string PosErrSaveFailed => Table.Get("PosErrSaveFailed");
    public static string PosRebuild => Table.Get("PosRebuild");
    public static string PosUndo => Table.Get("PosUndo");
    /// <summary>
    /// Two pairs are passed, each tagged by name ("zone" and "name"), so the translated text refers
    /// to them by name rather than by argument position.
    /// </summary>
    public static string PosArrangeTitle(object zone, object name) => Table.Format("PosArrangeTitle", ("zone", zone), ("name", name));
    public static string PosArrangeHint => Table.Get("PosArrangeHint");
    /// <summary>
    /// Four named values are passed. For example, A11yArrangeItem("Pay", 2, 5, SizeMd) passes
    /// name="Pay", pos=2, count=5, and as size the already translated SizeMd text.
    /// </summary>
    public static string A11yArrangeItem(object name, object pos, object count, object size) => Table.Format("A11yArrangeItem", ("name", name), ("pos", pos), ("count", count), ("size", size));
    public static string PosArrangeLeft => Table.Get("PosArrangeLeft");
    public static string PosArrangeRight => Table.Get("PosArrangeRight");
    public static string PosArrangeSize => Table.Get("PosArrangeSize");
    /// <summary>
    /// SizeIcon through SizeLg are translated size labels, for instance for the size argument of
    /// A11yArrangeItem.
    /// </summary>
    public static string SizeIcon => Table.Get("SizeIcon");
    public static string SizeSm => Table.Get("SizeSm");
    public static string SizeMd => Table.Get("SizeMd");
    public static string SizeLg => Table.Get("SizeLg");
    public static string PosArrangeHide => Table.Get("PosArrangeHide");
    public static string PosArrangeRequired => Table.Get("PosArrangeRequired");
    public static string PosArrangePinned => Table.Get("PosArrangePinned");
    public static string PosArrangeMoney => Table.Get("PosArrangeMoney");
    /// <summary>
    /// The hidden count goes in under "count", so the text can show how many items are hidden.
    /// </summary>
    public static string PosArrangeHidden(object count) => Table.Format("PosArrangeHidden", ("count", count));
    public static string PosArrangeRestore => Table.Get("PosArrangeRestore");
    public static string PosArrangeLimit => Table.Get("PosArrangeLimit");
    public static string PosArrangeReset => Table.Get("PosArrangeReset");
    /// <summary>
    /// Done and Cancel have no Pos prefix, but they are still read from this catalog's table, not
    /// from any other catalog.
    /// </summary>
    public static string Done => Table.Get("Done");
    public static string Cancel => Table.Get("Cancel");

    /// <summary>String-key constants.</summary>
    public static class Keys
    {
        /// <summary>
        /// Each constant's value equals its own name and matches an AllKeys entry and an accessor
        /// key. Because these are const, their values are compiled into any assembly that uses
        /// them, so changing a value requires rebuilding those callers.
        /// </summary>
        public const string PosTarget = "PosTarget";
        public const string PosTargetChange = "PosTargetChange";
        public const string PosDeviceTitle = "PosDeviceTitle";
        public const string PosDeviceStateDesign = "PosDeviceStateDesign";
        public const string PosDeviceStateLocked = "PosDeviceStateLocked";
        public const string PosShowNumbers = "PosShowNumbers";
        public const string PosEnterCode = "PosEnterCode";
        public const string PosNumberTitle = "PosNumberTitle";
        public const string PosNumberDeferredPayment = "PosNumberDeferredPayment";
        public const string PosNumberDeferredBusy = "PosNumberDeferredBusy";
        public const string PosNumberSkipped = "PosNumberSkipped";
        public const string PosNumberAgain = "PosNumberAgain";
        public const string PosNumberExpired = "PosNumberExpired";
        public const string PosCodeTitle = "PosCodeTitle";
        public const string PosCodeField = "PosCodeField";
        public const string PosCodePlaceholder = "PosCodePlaceholder";
        public const string PosCodeHelp = "PosCodeHelp";
        public const string PosCodeHelpText = "PosCodeHelpText";
        public const string PosOfflineTitle = "PosOfflineTitle";
        public const string PosOfflineHint = "PosOfflineHint";
        public const string PosOfflineSince = "PosOfflineSince";
        public const string PosScopeDevice = "PosScopeDevice";
        public const string PosScopeWorkspace = "PosScopeWorkspace";
        public const string PosScopeWorkspaceHint = "PosScopeWorkspaceHint";
        public const string PosWarnDesign = "PosWarnDesign";
        public const string PosWarnLocked = "PosWarnLocked";
        public const string PosWarnOtherForms = "PosWarnOtherForms";
        public const string PosApplied = "PosApplied";
        public const string PosApplyDeferred = "PosApplyDeferred";
        public const string PosApplyWaiting = "PosApplyWaiting";
        public const string PosApplySilent = "PosApplySilent";
        public const string PosErrStale = "PosErrStale";
        public const string PosErrNoRights = "PosErrNoRights";
        public const string PosErrOffline = "PosErrOffline";
        public const string PosErrNoFile = "PosErrNoFile";
        public const string PosErrDeviceGone = "PosErrDeviceGone";
        public const string PosErrSaveFailed = "PosErrSaveFailed";
        public const string PosRebuild = "PosRebuild";
        public const string PosUndo = "PosUndo";
        public const string PosArrangeTitle = "PosArrangeTitle";
        public const string PosArrangeHint = "PosArrangeHint";
        /// <summary>
        /// This key lacks the Pos prefix but still belongs to this catalog; its text takes the
        /// name, pos, count and size placeholders.
        /// </summary>
        public const string A11yArrangeItem = "A11yArrangeItem";
        public const string PosArrangeLeft = "PosArrangeLeft";
        public const string PosArrangeRight = "PosArrangeRight";
        public const string PosArrangeSize = "PosArrangeSize";
        /// <summary>
        /// The four size keys have no Pos prefix, so a search for "Pos" alone will miss them when
        /// renaming keys.
        /// </summary>
        public const string SizeIcon = "SizeIcon";
        public const string SizeSm = "SizeSm";
        public const string SizeMd = "SizeMd";
        public const string SizeLg = "SizeLg";
        public const string PosArrangeHide = "PosArrangeHide";
        public const string PosArrangeRequired = "PosArrangeRequired";
        public const string PosArrangePinned = "PosArrangePinned";
        public const string PosArrangeMoney = "PosArrangeMoney";
        public const string PosArrangeHidden = "PosArrangeHidden";
        public const string PosArrangeRestore = "PosArrangeRestore";
        public const string PosArrangeLimit = "PosArrangeLimit";
        public const string PosArrangeReset = "PosArrangeReset";
        /// <summary>
        /// Done and Cancel are kept as constants here too, so callers can pass this catalog's own
        /// key for them.
        /// </summary>
        public const string Done = "Done";
        public const string Cancel = "Cancel";
    }
}
