/*
 * Supplies the marking screen's texts from one GarvoraStringTable built over this assembly's
 * resources, under the base name and table id given to Table. Keys holds the entry names as
 * constants, and AllKeys repeats them as an array in the same order. Texts without values are read
 * through Table.Get. Texts with values go through Table.Format, with each value paired with a
 * placeholder name. RegisterTable runs when the module loads and hands Table to GarvoraStrings;
 * reading Table there forces the class's static fields to be initialised first, so the table
 * passed on is already constructed.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Tsd.Strings;

/// <summary>
/// UI texts of the TSD marking scenario (<see cref="Garvora.Tsd.UI.MarkingScreen"/>): feedback on the
/// media code, unit label and box codes, reconciliation with the UPD, retail QR codes, hints and errors.
///
/// Registered into the kernel table collection by a module initializer: as soon as the assembly is
/// loaded by the host, the texts of this file are visible through <see cref="GarvoraStrings"/>
/// without any action on the side of <c>ClientApp</c>.
/// </summary>
public static class MarkingStrings
{
    /// <summary>Table of the kernel localization mechanism.</summary>
    public static readonly GarvoraStringTable Table = new(typeof(MarkingStrings).Assembly,
        "Garvora.Tsd.Strings.MarkingStrings", "tsdMarking");

    /// <summary>
    /// Every key of this table, in the order of <see cref="Keys"/>.
    /// </summary>
    public static readonly string[] AllKeys =
    [
        "UpdTitle", "UpdPick", "UpdNone", "UpdEmpty", "UpdOffline", "UpdItem", "UpdChosen",
        "ReconcileLine", "MissingTitle", "ExtraTitle",
        "VTaken", "VRetired", "VNotInUpd", "VIncomplete", "VNotInStock", "VRegistered",
        "BoxUnknown", "BoxDisaggregated", "BoxAccepted", "BoxSkipped", "BoxNotInUpd", "BoxMixed", "BoxFailed",
        "NeedNetwork", "ScanBoxFirst", "CurrentBox", "NextBox", "DisHint", "IntroHint",
        "PostedRecorded", "PostedAwaiting", "RejectedCodes",
        "Relabel", "RelabelHint", "RelabelPrint", "RelabelNoPrinter",
        "UpdFailed",
    ];

    /// <summary>
    /// The groups follow the order of AllKeys. A new text needs a constant here, the same string in
    /// AllKeys and an accessor below, since no code checks that the three agree.
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// These are const, so their values are copied into calling assemblies at compile time.
        /// Changing a value means recompiling callers as well as changing the matching table entry.
        /// </summary>
        public const string UpdTitle = "UpdTitle", UpdPick = "UpdPick", UpdNone = "UpdNone", UpdEmpty = "UpdEmpty", UpdOffline = "UpdOffline", UpdItem = "UpdItem", UpdChosen = "UpdChosen";

        public const string ReconcileLine = "ReconcileLine", MissingTitle = "MissingTitle", ExtraTitle = "ExtraTitle";

        public const string VTaken = "VTaken", VRetired = "VRetired", VNotInUpd = "VNotInUpd", VIncomplete = "VIncomplete", VNotInStock = "VNotInStock", VRegistered = "VRegistered";

        public const string BoxUnknown = "BoxUnknown", BoxDisaggregated = "BoxDisaggregated", BoxAccepted = "BoxAccepted", BoxSkipped = "BoxSkipped", BoxNotInUpd = "BoxNotInUpd", BoxMixed = "BoxMixed", BoxFailed = "BoxFailed";

        public const string NeedNetwork = "NeedNetwork", ScanBoxFirst = "ScanBoxFirst", CurrentBox = "CurrentBox", NextBox = "NextBox", DisHint = "DisHint", IntroHint = "IntroHint";

        public const string PostedRecorded = "PostedRecorded", PostedAwaiting = "PostedAwaiting", RejectedCodes = "RejectedCodes";

        public const string Relabel = "Relabel", RelabelHint = "RelabelHint", RelabelPrint = "RelabelPrint", RelabelNoPrinter = "RelabelNoPrinter";

        public const string UpdFailed = "UpdFailed";
    }

    /// <summary>
    /// These are expression-bodied properties, so each read calls Table.Get again and nothing is
    /// cached in this class.
    /// </summary>
    public static string UpdTitle => Table.Get(Keys.UpdTitle);
    public static string UpdPick => Table.Get(Keys.UpdPick);
    public static string UpdNone => Table.Get(Keys.UpdNone);
    public static string UpdEmpty => Table.Get(Keys.UpdEmpty);
    public static string UpdOffline => Table.Get(Keys.UpdOffline);
    /// <summary>
    /// The arguments are object, so numbers and text fit alike, and their conversion to text is
    /// left to Table.Format. The tuple names "title" and "n" are the names Format receives for each
    /// value.
    /// </summary>
    public static string UpdItem(object title, object n) => Table.Format(Keys.UpdItem, ("title", title), ("n", n));
    public static string UpdChosen(object title) => Table.Format(Keys.UpdChosen, ("title", title));

    /// <summary>
    /// Four named values go in one call. For example, ReconcileLine(8, 10, 2, 0) hands Format
    /// matched=8, expected=10, missing=2 and extra=0. Because all four parameters are object,
    /// swapping two at a call site still compiles and only mislabels the numbers.
    /// </summary>
    public static string ReconcileLine(object matched, object expected, object missing, object extra)
        => Table.Format(Keys.ReconcileLine, ("matched", matched), ("expected", expected), ("missing", missing), ("extra", extra));
    public static string MissingTitle(object n) => Table.Format(Keys.MissingTitle, ("n", n));
    public static string ExtraTitle(object n) => Table.Format(Keys.ExtraTitle, ("n", n));

    public static string VTaken => Table.Get(Keys.VTaken);
    public static string VRetired => Table.Get(Keys.VRetired);
    public static string VNotInUpd => Table.Get(Keys.VNotInUpd);
    public static string VIncomplete => Table.Get(Keys.VIncomplete);
    public static string VNotInStock => Table.Get(Keys.VNotInStock);
    public static string VRegistered => Table.Get(Keys.VRegistered);

    /// <summary>
    /// The box texts share the name "sscc" for the box code. BoxSkipped and BoxNotInUpd add a count
    /// under "n".
    /// </summary>
    public static string BoxUnknown(object sscc) => Table.Format(Keys.BoxUnknown, ("sscc", sscc));
    public static string BoxDisaggregated(object sscc) => Table.Format(Keys.BoxDisaggregated, ("sscc", sscc));
    public static string BoxAccepted(object sscc) => Table.Format(Keys.BoxAccepted, ("sscc", sscc));
    public static string BoxSkipped(object sscc, object n) => Table.Format(Keys.BoxSkipped, ("sscc", sscc), ("n", n));
    public static string BoxNotInUpd(object sscc, object n) => Table.Format(Keys.BoxNotInUpd, ("sscc", sscc), ("n", n));
    public static string BoxMixed(object sscc) => Table.Format(Keys.BoxMixed, ("sscc", sscc));
    /// <summary>
    /// BoxFailed takes only a reason value, not a box code.
    /// </summary>
    public static string BoxFailed(object reason) => Table.Format(Keys.BoxFailed, ("reason", reason));

    public static string NeedNetwork => Table.Get(Keys.NeedNetwork);
    public static string ScanBoxFirst => Table.Get(Keys.ScanBoxFirst);
    /// <summary>
    /// CurrentBox is formatted with a code and a count, while NextBox is fixed text that takes no
    /// values.
    /// </summary>
    public static string CurrentBox(object sscc, object n) => Table.Format(Keys.CurrentBox, ("sscc", sscc), ("n", n));
    public static string NextBox => Table.Get(Keys.NextBox);
    public static string DisHint => Table.Get(Keys.DisHint);
    public static string IntroHint => Table.Get(Keys.IntroHint);
    public static string PostedRecorded => Table.Get(Keys.PostedRecorded);
    public static string PostedAwaiting => Table.Get(Keys.PostedAwaiting);
    public static string RejectedCodes(object n) => Table.Format(Keys.RejectedCodes, ("n", n));
    public static string Relabel => Table.Get(Keys.Relabel);
    public static string RelabelHint => Table.Get(Keys.RelabelHint);
    public static string RelabelPrint => Table.Get(Keys.RelabelPrint);
    public static string RelabelNoPrinter => Table.Get(Keys.RelabelNoPrinter);

    /// <summary>
    /// This has the same reason-only shape as BoxFailed, under its own key.
    /// </summary>
    public static string UpdFailed(object reason) => Table.Format(Keys.UpdFailed, ("reason", reason));

    /// <summary>Module initializer: registers the table in the common collection on assembly load.</summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
