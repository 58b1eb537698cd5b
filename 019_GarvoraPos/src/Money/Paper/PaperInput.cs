using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Money.Paper;

/// <summary>Payload built before printing a receipt / kitchen chit.</summary>
public sealed record PaperInput
{
	public string? Title { get; init; }
	public string? Subtitle { get; init; }
	public IReadOnlyList<PaperItem> Items { get; init; } = System.Array.Empty<PaperItem>();
	public IReadOnlyList<PaperTotal>? Totals { get; init; }
	public string? Qr { get; init; }
	public string? Footer { get; init; }

	/// <summary>Characters per printer line. Null → 42.</summary>
	public int? Width { get; init; }

	/// <summary>Logo drawn at the top.</summary>
	public string? Logo { get; init; }

	/// <summary>Logo drawn at the bottom.</summary>
	public string? LogoBottom { get; init; }
	public bool BigItems { get; init; }
	public bool Xl { get; init; }
	public bool FontB { get; init; }
	public int Copies { get; init; } = 1;
	public int? FeedBottom { get; init; }

	/// <summary>Apply an order's print document settings: header/footer texts and top logo
	/// (when <paramref name="texts"/> is set), bottom logo, font size, font B, width, copies and
	/// bottom feed. No-op when the document is not resolved.</summary>
	public PaperInput Decorate(PrintDocApplied ap, bool texts = true)
	{
		// An unresolved document leaves every setting as it is, including fonts, copies and feed.
		if (!ap.Resolved)
			return this;
		var p = this;

		if (texts)
		{
			var hdr = ap.Header;
			// Header lines go before any existing subtitle and are joined with newlines.
			if (hdr is { Count: > 0 })
				p = p with
				{
					Subtitle = string.Join("\n", hdr.Concat(string.IsNullOrEmpty(p.Subtitle)
						? System.Array.Empty<string>() : new[] { p.Subtitle }))
				};
			var ftr = ap.Footer;
			// Document footer lines go after any existing footer, so the receipt's own footer
			// prints first.
			if (ftr is { Count: > 0 })
				p = p with
				{
					Footer = string.Join("\n",
						(string.IsNullOrEmpty(p.Footer) ? System.Array.Empty<string>() : new[] { p.Footer }).Concat(ftr))
				};
			// When LogoTopSet is true, an empty LogoTop clears the top logo instead of keeping it.
			if (ap.LogoTopSet)
				p = p with { Logo = string.IsNullOrEmpty(ap.LogoTop) ? null : ap.LogoTop };
		}
		if (!string.IsNullOrEmpty(ap.LogoBottom))
			p = p with { LogoBottom = ap.LogoBottom };
		if (ap.FontSize == "large")
		{
			p = p with { BigItems = true };
			// Only bold totals become big. Null totals stay null.
			p = p with { Totals = p.Totals?.Select(t => t.Bold ? t with { Big = true } : t).ToList() };
		}
		if (ap.FontSize == "xl")
			p = p with { Xl = true };
		if (ap.FontB)
			p = p with { FontB = true };
		if (ap.Width is { } width)
			p = p with { Width = width };
		// Copies change only for a single job with more than one copy, and are capped at 5. For
		// example, 8 gives 5.
		if (ap.CopiesInOneJob && ap.Copies > 1)
			p = p with { Copies = Math.Clamp(ap.Copies, 1, 5) };
		if (ap.FeedBottom is { } fb && fb > 0)
			p = p with { FeedBottom = fb };
		return p;
	}

	/// <summary>Build a <see cref="PrintDocument"/> (width, logo, title, subtitle, rule, items,
	/// totals, QR, footer, LogoBottom).</summary>
	public PrintDocument ToDocument()
	{
		var lines = new List<PrintLine>();
		var w = Width ?? 42;
		// Width for XL text, floored at 8. For example, 42 gives 21, while 10 gives 8 rather than
		// 5.
		var half = Math.Max(8, w / 2);
		// Lines already sized on their own — the font B pass leaves these alone.
		var sized = new HashSet<PrintLine>(ReferenceEqualityComparer.Instance);

		if (!string.IsNullOrEmpty(Logo))
			lines.Add(new PrintLine(Type: "image", Align: "center", Image: Logo));
		if (!string.IsNullOrEmpty(Title))
			Own(new PrintLine(Text: Title, Align: "center", Bold: true) { Height = 2 }, Xl, lines, sized);
		if (!string.IsNullOrEmpty(Subtitle))
			Own(Xl
				? new PrintLine(
					Text: PrintDocPaper.WrapPrintText(Subtitle, half), Align: "center") { Height = 2 }
				: new PrintLine(Text: Subtitle, Align: "center"), Xl, lines, sized);
		lines.Add(new PrintLine(Type: "rule"));

		foreach (var item in Items)
		{
			// The quantity prefix appears only above 1. For example, 2 gives "2× Name" and 1.5
			// gives "1.5× Name".
			var name = (item.Qty is { } q && q > 1) ? $"{PaperNum.Js(q)}× {item.Name}" : item.Name;
			if (Xl)
				Own(new PrintLine(Text: PrintDocPaper.HalfWidthRows(name, item.Price, w),
					Bold: true) { Height = 2 }, true, lines, sized);
			else
				lines.Add(BigItems
					? new PrintLine(Text: PrintDocPaper.HalfWidthCols(name, item.Price, w), Bold: true) { Height = 2 }
					: new PrintLine("cols", null, null, false, null, name, item.Price));

			if (!string.IsNullOrWhiteSpace(item.Second))
			{
				if (!Xl)
					lines.Add(new PrintLine(Text: $"  {item.Second}"));
				else
					Own(new PrintLine(Text: $"  {item.Second}") { Height = 2 }, true, lines, sized);
			}
		}

		if (Totals is { Count: > 0 } totals)
		{
			lines.Add(new PrintLine(Type: "rule"));
			foreach (var t in totals)
			{
				if (Xl)
					Own(new PrintLine(Text: PrintDocPaper.HalfWidthRows(t.Label, t.Value, w),
						Bold: t.Bold) { Height = 2 }, true, lines, sized);
				else
					lines.Add(t.Big
						? new PrintLine(Text: $"{t.Label} {t.Value}", Align: "center", Bold: true) { Height = 2 }
						: new PrintLine("cols", null, null, t.Bold, null, t.Label, t.Value));
			}
		}

		if (!string.IsNullOrEmpty(Qr))
		{
			lines.Add(new PrintLine(Type: "feed", Count: 1));
			lines.Add(new PrintLine(Type: "qr", Align: "center", Code: Qr, Module: 6));
		}
		if (!string.IsNullOrEmpty(Footer))
			Own(Xl
				? new PrintLine(
					Text: PrintDocPaper.WrapPrintText(Footer, half), Align: "center") { Height = 2 }
				: new PrintLine(Text: Footer, Align: "center"), Xl, lines, sized);

		// Logo at the bottom (optional).
		if (!string.IsNullOrEmpty(LogoBottom))
			lines.Add(new PrintLine(Type: "image", Align: "center", Image: LogoBottom));

		if (FontB)
			for (var i = 0; i < lines.Count; i++)
			{
				// Only text and cols lines (or lines with no type) switch to font B. Images,
				// rules, QR and feeds are left alone, as are lines recorded in the sized set.
				if (!sized.Contains(lines[i]) &&
					(lines[i].Type is null or "text" or "cols"))
					lines[i] = lines[i] with { Font = "b" };
			}

		if (FeedBottom is { } fb and > 0)
			lines.Add(new PrintLine(Type: "feed", Count: Math.Min(255, fb)));

		return new PrintDocument(w, lines, true, false) { Copies = Copies };
	}

	/// <summary>The full pipeline: decorate (texts optional) → PrintDocument → v2 decorate
	/// (PrintDocPaper.DecorateV2) with <paramref name="vars"/>. Without a document only the
	/// plain PrintDocument is built.</summary>
	public PrintDocument Build(PrintDocApplied? ap, bool texts = true,
		PrintCodeVars? vars = null)
	{
		// Decorate works on copies made with "with", so this instance is never changed.
		var baseDoc = (ap is null ? this : Decorate(ap, texts)).ToDocument();
		return ap is null ? baseDoc : PrintDocPaper.DecorateV2(baseDoc, ap, vars);
	}

	/// <summary>
	/// A line goes into the sized set only when own is true. In XL mode this keeps its
	/// double-height layout out of the font B pass.
	/// </summary>
	private static void Own(PrintLine l, bool own, List<PrintLine> lines, HashSet<PrintLine> sized)
	{
		if (own)
			sized.Add(l);          // already sized — the font B pass leaves these alone
		lines.Add(l);
	}
}

public static class PaperNum
{
	/// <summary>Format a number: whole numbers below 1e15 print without ".0", everything else
	/// round-trip. Invariant only — no cultural separators.</summary>
	public static string Js(double n)
	{
		// Fractions print invariant-culture; whole numbers (<1e15) plain.
		return n % 1d == 0 && Math.Abs(n) < 1e15
			? ((long)n).ToString(System.Globalization.CultureInfo.InvariantCulture)
			: n.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>Replace each {key} placeholder with its value.</summary>
	public static string Fill(string s, params (string Key, string Val)[] vars)
	{
		// Pairs are applied in order, so a value that contains a later {key} is replaced as well.
		foreach (var (k, v) in vars)
			s = s.Replace("{" + k + "}", v, System.StringComparison.Ordinal);
		return s;
	}
}
