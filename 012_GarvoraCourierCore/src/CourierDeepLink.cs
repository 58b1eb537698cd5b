using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>
/// Capture and reconcile a notification deep link - applied to the console only when the
/// current feed confirms the order is actually visible to this courier.
///
/// Pure: identity is compared exactly, the display number is never matched.
/// </summary>
public static class CourierDeepLink
{
    /// <summary>
    /// Why a deep-linked order cannot be opened. Each names a DIFFERENT situation, so no
    /// caller may collapse them into one message.
    /// </summary>
    public enum UnavailableReason
    {
        /// <summary>No such order for this courier - a wrong link, not a colleague's order.</summary>
        Gone,

        /// <summary>
        /// The order is real but another courier is delivering it - it legitimately left
        /// this queue when they took it.
        /// </summary>
        WithColleague,
    }

    public abstract record Effect(string OrderId)
    {
        public sealed record Open(string OrderId) : Effect(OrderId);

        /// <summary>
        /// The notification named an order this courier cannot open, with the reason why.
        /// </summary>
        public sealed record Unavailable(string OrderId, UnavailableReason Reason) : Effect(OrderId);
    }

    /// <summary>
    /// Pending intent + one-shot presentation effect.
    /// </summary>
    public sealed class Controller
    {
        private readonly Func<long> _now;
        private readonly TimeZoneInfo? _deviceZone;

        /// <summary>An injected `now` drives the visibility check; by default the wall clock is used.</summary>
        public Controller(Func<long>? now = null, TimeZoneInfo? deviceZone = null)
        {
            _deviceZone = deviceZone;
            // Default clock is Unix milliseconds UTC, the same unit the sectionizer receives.
            _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        /// <summary>
        /// An order id parked for the next authoritative feed, or null when there is nothing
        /// to apply. Kept across feeds that cannot decide it.
        /// </summary>
        public string? Pending { get; private set; }

        /// <summary>
        /// The effect ready to present, once the feed has CONFIRMED it. Null while nothing
        /// is decided, so a caller cannot act without the confirmation.
        /// </summary>
        public Effect? CurrentEffect { get; private set; }

        /// <summary>
        /// A tapped notification arrived - adopt its id as pending (trimmed, rejected when
        /// empty). Returns false when the id is empty, already pending, or already the
        /// current effect.
        /// </summary>
        public bool OnIntent(string orderId)
        {
            // Trimmed before comparing, so " A1" and "A1" are the same pending intent.
            var id = orderId.Trim();
            if (id.Length == 0) return false;
            if (Pending == id) return false;
            if (CurrentEffect?.OrderId == id) return false;
            Pending = id;
            // A new intent cancels any effect not yet presented.
            CurrentEffect = null;
            return true;
        }

        /// <summary>
        /// A feed is known - decide a pending intent or re-check an open effect against it.
        /// Nothing happens without a session or with a non-authoritative feed, and an id with
        /// an unconfirmed optimistic action stays pending for a later feed.
        /// </summary>
        public void OnFeed(
            IReadOnlyList<CourierOrder> orders,
            string mySub,
            bool authoritative,
            IReadOnlySet<string> unconfirmed,
            Func<string, bool> guestBeforeFor)
        {
            // Without a session or an authoritative feed, both the pending id and the current
            // effect stay as they are.
            if (string.IsNullOrWhiteSpace(mySub)) return;
            if (!authoritative) return;
            var id = Pending;
            if (id is not null)
            {
                var match = orders.FirstOrDefault(o => o.OrderId == id);
                if (match is null)
                {
                    // Absent but with an unconfirmed optimistic action: keep pending, since the
                    // row may still appear.
                    if (unconfirmed.Contains(id)) return;
                    Pending = null;
                    CurrentEffect = new Effect.Unavailable(id, UnavailableReason.Gone);
                    return;
                }
                // Present but unconfirmed: wait, so the effect is not decided on optimistic data.
                if (unconfirmed.Contains(id)) return;
                Pending = null;
                CurrentEffect = Resolve(id, match, mySub, guestBeforeFor);
                return;
            }
            // With nothing pending, only an Open effect is re-checked; an Unavailable one stays
            // until consumed.
            if (CurrentEffect is not Effect.Open open) return;
            var oid = open.OrderId;
            // The open order gained an unconfirmed action; it goes back to pending for a later
            // feed.
            if (unconfirmed.Contains(oid))
            {
                CurrentEffect = null;
                Pending = oid;
                return;
            }
            var current = orders.FirstOrDefault(o => o.OrderId == oid);
            if (current is null)
            {
                CurrentEffect = new Effect.Unavailable(oid, UnavailableReason.Gone);
                return;
            }
            var resolved = Resolve(oid, current, mySub, guestBeforeFor);
            // A still-visible order keeps its existing Open effect; only a change to Unavailable
            // replaces it.
            if (resolved is not Effect.Open) CurrentEffect = resolved;
        }

        /// <summary>
        /// Hands the current effect out and clears it, so it is consumed exactly once.
        /// </summary>
        public Effect? ConsumeEffect()
        {
            // Read then clear, so a second call returns null.
            var effect = CurrentEffect;
            CurrentEffect = null;
            return effect;
        }

        /// <summary>
        /// Consumes the effect when the caller can present it; when `busy`, returns null and
        /// leaves the effect in place.
        /// </summary>
        public Effect? ConsumeForPresentation(bool busy) => busy ? null : ConsumeEffect();

        /// <summary>
        /// Sign-out clears both the pending intent and the current effect.
        /// </summary>
        public void OnSignOut()
        {
            Pending = null;
            CurrentEffect = null;
        }

        /// <summary>
        /// A deep link opens only an order the console would show: with the same sectionizer
        /// the console uses, that is exactly "sectionizes to something" (active | ready |
        /// preparing | delivered today).
        /// </summary>
        private bool VisibleTo(CourierOrder order, string mySub, Func<string, bool> guestBeforeFor)
        {
            // Sectionizes a one-row list with the injected clock and zone, so "delivered today"
            // follows the same day boundary as the console.
            var sec = CourierFeed.Sectionize(new List<CourierOrder> { order }, mySub, _now(), guestBeforeFor, _deviceZone);
            return sec.MyActive.Count > 0 || sec.Ready.Count > 0 || sec.Preparing.Count > 0 || sec.DeliveredToday.Count > 0;
        }

        /// <summary>
        /// A CONFIRMED id resolves to exactly one outcome: visible to me opens it, otherwise
        /// unavailable WITH THE TRUE REASON - a row held or being delivered by another courier
        /// reads as a colleague's order, everything else reads as not found.
        /// </summary>
        private Effect Resolve(string id, CourierOrder order, string mySub, Func<string, bool> guestBeforeFor)
        {
            // Another courier's hold is checked before visibility, so it always reads as a
            // colleague's order.
            if (ForeignHolder(order, mySub)) return new Effect.Unavailable(id, UnavailableReason.WithColleague);
            if (VisibleTo(order, mySub, guestBeforeFor)) return new Effect.Open(id);
            // An order already on the way that this console does not show is being worked
            // elsewhere, not a wrong link.
            if (order.Status == "delivering") return new Effect.Unavailable(id, UnavailableReason.WithColleague);
            return new Effect.Unavailable(id, UnavailableReason.Gone);
        }

        /// <summary>
        /// A blank CourierSub is no holder, so unheld orders never read as a colleague's.
        /// </summary>
        private static bool ForeignHolder(CourierOrder order, string mySub) =>
            !string.IsNullOrWhiteSpace(order.CourierSub) && order.CourierSub != mySub;
    }
}
