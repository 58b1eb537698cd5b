/*
 * Wires the picking operation into the terminal shell and gives its screens shared helpers. It
 * registers a screen factory, and it lazily creates one store and one sync pipeline per user
 * identity, cached in static dictionaries for the life of the process. The sync pipeline drives a
 * controller that is built on the user's store, so the two caches stay linked per user. The
 * remaining members map statuses, server codes and controller messages to display text and tones,
 * and format quantities and times.
 */
using Garvora.Device.UI;
using Garvora.Sync;
using Garvora.Tsd;
using Garvora.Tsd.Picking;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Theme;

namespace Garvora.Tsd.UI.Picking;

/// <summary>
/// Операция ручной сборки на ТСД: регистрация экрана, хранилище и синх-конвейер
/// пикинга — по одному на пользователя.
/// </summary>
[TsdUiModule(0)]
public static class PickingScreens
{
    public const string Owner = "TSD-34";

    /// <summary>
    /// Keyed by the user's identity with ordinal, case-sensitive comparison, so identities
    /// differing only in case get separate stores.
    /// </summary>
    private static readonly Dictionary<string, PickingStore> Stores =
        new(StringComparer.Ordinal);

    private static readonly Dictionary<string, PickingSync> Syncs =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The factory builds a new screen each time the registry invokes it, while store and sync are
    /// shared per user.
    /// </summary>
    public static void Register(OperationRegistry registry) =>
        registry.Register(TsdOperationKind.Picking, Owner, ctx => new PickingScreen(ctx));

    /// <summary>Хранилище сборки пользователя — один экземпляр на пользователя.</summary>
    public static PickingStore StoreFor(TsdOperationContext ctx)
    {
        string key = ctx.Who.Identity;
        // The lookup and insert happen under one lock, so two screens opening at once for the same
        // user end up with the same store.
        lock (Stores)
            return Stores.TryGetValue(key, out PickingStore? s)
                ? s
                : Stores[key] = PickingStore.For(ctx.Runtime.Layout.Root, ctx.Who.Identity);
    }

    /// <summary>Синх-конвейер сборки пользователя — один экземпляр на пользователя (см.
    /// <see cref="Stores"/>).</summary>
    public static PickingSync SyncFor(TsdOperationContext ctx)
    {
        string key = ctx.Who.Identity;
        // StoreFor is called while this lock is held, so Syncs is always locked before Stores and
        // never the reverse.
        lock (Syncs)
        {
            if (Syncs.TryGetValue(key, out PickingSync? existing))
                return existing;

            TsdRuntime runtime = ctx.Runtime;
            // The controller is not cached anywhere itself; it stays reachable only through the
            // SyncAsync delegate handed to the pipeline. The closure re-reads network availability
            // on every call.
            var controller = new PickingController(new ApiPickingBackend(ctx.Api), StoreFor(ctx), ctx.Who,
                null, null, null, null, null, null, () => runtime.Network.IsAvailable);
            var sync = new PickingSync(runtime.Network, controller.SyncAsync, 30000);
            Syncs[key] = sync;
            return sync;
        }
    }

    /// <summary>
    /// Cell scanning is required only when cells are enabled at all; if they are, the setting
    /// defaults to true.
    /// </summary>
    public static bool RequireCellScan(TsdSettings s) => s.CellsEnabled
        && s.Bool("cells.requireScanOnPick", true);

    public static bool CheckByOther(TsdSettings s) =>
        s.Bool("picking.checkByOther", false);

    /// <summary>
    /// Any code not listed, including null, is returned unchanged as the reason text.
    /// </summary>
    public static string Reason(string? code) => code switch
    {
        "forbidden" or "scope_forbidden" => PickingStrings.RForbidden,
        "plan_exceeded" => PickingStrings.RPlanExceeded,
        "closed" => PickingStrings.RClosed,
        "invalid_transition" or "idempotency_mismatch" => PickingStrings.RInvalid,
        "validation" => PickingStrings.RValidation,
        "not_found" or "pick_line_unknown" => PickingStrings.RNotFound,
        "cell_required" => PickingStrings.RCellRequired,
        "check_by_other" => PickingStrings.RCheckByOther,
        "duplicate" => PickingStrings.RDuplicate,
        _ => code!,
    };

    /// <summary>
    /// Any value not matched above falls through to the cancelled label.
    /// </summary>
    public static string StatusLabel(PickStatus s) => s switch
    {
        PickStatus.New => PickingStrings.StatusNew,
        PickStatus.Picking => PickingStrings.StatusPicking,
        PickStatus.Picked => PickingStrings.StatusPicked,
        PickStatus.Checking => PickingStrings.StatusChecking,
        PickStatus.Checked => PickingStrings.StatusChecked,
        PickStatus.HandedOver => PickingStrings.StatusHandedOver,
        _ => PickingStrings.StatusCancelled,
    };

    public static StatusTone StatusTone(PickStatus s) => s switch
    {
        PickStatus.New => Garvora.UI.Theme.StatusTone.Info,
        PickStatus.Picking or PickStatus.Checking => Garvora.UI.Theme.StatusTone.Warning,
        PickStatus.Cancelled => Garvora.UI.Theme.StatusTone.Danger,
        _ => Garvora.UI.Theme.StatusTone.Neutral, // Picked, Checked, HandedOver
    };

    /// <summary>
    /// Alert is true for rejections, mismatches and failures. Rejected and Failed run their code
    /// through Reason first. A message type with no case falls back to its ToString and is flagged
    /// as an alert.
    /// </summary>
    public static (string Text, bool Alert) MsgText(PickMsg m) => m switch
    {
        PickMsg.Collected c => (PickingStrings.MsgCollected(c.Name, FmtQty(c.Qty)), false),
        PickMsg.Checked c => (PickingStrings.MsgChecked(c.Name), false),
        PickMsg.Rejected r => (PickingStrings.LineRejected(Reason(r.Code)), true),
        PickMsg.NotInList n => (PickingStrings.MsgNotInList(n.Name), true),
        PickMsg.AlreadyCollected a => (PickingStrings.MsgAlreadyCollected(a.Name), true),
        PickMsg.NotCollected n => (PickingStrings.MsgNotCollected(n.Name), true),
        PickMsg.CellSet c => (PickingStrings.YouAreAt(c.Cell), false),
        PickMsg.CellWrong c => (PickingStrings.MsgCellWrong(c.Need), true),
        PickMsg.CellRequired => (PickingStrings.MsgCellRequired, true),
        PickMsg.PlaceSet p => (PickingStrings.CurrentPlace(PickingStrings.Place(p.PlaceNo)), false),
        PickMsg.OtherList => (PickingStrings.MsgOtherList, true),
        PickMsg.Unknown u => (PickingStrings.MsgUnknown(u.Code), true),
        PickMsg.Blocked b => (b.Reason, true),
        PickMsg.SubstituteArmed a => (PickingStrings.SubstituteHint(a.Name), false),
        PickMsg.SubstituteSent s => (PickingStrings.MsgSubstituteSent(s.Name), false),
        PickMsg.ShortSent => (PickingStrings.MsgShortSent, false),
        PickMsg.Undone => (PickingStrings.MsgUndone, false),
        PickMsg.NothingToUndo => (PickingStrings.MsgNothingToUndo, true),
        PickMsg.NeedNetwork => (PickingStrings.MsgNeedNetwork, true),
        PickMsg.WaitQueue => (PickingStrings.MsgWaitQueue, true),
        PickMsg.HandedOver => (PickingStrings.MsgHandedOver, false),
        PickMsg.Resolved => (PickingStrings.MsgResolved, false),
        PickMsg.CheckByOther => (PickingStrings.MsgCheckByOther, true),
        PickMsg.Failed f => (PickingStrings.MsgFailed(Reason(f.Code)), true),
        _ => (m.ToString()!, true),
    };

    /// <summary>
    /// Values within 1e-9 of a whole number print as integers, e.g. 3.0000000001 gives "3".
    /// Otherwise up to three decimals are kept with a dot separator, e.g. 2.5 gives "2.5" and
    /// 1.23456 gives "1.235".
    /// </summary>
    public static string FmtQty(double q) => Math.Abs(q - Math.Round(q)) < 1e-9
        ? ((long)Math.Round(q)).ToString(System.Globalization.CultureInfo.InvariantCulture)
        : q.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts Unix milliseconds to device-local time and formats it with the current culture's
    /// short time pattern.
    /// </summary>
    internal static string TimeOf(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("t",
            System.Globalization.CultureInfo.CurrentCulture);
}
