namespace Garvora.Pos.Taking;

using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

using Core = Garvora.Core.Models;

/// <summary>POS ticket tiles + optional-field policy for the web control room — pure decisions
/// the view renders (the Swift PosTicket* family counterpart). Desktop tabs stay map-only; no
/// ticket-area footer (the dock is the global <see cref="PosDock"/> bible row).</summary>

/// <summary>POS ticket header compact-vs-rich (Swift <c>TicketHeaderMode</c>).</summary>
public enum PosTicketHeaderMode
{
	/// <summary>
	/// Any header mode value other than exactly "expanded" maps here, including a missing key or
	/// malformed JSON.
	/// </summary>
	Compact,
	Expanded
}

public static partial class PosTicketWeb
{
	/// <summary>Icon of an empty ticket.</summary>
	public const string EmptyIcon = "🧾";

	/// <summary>Employee screen flag gate: the explicit <c>screenFlags</c> value beats the Swift
	/// default (<see cref="PosScreenFlags.Defaults"/>) in BOTH directions — a stored
	/// <c>showAllergyAlerts: false</c> must hide the enforcement regardless (Swift
	/// <c>ScreenFlags.boolValue</c>; resolved server-side too, <see cref="PosScreenFlags.Resolve"/>).</summary>
	public static bool Flag(PosViewSettings v, string flag) => v.ScreenFlags.Explicit(flag)
		?? PosScreenFlags.Defaults.GetValueOrDefault(flag);

	/// <summary>A top-level string key of the device appearance JSON (<c>ticketHeaderMode</c>).
	/// Malformed top-level JSON is absent — the ticket falls back to default blocks.</summary>
	private static string? Str(string? appearanceJson, string key)
	{
		// Only JsonException is caught. JsonNode.Parse raises it for malformed text, which then
		// reads as an absent key.
		try
		{
			// The blank check runs first, so null or whitespace JSON returns null without parsing.
			// The kind check comes before GetValue<string>, so a number, bool or null value yields
			// null instead of throwing. A top-level array or scalar also yields null. Callers
			// compare with ==, which is ordinal, so "Expanded" with a capital does not match.
			return string.IsNullOrWhiteSpace(appearanceJson)
				|| JsonNode.Parse(appearanceJson) is not JsonObject o
				|| o[key] is not JsonValue v || v.GetValueKind() != JsonValueKind.String
					? null : v.GetValue<string>();
		}
		catch (JsonException) { return null; }
	}

	/// <summary>Header mode of the device's presentation settings JSON — default compact.</summary>
	public static PosTicketHeaderMode HeaderMode(string? appearanceJson)
		=> Str(appearanceJson, "ticketHeaderMode") == "expanded"
			? PosTicketHeaderMode.Expanded : PosTicketHeaderMode.Compact;

	/// <summary>Whether the details block opens expanded in this presentation (SwiftUI parity:
	/// <c>PosReceiptDetailsMode.expanded</c> iff <c>ticketDetailsMode: "expanded"</c>). Per-tool — no
	/// cross-device echo. Default: folded.</summary>
	public static bool DetailsExpanded(string? appearanceJson)
		=> Str(appearanceJson, "ticketDetailsMode") == "expanded";

	/// <summary>Whether the optional ticket blocks (note/coupon/upsell/promo) start folded in THIS
	/// presentation — the stored per-device <c>ticketOptionalBlocks</c>: only the upsell affordance
	/// (promo pills stay on the menu tab). Default: expanded.</summary>
	public static bool OptionalFolded(string? appearanceJson)
		=> Str(appearanceJson, "ticketOptionalBlocks") == "folded";

	/// <summary>Upsell SHEET launcher (dock 💡): default expanded, stored
	/// <c>ticketOptionalBlocks: "folded"</c> folds it (renders nothing). The second launcher of a
	/// combo row folds while the choices sheet is already open — the sheet body must not nest in
	/// itself (app build &amp; fold audit).</summary>
	public static bool UpsellFolded(string? appearanceJson, bool sheet)
		=> sheet && OptionalFolded(appearanceJson);

	/// <summary>The ticket header's two rows in this site's fixed order (bible: configured area
	/// = chips → guests → customer context): <c>(status row, guests row)</c>. The read-only
	/// status chips (hall panel, shift, service mode, tasks) and the row's items keep their
	/// configured relative order, one chip collection split at the guests slot — the header
	/// configurator edits the same <c>posticket_header</c> zone
	/// (<see cref="PosAdminWeb.ConfiguratorTicketHeader"/>). Segment stays in the chips row even
	/// when it also occupies the guests row (the configurator's summary merges both); guests
	/// satellites (<c>serviceMode</c>, <c>guestCount</c>, <c>tableTimer</c>) sit immediately
	/// before the guests segment — read-only Texts, the fixed <c>TicketHeaderRow</c> mapping
	/// (Garvora.Pos.iOS). (The retired hall-picker mode had its own service-mode axis; ticketHeaderMode
	/// no longer means anything and is ignored for layout.)</summary>
	/// <param name="chips">The configured <c>posticket_header</c> chip list (bible order).</param>
	/// <param name="shiftTasks">The device's "last guest · next guest" tasks (display-only,
	/// inline — never actions; the pill reads permanently disabled).</param>
	/// <param name="guestCount">The cover-count segment is on for this device (<c>showGuestCount</c>).</param>
	/// <param name="tableTimer">The dine-in table-timer segment is on (<c>showTableTimer</c>).</param>
	public static (IReadOnlyList<string> Status, IReadOnlyList<string> Guests) HeaderRows(
		PosScreenView screen, IReadOnlyList<string> chips,
		bool shiftTasks, bool guestCount, bool tableTimer)
	{
		// Only hallPanel and shiftChip are taken from the configured chips for the first row. The
		// ordinal HashSet collapses duplicate entries, so membership reaches StatusRow, not
		// position or count.
		var head = new HashSet<string>(chips.Where(c =>
			c == "hallPanel" || c == "shiftChip"), StringComparer.Ordinal);
		// shiftTasks likewise depends only on its flag, never on the chip list.
		if (shiftTasks) head.Add("shiftTasks");
		// Chips named in neither set, other than serviceMode, reach neither row. A new chip name
		// must be added here to appear at all.
		var mid = new HashSet<string>(chips.Where(c =>
			c == "customerContext" || c == "creditAvailable" || c == "birthdayOffer"
			|| c == "scheduleChip"), StringComparer.Ordinal);
		// guestCount and tableTimer come from the device flags, not the chip list, so they are
		// added even when the configured chips omit them.
		if (guestCount) mid.Add("guestCount");
		if (tableTimer) mid.Add("tableTimer");

		var status = PosTicketBlocks.StatusRow(screen, head);
		// serviceMode goes ahead of the guests-row items, and the result is returned as the second
		// tuple element (Guests). It never enters the first element, which holds only the head
		// set.
		var guestsRow = PosTicketBlocks.GuestsRow(screen, mid);
		var guests = chips.Contains("serviceMode")
			? new[] { "serviceMode" }.Concat(guestsRow) : guestsRow;
		return (status.ToArray(), guests.ToArray());
	}

	/// <summary>Guests chip label: the localized template (<see cref="PosTicketWebTexts.GuestChipLabel"/>)
	/// with <c>{n}</c> replaced by the head count when known, else by a bare em-dash (the dash
	/// alone reads as "empty"); guests are a floor-set head count, never money.</summary>
	public static string GuestChipLabel(int? guests, PosTicketWebTexts t) =>
		t.GuestChipLabel.Replace("{n}",
			guests is { } n ? n.ToString(CultureInfo.InvariantCulture) : "—", StringComparison.Ordinal);

	/// <summary>The guest stepper draft's localStorage values in brace notation:
	/// minus lands on max(1, n−1), plus on min(99, n+1) and commit stores max(1, min(99, n)) — the
	/// SwiftUI mirror rejects a too-large typed number outright (minus falls back to 1, plus to 99),
	/// but the web commit STORE silently clamps typed numbers (guests are head counts, never an
	/// error). 0 is the unset sentinel (the device fills guests only after it closes —
	/// never a guessed most-common party size).</summary>
	public static int GuestDraftMinus(int? draft) =>
		Math.Max(1, (draft is > 0 ? draft.Value : 1) - 1);
	/// <summary>
	/// A null, zero or negative draft counts as 0, so the first plus lands on 1. 5 gives 6 and 99
	/// stays 99. Minus treats the same unset drafts as 1 and never goes below 1.
	/// </summary>
	public static int GuestDraftPlus(int? draft) =>
		Math.Min(99, (draft is > 0 ? draft.Value : 0) + 1);
	/// <summary>
	/// Commit never yields the 0 sentinel. Null or 0 stores 1, 150 stores 99 and -3 stores 1, so
	/// typed values are clamped rather than rejected.
	/// </summary>
	public static int GuestDraftCommit(int? draft) => Math.Max(1, Math.Min(99, draft ?? 0));

	/// <summary>Online-orders drawer chip (bible "entry ordering": second ticket row, additional
	/// element after the guests stack — trailing in the row flow). Renders when the screen flag is
	/// on, hidden when off (the chip only exists while online channels get handled — Swift
	/// parity).</summary>
	/// <summary>Whether the online-orders CONTROL belongs in this row: its own flag (<b>by the
	/// same convention</b> "pos_guests_sites.json" carries for members), and it makes a row ON
	/// its own — at the settings "정상" tune (online orders off) the site must read
	/// exactly like today (an empty row n later absent) while guests exist. Folded to
	/// the row's "···" trailing when rich elements are configured into it; guests alone keep the corrected compact
	/// placement also inline with the table timer.</summary>
	public static bool OnlineOrdersInRow(PosViewSettings view, bool guestsInline, bool moreOpen) =>
		OpenOrdersOn(view) && (guestsInline || moreOpen);

	/// <summary>The upsell fold-row plate: 💡 with the AVAILABLE-offer count (the corrected
	/// indicator, 2026-05-20 — includes offers CONDITIONALLY hidden for the open ticket; the order's
	/// own choices are counted separately by the dock). Calm, not pulsing, per the
	/// selling-chrome rule ("stays silent unless something is
	/// actionable").</summary>
	public static string UpsellFoldLabel(int count) => "💡 " + count.ToString(CultureInfo.InvariantCulture);

	/// <summary>Header fold/unfold toggle (SwiftUI <c>header_toggle_on/off</c>): rich = compact
	/// (unfold), compact = rich (fold).
	/// Z axis: UNFOLD renders ONLY on the compact custom-stack site (everything
	/// rich when folded — Swift parity); FOLD on every rich header site.</summary>
	public static bool HeaderToggle(PosTicketHeaderMode mode) => mode == PosTicketHeaderMode.Compact;

	/// <summary>The "···" more-segment on the always-minimal Glanceable-Cached header — closing
	/// the rich rows, or a setting parked somewhere rich would never render (the collapsed
	/// mode is a ViewState overlay: the stored sites JSON's collapse keys have no writer, so the
	/// web folds WITHIN the rich rows). Headerless presentations keep it
	/// whereever the floor parked it.</summary>
	public static bool HeaderMoreShown(PosTicketHeaderMode mode, bool toggled) => mode == PosTicketHeaderMode.Expanded || toggled;

	/// <summary>Table button (+ the tab name on it): table service reads on + picker on +
	/// a table routine (not Hall-Seating — SwiftUI parity). Desktop button toggle-only:
	/// no host auto-open (hostIf).</summary>
	public static bool TableButtonOn(TakingUi ui, PosServiceMode mode) =>
		mode == PosServiceMode.Table && Flag(ui.View, "showTablePicker") && ui.OrderType != "delivery"
		// single-screen promotion: a parked pos_serviceModes zone must not resurrect "table"
		&& (!ui.View.Screen.HasLayout || ui.View.Screen.Shows("table"))
		&& (ui.AvailableTables.Count > 0 || ui.Table is not null);

	/// <summary>Table button display: the active tab's name, else the unset source string
	/// (SwiftUI <c>selectedTab?.name ?? "Table"</c>, no tab → source "none").</summary>
	public static string TableLabel(TakingUi ui, PosTicketWebTexts t) =>
		ui.Table?.Name is { Length: > 0 } n ? n : t.NoTable;

	/// <summary>Whether the table service embeds its tab name in the ticket-header chip
	/// (<c>#… 🪑 Table 1</c>) — the slim open-tab affordance kept from the single-tab pad
	/// (none here: an unconstrained slot paid the manager button +
	/// a picker sheet). Taking-surface layout — serviceModeTakingView() picker
	/// visibility: the tab name REPLACES the routine /
	/// "Table" label whenever the service modal — the 정상 value for the move tools;
	/// the old hidden-by-default mis-anchor restored 2026-05-20). SwiftUI condition
	/// parity: table service && picker on && table routine && table chosen.</summary>
	public static bool TabNameInHeader(TakingUi ui, PosServiceMode mode) =>
		mode == PosServiceMode.Table && Flag(ui.View, "showTablePicker")
			&& ui.Table is not null && ui.OrderType != "delivery";

	/// <summary>Open-orders control enabled (SwiftUI show_open_orders).</summary>
	/// <summary>Whether THIS presentation's stored site ships the open-orders control — the
	/// tablet site's OFF is the "정상" tune (online orders handled elsewhere at this shop), and
	/// the site then must read exactly like today until someone
	/// turns it on through the toolbar.</summary>
	public static bool OpenOrdersOn(PosViewSettings view) => Flag(view, "showOpenOrders");

	/// <summary>Open-orders pill text (SwiftUI <c>openOrdersChipLabel</c>): the current
	/// ticket's number when resuming one; else the target order's number; else the plain label.
	/// Reads the order wire: the catalog columns.</summary>
	public static string OrderLabel(TakingUi ui, PosTicketWebTexts t)
	{
		var o = ui.TargetOrder;
		// A missing target order or a non-positive number falls back to the bare label. Number 42
		// gives label + " #42".
		return o is not { OrderNumber: > 0 } ? t.CurrentOrder
			: t.CurrentOrder + " #" + o.OrderNumber.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>Expanded-mode chip rows (SwiftUI <c>ticketDetailRows</c> parity —
	/// the old vertical stack, one tile per detail): order/table/guests/status,
	/// local值 (the ticket-header format — no English labels).
	/// Empty gaps show "—".</summary>
	public static IReadOnlyList<(string Label, string Value)> Details(TakingUi ui, PosTicketWebTexts t, Func<string, string> statusLabel)
	{
		// The order row is always present and always first. Table and guests follow only when they
		// have a value.
		var o = new List<(string, string)>();
		// The number prefix appears only for positive order numbers. Number 12 with status "ready"
		// gives "#12 · " + statusLabel("ready"), while number 0 gives just the status label. No
		// target order shows the new-order badge instead.
		var order = ui.TargetOrder is { } orderSummary
			? (orderSummary.OrderNumber > 0 ? "#" + orderSummary.OrderNumber.ToString(CultureInfo.InvariantCulture) + " · " : "")
				+ statusLabel(orderSummary.Status)
			: t.NewOrderBadge;
		o.Add((t.DetailOrder, order));
		// The table row is omitted, not dashed, when there is no table or its name is empty.
		if (ui.Table?.Name is { Length: > 0 } tn) o.Add((t.DetailTable, tn));
		// Guests are listed only when the count is above zero and the order type is exactly
		// "dine-in". Other order types never get a guest row, even with a count set.
		if (ui.Guests is > 0 && ui.OrderType == "dine-in") o.Add((t.DetailGuests, ui.Guests.Value.ToString(CultureInfo.InvariantCulture)));
		return o;
	}

	/// <summary>The compact-density line display policy (Garvora.Pos.Whole: present at every
	/// review site): the
	/// line region stays breathable, the NEW word rides the STATUS
	/// PILL (the end state; <see cref="PosSentLineMark"/>), and <see cref="QtyChip"/> carries the qty.
	/// Unsent rows collapse to the click-to-edit summary (<c>LineView.Chip</c>); the edit-open row
	/// keeps the stepper (<c>Selected</c>). Sent <i>active</i> rows render per their
	/// intent mark — <c>new</c> → the chip only (pill silent, now mostly absorbed by
	/// <c>Manager.NewTicketState</c>), <c>reject_line</c> → pill + ExpandRow red Reason.
	/// <br/>
	/// Sent + edit-open → <c>Locked</c> (read-only edit reveal) ·
	/// else <c>Off</c>, pure per-line render. <i>Sent</i> = the server-canonical
	/// <c>TicketLine.Sent</c> (carried back by the HTTP line mapper — the open ticket's own
	/// persisted view; Swift PosLineTightView parity: fresh <b>and</b> reloaded sent lines are
	/// <c>isPersistedLine</c>, none sends another POST), else the in-session <paramref name="alreadySentAnyPost"/>
	/// watermark (index ≤ last PATCH/POST success: the session fallback —
	/// e.g. an estimated timestamp — and the line_POST_all_rows_incoming pass, which adds sent
	/// lines without a server touch). The pre-PATCH count snapshot per line let a
	/// cross-device +1: an unchanged line read as new and one more PATCH
	/// slipped through (PATCH all of them).</summary>
	/// <param name="mark">The line's intent-keyed badge
	/// (<see cref="PosLineTightView.Locked"/> the read-only <c>LineView.Locked</c> signal).</param>
	public static PosLineTightView LineView(bool tight, bool selected, PosSentLineMark mark)
		=> !tight ? PosLineTightView.Off
			: mark == PosSentLineMark.Locked ? PosLineTightView.Locked
			: selected ? PosLineTightView.Selected
			: PosLineTightView.Chip;

	/// <summary>Tile quantity chip: the quantity with up to three decimals (invariant culture)
	/// followed by "×"; e.g. "1×", "2.5×".</summary>
	public static string QtyChip(double quantity) =>
		quantity.ToString("0.###", CultureInfo.InvariantCulture) + "×";

	/// <summary>A line's status pill text: nothing for a new (or unset) line, the localized word
	/// for a known state, else the raw status.</summary>
	public static string? LineStatus(string? status, PosTicketWebTexts t) => status switch
	{
		null or "" or "new" => null,
		"accepted" => t.StateAccepted,
		"preparing" => t.StatePreparing,
		"ready" => t.StateReady,
		"served" => t.StateServed,
		"paid" => t.StatePaid,
		"rejected" => t.StateRejected,
		"cancelled" => t.StateCancelled,
		_ => status,
	};

	/// <summary>Serial/IMEI lines on the web ticket (parity with the device tool / Swift
	/// <c>serial_authority</c> line tags): the
	/// line's own number + the needs-number badge while required and still empty.</summary>
	public static (string? Number, string? Needs, bool Required) SerialTags(
		TicketLine line, SerialTracking? tracking, PosSerialTexts t)
	{
		// Without tracking config no tags are produced and Required is false, even if the line
		// carries a serial number.
		if (tracking is null) return (null, null, false);
		// Trimming makes a whitespace-only serial count as empty, so it gets no number tag.
		var num = line.SerialNumber?.Trim();
		// tracking.Imei picks the IMEI or serial template, and {number} is replaced ordinally. The
		// needs badge requires both an active line and LineNeedsSerial. Required passes through
		// whether or not a number is present.
		return (num is { Length: > 0 } ? (tracking.Imei ? t.LineImei : t.LineSerial).Replace("{number}", num, StringComparison.Ordinal) : null,
			PosSerial.IsActive(line) && PosSerial.LineNeedsSerial(line, tracking) ? t.LineNeeds : null, tracking.Required);
	}

	/// <summary>Whether the coupon field is offered: the discounts screen flag is on, the ticket
	/// has lines and nothing is being submitted.</summary>
	public static bool CouponOn(TakingUi ui) =>
		Flag(ui.View, "showDiscounts") && ui.Lines.Count > 0 && !ui.Submitting;

	/// <summary>The extras panel's folded-state label — the CONFIGURED optional blocks only:
	/// the typed note/coupon echo, else the placeholders of the blocks shown; nothing when
	/// neither block is on.</summary>
	public static string? ExtrasLabel(bool noteOn, bool couponOn, string? notes, string? couponCode, PosTicketWebTexts t)
	{
		// This returns null rather than an empty string when neither block is on. An empty label
		// can still come back later if both placeholders are empty.
		if (!noteOn && !couponOn) return null;
		// Parts are trimmed and empty ones dropped, so no stray " · " appears. Note "no onions"
		// with a blank coupon gives "no onions".
		var typed = string.Join(" · ", new[] { notes?.Trim() ?? "", couponCode?.Trim() ?? "" }
			.Where(s => s.Length > 0));
		// Typed text wins outright. A typed note alone hides the coupon placeholder even when the
		// coupon block is on.
		if (typed.Length > 0) return typed;
		var placeholders = new List<string>();
		// Trailing dots, ellipses and spaces are stripped, so "Add a note…" joins as "Add a note ·
		// " + the coupon placeholder. The coupon placeholder is used as is.
		if (noteOn) placeholders.Add(t.NotePlaceholder.TrimEnd('.', '…', ' '));
		if (couponOn) placeholders.Add(t.CouponPlaceholder);
		return string.Join(" · ", placeholders);
	}

	/// <summary>Sticky-dock supply: ONE display-only Total from the already-loaded ticket
	/// (service fee + delivery lines included) — the value the charging surface's Total row reads,
	/// composed from the same keys <c>PosTicketWeb.wireTab</c> sums for the redirect-time amount.
	/// Local numbers, so no online lock; no money written from it (承认: supply, not intent).</summary>
	public static double DockTotal(TakingUi ui) =>
		ui.Subtotal - ui.CheckDiscountAmount + ui.ServiceFeeAmount + ui.DeliveryFeeAmount;

	/// <summary>The guest stepper's preset counts; guests are head counts, never money.</summary>
	public static readonly IReadOnlyList<int> GuestPresets = [1, 2, 3, 4, 5, 6, 8];
}
