/*
 * Wires the moves operations into the terminal shell and turns their data into display text.
 * Register binds every kind in MovesController.Kinds to one factory that builds a MovesScreen,
 * tagged with Owner; the two helpers map write-off reasons and notes to strings from the moves,
 * shell and batches string sets.
 */
using Garvora.Tsd.Moves;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Batches;
using Garvora.Tsd.UI.Common;

namespace Garvora.Tsd.UI.Moves;

[TsdUiModule]
public static class MovesScreens
{
    public const string Owner = "TSD-13";

    public static void Register(OperationRegistry registry)
    {
        // The lambda is static and captures nothing, so each call builds a new screen from the
        // context it receives.
        foreach (var kind in MovesController.Kinds)
            registry.Register(kind, Owner, static ctx => new MovesScreen(ctx));
    }

    /// <summary>
    /// Any reason other than the four named ones, including an undefined enum value, shows the
    /// custom-reason text.
    /// </summary>
    public static string ReasonText(WriteoffReason r) => r switch
    {
        WriteoffReason.Spoilage => MovesStrings.ReasonSpoilage,
        WriteoffReason.Defect => MovesStrings.ReasonDefect,
        WriteoffReason.Expired => MovesStrings.ReasonExpired,
        WriteoffReason.Missort => MovesStrings.ReasonMissort,
        _ => MovesStrings.ReasonCustom,
    };

    /// <summary>
    /// A Fefo note with a null hint falls to the default arm, which shows Arg, or an empty string
    /// when Arg is null.
    /// </summary>
    public static string NoteText(MovesNote n) => n.Kind switch
    {
        MovesNoteKind.UnknownCode => TsdShellStrings.UnknownCode(n.Arg),
        MovesNoteKind.SeveralProducts => TsdShellStrings.SeveralProducts(n.Arg),
        MovesNoteKind.NotProductCode => TsdShellStrings.NotProductCode,
        MovesNoteKind.BadScan => TsdShellStrings.BadScan,
        MovesNoteKind.NotInPlan => MovesStrings.NotInPlan,
        MovesNoteKind.Posted => TsdShellStrings.Posted,
        MovesNoteKind.Sent => MovesStrings.Sent,
        MovesNoteKind.Accepted => MovesStrings.Accepted,
        MovesNoteKind.PostNeedsNetwork => TsdShellStrings.PostNeedsNetwork,
        MovesNoteKind.PostFailed => TsdShellStrings.PostFailed(n.Arg),
        MovesNoteKind.SubmittedOffline => MovesStrings.SubmittedOffline,
        MovesNoteKind.SubmittedForPost => MovesStrings.SubmittedForPost,
        MovesNoteKind.HandedOff => BatchesStrings.HandedOff(n.Arg),
        MovesNoteKind.Fefo when n.Fefo is { } hint => BatchesScreens.HintText(hint),
        _ => n.Arg ?? "",
    };
}
