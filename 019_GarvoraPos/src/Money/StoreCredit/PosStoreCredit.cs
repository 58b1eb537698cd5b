using System;
using System.Linq;
using Garvora.Orders;
using Garvora.Orders.Pay;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Money.StoreCredit;

public sealed record StoreCreditState
{
	public required string PayMode { get; init; }
	public string Email { get; init; }
	public string SaleNumber { get; init; }
	public string Lang { get; init; }
	public string CardId { get; init; }
	public string Last4 { get; init; }
	public long AmountMinor { get; init; }
	public bool Emailed { get; init; }
	public string Fiscal { get; init; }

	[JsonIgnore]
	public string Code { get; init; }

	[JsonIgnore]
	public bool Issued => CardId is { Length: > 0 };
}

/// <summary>
/// Store Credit ("Credito saldo") — NO personal numbers. A PRE-COMMAND AFTER the
/// decision: the refund is decided first as today and committed verbatim; Store
/// Credit only ADDS the card (encoded only by the online endpoint). Two
/// independent stores: the session state (<see cref="StoreCreditState"/>) and
/// the command arguments as fact values, never the session (same
/// principle as <c>PosReturnCommand</c>).
/// </summary>
public static partial class PosStoreCredit
{
	public const string SettingKey = "storeCreditRefund";
	public const string NotePrefix = "posrefund:"; // the trust marker on the Attivita note

	/// <summary>Terminal toggle from the merged profile — absent or false is off (no new terminal side effects).</summary>
	public static bool EnabledOf(string profileJson)
	{
		try
		{
			// A null profile parses as empty text and throws, so it reads as off, as does any
			// malformed JSON. A missing key or a non-boolean value also reads as off.
			var n = JsonNode.Parse(profileJson ?? "") ?["settings"] ?[SettingKey] as JsonValue;
			return n != null && n.TryGetValue<bool>(out var v) && v;
		}
		catch (JsonException) { return false; }
	}

	/// <summary>The OFFERED pay mode of a READ sale — refact RETURN ONLY: `cash` | `card`, else null. The SINGLE mode of its payments ONLY — the MAIN payments[0] mode alone is WRONG on a mixed sale. SALES-CORRECTNESS first: a genuinely mixed sale yields null, and the header PayMode is used only when the payments carry no single mode; NEVER inferred from amount_cents — a reconstructed tender would debit the wrong Attivita balance. Whether a card-less mode is actually SELLABLE right now is PosBusiness's decision, not this.</summary>
	public static string PayMode(Receipt sale)
	{
		if (sale == null) return null;
		// A null payment list counts as empty, and payments with no mode are ignored before modes
		// are compared.
		var paid = (sale.Payments ?? Array.Empty<PaymentShare>()).Where(p => !string.IsNullOrEmpty(p.Mode)).ToList();
		if (paid.Count > 1 && paid.Select(p => p.Mode).Distinct(StringComparer.Ordinal).Count() > 1) return null; // genuinely mixed — can't guess
		var m = paid.Count == 1 ? paid[0].Mode : sale.PayMethod; // single mode, else the header represents a uniform set
		// Only the exact, case-sensitive "cash" or "card" is offered; any other mode, or no mode
		// at all, yields null.
		return m == "cash" ? "cash" : (m == "card" ? "card" : null);
	}

	/// <summary>The FIRST unmet precondition of a sale ending — null means ASK. School/exchange blocks precede the tender check deliberately.</summary>
	public static StoreCreditBlock? Block(bool enabled, bool online, bool exchange, Receipt sale)
	{
		if (!enabled) return StoreCreditBlock.Off;
		if (exchange) return StoreCreditBlock.Exchange;
		// The "school-" prefix check is ordinal and case-sensitive. A null sale or order id gets
		// past this check but then fails the tender check, because PayMode returns null for it.
		if (sale?.OrderId?.StartsWith("school-", StringComparison.Ordinal) == true) return StoreCreditBlock.School;
		if (PayMode(sale) is null) return StoreCreditBlock.Tender;
		// Offline is checked last, so an offline sale with a mixed tender reports Tender rather
		// than Offline.
		if (!online) return StoreCreditBlock.Offline;
		return null;
	}

	/// <summary>
	/// Off, and any value not listed, maps to empty text.
	/// </summary>
	public static string BlockText(PosStoreCreditTexts t, StoreCreditBlock b) => b switch
	{
		StoreCreditBlock.Offline => t.BlockOffline, StoreCreditBlock.Tender => t.BlockTender,
		StoreCreditBlock.Exchange => t.BlockExchange, StoreCreditBlock.School => t.BlockSchool, _ => "",
	};

	/// <summary>Side-effect keys derived deterministically from the refund's own key — a replayed line can never double the effects.</summary>
	public static string IssueOpId(string refundOpId) => refundOpId + "_credit";
	/// <summary>
	/// For example, refund key "r1" with sale "42" gives "posrefund:r1 #42"; an empty sale number
	/// gives "posrefund:r1".
	/// </summary>
	public static string CardNote(string refundOpId, string saleNumber) => NotePrefix + refundOpId + (string.IsNullOrEmpty(saleNumber) ? "" : " #" + saleNumber);
	public static string FiscalOpId(string refundOpId) => refundOpId + "_credit_fiscal";

	/// <summary>INTERFACE GUARD ONLY — rejects a format the mail can near-certainly not be sent to; an empty entry is accepted. Whether the address EXISTS is the backend's single authority.</summary>
	[GeneratedRegex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$", RegexOptions.CultureInvariant)]
	private static partial Regex EmailRe();
	public static bool EmailOk(string email)
	{
		var t = (email ?? "").Trim();
		// Whitespace-only input trims to empty and is accepted; the match runs on the trimmed
		// text.
		return t.Length == 0 || EmailRe().IsMatch(t);
	}

	/// <summary>Message placeholders — each {K} is replaced by its V, ordinal. Purely presentational.</summary>
	public static string Fill(string s, params (string K, string V)[] values)
	{
		// Pairs are applied in order, so a value containing a later pair's placeholder gets
		// replaced too.
		foreach (var (k, v) in values) s = s.Replace("{" + k + "}", v, StringComparison.Ordinal);
		return s;
	}

	/// <summary>Store Credit question text: {Who} is PosCustomerWho's wording, {who} its lowercase form (CULTURE-TOLERANT — a locale that can't be resolved falls back to the invariant culture instead of throwing).</summary>
	public static string FillWho(string s, string locale, string businessType, params (string K, string V)[] values)
	{
		var who = PosCustomerWho.Of(locale, businessType);
		System.Globalization.CultureInfo ci;
		try { ci = System.Globalization.CultureInfo.GetCultureInfo(string.IsNullOrEmpty(locale) ? "en" : locale); }
		catch (System.Globalization.CultureNotFoundException) { ci = System.Globalization.CultureInfo.InvariantCulture; }
		// Caller pairs are applied before Who/who, so a caller-supplied Who wins. The ordinal
		// replace keeps {Who} and {who} distinct.
		return Fill(s, [.. values, ("Who", who), ("who", who.ToLower(ci))]);
	}
}
