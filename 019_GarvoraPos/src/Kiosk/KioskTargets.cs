using Garvora.Orders.Kiosk;
using Garvora.Pos.Card;
using Garvora.Pos.Money;

namespace Garvora.Pos.Kiosk;

/// What a till can do by card, laid out for the checkout to render:
/// the ordered methods it may offer (empty = card-closed), and WHY
/// card is closed when it is — so the refusal NAMES the blocking
/// control instead of a bare dead end.
public sealed record KioskPayOptions(
    IReadOnlyList<KioskPayMethod> Methods,
    KioskCardBlock? CardBlock)
{
    /// Card is closed.
    public bool Closed => Methods.Count == 0;

    /// <summary>
    /// Records compare list members by reference, so equality is redefined as same block and same
    /// methods in the same order.
    /// </summary>
    public bool Equals(KioskPayOptions? other) =>
        other is not null && CardBlock == other.CardBlock
        && Methods.SequenceEqual(other.Methods);

    /// <summary>
    /// Only the count is hashed, which stays consistent with sequence equality because equal
    /// sequences always have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(CardBlock, Methods.Count);
}

/// The resolution of which OPEN till a money lane reads: exactly
/// one is true for any input. Fail-closed is the caller's job:
/// <see cref="KioskShiftTarget.Missing"/> and
/// <see cref="KioskShiftTarget.Ambiguous"/> are refusals it must
/// render, not states it may paper over with "no till".
public abstract record KioskShiftTarget
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so a switch over these
    /// four cases covers every value.
    /// </summary>
    private KioskShiftTarget() { }

    /// The one open till to bind. <paramref name="Source"/> is why:
    /// the sole open till, or the pinned cashier's own.
    public sealed record Ready(
        KioskShiftOption Shift, KioskShiftSource Source) : KioskShiftTarget;

    /// The pinned cashier has no open till: the register's till is
    /// shut. NEVER falls back to another cashier's till.
    public sealed record Missing(
        string? CashierSub, string? CashierName) : KioskShiftTarget;

    /// Several open tills to choose from: guessing lets a card sale
    /// run down the wrong cashier's drawer while printing from another.
    public sealed record Ambiguous(
        IReadOnlyList<KioskShiftOption> Shifts) : KioskShiftTarget
    {
        /// <summary>
        /// Compares shifts element by element in order rather than by list reference.
        /// </summary>
        public bool Equals(Ambiguous? other) =>
            other is not null && Shifts.SequenceEqual(other.Shifts);

        public override int GetHashCode() => Shifts.Count;
    }

    /// No open till, and none pinned. NEVER a null selection
    /// standing in for it.
    public sealed record None : KioskShiftTarget
    {
        /// The one None a till can be refused by.
        public static readonly None Instance = new();
    }
}

/// Decides which card terminal and which open till a kiosk money
/// lane binds.
public static class KioskCardTargets
{
    /// The pinned CARD terminal, if any: the location pin beats the
    /// device pin, blanks are absent. Pure; paired with
    /// <see cref="ResolveTerminalAsync"/>.
    public static (string Id, KioskTerminalSource Source)? ExplicitTerminal(
        string? locationTerminalId, string? devicePinnedId)
    {
        // The location pin wins even when a device pin is also set. Whitespace-only counts as
        // absent, and the returned id is trimmed.
        var pinned = locationTerminalId?.Trim();
        if (!string.IsNullOrEmpty(pinned)) return (pinned, KioskTerminalSource.Location);
        pinned = devicePinnedId?.Trim();
        return string.IsNullOrEmpty(pinned) ? null : (pinned, KioskTerminalSource.Device);
    }

    /// <summary>
    /// Trimmed, case-insensitive name, so " Front" and "front" sort together.
    /// </summary>
    static string TerminalSortKey(BridgeTerminalDevice d) =>
        d.Name.Trim().ToLowerInvariant();

    /// Which CARD terminal a money lane wires: pin first (location,
    /// then device, blanks absent), checked against the bridge's
    /// list when that list is known; otherwise the sole terminal the
    /// bridge sees. Unreachable is a refusal when the list or a named
    /// terminal's own STATUS could not be read — the way the lane
    /// fails CLOSED: a terminal whose enquiry cannot be answered is
    /// never wired as if it might work.
    public static async Task<KioskTerminalTarget> ResolveTerminalAsync(
        IKioskTerminalProbe probe,
        string? locationTerminalId, string? devicePinnedId,
        CancellationToken ct = default)
    {
        var terminals = await probe.ListTerminalsAsync(ct).ConfigureAwait(false);
        // Null whenever the list is not Ok. That covers both "unknown list" below and a pin that
        // cannot be checked against it.
        var devices = (terminals as TerminalList.Ok)?.Devices;
        if (ExplicitTerminal(locationTerminalId, devicePinnedId) is var (id, source))
        {
            var named = devices?.FirstOrDefault(d => d.Id == id);
            // A pin is Missing only when the list was read and lacks it. With no list, the pin is
            // still probed by status through a nameless placeholder device.
            if (devices is not null && named is null)
                return new KioskTerminalTarget.Missing(id, source);
            return await CheckedAsync(probe, named ?? new BridgeTerminalDevice(id, ""), source, ct)
            .ConfigureAwait(false);
        }
        // Nothing was pinned here, so the refusal carries no id or source.
        if (devices is null)
            return new KioskTerminalTarget.Unreachable(((TerminalList.Unavailable)terminals).Reason, null, null);
        // An automatically chosen terminal is still status-checked before it is wired.
        return KioskDeviceContract.ResolveBinding(
            devices, null, d => d.Id, TerminalSortKey) switch
        {
            KioskBinding<BridgeTerminalDevice>.Auto a =>
                await CheckedAsync(probe, a.Item, KioskTerminalSource.Auto, ct).ConfigureAwait(false),
            KioskBinding<BridgeTerminalDevice>.Ambiguous a =>
                new KioskTerminalTarget.Ambiguous(a.Items),
            _ => KioskTerminalTarget.None.Instance,
        };
    }

    /// One terminal's own status turned into a resolution:
    /// NoTerminal stays quiet when nothing asked for a named card
    /// terminal.
    static async Task<KioskTerminalTarget> CheckedAsync(
        IKioskTerminalProbe probe, BridgeTerminalDevice d,
        KioskTerminalSource source, CancellationToken ct) =>
        await probe.StatusOfAsync(d.Id, ct).ConfigureAwait(false) switch
        {
            TerminalAvailability.Available(var info) =>
                new KioskTerminalTarget.Ready(d, info, source),
            TerminalAvailability.NoTerminal =>
                source == KioskTerminalSource.Auto ? KioskTerminalTarget.None.Instance
                : new KioskTerminalTarget.Missing(d.Id, source),
            TerminalAvailability.Unreachable(var reason) =>
                new KioskTerminalTarget.Unreachable(reason, d.Id, source),
            _ => new KioskTerminalTarget.Unreachable("unknown terminal status", d.Id, source),
        };

    public static KioskShiftOption ShiftOption(CashShiftRecord s)
    {
        // A blank or whitespace cashier name becomes null, not an empty label.
        var n = s.Cashier.Name?.Trim();
        return new(
            new KioskShiftRef(
                s.Id, null, string.IsNullOrWhiteSpace(n) ? null : n, null, null,
                s.OpenedAt, s.Pending ? "local" : "cloud", "location"),
            s.Cashier.Sub);
    }

    /// Which till a money lane binds, turned into something it can
    /// OBEY: a pinned cashier with no open till is Missing, several
    /// candidates are Ambiguous, one is Ready — NEVER a null
    /// selection standing in for "no till" or a newest-first guess
    /// standing in for the right one. Pure.
    public static KioskShiftTarget ResolveShift(
        IEnumerable<CashShiftRecord> open, string? pinnedCashierSub,
        string? pinnedCashierName = null)
    {
        // Only the exact status "open" counts; any other status or casing is dropped.
        var all = open.Where(s => s.Status == "open")
            .Select(ShiftOption).ToList();
        var pin = pinnedCashierSub?.Trim();
        if (string.IsNullOrEmpty(pin)) pin = null;
        // Filtering happens before binding, so another cashier's open till is never a candidate
        // for a pinned cashier.
        if (pin is not null)
            all = all.Where(o => o.CashierSub == pin).ToList();
        return KioskDeviceContract.ResolveBinding(
            all, null, o => o.Ref.Id, o => o.Ref.OpenedAt + "|" + o.Ref.Id) switch
        {
            KioskBinding<KioskShiftOption>.Auto a =>
                new KioskShiftTarget.Ready(a.Item,
                    pin is null ? KioskShiftSource.Auto : KioskShiftSource.Device),
            KioskBinding<KioskShiftOption>.Ambiguous a =>
                new KioskShiftTarget.Ambiguous(a.Items),
            _ => pin is null ? KioskShiftTarget.None.Instance
                : new KioskShiftTarget.Missing(pin, pinnedCashierName),
        };
    }

    /// The opaque device id, shortened to its stable tail — loud
    /// refusals and the settings panel name the exact object by
    /// its one piece of real identity.
    public static string ShortId(string id) =>
        (id = id.Trim()).Length <= 12 ? id : "…" + id[^8..];

    /// The one label refusals and the settings panel share: the
    /// human name, then the device's model (or, when it has none,
    /// the reported vendor and model), then the shortened id — the
    /// exact terminal a till is wired to is never a bare opaque id
    /// the cashier cannot act on.
    public static string TerminalLabel(BridgeTerminalDevice d, TerminalInfo? info = null)
    {
        // Vendor and model are consulted only when Model is null. An empty Model stays empty, and
        // a vendor equal to the model is printed once.
        var model = d.Model ?? string.Join(" ",
            new[] { info?.Vendor, info?.Model }
                .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
        var parts = new List<string>();
        var name = d.Name.Trim();
        if (name.Length > 0) parts.Add(name);
        var m = model.Trim();
        if (m.Length > 0) parts.Add(m);
        // Ids of 12 characters or fewer stay whole. A 20-character id becomes "…" plus its last 8.
        var shortId = ShortId(d.Id);
        if (shortId.Length > 0) parts.Add(shortId);
        // Distinct drops a part repeated verbatim, for example a name identical to the model.
        return string.Join(" · ", parts.Distinct());
    }
}
