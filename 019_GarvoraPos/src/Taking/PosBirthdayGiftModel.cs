using System.Text.Json.Nodes;

using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking;

/// <summary>
/// The lookup model behind the ticket's birthday chip and its pickers.
/// One check per phone at a time, held by LocationId:Phone so flipping between two tickets cannot
/// show one guest's answer under another's phone, and cached for PosBirthdayGift.CheckTtl so the chip and
/// a picker sheet opened on the same phone do not each ask. The chip is derived and owned by the
/// model so a picker sheet's caller draws the same answer the chip does without a second request.
/// </summary>
public sealed class PosBirthdayGiftModel
{
    private readonly Func<string, JsonObject, CancellationToken, Task<JsonObject>> _post;

    private readonly Action _changed;

    private readonly TimeProvider _time;

    /// <summary>
    /// Holds the request's task rather than its answer, so the chip and a picker sheet asking about
    /// the same phone share one request. The age is counted from when the request started, not from
    /// when it answered.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset At, Task<JsonObject> Task)> _cache = new(StringComparer.Ordinal);

    private string? _key;

    /// <summary>
    /// Bumped for every new check. After a Refresh the same key can be checked again, and then only
    /// the newest Await may write Status.
    /// </summary>
    private int _nonce;

    public PosBirthdayGiftModel(Func<string, JsonObject, CancellationToken, Task<JsonObject>> post, Action changed, TimeProvider? time = null)
    {
        _post = post;
        _changed = changed;
        _time = time ?? TimeProvider.System;
    }

    public BirthdayCheckStatus Status { get; private set; } = BirthdayCheckStatus.Idle;

    public BirthdayOfferResult? Result { get; private set; }

    public BirthdayGiftApplied? Applied { get; private set; }

    public bool Busy { get; private set; }

    private static string Key(string locationId, string phone) => locationId + ":" + PosBirthdayGift.Digits(phone);

    /// The chip for this ticket. Starts the check when the ticket has a phone that is not being checked yet, and schedules a repaint when the answer lands so the chip never shows Loading after the server stopped working on it.
    public BirthdayChipView View(string locationId, string phone, bool enabled)
    {
        string? ok = PosBirthdayGift.PhoneOk(phone) ? phone : null;
        if (!enabled || string.IsNullOrEmpty(locationId) || ok == null)
        {
            _key = null;
            Status = BirthdayCheckStatus.Idle;
            Result = null;
            return enabled ? PosBirthdayGift.ChipView(ok, Status, Result, Applied)
                           : new BirthdayChipView(BirthdayChipKind.Hidden, null, 0, null, null, null, null);
        }
        string key = Key(locationId, ok);
        DateTimeOffset now = _time.GetUtcNow();
        if (_key != key)
        {
            if (!_cache.TryGetValue(key, out var entry) || now - entry.At > PosBirthdayGift.CheckTtl)
            {
                // The task is shared through the cache, so no single caller may cancel it.
                entry = (now, _post("/pms/guests/lookup", PosBirthdayGift.CheckBody(locationId, ok), CancellationToken.None));
                _cache[key] = entry;
            }
            _key = key;
            Status = BirthdayCheckStatus.Loading;
            Result = null;
            int nonce = ++_nonce;
            _ = Await(key, entry.Task, nonce);
        }
        return PosBirthdayGift.ChipView(ok, Status, Result, Applied);
    }

    private async Task Await(string key, Task<JsonObject> task, int nonce)
    {
        BirthdayOfferResult? r = null;
        bool failed = false;
        try { r = PosBirthdayGift.Parse(await task); }
        catch (Exception)
        {
            failed = true;
            // Without this, the faulted task would be replayed until CheckTtl ran out.
            _cache.Remove(key);
        }
        // The guest may have moved to another phone while the check was out; that check's answer belongs to that ticket, not this one.
        if (_key != key || _nonce != nonce) return;
        Result = failed ? null : r;
        // An answer that parses to null shows as Lost, the same as a failure.
        Status = failed || r == null ? BirthdayCheckStatus.Lost : BirthdayCheckStatus.Ready;
        _changed();
    }

    /// Forgets the answer so the next View asks again. A claim or a release is a change the cache knows nothing about.
    public void Refresh()
    {
        string? key = _key;
        if (key != null)
        {
            _cache.Remove(key);
        }
        _key = null;
        _changed();
    }

    /// Forgets the recorded gift.
    public void Reset() => Applied = null;

    /// Drops the recorded gift when the order's discounts have displaced it and releases the claim in the background. Returns whether it did.
    public bool Sync(string locationId, PosCheckDiscountRule? orderDiscount, IEnumerable<TicketLine> activeLines)
    {
        BirthdayGiftApplied? applied = Applied;
        if (applied == null || !PosBirthdayGift.Displaced(applied, orderDiscount, activeLines)) return false;
        // Cleared before the release starts, so a second Sync on the same gift returns false
        // instead of releasing twice.
        Applied = null;
        _ = ReleaseQuietAsync(locationId, applied);
        return true;
    }

    private async Task ReleaseQuietAsync(string locationId, BirthdayGiftApplied applied)
    {
        try { await _post("/pms/guests/lookup", PosBirthdayGift.ReleaseBody(locationId, applied.Phone, applied.Period, applied.RedeemRef, force: false), CancellationToken.None); }
        catch (Exception) { }
        // Refresh only forgets the entry under _key, which may belong to another phone by now.
        _cache.Remove(Key(locationId, applied.Phone));
        Refresh();
    }

    /// Claims the gift and hands it to apply. A claim that then fails to apply is released again; a claim that comes back already given is not an error, it is the answer.
    public async Task<BirthdayGiftOutcome> ClaimAsync(string locationId, string phone, BirthdayReward reward, string? orderId, string? staffName, Func<string, int, BirthdayReward, Task<BirthdayGiftApplied?>> apply)
    {
        // One ref ties the claim, the apply and any release of that claim together.
        string redeemRef = PosBirthdayGift.NewRedeemRef(null);
        Busy = true;
        _changed();
        try
        {
            var o = PosBirthdayGift.Parse(await _post("/pms/guests/lookup", PosBirthdayGift.ClaimBody(locationId, phone, redeemRef, orderId, staffName), CancellationToken.None));
            // Anything but a claim with a period goes to the catch, where IsAlreadyGiven sorts it.
            if (o is not { Status: "claimed", Period: { } period }) throw new InvalidOperationException(o?.Status ?? "no answer");
            // The reward the server returned takes precedence over the one the sheet showed.
            var applied = await apply(redeemRef, period, o.Reward ?? reward);
            if (applied == null)
            {
                await ReleaseQuietAsync(locationId, new BirthdayGiftApplied(redeemRef, period, phone, reward, null, null));
                return BirthdayGiftOutcome.Failed;
            }
            Applied = applied;
            return BirthdayGiftOutcome.Done;
        }
        catch (Exception ex)
        {
            // Every failure makes the chip ask again, because the claim may have changed the
            // server's answer.
            Refresh();
            return PosBirthdayGift.IsAlreadyGiven(ex) ? BirthdayGiftOutcome.AlreadyGiven : BirthdayGiftOutcome.Failed;
        }
        finally
        {
            Busy = false;
            _changed();
        }
    }

    /// Gives the gift back. Without force the recorded gift is forgotten as well; remove, when given, runs once the release has landed.
    public async Task<BirthdayGiftOutcome> ReleaseAsync(string locationId, string phone, int period, string redeemRef, bool force, Func<Task>? remove)
    {
        Busy = true;
        _changed();
        try
        {
            await _post("/pms/guests/lookup", PosBirthdayGift.ReleaseBody(locationId, phone, period, redeemRef, force), CancellationToken.None);
            // With force the recorded gift is kept.
            if (!force) Applied = null;
            if (remove != null) await remove();
            Refresh();
            return BirthdayGiftOutcome.Done;
        }
        catch (Exception) { return BirthdayGiftOutcome.Failed; }
        finally
        {
            Busy = false;
            _changed();
        }
    }
}
