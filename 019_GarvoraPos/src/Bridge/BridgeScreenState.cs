namespace Garvora.Pos.Bridge;

/// <summary>
/// The pure, total decision the ПОС settings bridge card renders from:
/// what to say about the local bridge, whether to put a one-line note
/// beside it, and whether the LAN pairing panel is opened right away
/// rather than folded behind a summary row.
///
/// <para>Total means there is exactly one <see cref="BridgeScreenState"/>
/// per (<c>localPort</c>, <c>localChecked</c>, <c>lanPaired</c>,
/// <c>lanFlowActive</c>) combination.</para>
///
/// <para>The rules: a found local bridge with a pairing notes the pairing
/// as its backup; no local bridge and none paired is named plainly so the
/// operator is one screen from the fix; the LAN panel is opened whenever a
/// pairing exists, a pairing is in motion, or the local bridge is
/// missing.</para>
/// </summary>
public sealed record BridgeScreenState(
    BridgeScreenLocal Local,
    BridgeScreenLanNote LanNote,
    bool LanExpanded)
{
    /// <summary>
    /// Builds the state from the facts the card already sees.
    /// </summary>
    public static BridgeScreenState Of(
        int? localPort, bool localChecked, bool lanPaired,
        bool lanFlowActive = false)
    {
        // A known port means Connected even when localChecked is false. Without a port, the state
        // stays Probing until the check completes.
        var local = localPort is not null
            ? BridgeScreenLocal.Connected
            : localChecked
                ? BridgeScreenLocal.Missing
                : BridgeScreenLocal.Probing;

        // The note exists only where it adds something: a pairing backs up
        // a found local bridge, and with neither the card says so.
        var note = local switch
        {
            BridgeScreenLocal.Connected when lanPaired
                => BridgeScreenLanNote.PairIsBackup,
            BridgeScreenLocal.Missing when !lanPaired
                => BridgeScreenLanNote.NoBridgeAnywhere,
            _ => BridgeScreenLanNote.None,
        };

        // While probing with no pairing and no active flow, the panel stays folded. A missing
        // local bridge always opens it. For example, Of(null, true, false) gives Missing,
        // NoBridgeAnywhere, expanded.
        var expanded = lanPaired
                       || lanFlowActive
                       || local == BridgeScreenLocal.Missing;
        return new BridgeScreenState(local, note, expanded);
    }
}
