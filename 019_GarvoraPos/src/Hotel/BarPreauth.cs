using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Pos.Card;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Hotel;

/// <summary>
/// A terminal reference for placing a hold — its `Id` / `Name` are the transport's
/// DEVICE/EQUIPMENT shape (never the full device records). Canonically defined in
/// <c>Garvora.Device</c>; the POS takes its own reference so the Hotel module never names
/// the device module. <c>Vendor</c> is the card-terminal vendor, read for the hold record.
/// </summary>
public sealed record HoldTerminalRef(string Id, string Name, string? Vendor = null);

/// <summary>
/// Bar-tab card holds. A POS takes a bar tab's card FIRST and tops it up locally AFTER —
/// the opposite of a hotel (which pays its overnight folio up front). So the tab's card is
/// a HOLD: an authorization on the card by the device, captured when the tab pays and
/// released when the tab closes unpaid. The device records one as a safety net that frees
/// it if the epos vanished; this module IS the hold for a bar tab and the winner for a hotel one.
/// </summary>
public static partial class BarPreauth
{
    /// <summary>A command type id.</summary>
    public const string CommandId = "barPreauth";

    /// <summary>The `Provider` on a hold across the pool — `terminal:{vendor}`, so any POS
    /// sharing the tab sees a hold as a card, shown as it pays, regardless of which one placed it.</summary>
    public const string TerminalHoldPrefix = "terminal:";

    /// <summary>The epos seals a tab still holding a card that has stopped being touched for this long.</summary>
    public const double HoldStaleHours = 36;

    /// <summary>The device declined the card's custody — this card charge needs a bar tab.</summary>
    public const string PreauthUnsupported = "preauth_unsupported";

    /// <summary>Whether a tab carries a card at all.</summary>
    public static bool HasFolios(string? businessType) =>
        (businessType ?? "").Trim().ToLowerInvariant() is "bar" or "hotel";

    /// <summary>True when a hold is on the card (rather than the bank or the desk).</summary>
    public static bool IsTerminalHold(PosFolioHold h) =>
        h.Provider.StartsWith(TerminalHoldPrefix, StringComparison.Ordinal)
        && h.Provider.Length > TerminalHoldPrefix.Length;

    /// <summary>The hold on a card — the active terminal hold on the tab while it has one.</summary>
    public static PosFolioHold? ActiveTerminalHold(PosFolio? folio)
    {
        var all = folio?.HoldList ?? [];
        // Scanning from the end returns the most recently appended active terminal hold. A hold
        // without a Ref is skipped, since there is nothing to capture or void.
        for (var i = all.Count - 1; i >= 0; i--)
        {
            var h = all[i];
            if (h.Status == "active" && IsTerminalHold(h) && !string.IsNullOrEmpty(h.Ref))
                return h;
        }
        return null;
    }

    /// <summary>Lower-cases and letters the vendor down to a short identifier
    /// (`Methodex` → `methodex`, `3M` → `3m`).</summary>
    public static string TerminalHoldProvider(string? vendor)
    {
        // For example, "Methodex Pay!" becomes "methodex-pay". Runs of other characters collapse
        // to one hyphen, and edge hyphens are trimmed.
        var slug = NonSlug().Replace((vendor ?? "").ToLowerInvariant(), "-").Trim('-');
        // The slug is capped at 30 characters.
        if (slug.Length > 30) slug = slug[..30];
        // An empty slug falls back to "card", so the provider always has a suffix and
        // IsTerminalHold accepts it.
        return TerminalHoldPrefix + (slug.Length > 0 ? slug : "card");
    }

    /// <summary>How long a hold has been up, in hours. 0 when it cannot be read.</summary>
    public static double HoldAgeHours(PosFolioHold h, DateTimeOffset now)
    {
        // AssumeUniversal reads a stamp with no offset as UTC. An unreadable stamp gives 0, so
        // such a hold never turns stale.
        if (!DateTimeOffset.TryParse(h.At, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var at))
            return 0;
        // A stamp ahead of now gives 0, not a negative age.
        return Math.Max(0, (now - at).TotalHours);
    }

    /// <summary>True when a hold is old enough that the tab is no longer being worked.</summary>
    public static bool HoldIsStale(PosFolioHold h, DateTimeOffset now) => HoldAgeHours(h, now) >= HoldStaleHours;

    /// <summary>The journal op a hold rides on. It travels from decision to device and storage,
    /// so it must survive each boundary's id rules.</summary>
    public static string NewHoldOpId(string? folioId, string? rand = null)
    {
        // Characters outside A-Z, a-z, 0-9, _ and - are dropped, not replaced. For example, "F
        // 12/3" becomes "F123", giving "tab_F123_" plus 10 hex digits.
        var slug = UnsafeId().Replace(folioId ?? "tab", "");
        if (slug.Length > 40) slug = slug[..40];
        // A folio id made only of dropped characters falls back to "tab".
        if (slug.Length == 0) slug = "tab";
        return "tab_" + slug + "_" + (rand ?? Guid.NewGuid().ToString("N")[..10]);
    }

    /// <summary>The op one settlement of a hold travels on. Stating it from the hold makes a
    /// repeated tap the same operation, so the device's replay guard answers it once.</summary>
    public static string HoldCaptureOpId(string holdId, long amountMinor)
    {
        // The same hold and amount always give the same op, and a different amount gives a
        // different one. Ids long enough to reach the 120-character cap lose the amount off the
        // end.
        var op = $"cap_{holdId}_{amountMinor}";
        return op.Length <= 120 ? op : op[..120];
    }

    /// <summary>A place-hold's leading number, in minor units. 0 when there is none.</summary>
    public static long HoldAmountMinor(string? input)
    {
        // A decimal comma is read as a point, and only the leading number counts. For example,
        // "12,50 EUR" reads as 12.50, giving 1250.
        var m = JsFloat().Match((input ?? "").Replace(',', '.'));
        if (!m.Success || !double.TryParse(m.Value.Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var major)) return 0;
        // The +0.5 before Floor rounds half up and absorbs binary error. For example, 19.99 × 100
        // is 1998.999…, plus 0.5 floors to 1999. Zero, negative and infinite values (such as
        // "1e400") give 0.
        return double.IsFinite(major) && major > 0 ? (long)Math.Floor(major * 100 + 0.5) : 0;
    }

    /// <summary>What settling a tab does to its hold: nothing, let it go, or take a cut of it.</summary>
    public static HoldSettlePlan PlanHoldSettle(PosFolio? folio, long cardMinor, string currency, bool payOnly = false)
    {
        var hold = ActiveTerminalHold(folio);
        if (hold == null) return HoldSettlePlan.None.Instance;
        // A different currency is a different charge: the hold is left as it is.
        var sameCurrency = string.IsNullOrEmpty(hold.Currency)
            || string.IsNullOrEmpty(currency)
            || string.Equals(hold.Currency, currency, StringComparison.OrdinalIgnoreCase);
        if (cardMinor > 0)
        {
            // Only a charge checks the currency. A release goes ahead whatever the currencies.
            if (!sameCurrency) return HoldSettlePlan.None.Instance;
            // Taking up to the full hold captures it; anything above it is Exceeds. For example, a
            // 5000 hold with a 5200 card amount gives Exceeds.
            return cardMinor <= hold.AmountMinor
                ? new HoldSettlePlan.Capture(hold, cardMinor)
                : new HoldSettlePlan.Exceeds(hold, cardMinor);
        }
        // A zero or negative card amount releases the hold, unless this is a pay-only settle.
        return payOnly ? HoldSettlePlan.None.Instance : new HoldSettlePlan.Release(hold);
    }

    /// <summary>The signal another POS on the tab mirrors a change across.</summary>
    public static JsonObject HoldSignal(string folioId, PosFolioHold hold, string? by = null)
    {
        var o = new JsonObject { ["folioId"] = folioId, ["op"] = "hold", ["hold"] = hold.ToJson() };
        // "by" is left out of the signal when empty.
        if (!string.IsNullOrEmpty(by)) o["by"] = by;
        return o;
    }

    /// <summary>The label a hold shows on its payment line: the card's type and last
    /// four, else a neutral mark.</summary>
    public static string CardLabel(PosFolioHold h)
    {
        // Only the first letter is upper-cased, so "visa" becomes "Visa".
        var brand = string.IsNullOrEmpty(h.CardBrand)
            ? ""
            : char.ToUpperInvariant(h.CardBrand![0]) + h.CardBrand[1..];
        var tail = string.IsNullOrEmpty(h.Last4) ? "" : "•" + h.Last4;
        var parts = new[] { brand, tail }.Where(x => x.Length > 0);
        var s = string.Join(" ", parts);
        // With neither a brand nor last four, the label is the card mark alone.
        return s.Length > 0 ? s : "💳";
    }

    /// <summary>
    /// The terminal a hold was placed on, or the selected one when none is held on record.
    /// </summary>
    public static HoldTerminalRef? HoldTerminal(
        PosFolioHold? hold,
        IReadOnlyList<HoldTerminalRef> terminals,
        string? selectedId = null)
    {
        // With no terminals there is nothing to pick, even if the hold names a device.
        if (terminals.Count == 0) return null;
        var deviceId = hold?.DeviceId;
        var held = deviceId is { Length: > 0 }
            ? terminals.FirstOrDefault(t => t.Id == deviceId)
            : null;
        // The fallback order is the terminal the hold was placed on, then the selected one, then
        // the first listed.
        return held ?? terminals.FirstOrDefault(t => t.Id == selectedId) ?? terminals[0];
    }

    // ------------------------------ the POS's own hold bookkeeping ------------------------------

    /// <summary>The journal item the placement is left in while it runs.</summary>
    public static string PendingHoldKey(string locationId) => "pos-bar-preauth-pending:" + locationId;

    /// <summary>Read the placement the last run left behind, if any. A storage failure reads
    /// as "no placement", not an error, since boot reads it early.</summary>
    public static PendingHold? ReadPendingHold(IJournalStorage? store, string locationId)
    {
        if (store == null) return null;
        // Only IO and access failures read as "no placement"; anything else propagates.
        try { return PendingHold.FromJson(store.GetItem(PendingHoldKey(locationId))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Drop the placement's record once its hold is secured. No-op when the pending
    /// record now belongs to a different placement.</summary>
    public static void ClearPendingHold(IJournalStorage? store, string locationId, string opId)
    {
        if (store == null) return;
        var cur = ReadPendingHold(store, locationId);
        // A newer placement has overwritten the key, and removing it would lose that record. When
        // the read finds nothing, the remove is still attempted.
        if (cur != null && cur.OpId != opId) return;
        try { store.RemoveItem(PendingHoldKey(locationId)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best effort */ }
    }

    /// <summary>The hold a secured placement leaves on a tab.</summary>
    public static PosFolioHold? HeldFromApproval(
        PendingHold pending,
        string? transactionId,
        string? last4,
        string? cardBrand,
        string? by,
        DateTimeOffset now)
    {
        // A missing transaction id yields no hold, which sends the caller to reconcile.
        if (string.IsNullOrEmpty(transactionId)) return null;
        // The hold id is the placement's op, which is what HoldCaptureOpId later derives the
        // capture op from.
        return new PosFolioHold(
            pending.OpId,
            TerminalHoldProvider(pending.Vendor),
            pending.AmountMinor,
            pending.Currency.ToUpperInvariant(),
            "active",
            IsoNow(now),
            transactionId,
            string.IsNullOrEmpty(pending.DeviceId) ? null : pending.DeviceId,
            string.IsNullOrEmpty(last4) ? null : last4,
            string.IsNullOrEmpty(cardBrand) ? null : cardBrand,
            string.IsNullOrEmpty(by) ? null : by
        );
    }

    /// <summary>An ISO-8601 millisecond timestamp — the shape every hold's `at` is stored in.</summary>
    public static string IsoNow(DateTimeOffset now)
        => now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Resume the terminal leg of a placement: read the outcome, look the outcome up.
    /// </summary>
    /// <remarks>
    /// Only the device-outcome leg is here — updating the epos and the hold's durable
    /// dispatch record is the POS's. A declined result is returned and the record cleared;
    /// an approved one becomes the hold; anything else, including an approval that
    /// carries no transaction id, surfaces as `Unknown` rather than a hold.
    /// </remarks>
    public static async Task<PlaceHoldResult> ResumeHoldAsync(
        IHoldBridge bridge,
        PendingHold pending,
        IJournalStorage? store,
        string locationId,
        string? by,
        TimeProvider? time = null,
        TimeSpan? reconcileWait = null,
        CancellationToken ct = default)
    {
        var clock = time ?? TimeProvider.System;
        // ReconcileWait only gets the reconcile leg of the bridge. The status and charge members
        // throw NotSupportedException.
        var reply = await ReconcileWait.UntilSettledAsync(
                new ReconcileOnly(bridge),
                pending.OpId,
                pending.DeviceId,
                reconcileWait,
                time: clock,
                ct: ct)
            .ConfigureAwait(false);
        var decision = PosCardCharge.DecideReconcile(reply);
        // A declined card is no hold: the record that kept the device through a mid-flight
        // crash is retired, so the next visit does not reconcile a charge that was refused.
        if (decision is PosReconcileDecision.Declined)
        {
            ClearPendingHold(store, locationId, pending.OpId);
            return new PlaceHoldResult.Declined(null);
        }
        if (decision is PosReconcileDecision.Approved a)
        {
            // An approval without a transaction id is no hold.
            var held = HeldFromApproval(pending, a.TransactionId, null, null, by, clock.GetUtcNow());
            if (held != null) return new PlaceHoldResult.Held(held);
        }
        // Unknown leaves the pending record in place, so a later ResumeHoldAsync can look the op
        // up again.
        return new PlaceHoldResult.Unknown(pending.OpId);
    }

    /// <summary>
    /// Take a place-hold authorization and reconcile whatever the POS off the round trip.
    /// </summary>
    public static async Task<PlaceHoldResult> PlaceHoldAsync(
        IHoldBridge bridge,
        PendingHold pending,
        IJournalStorage? store,
        string locationId,
        string? by,
        TimeProvider? time = null,
        TimeSpan? reconcileWait = null,
        CancellationToken ct = default)
    {
        var clock = time ?? TimeProvider.System;
        // Left behind until the device reserves the op: a mid-flight crash must find the same
        // intention, or `ResumeHoldAsync` has nothing to resume on the next run.
        if (store != null)
        {
            // The record is written before the device is contacted. If it cannot be written, the
            // placement stops without touching the card.
            try { store.SetItem(PendingHoldKey(locationId), pending.ToJson().ToJsonString(null)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            { return new PlaceHoldResult.JournalFailed(ex.Message); }
        }
        var outcome = await bridge.PreauthAsync(
                new TerminalPreauthRequest(
                    pending.OpId,
                    pending.AmountMinor,
                    pending.Currency,
                    pending.FolioId,
                    string.IsNullOrEmpty(pending.DeviceId) ? null : pending.DeviceId),
                ct)
            .ConfigureAwait(false);
        // The device skipped the request, or says it has no preauth, and returned no result. No
        // hold exists, so the record is retired.
        if (outcome.Result == null && (outcome.Skipped || outcome.Error == PreauthUnsupported))
        {
            ClearPendingHold(store, locationId, pending.OpId);
            return PlaceHoldResult.Unsupported.Instance;
        }
        switch (PosCardCharge.DecideCharge(outcome))
        {
            case PosChargeDecision.Approved a:
            {
                var held = HeldFromApproval(pending, a.Result.TransactionId, a.Result.Last4, a.Result.CardBrand, by, clock.GetUtcNow());
                // On approval the pending record is not cleared here.
                if (held != null) return new PlaceHoldResult.Held(held);
                // No transaction id for what the device did: keep the record and reconcile it.
                return await ResumeHoldAsync(bridge, pending, store, locationId, by, clock, reconcileWait, ct)
                    .ConfigureAwait(false);
            }
            case PosChargeDecision.Declined d:
                ClearPendingHold(store, locationId, pending.OpId);
                return new PlaceHoldResult.Declined(d.Reason);
            // Unavailable and Manual are reported as Unsupported, not as a decline, and the record
            // is retired.
            case PosChargeDecision.Unavailable or PosChargeDecision.Manual:
                ClearPendingHold(store, locationId, pending.OpId);
                return PlaceHoldResult.Unsupported.Instance;
            // Any other outcome keeps the pending record and asks the device what became of the
            // op.
            default:
                return await ResumeHoldAsync(bridge, pending, store, locationId, by, clock, reconcileWait, ct)
                    .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Take a place-hold's authorization onto a tab's total.
    /// </summary>
    /// <remarks>
    /// The op is the hold's own rather than a minted one: a check fires twice and the second
    /// attempt must land as the same operation, so the DEVICE's replay guard answers it once.
    /// </remarks>
    public static async Task<CaptureHoldResult> CaptureHoldAsync(
        IHoldBridge bridge,
        PosFolioHold hold,
        long amountMinor,
        string? deviceId = null,
        CancellationToken ct = default)
    {
        var outcome = await bridge.CaptureAsync(
                new TerminalCaptureRequest(
                    HoldCaptureOpId(hold.HoldId, amountMinor),
                    hold.Ref ?? "",
                    amountMinor,
                    deviceId is { Length: > 0 } ? deviceId : hold.DeviceId),
                ct)
            .ConfigureAwait(false);
        if (outcome.Skipped) return CaptureHoldResult.Unavailable.Instance;
        var r = outcome.Result;
        // A device reporting 0 captured falls back to the requested amount. A missing transaction
        // id falls back to the hold's ref.
        if (r is { Captured: true })
            return new CaptureHoldResult.Captured(r.AmountMinor > 0 ? r.AmountMinor : amountMinor, r.TransactionId is { Length: > 0 } ? r.TransactionId : hold.Ref ?? "");
        // A result flagged Unknown is reported as Unknown even though it is not captured. It is
        // not a refusal.
        if (r is { Unknown: true }) return new CaptureHoldResult.Unknown(r.Error ?? outcome.Error);
        if (r == null && outcome.Error == PreauthUnsupported)
            return CaptureHoldResult.Unavailable.Instance;
        // With no result the outcome cannot be known. With a result that neither captured nor is
        // unknown, it is a refusal.
        return r == null ? new CaptureHoldResult.Unknown(outcome.Error) : new CaptureHoldResult.Refused(r.Error ?? outcome.Error);
    }

    /// <summary>
    /// Let a hold's card go, releasing its authorization on the card.
    /// </summary>
    /// <remarks>
    /// A POS may vanish at any moment, and its pool notifications never arrive — so the
    /// device keeps a hold of its own for any preauth not known to be settled, and releasing
    /// a hold with THAT device is a void (so it forgets the record). A hold placed from
    /// another POS settled on its own record; re-hold here — succeeding, since the authorization
    /// still stands — cancels the device's record of it, and the void that follows is the void
    /// that every tab already needed. (The bank refuses to void a settled authorization, and
    /// the release is best-effort, so a hold released after it settled elsewhere stays a safety
    /// net until its time elapses.)
    /// </remarks>
    public static async Task<(bool Released, string? Error, bool Unsupported)> ReleaseHoldAsync(
        IHoldBridge bridge,
        PosFolioHold hold,
        string? deviceId = null,
        CancellationToken ct = default)
    {
        // The write gate is checked before the void reaches the device.
        PosWriteGate.Current.Ensure(PosWritePoint.Terminal, nameof(ReleaseHoldAsync));
        var outcome = await bridge.VoidAsync(
                deviceId is { Length: > 0 } ? deviceId : hold.DeviceId,
                null,
                hold.Ref,
                ct)
            .ConfigureAwait(false);
        // A skipped void reports Unsupported and no error.
        if (outcome.Skipped) return (false, null, true);
        return outcome.Ok ? (true, null, false) : (false, outcome.Error, false);
    }

    /// <summary>
    /// Upsert a hold — replace one that shares its id, else append it.
    /// </summary>
    public static IReadOnlyList<PosFolioHold> UpsertHold(IReadOnlyList<PosFolioHold>? holds, PosFolioHold hold)
    {
        // The result is a fresh list, and the input is never modified.
        var list = (holds ?? []).ToList();
        // Only the first hold with a matching id is replaced. Later duplicates stay.
        var i = list.FindIndex(h => h.HoldId == hold.HoldId);
        if (i < 0) list.Add(hold);
        else list[i] = hold;
        return list;
    }

    /// <summary>Re-apply this POS's own pending holds onto a fetched tab list. The pool sync
    /// is eventually consistent, so the snapshot the owner's hold on a card settles to close.</summary>
    public static IReadOnlyList<PosFolio> OverlayLocalHolds(
        IReadOnlyList<PosFolio> folios,
        Dictionary<string, List<PosFolioHold>> local)
    {
        var next = folios.ToList();
        // The loop removes and replaces entries in local, so it walks a copy of them.
        foreach (var (fid, mine) in local.ToList())
        {
            var i = next.FindIndex(x => x.Id == fid);
            var f = i >= 0 ? next[i] : null;
            var autoSettled = mine.Where(h =>
            {
                var current = f?.HoldList.FirstOrDefault(c => c.HoldId == h.HoldId);
                // A local hold stays in the overlay in two cases. The first is when the fetched
                // tab exists but does not list it yet. The second is when the tab still shows it
                // active while this POS has already settled it. Once the fetched copy catches up,
                // or the tab is gone from the fetch, it drops out.
                return current == null ? f != null : current.Status == "active" && h.Status != "active";
            }).ToList();
            // This mutates the caller's dictionary. A tab whose holds all caught up stops being
            // overlaid on later fetches.
            if (autoSettled.Count == 0) local.Remove(fid);
            else
            {
                // Only the holds still ahead of the fetch are kept, so the next overlay carries
                // fewer.
                local[fid] = autoSettled;
                if (f != null)
                {
                    IReadOnlyList<PosFolioHold> merged = f.HoldList;
                    foreach (var h in autoSettled) merged = UpsertHold(merged, h);
                    // The fetched tab is replaced by a copy with the merged holds. The fetched
                    // list itself is not modified.
                    next[i] = f with { Holds = merged };
                }
            }
        }
        return next;
    }

    /// <summary>
    /// Why the command is off when it is — a word for the strip's own hint.
    /// </summary>
    public static string? OffReason(BarPreauthTexts t, bool hasTab, bool hasTerminal)
    {
        // A missing tab is reported before a missing terminal.
        if (hasTab) return hasTerminal ? null : t.NoTerminal;
        return t.NoTab;
    }

    /// <summary>Route to <c>barPreauth</c> on a bar or hotel install with a tab open and a
    /// card terminal in hand, else un-route.</summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } = [
        new PosCommandRule(CommandId, c =>
            !c.Taking || !c.Has(Facts.Folios) ? null : new PosCommandState(
                CommandId,
                c.Has(Facts.Tab) && c.Has(Facts.Terminal) && !c.TicketBusy,
                0)),
    ];

    /// <summary>The facts this command routes on.</summary>
    public static class Facts
    {
        /// <summary>This install carries folios.</summary>
        public const string Folios = "preauth.folios";

        /// <summary>A bar tab is open to hold.</summary>
        public const string Tab = "preauth.tab";

        /// <summary>A card terminal is in hand.</summary>
        public const string Terminal = "preauth.terminal";
    }

    /// <summary>
    /// This runs after lower-casing, so only a-z and 0-9 survive.
    /// </summary>
    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NonSlug();

    [GeneratedRegex(@"[^A-Za-z0-9_-]")]
    private static partial Regex UnsafeId();

    // JavaScript's parseFloat takes the longest leading decimal.
    [GeneratedRegex(@"^\s*[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?")]
    private static partial Regex JsFloat();

    /// <summary>
    /// This adapter forwards only ReconcileAsync. A status or charge call through it throws, so it
    /// can never start a new charge.
    /// </summary>
    private sealed class ReconcileOnly(IHoldBridge bridge) : ITerminalTransport
    {
        public Task<TerminalAvailability> StatusAsync(CancellationToken ct = default)
            => throw new NotSupportedException();
        public Task<TerminalOutcome<TerminalChargeResult>> ChargeAsync(TerminalChargeRequest req, CancellationToken ct = default)
            => throw new NotSupportedException();
        public Task<TerminalOutcome<TerminalTransactionStatus>> ReconcileAsync(string opId, string? deviceId, CancellationToken ct = default)
            => bridge.ReconcileAsync(opId, deviceId, ct);
    }
}
