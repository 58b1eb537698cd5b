using System;
using System.Collections.Generic;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Hotel;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller
{
    /// <summary>Immutable snapshot of the taking façade's UI state at the moment it changed.</summary>
    public sealed record TakingUi
    {
        public bool Active { get; init; }
        public bool Loading { get; init; }
        public string? Error { get; init; }
        public LocationInfo? Location { get; init; }
        public TableCode? Table { get; init; }
        /// <summary>
        /// Lists default to empty arrays so counts and spreads, as in GuestBarCount, work on a
        /// fresh snapshot. An explicit null init would still break them.
        /// </summary>
        public IReadOnlyList<TableCode> AvailableTables { get; init; } = Array.Empty<TableCode>();
        public OrderSummary? TargetOrder { get; init; }
        public IReadOnlyList<CdnCategory> Categories { get; init; } = Array.Empty<CdnCategory>();
        public IReadOnlyList<CdnCategory> CategoryNodes { get; init; } = Array.Empty<CdnCategory>();
        public IReadOnlyList<TicketLine> Lines { get; init; } = Array.Empty<TicketLine>();
        public CdnMenuItem? Editing { get; init; }
        public PosItemOptionsPreset EditingPreset { get; init; }
        public bool Submitting { get; init; }
        public long? MenuCachedAtMs { get; init; }           // fetched-at stamp for cached-fallback mode
        public bool MenuLoadFailed { get; init; }            // fresh load AND cache both absent
        public IReadOnlyList<TicketLine> SentLines { get; init; } = Array.Empty<TicketLine>(); // (C) persisted lines of the target ticket
        /// <summary>
        /// This flag changes the money math. The discount base reads SentLines instead of Lines, a
        /// manual rule's flat minor becomes 0, and the coupon amount becomes 0. Flipping it without
        /// matching SentLines moves all three.
        /// </summary>
        public bool DraftMode { get; init; }                 // (C) target ticket + pending un-fired lines
        /// <summary>Persisted target ticket's lines not yet fired to the kitchen (0 = Send disabled), counting
        /// recent quantity changes.</summary>
        public int UnsentCount { get; init; }
        public string OrderNotes { get; init; }              // owner scratch-pad for THIS ticket
        public string SentNotes { get; init; }               // notes the ticket had when last loaded/saved
        public GuestAllergy GuestAllergy { get; init; }      // order-level guest diet pin
        public GuestAllergy SentGuestAllergy { get; init; }  // the ticket's when last loaded/saved
        /// <summary>Rush-order flag, shown as the kitchen display's "Rush" banner.</summary>
        public bool KitchenRush { get; init; }
        /// <summary>The ticket's rush flag when last loaded/saved.</summary>
        public bool SentKitchenRush { get; init; }
        /// <summary>
        /// A with-copy shares this settings object with the snapshot it came from; only a fresh
        /// snapshot gets a new one.
        /// </summary>
        public PosViewSettings View { get; init; } = new();  // per-session view toggles
        /// <summary>
        /// A null party size never counts as changed and is passed as is to the service charge
        /// rule.
        /// </summary>
        public int? Guests { get; init; }                    // the working party size (null = not charged)
        public int? SentGuests { get; init; }                // the party size the ticket had when last loaded/saved
        public int ActiveGuestNo { get; init; }              // ticket_guest.guest_no the UNSENT add-ons tag to; 0 = shared
        public PosTicketTip TicketTip { get; init; } = PosTicketTip.None; // cash-receipt tip (working)
        // Ticket metadata — notes / party / own-names. Like notes & allergy, one ticket detail.
        public string Locale { get; init; } = "en";          // the session's navigation language (own-name fallback)
        public string TabName { get; init; }                 // working own-name (on a ticket → sticks with it)
        public string? SentTabName { get; init; }            // the ticket's when last loaded/saved
        /// <summary>Working folio id on a hotel ticket (null = pick at cash-out).</summary>
        public string? FolioId { get; init; }
        /// <summary>Working in-room meal ride (Hotel module; defaults from the tickets' recent lines).</summary>
        public MealStamp MealStamp { get; init; }
        /// <summary>
        /// Type values are compared as exact strings such as "delivery" and "dine-in", so casing or
        /// spelling variants don't match.
        /// </summary>
        public string OrderType { get; init; } = "dine-in"; // working dine-in / takeout / delivery / in-room
        /// <summary>Working free-text custom-activity selection (Custom Order Type addon). Null unless
        /// <see cref="OrderType"/> is <c>custom</c>; resolved against <c>TicketOrderTypes</c>. Saves as
        /// <see cref="OrderType"/> + <c>order_type_name</c> so recall restores this instead of guessing.</summary>
        public PosCustomOrderType? CustomOrderType { get; init; }
        /// <summary>True once the owner has SELECTED a type themselves (a chip) — the local auto-picker
        /// then stays out (a touch then is "at the counter") until a real cause changes beats it
        /// (<see cref="PosOrderTypeAuto"/>'s "once touched" rule).</summary>
        public bool OrderTypeTouched { get; init; }
        /// <summary>The order type the current value was auto-picked from (per channel), if it came from the
        /// auto-picker — else null. Old-bug tickets that stored dine-in despite an off-premises device
        /// rename to match the device on their next load (imports write <c>source_channel</c> + order type
        /// independently), while pre-existing legitimate dine-in off a
        /// counter keeps this null. Never touches is_own_order.</summary>
        public string? OrderTypeAutoFrom { get; init; }
        /// <summary>
        /// Left null, this turns off the order type change check entirely.
        /// </summary>
        public string SentOrderType { get; init; }           // the ticket's type when last loaded/saved
        public PosCustomOrderType? SentCustomOrderType { get; init; }
        /// <summary>Counter handoff method + pickup/return slip (working). Defaults empty.</summary>
        public OrderHandoffExtras Handoff { get; init; } = OrderHandoffExtras.Empty;
        /// <summary>When the CASHIER's ticket began (TakingUi.Load time). Frozen into
        /// <see cref="SentLines"/>' <see cref="TicketLine.OpenedAt"/> on first save, so a line added nights
        /// ago but SENT tonight still prices as of tonight regardless of later status change; null for an
        /// existing sent ticket (its own open time wins — see <see cref="TicketLine.RegisterAt"/>).</summary>
        public long? OpenedAtMs { get; init; }
        /// <summary>Current ticket was explicitly waived (do-not-auto-apply). Cleared on
        /// any item edit or ticket load so the next evaluation re-picks the window.</summary>
        public bool ScheduledDiscountDismissed { get; init; }
        // Check-level discount — two independent pieces. A SEAT-PATH scheduled discount rides here
        // too (an apply-able, dismissible preSelect, not a derived bill rate).
        public PosCheckDiscountRule? ManualDiscount { get; init; }
        /// <summary>Coupon applied to this check — discounts the amount (scheduled or manual) like the
        /// manual rule but keeps its identity + is_coupon flag (<see cref="PosAppliedCoupon"/>).</summary>
        public PosAppliedCoupon? Coupon { get; init; }
        // Order customer/profile (Customer addon) — like notes, one ticket detail.
        public PosTicketCustomer? Customer { get; init; }
        public bool CustomerCleared { get; init; }
        // Delivery (Delivery addon) — like Customer, but required when the delivery type is selected.
        public PosDeliveryDetails? Delivery { get; init; }
        /// <summary>True when the Delivery counter flow is the unsaved ticket (no target order, delivery type).</summary>
        public bool IsDeliveryTicket => Delivery != null && TargetOrder == null && OrderType == "delivery";
        /// <summary>Ticket is a valid hold to save/send (customer + address + contact; address geocoded).</summary>
        public bool DeliveryValid => !IsDeliveryTicket || PosDelivery.Valid(Customer, Delivery);
        /// <summary>Location has a configured delivery service (yard/fee/radius) a distance can be quoted against.</summary>
        public bool DeliveryCanQuote => Location?.DeliveryConfig?.Delivery != null;

        /// <summary>The zone/distance fee for the working delivery address (fee, service area, yard distance), or
        /// null when the ticket isn't a geocoded delivery or nothing is configured. On-the-fly — never written
        /// back into the persisted <see cref="Delivery"/>, so only the reviewed/over-cap notices carry here (see
        /// <see cref="DeliveryNotices"/>) and the verdict can't be saved as something the store didn't accept.</summary>
        public PosDeliveryQuoteResult? DeliveryQuote
        {
            get
            {
                // Quoting needs a geocoded point, so a delivery with only a typed address, or any
                // saved ticket, gets a null quote. The cart fee and notices then work from that
                // null.
                var dp = IsDeliveryTicket ? Delivery?.Point : null;
                return dp == null ? null : PosDeliveryQuote.Quote(Location?.DeliveryConfig, Location?.Venue, dp);
            }
        }

        /// <summary>The fee BILLED to the cart right now — config's delivery loads the instant the
        /// address quotes in-zone, off the unsaved cart too (so the totals a cashier reads already
        /// show zone fees); a saved/off-path fee stays as set until quoted. Server-side the same
        /// ticket's re-quote either matches or adds the over-cap review (<see cref="PosSave"/>).</summary>
        public double? DeliveryFeeForCart => PosDeliveryQuote.CartFee(DeliveryQuote, Subtotal);

        /// <summary>The typed address no longer matches the fee-setting one (server's <see cref="PosGeocoder.SameAddress"/>
        /// rule) — the fee on this ticket was LAST illustrated in a preview, not re-quoted at save time, so the totals
        /// below won't line up until the address is re-illustrated (or the delivery save lets config re-quote it) — a
        /// no-geocode fallback rail used to silently reuse the old fee for the WHOLE ticket.</summary>
        public bool DeliveryStale
        {
            get
            {
                var d = Delivery;
                // Staleness is judged on the stored Delivery alone, not on IsDeliveryTicket, and
                // only once a point exists. An address that was never geocoded is never stale.
                return d?.Point != null && !PosGeocoder.SameAddress(d.Address, d.QuotedAddress);
            }
        }

        /// <summary>The delivery fee the check/totals charge (floored at 0) — the unmoving fee
        /// the over-cap notice names, NOT the cart quote. <see cref="DeliveryFeeForCart"/> is &gt; 0 only while
        /// the store beats the cap; the cap cases (different banner) hinge on the actual cart subtotal against
        /// the store's free threshold (they aren't mutually exclusive). The ticket's folded fee when the
        /// config doesn't quote it.</summary>
        public double DeliveryFeeAmount
        {
            get
            {
                // Only the unsaved delivery counter flow carries a fee. Any ticket with a
                // TargetOrder, or a type other than "delivery", bills 0 even when Delivery is
                // filled in.
                if (!IsDeliveryTicket || Delivery is not { } d) return 0;
                // A typed ManualFee wins over the quote whenever it is set, including 0. With
                // neither, the fee is 0. A ManualFee of -3 bills 0, and no manual fee with a cart
                // fee of 4.50 bills 4.50.
                return Math.Max(0, d.ManualFee ?? DeliveryFeeForCart ?? 0);
            }
        }

        /// <summary>What the over-cap / review lines tell the cashier. Muted while <see cref="DeliveryStale"/>:
        /// the stored fee is the LAST illustration's, not a re-quote of the typed address, so a notice built off it
        /// could name a fee that's gone / under a cap the NEW address never hits (the service still charges its
        /// current quote on save). The in-zone fee STAYS billed meanwhile (the fallback rail) — the cashier learns
        /// the fee moved via the re-quote toast ("Illustrated on this sale: N" — <see cref="PosController"/>'s
        /// AddressIllustration outcome), not a banner about a fee they may have just typed over.</summary>
        public PosDeliveryNotices DeliveryNotices => DeliveryStale
            ? PosDeliveryNotices.None
            : PosDeliveryQuote.Notices(DeliveryQuote, DeliveryFeeForCart, Subtotal);
        /// <summary>
        /// Ordinal comparison makes the dismissed keys case-sensitive. A with-copy of the record
        /// keeps the same set instance, so snapshots made that way share it.
        /// </summary>
        public IReadOnlySet<string> ComboSuggestDismissed { get; init; } = new HashSet<string>(StringComparer.Ordinal); // item keys of declined item-level combo offers
        public PreorderContext? Preorder { get; init; }      // (C) committed reservation/pre-order hold, null when absent
        public string? ScheduledFor { get; init; }           // pickup time ("like a reservation"), null when absent
        public string? PrecheckAt { get; init; }             // precheck timestamp, informational only
        public string? PrecheckBill { get; init; }           // the bill the last precheck printed (position-aware)
        /// <summary>The SAVED lines of the charged ticket in either mode (<see cref="Lines"/> = unsent drafts only):
        /// a fresh sale is its own ticket, an existing open sale is its sent lines.</summary>
        public IReadOnlyList<TicketLine> SavedLines => TargetOrder == null ? Array.Empty<TicketLine>() : (DraftMode ? SentLines : Lines);
        /// <summary>
        /// False whenever Preorder is null; otherwise the saved lines and the current order type
        /// decide.
        /// </summary>
        public bool PreorderHold => Preorder is { } pc && ReservationPreorder.HoldActive(pc.Reservation, OrderType, SavedLines);
        /// <summary>
        /// Release needs all of these: a preorder, a saved ticket, the dine-in type, and saved
        /// lines that are both unreleased and held.
        /// </summary>
        public bool PreorderCanRelease => Preorder != null && TargetOrder != null && OrderType == "dine-in" && ReservationPreorder.Unreleased(SavedLines) && ReservationPreorder.HasHeld(SavedLines);
        /// <summary>
        /// Covers Lines only, which in draft mode are just the unsent drafts. Sent lines are left
        /// out of the service fee base, scheduled rate and delivery quote, while the check discount
        /// base uses SentLines.
        /// </summary>
        public double Subtotal => Ticket.Subtotal(Lines);
        /// <summary>
        /// Without a Location every money conversion uses "GEL", which sets the minor-unit rounding
        /// of discounts and coupons.
        /// </summary>
        public string Currency => Location?.Currency ?? "GEL";
        /// <summary>
        /// Only Lines count, so a draft-mode ticket with sent lines but no new drafts reads as
        /// empty.
        /// </summary>
        public bool IsEmpty => Lines.Count == 0;

        // When the party opened — the clock the service-charge fee schedule, scheduled discounts AND
        // promos read auto_roll rules, unless/until the stored orders.opened_at is read off the target.
        private long AtMs => OpenedAtMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        /// <summary>The rule actually in force — table fee overrides a default (PrecheckMath).</summary>
        public ServiceFee? ServiceFeeRule => PointSchedule.PartyServiceChargeRule(
            Location?.PointRules, Table is { } t ? new TableFee(t.ServiceFeeEnabled, t.ServiceFeeType, t.ServiceFeeValue, t.LocationId) : null,
            Location?.Id, Guests, AtMs);
        /// <summary>Active store scheduled discount for this sale — NOT persisted as its own row
        /// (recomputed each load; the bill carries it when a rate is in force). A CASHIER choice, not
        /// money: the derived scheduled rate REPLACES the effective discount when its amount beats
        /// the coupon/seat rules (≥ max; never a sum), and a first tap only PRE-SELECTS it — the
        /// waive is a real chip next to Coupon. A manual rule suppresses it.</summary>
        public ScheduledDiscount? ScheduledDiscount => Lines.Count == 0 || TargetOrder != null || ScheduledDiscountDismissed || ManualDiscount != null
            ? null
            : PointSchedule.ActiveDiscount(Location?.PointRules, AtMs);

        /// <summary>The amount the manual/seat discount % acts on — the sale's subtotal (a held line counts
        /// here only where BILLED, i.e. <c>StayDuration.PostpaidHold</c> stamped it; the "held, not billed"
        /// COUNTER display stays zero separately). A standard-mode sale READS its sent lines (a tally would
        /// shift the check % under the agent's fingers); discount_minor is a frozen one-shot.</summary>
        public double CheckDiscountBase => DraftMode
            ? Ticket.Subtotal(SentLines)
            : Subtotal;

        /// <summary>The amount the manual discount takes OFF the ticket — percent of <see cref="CheckDiscountBase"/>,
        /// or the typed flat amount capped at it (never goes negative; <see cref="PosCheckDiscount"/> has the cap).</summary>
        public double ManualDiscountAmount => PosCheckDiscount.AmountOf(ManualDiscount, CheckDiscountBase, Currency);

        /// <summary>Active check rule's flat minor (≤ base) — promo or manual, never stacked.</summary>
        public long CheckDiscountMinor => ManualDiscount is { } r
            ? (DraftMode ? 0 : PosCheckDiscount.AmountMinor(r, Subtotal, Currency))
            : (ScheduledDiscount is { } sch
                ? BillMoney.RoundLong(BillMoney.ToMinor(Subtotal, Currency) * Math.Min(100d, sch.Percent) / 100d)
                : 0);

        /// <summary>The check-level discount amount this ticket's CHECKOUT wears — manual rule, scheduled
        /// rate AND coupon combined.</summary>
        public double CheckDiscountAmount => BillMoney.Round2(CheckRuleAmount + CouponAmount);

        /// <summary>
        /// The service charge is taken on the subtotal after the whole check discount, rule and
        /// coupon together, rounded to cents first. For example, a subtotal of 50.00 with 7.50 off
        /// is charged on 42.50. In draft mode the coupon part is 0, so it doesn't lower this base,
        /// and the rule in force depends on the AtMs clock.
        /// </summary>
        public double ServiceFeeAmount => Ticket.ServiceCharge(BillMoney.Round2(Subtotal - CheckDiscountAmount), ServiceFeeRule);

        /// <summary>The manual/scheduled/seat portion alone — the coupon-disclosure split's divergence
        /// measure against its isolated ceiling (like <see cref="CouponOrderAmount"/> beside <see cref="CouponAmount"/>).</summary>
        public double CheckRuleAmount
        {
            get
            {
                // A zero or negative minor amount maps straight to 0, so the rule part never turns
                // into a surcharge.
                var m = CheckDiscountMinor;
                return m <= 0 ? 0 : BillMoney.FromMinor(m, Currency);
            }
        }

        /// <summary>The coupon portion standing alone (isolated against the rule round-trip) — rides
        /// beside the manual/scheduled <see cref="CheckRuleAmount"/> so the queue badge can split them.</summary>
        public double CouponOrderAmount => PosCoupon.Amount(Coupon, CheckDiscountBase, ManualDiscount != null ? ManualDiscountAmount : CheckRuleAmount, Currency);

        /// <summary>The coupon's portion of the check (0 for a draft — <see cref="PosController.Save"/>
        /// attaches only to a charged check, matching <c>finalizeCoupon</c>) — isolated MAX, never a
        /// sum with the manual/scheduled rule (see <see cref="PosCoupon.Amount"/>).</summary>
        public double CouponAmount => DraftMode ? 0 : CouponOrderAmount;

        /// <summary>True when the item has availability schedules and the location's local time at
        /// <paramref name="nowMs"/> (default: now) falls outside them.</summary>
        public bool OffSchedule(CdnMenuItem item, long? nowMs = null)
        {
            // No schedules means always available. A location without PointRules never hides an
            // item, so a missing location config shows the whole menu.
            if (item.AvailabilitySchedules.Count == 0 || Location?.PointRules is not { } rules) return false;
            // A caller can pin the clock with nowMs. Omitted, each call reads the wall clock, so
            // two calls can disagree across a schedule boundary.
            var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Both the location-local time derived from rules.Timezone and the raw millis are
            // passed on.
            return !PointSchedule.IsAvailable(item.AvailabilitySchedules,
                PointSchedule.LocalNowAt(rules.Timezone, now), rules.MenuPeriodOverride, now);
        }

        /// <summary>
        /// Counts from Lines only; sent lines never add to it.
        /// </summary>
        public int NewCount => DraftSend.NewCount(Lines);
        /// <summary>
        /// Both sides are trimmed and null counts as empty. So "  " against null, or " soup "
        /// against "soup", is not a change.
        /// </summary>
        public bool NotesChanged => (OrderNotes?.Trim() ?? "") != (SentNotes?.Trim() ?? "");
        /// <summary>Party size differs from what the ticket was loaded with — gates <see cref="NotesChanged"/>'s twin in the Save gate.</summary>
        public bool GuestsChanged => Guests != null && Guests != SentGuests;
        /// <summary>
        /// Same trimming and null rule as the notes check.
        /// </summary>
        public bool TabNameChanged => (TabName?.Trim() ?? "") != (SentTabName?.Trim() ?? "");
        /// <summary>
        /// A null SentOrderType means there is no loaded type to compare against, so the type never
        /// counts as changed. Custom types compare by Id only, and two nulls are equal.
        /// </summary>
        public bool OrderTypeChanged => SentOrderType != null && (OrderType != SentOrderType
            || CustomOrderType?.Id != SentCustomOrderType?.Id);
        /// <summary>A just-claimed Table Deal takeaway/delivery is header-locked to dine-in — switching it
        /// off breaks pacing, the 15-min gate and the only takeout-only combo check (no line flows for
        /// the agent to notice). Editing an existing sent deal ticket (is_own_order=0) stays flippable:
        /// a real takeaway gets finished as is, no matter how it happened.</summary>
        public bool OrderTypeLocked => PosOrderTypes.Locked(OrderType) && !IsDeliveryTicket;
        /// <summary>
        /// Allergy edits only count on an existing ticket; on a fresh sale they never mark it
        /// dirty.
        /// </summary>
        public bool GuestAllergyChanged => TargetOrder != null && !GuestAllergies.Same(GuestAllergy, SentGuestAllergy);
        /// <summary>
        /// This is the single dirty flag for ticket details, so a newly tracked field needs its
        /// flag added here. Clearing Guests to null is not a change, since GuestsChanged requires a
        /// value.
        /// </summary>
        public bool FieldsChanged => NotesChanged || GuestsChanged || TabNameChanged || OrderTypeChanged || GuestAllergyChanged || KitchenRushChanged;
        /// <summary>The rush flag differs from the loaded value — edits only afloat an OPEN ticket's
        /// existing orders row (a new sale's row carries the flag through <see cref="PosTicketSave.Save"/>).</summary>
        public bool KitchenRushChanged => TargetOrder != null && KitchenRush != SentKitchenRush;

        /// <summary>The selected party's disjoint guest buckets across the total sale (saved + unsent) — see <see cref="TicketService.GuestBarCount"/>.</summary>
        public int GuestBarCount => TicketService.GuestBarCount(Guests, [.. Lines, .. SentLines]);
    }
}
