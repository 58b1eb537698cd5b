using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Host;


/// The cash rounding and donation an order was paid with, so the printed receipt can show them.
public sealed record PaidPaperExtras(string OrderId, double Rounding, DonationLine? Donation) {
	/// `null` when there is neither a rounding nor a donation worth printing.
	public static PaidPaperExtras? Of(string orderId, double rounding, DonationLine? donation) {
		// A null donation makes the lifted comparison false, so a missing donation and a zero or
		// negative one are both treated as none; only an exact 0.0 rounding counts as no rounding.
		if (rounding == 0.0 && !(donation?.Amount > 0.0)) {
			return null;
		}
		// A donation that is not positive is dropped, so a receipt with only a rounding prints no
		// empty donation line.
		return new PaidPaperExtras(orderId, rounding, donation?.Amount > 0.0 ? donation : null);
	}

	/// Puts the extras on the receipt of the same order; any other receipt is left as it is.
	public static Receipt OnPaper(Receipt rc, PaidPaperExtras? paper) {
		// Order ids match case-insensitively; extras for any other order never reach this receipt.
		if (paper == null || !string.Equals(paper.OrderId, rc.OrderId, StringComparison.OrdinalIgnoreCase)) {
			return rc;
		}
		return rc with { PaperRounding = paper.Rounding, PaperDonation = paper.Donation };
	}
}


/// What the cashier picked on the pay sheet.
public sealed record PaySheetOptions(
	string? TenderId = null,      // picked custom-tender shortcut
	string? FxCode = null,         // picked foreign-currency row under "currencyTender"
	bool DonateOn = false) {       // donation-to-good-causes ticked
	public static PaySheetOptions None { get; } = new();
}


/// Everything checkout reads off the register besides the screen itself.
public sealed record PayOptionsContext(
	PayOptionsSettings Settings,
	Func<string, bool> Shown,
	string Method,      // the payment method the sheet was opened for
	bool Offline,       // the payment is taken offline
	bool HasPartials,   // a partial installment already paid in
	string Country,     // the business country: gates foreign cash and donation
	string Currency,    // the register's own currency: a foreign-cash alternative is never it
	bool Manager = false);  // a manager is configuring from this page


/// Checkout page options: curates the pay page rather than computing anything —
/// `Money.PayOptions` and `ForeignCash` stay pure; this only asks them whether each section is
/// set up, shown and fitting for the method, and lets the screen layout decide where the answers land.
public static class CheckoutPayOptions {
	/// Checkout row id the pay sections are laid out in.
	public const string Row = "paySections";

	public static IReadOnlyList<string> LegacyOrder { get; } = new[] {
		"tenderShortcuts", "currencyTender", "donationRoundUp", "quickCash", "receiptContact"
	};

	/// The section order from the register's saved layout; with nothing saved, the fixed list above.
	public static IReadOnlyList<string> Order(PosViewSettings? v) {
		// A saved row order is used only when the layout was not computed and the row is
		// non-empty; an empty saved row falls back to the fixed list.
		if (v?.ScreenLayout != null && !v.LayoutComputed && v.Screen.RowOrder(Row) is { Count: > 0 } saved) {
			return PosScreenBlocks.RowOrder(saved, Row);
		}
		return LegacyOrder;
	}

	/// Whether a section is switched on in the register's settings; no settings, nothing shown.
	public static Func<string, bool> ShownOf(PosViewSettings? v) => id => v != null && PosPcCommands.Shown(v, id, false);

	static bool MoneyMethod(string m) => m is "cash" or "card";

	/// Only the cash/card path carries tender shortcuts; any other method shows nothing,
	/// same as if the switch were off.
	public static IReadOnlyList<PosCustomTender> Tenders(PayOptionsContext c) {
		if (!MoneyMethod(c.Method) || !c.Shown("tenderShortcuts")) {
			return Array.Empty<PosCustomTender>();
		}
		return PosCustomTenders.Active(c.Settings.CustomTenders);
	}

	/// Shown when there are shortcuts to pick; a manager also sees the empty section, so it can
	/// be configured from this page.
	public static bool TenderSectionShown(PayOptionsContext c)
		=> Tenders(c).Count > 0 || c.Manager && MoneyMethod(c.Method) && c.Shown("tenderShortcuts");

	public static PosCustomTender? Tender(PayOptionsContext c, PaySheetOptions o) {
		string? id = o.TenderId;
		// A picked id that is no longer active, or was picked under another method, resolves to
		// null, so the payment falls back to the plain method.
		return id == null ? null : Tenders(c).FirstOrDefault(t => t.Id == id);
	}

	public static IReadOnlyList<ForeignCashCurrency> Currencies(PayOptionsContext c, PaySheetOptions o) {
		// A picked tender hides foreign cash, and so does a country whose rule is "forbidden".
		if (c.Method != "cash" || Tender(c, o) != null || !c.Shown("currencyTender")
			|| ForeignCash.CountryRule(c.Country) == "forbidden") {
			return Array.Empty<ForeignCashCurrency>();
		}
		return ForeignCash.Usable(c.Settings.ForeignCash, c.Country, c.Currency);
	}

	// Same shape as `TenderSectionShown`: shown whenever a foreign currency is usable, and
	// visible to a manager even when nothing is configured yet.
	public static bool CurrencySectionShown(PayOptionsContext c, PaySheetOptions o)
		=> Currencies(c, o).Count > 0 || c.Manager && c.Method == "cash" && Tender(c, o) == null
			&& c.Shown("currencyTender") && ForeignCash.CountryRule(c.Country) != "forbidden";

	public static ForeignCashCurrency? Fx(PayOptionsContext c, PaySheetOptions o) {
		string? code = o.FxCode;
		return code == null ? null : Currencies(c, o).FirstOrDefault(x => x.Code == code);
	}

	/// <summary>
	/// Donation is withheld while a tender or currency is picked or after a partial installment, so
	/// it never rides along with those payments.
	/// </summary>
	public static bool DonationShown(PayOptionsContext c, PaySheetOptions o)
		=> MoneyMethod(c.Method) && c.Shown("donationRoundUp") && Tender(c, o) == null && Fx(c, o) == null
			&& !c.HasPartials && PosDonation.AllowedIn(c.Country) && c.Settings.Donation.Enabled;

	// Same shape as `CurrencySectionShown`/`TenderSectionShown`: only where donations are allowed
	// at all, and visible to a manager even while the donation is switched off.
	public static bool DonationSectionShown(PayOptionsContext c, PaySheetOptions o)
		=> DonationShown(c, o) || c.Manager && MoneyMethod(c.Method) && c.Shown("donationRoundUp")
			&& Tender(c, o) == null && Fx(c, o) == null && !c.HasPartials && PosDonation.AllowedIn(c.Country);

	/// The configure-modal id a section shortcut opens; `null` for a section with nothing to configure.
	public static string? ConfigureModal(string section) => section switch {
		"tenderShortcuts" => "pos-tenders",
		"currencyTender" => "pos-foreign-cash",
		"donationRoundUp" => "pos-cash-rounding",
		_ => null,
	};

	/// The settings page a configure shortcut navigates to, with the location appended when one
	/// is given. `null` for a section with nothing to configure.
	public static string? ConfigureUrl(string adminBase, string locale, string? locParam, string section) {
		string? modal = ConfigureModal(section);
		if (modal == null) {
			return null;
		}
		// Trailing slashes are trimmed so the path has no "//", and a blank locale falls back to
		// "en".
		return $"{adminBase.TrimEnd('/')}/{Uri.EscapeDataString(string.IsNullOrWhiteSpace(locale) ? "en" : locale)}/pos/?modal={modal}"
			+ (string.IsNullOrEmpty(locParam) ? "" : "&location=" + Uri.EscapeDataString(locParam!));
	}

	public static double DonationQuote(PayOptionsContext c, PaySheetOptions o, double due)
		=> DonationShown(c, o) ? PosDonation.For(due, c.Settings.Donation, c.Country) : 0.0;

	/// <summary>
	/// A tick left on after the section is hidden adds nothing, because the quote is 0 then.
	/// </summary>
	public static double Donation(PayOptionsContext c, PaySheetOptions o, double due)
		=> o.DonateOn ? DonationQuote(c, o, due) : 0.0;

	/// Standard quick-cash is always the fallback: with nothing else on the page, cash still
	/// works exactly as before (design).
	public static bool CashPanelShown(PayOptionsContext c, PaySheetOptions o)
		=> c.Method == "cash" && Tender(c, o) == null && Fx(c, o) == null;

	/// <summary>
	/// Any custom tender is priced as card, whatever method the sheet was opened for.
	/// </summary>
	public static string PriceMethod(PayOptionsContext c, PaySheetOptions o)
		=> Tender(c, o) == null ? c.Method : "card";

	/// <summary>
	/// Adding doubles such as 12.34 + 0.66 need not give exactly 13.00, so the sum goes through
	/// Round2.
	/// </summary>
	public static double Payable(PayOptionsContext c, PaySheetOptions o, double due)
		=> DualPricing.Round2(due + Donation(c, o, due));

	public static ForeignCashQuote? FxQuote(PayOptionsContext c, PaySheetOptions o, double due, string? received)
		=> Fx(c, o) is { } f ? ForeignCash.Quote(due, f.Rate, ParseAmount(received)) : null;

	/// The sections of `order` that are shown, in that order.
	public static IReadOnlyList<string> Sections(IReadOnlyList<string> order, PayOptionsContext c, PaySheetOptions o, bool receiptContact) => (
		from id in order
		where id switch {
			"tenderShortcuts" => TenderSectionShown(c),
			"currencyTender" => CurrencySectionShown(c, o),
			"donationRoundUp" => DonationSectionShown(c, o),
			"quickCash" => CashPanelShown(c, o),
			"receiptContact" => receiptContact,
			_ => false,
		}
		select id
	).ToList();

	/// <summary>
	/// At most one extra is recorded: tender first, then foreign cash, then donation. A donation is
	/// already 0 while a tender or currency is picked.
	/// </summary>
	public static PosPayExtras? Extras(PayOptionsContext c, PaySheetOptions o, double due, string? fxReceived) {
		PosCustomTender? t = Tender(c, o);
		if (t != null) {
			return new PosPayExtras(t.Ref(), null, null);
		}
		ForeignCashCurrency? f = Fx(c, o);
		// The line keeps the amount received in the foreign currency and the rate it was taken at.
		if (f != null && FxQuote(c, o, due, fxReceived) is { } q) {
			return new PosPayExtras(null, ForeignCash.Line(f.Code, q.Received, f.Rate), null);
		}
		double d = Donation(c, o, due);
		return d > 0 ? new PosPayExtras(null, null, PosDonation.Line(d, c.Settings.Donation)) : null;
	}

	public static string PayMethod(PayOptionsContext c, PaySheetOptions o) {
		PosCustomTender? t = Tender(c, o);
		return t == null ? c.Method : PosCustomTenders.PayMethod(t.Fiscal);
	}

	/// <summary>
	/// With no currency picked this is always true; otherwise the foreign amount must be positive
	/// and leave no foreign shortfall.
	/// </summary>
	public static bool FxEnough(PayOptionsContext c, PaySheetOptions o, double due, string? received) {
		ForeignCashQuote? q = FxQuote(c, o, due, received);
		return q == null || (q.Received > 0 && q.ShortForeign <= 0);
	}

	/// <summary>
	/// Typed amounts are parsed the same way as a custom tip.
	/// </summary>
	public static double ParseAmount(string? text) => CheckoutLogic.CustomTip(text);
}
