/*
 * Turns a raw JSON branding object into a checked footer-code config, then fills that config's
 * template with per-order values to produce the text printed as a QR or Code 128 code. Sanitize
 * normalizes the template, caption and document choice once. Expand skips other document types,
 * substitutes {name} placeholders and percent-encodes them when the template contains "://". It
 * then rejects results that are empty, too long or, for Code 128, not printable ASCII. Fixed2,
 * FooterDate and EncodeUriComponent supply the total, date and encoded forms used during
 * substitution.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Orders.Bill;

/// <param name="Order">Order number; a leading "#" is dropped when expanded.</param>
public sealed record ReceiptFooterCodeVars(
	string? Order = null,
	string? Receipt = null,
	double? Total = null,
	string? Table = null,
	string? Location = null,
	string? LocationName = null,
	string? Date = null);

public static partial class ReceiptFooterCodes
{
	public const int Max = 300;
	public const int Code128Max = 30;

	[GeneratedRegex(@"\{(\w+)\}", RegexOptions.ECMAScript)] private static partial Regex Var();
	[GeneratedRegex(@"[\r\n\t]+")] private static partial Regex Breaks();
	[GeneratedRegex(@"^[\x20-\x7e]+$")] private static partial Regex Printable();

	public static ReceiptFooterCode? Sanitize(JsonNode? raw)
	{
		if (raw is not JsonObject obj) { return null; }
		var kind = ReceiptBrandingParser.Str(obj["kind"]);
		if (kind != "qr" && kind != "code128") { return null; }
		var template = Breaks().Replace(ReceiptBrandingParser.Str(obj["template"]) ?? "", " ").Trim();
		if (template.Length > Max) { template = template[..Max]; } // never drop: truncate
		if (template.Length == 0) { return null; }
		var capRaw = ReceiptBrandingParser.Str(obj["caption"]);
		var caption = capRaw is null
			? null
			: string.Join("\n", capRaw.Split('\n').Take(2));
		var d = ReceiptBrandingParser.Str(obj["docs"]);
		// Any other docs value, including a missing one, becomes "both".
		var docs = d == "precheck" || d == "copy" ? d : "both";
		return new ReceiptFooterCode(kind, template, ReceiptBrandingParser.CleanText(caption), docs);
	}

	public static ReceiptFooterCodeLine? Expand(ReceiptFooterCode? cfg, string doc, ReceiptFooterCodeVars vars,
		TimeZoneInfo? zone = null)
	{
		if (cfg is null) { return null; }
		if (cfg.Docs != "both" && cfg.Docs != doc) { return null; }
		var isUrl = cfg.Template.Contains("://", StringComparison.Ordinal);
		var values = new Dictionary<string, string?>(StringComparer.Ordinal)
		{
			["order"]        = vars.Order?.StartsWith('#') == true ? vars.Order[1..] : vars.Order ?? "",
			["receipt"]      = vars.Receipt ?? "",
			["total"]        = vars.Total is { } t && double.IsFinite(t) ? Fixed2(t) : "",
			["table"]        = vars.Table ?? "",
			["location"]     = vars.Location ?? "",
			["locationName"] = vars.LocationName ?? "",
			["date"]         = FooterDate(vars.Date, zone ?? TimeZoneInfo.Local),
		};
		var expanded = Var().Replace(cfg.Template, m =>
		{
			if (!values.TryGetValue(m.Groups[1].Value, out var v)) { return m.Value; } // unknown name: left literal
			// In URL templates, each value is encoded, so table "A 1" becomes "A%201".
			return isUrl ? EncodeUriComponent(v!) : v!;
		}).Trim();

		if (expanded.Length == 0 || expanded.Length > Max) { return null; }
		// Code 128 output is limited to 30 characters from space to tilde.
		if (cfg.Kind == "code128" && (expanded.Length > Code128Max || !Printable().IsMatch(expanded))) { return null; }
		return new ReceiptFooterCodeLine(cfg.Kind, expanded, cfg.Caption);
	}

	/// <summary>
	/// Prints an amount with two decimals, rounding the exact binary value
	/// half away from zero, independent of the current culture.
	/// </summary>
	public static string Fixed2(double n)
	{
		if (n < 0) { return "-" + Fixed2(-n); }
		var bits = BitConverter.DoubleToInt64Bits(n);
		var expField = (int)((bits >> 52) & 0x7ff);
		var mantissa = bits & 0xfffffffffffffL;
		// Exponent field 0 marks a subnormal, which has no implicit leading bit and an effective
		// field of 1.
		if (expField == 0) { expField = 1; } else { mantissa |= 1L << 52; }
		// 1075 is the 1023 bias plus 52 mantissa bits.
		expField -= 1075; // n = mantissa * 2^expField; round(n*100) exactly
		var num = new BigInteger(mantissa) * 100;
		var den = BigInteger.One;
		if (expField > 0) { num <<= expField; } else { den <<= -expField; }
		var q = BigInteger.DivRem(num, den, out var rem);
		// Because negatives were handled above, this rounds half away from zero. For example,
		// 1.005 is stored slightly below 1.005 and prints "1.00".
		if (rem * 2 >= den) { q += 1; }
		// Padding keeps a leading zero, so q = 5 gives "005" and then "0.05".
		var s = q.ToString(CultureInfo.InvariantCulture).PadLeft(3, '0');
		return s[..^2] + "." + s[^2..];
	}

	internal static string FooterDate(string? iso, TimeZoneInfo zone)
	{
		DateTimeOffset d;
		if (string.IsNullOrWhiteSpace(iso)) { d = DateTimeOffset.UtcNow; }
		else if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out d)) { return ""; }
		return TimeZoneInfo.ConvertTime(d, zone).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
	}

	// encodeURIComponent semantics (ASCII unreserved verbatim; everything else UTF-8 %XX)
	internal static string EncodeUriComponent(string s)
	{
		var sb = new StringBuilder();
		foreach (var b in Encoding.UTF8.GetBytes(s))
		{
			char c = (char)b;
			// Bytes of 0x80 and above are always escaped, so "é" becomes "%C3%A9".
			if (b < 0x80 && (char.IsAsciiLetterOrDigit(c) || "-_.!~*'()".Contains(c))) { sb.Append(c); }
			else
			{
				sb.Append('%').Append("0123456789ABCDEF"[b >> 4]).Append("0123456789ABCDEF"[b & 0xf]);
			}
		}
		return sb.ToString();
	}
}
