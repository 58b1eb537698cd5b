/*
 * Exposes the "scan" sheet's strings as typed members. Each property or method passes a constant
 * from Keys to the shared Table: plain texts go through Get, and texts with placeholders go
 * through Format. The Table is built once, when the class is initialised. The module initializer
 * hands it to GarvoraStrings, so it is registered as soon as the assembly's code is reached. Every
 * key constant equals its own name, and AllKeys repeats them all, so adding a string means adding
 * the constant, listing it in AllKeys and writing an accessor.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Scan.Windows.Strings;

/// <summary>Локализованные строки библиотеки сканирования ("scan"; Designs/Domain/Model §4.3.6).</summary>
public static class ScanStrings
{
    /// <summary>
    /// The resource base name must match the embedded resource's full name. "scan" is the sheet
    /// name that GarvoraStrings registers.
    /// </summary>
    public static readonly GarvoraStringTable Table = new(typeof(ScanStrings).Assembly, "Garvora.Scan.Windows.Strings.ScanStrings", "scan");

    /// <summary>
    /// Holds all 39 constants of Keys, in the order they are declared there. A new key works
    /// through its accessor even if it is left out of this array, but anything that walks AllKeys
    /// will not see it.
    /// </summary>
    public static readonly string[] AllKeys =
    [
        Keys.Camera, Keys.Scanner, Keys.Printer, Keys.AimHint, Keys.TorchOn, Keys.TorchOff,
        Keys.Zoom, Keys.ModeSingle, Keys.ModeContinuous, Keys.ModeMulti,
        Keys.MultiFound, Keys.MultiConfirm, Keys.MultiClear, Keys.ManualEntry,
        Keys.CheckTitle, Keys.CheckIntro, Keys.CheckWaiting, Keys.CheckSource,
        Keys.SourceCamera, Keys.SourceBroadcast, Keys.SourceHid, Keys.SourceManual,
        Keys.CheckGsOk, Keys.CheckGsRestored, Keys.CheckGsMissing, Keys.CheckNotMarking,
        Keys.CheckSpeedOk, Keys.CheckSpeedSlow, Keys.CheckLayoutFixed,
        Keys.CheckPassed, Keys.CheckFailed, Keys.CheckHowTo, Keys.CheckGsHowTo,
        Keys.Retry, Keys.Done, Keys.CameraUnavailable, Keys.CameraNoAccess, Keys.CheckHowToPc,
        Keys.FeedbackSound,
    ];

    /// <summary>
    /// Each accessor is expression-bodied, so the lookup runs again on every read and nothing is
    /// cached in this class. A caller that stores the returned string keeps the text as it was at
    /// that moment.
    /// </summary>
    public static string Camera => Table.Get(Keys.Camera);
    public static string Scanner => Table.Get(Keys.Scanner);
    public static string Printer => Table.Get(Keys.Printer);
    public static string AimHint => Table.Get(Keys.AimHint);
    public static string TorchOn => Table.Get(Keys.TorchOn);
    public static string TorchOff => Table.Get(Keys.TorchOff);
    public static string Zoom => Table.Get(Keys.Zoom);
    public static string ModeSingle => Table.Get(Keys.ModeSingle);
    public static string ModeContinuous => Table.Get(Keys.ModeContinuous);
    public static string ModeMulti => Table.Get(Keys.ModeMulti);
    /// <summary>
    /// The placeholder name comes from nameof on the parameter, so the pair sent is ("n", n).
    /// Renaming the parameter renames the placeholder that the sheet text has to use. MultiConfirm
    /// below sends "n" the same way.
    /// </summary>
    public static string MultiFound(object n) => Table.Format(Keys.MultiFound, (nameof(n), n));
    public static string MultiConfirm(object n) => Table.Format(Keys.MultiConfirm, (nameof(n), n));
    public static string MultiClear => Table.Get(Keys.MultiClear);
    public static string ManualEntry => Table.Get(Keys.ManualEntry);
    public static string CheckTitle => Table.Get(Keys.CheckTitle);
    public static string CheckIntro => Table.Get(Keys.CheckIntro);
    public static string CheckWaiting => Table.Get(Keys.CheckWaiting);
    /// <summary>
    /// The value goes under the placeholder "name" and stays an object here, so turning it into
    /// text is left to Table.Format.
    /// </summary>
    public static string CheckSource(object name) => Table.Format(Keys.CheckSource, (nameof(name), name));
    public static string SourceCamera => Table.Get(Keys.SourceCamera);
    public static string SourceBroadcast => Table.Get(Keys.SourceBroadcast);
    public static string SourceHid => Table.Get(Keys.SourceHid);
    public static string SourceManual => Table.Get(Keys.SourceManual);
    public static string CheckGsOk => Table.Get(Keys.CheckGsOk);
    public static string CheckGsRestored => Table.Get(Keys.CheckGsRestored);
    public static string CheckGsMissing => Table.Get(Keys.CheckGsMissing);
    public static string CheckNotMarking => Table.Get(Keys.CheckNotMarking);
    /// <summary>
    /// Both speed texts send their value under "ms". Which of the two is shown is decided by
    /// whoever calls them.
    /// </summary>
    public static string CheckSpeedOk(object ms) => Table.Format(Keys.CheckSpeedOk, (nameof(ms), ms));
    public static string CheckSpeedSlow(object ms) => Table.Format(Keys.CheckSpeedSlow, (nameof(ms), ms));
    public static string CheckLayoutFixed => Table.Get(Keys.CheckLayoutFixed);
    public static string CheckPassed => Table.Get(Keys.CheckPassed);
    public static string CheckFailed => Table.Get(Keys.CheckFailed);
    /// <summary>
    /// Sends two separate name–value pairs, "action" then "extra", in one Format call.
    /// </summary>
    public static string CheckHowTo(object action, object extra) =>
        Table.Format(Keys.CheckHowTo, (nameof(action), action), (nameof(extra), extra));
    public static string CheckGsHowTo => Table.Get(Keys.CheckGsHowTo);
    public static string Retry => Table.Get(Keys.Retry);
    public static string Done => Table.Get(Keys.Done);
    public static string CameraUnavailable => Table.Get(Keys.CameraUnavailable);
    public static string CameraNoAccess => Table.Get(Keys.CameraNoAccess);
    public static string CheckHowToPc => Table.Get(Keys.CheckHowToPc);
    public static string FeedbackSound => Table.Get(Keys.FeedbackSound);

    /// <summary>
    /// A module initializer runs when the assembly is loaded, before other code in it, so the table
    /// is registered even if no member of ScanStrings has been read yet. Reading Table here also
    /// runs the class's static field initializers.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>Named keys of the "scan" locale sheet.</summary>
    public static class Keys
    {
        /// <summary>
        /// nameof yields the identifier itself, so Camera holds "Camera". String keys written
        /// elsewhere, such as binding paths or automation names, must match these member names
        /// exactly.
        /// </summary>
        public const string Camera = nameof(Camera);
        public const string Scanner = nameof(Scanner);
        public const string Printer = nameof(Printer);
        public const string AimHint = nameof(AimHint);
        public const string TorchOn = nameof(TorchOn);
        public const string TorchOff = nameof(TorchOff);
        public const string Zoom = nameof(Zoom);
        public const string ModeSingle = nameof(ModeSingle);
        public const string ModeContinuous = nameof(ModeContinuous);
        public const string ModeMulti = nameof(ModeMulti);
        public const string MultiFound = nameof(MultiFound);
        public const string MultiConfirm = nameof(MultiConfirm);
        public const string MultiClear = nameof(MultiClear);
        public const string ManualEntry = nameof(ManualEntry);
        public const string CheckTitle = nameof(CheckTitle);
        public const string CheckIntro = nameof(CheckIntro);
        public const string CheckWaiting = nameof(CheckWaiting);
        public const string CheckSource = nameof(CheckSource);
        public const string SourceCamera = nameof(SourceCamera);
        public const string SourceBroadcast = nameof(SourceBroadcast);
        public const string SourceHid = nameof(SourceHid);
        public const string SourceManual = nameof(SourceManual);
        public const string CheckGsOk = nameof(CheckGsOk);
        public const string CheckGsRestored = nameof(CheckGsRestored);
        public const string CheckGsMissing = nameof(CheckGsMissing);
        public const string CheckNotMarking = nameof(CheckNotMarking);
        public const string CheckSpeedOk = nameof(CheckSpeedOk);
        public const string CheckSpeedSlow = nameof(CheckSpeedSlow);
        public const string CheckLayoutFixed = nameof(CheckLayoutFixed);
        public const string CheckPassed = nameof(CheckPassed);
        public const string CheckFailed = nameof(CheckFailed);
        public const string CheckHowTo = nameof(CheckHowTo);
        public const string CheckGsHowTo = nameof(CheckGsHowTo);
        public const string Retry = nameof(Retry);
        public const string Done = nameof(Done);
        public const string CameraUnavailable = nameof(CameraUnavailable);
        public const string CameraNoAccess = nameof(CameraNoAccess);
        public const string CheckHowToPc = nameof(CheckHowToPc);
        public const string FeedbackSound = nameof(FeedbackSound);
    }
}
