using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Session;

/// <summary>
/// One design target checked against its minimum touch size in millimetres.
/// </summary>
public sealed record PosDesignTargetCheck(
	string Id,
	double? WidthMm,
	double? HeightMm,
	double? MinMm,
	bool Money,
	bool Ok,
	bool Unknown);

/// <summary>
/// Items of one zone that fit in the row and the rest that need the More tile.
/// </summary>
public sealed record PosDesignZoneFit(
	string Zone,
	IReadOnlyList<string> Visible,
	IReadOnlyList<string> Overflow)
{
	public int Shown => Visible.Count;

	public int Total => Visible.Count + Overflow.Count;

	public bool Warn => Overflow.Count > 0;
}

/// <summary>
/// Pure size and fit checks for the designer screen.
/// </summary>
public static class PosDesignMetrics
{
	public const double TouchMinMm = 9;

	public const double MoneyMinMm = 12;

	public static bool SizeUnknown(PosDesignScreen screen)
	{
		return screen.Touch && screen.DipPerMm is null;
	}

	public static bool IsMoney(string id)
	{
		return PosDesignCatalog.Element(id)?.Money == true;
	}

	public static double? MinMm(PosDesignScreen screen, string id)
	{
		// Non-touch screens have no minimum.
		if (!screen.Touch) return null;
		return IsMoney(id) ? MoneyMinMm : TouchMinMm;
	}

	public static double? MinDip(PosDesignScreen screen, string id)
	{
		var mm = MinMm(screen, id);
		var dip = screen.DipPerMm;
		if (mm is not double minMm || dip is not double f) return null;
		return minMm * f;
	}

	public static IReadOnlyList<PosDesignTargetCheck> Check(
		PosDesignScreen screen,
		IEnumerable<PosDesignTarget> targets)
	{
		var rows = new List<PosDesignTargetCheck>();
		rows.AddRange(targets.Select(t =>
		{
			var money = IsMoney(t.Id);
			var min = MinMm(screen, t.Id);
			var dpmm = screen.DipPerMm;
			// A zero or negative scale is treated like a missing one, so no division happens. Such
			// a target is unknown on touch screens and passes on others.
			if (dpmm is not null && !(dpmm <= 0))
			{
				var f = dpmm.Value;
				var widthMm = Math.Round(t.WidthDip / f, 1);
				var heightMm = Math.Round(t.HeightDip / f, 1);
				// Sizes are rounded to 0.1 mm, and the 1e-9 slack lets a size that rounds exactly
				// to the minimum pass. At 4 dip per mm, a 36 dip button gives 9.0 mm and meets the
				// 9 mm touch minimum.
				var ok = min is null || (widthMm + 1e-9 >= min.Value && heightMm + 1e-9 >= min.Value);
				return new PosDesignTargetCheck(t.Id, widthMm, heightMm, min, money, ok, false);
			}

			return new PosDesignTargetCheck(
				t.Id,
				null,
				null,
				min,
				money,
				!screen.Touch,
				screen.Touch);
		}));
		return rows.AsReadOnly();
	}

	public static PosDesignZoneFit FitRow(
		string zone,
		IReadOnlyList<PosFitItem> items,
		double width,
		double moreWidth,
		int rows = 1,
		double gap = 8)
	{
		var fit = PosAdaptiveFit.FitRow(items, width, moreWidth, rows, gap);
		return new PosDesignZoneFit(zone, fit.Row, fit.Overflow);
	}

	public static IReadOnlyList<PosFitItem> WithMinimums(
		PosDesignScreen screen,
		IEnumerable<PosFitItem> items)
	{
		var rows = new List<PosFitItem>();
		rows.AddRange(items.Select(i =>
		{
			var min = MinDip(screen, i.Id);
			// This only raises widths, so fitting uses at least the touch footprint. At 5 dip per
			// mm, a 9 mm minimum becomes 45 dip.
			return min is double d && i.Width < d
				? new PosFitItem(i.Id, d)
				: i;
		}));
		return rows.AsReadOnly();
	}
}

/// <summary>Safe view switch, by launch argument or by repeated taps.</summary>
public static class PosDesignSafeView
{
	/// <summary>Launch arg that turns safe view on.</summary>
	public const string LaunchArg = "--safe-view";

	/// <summary>Tap this many times to enable.</summary>
	public const int Taps = 5;

	/// <summary>Remaining taps are shown from this tap on.</summary>
	public const int HintFrom = 2;

	/// <summary>Longer gap between taps starts a fresh sequence.</summary>
	public static readonly TimeSpan ResetAfter = TimeSpan.FromSeconds(3);

	public static bool InArgs(IEnumerable<string>? args)
	{
		if (args is null) return false;
		return args.Any(a =>
		{
			var x = a.Trim();
			if (x.Equals(LaunchArg, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			// Only "=1", "true" or "yes" enable it. Any other value, such as "=0", does not.
			if (!x.StartsWith(LaunchArg + "=", StringComparison.OrdinalIgnoreCase)) return false;
			var v = x[(LaunchArg.Length + 1)..];
			return v == "1"
				|| v.Equals("true", StringComparison.OrdinalIgnoreCase)
				|| v.Equals("yes", StringComparison.OrdinalIgnoreCase);
		});
	}
}

/// <summary>Feedback for one safe view tap.</summary>
public readonly record struct PosSafeViewTap(bool Enable, int? Remaining);

/// <summary>Counts taps for safe view.</summary>
public sealed class PosSafeViewTapCounter
{
    private readonly TimeProvider _time;

    private int _count;

    private DateTimeOffset _last = DateTimeOffset.MinValue;

    public PosSafeViewTapCounter(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    public PosSafeViewTap Tap()
    {
        var now = _time.GetUtcNow();
        // A gap longer than ResetAfter starts a new sequence. Five taps, each within 3 s of the
        // last, enable safe view, and the count then restarts from zero.
        if (_count > 0 && now - _last > PosDesignSafeView.ResetAfter) _count = 0;
        _last = now;
        _count++;
        if (_count >= PosDesignSafeView.Taps)
        {
            _count = 0;
            return new PosSafeViewTap(true, null);
        }

        // Remaining is reported from the second tap on, so taps 2, 3 and 4 show 3, 2 and 1.
        var left = _count >= PosDesignSafeView.HintFrom
            ? PosDesignSafeView.Taps - _count
            : (int?)null;
        return new PosSafeViewTap(false, left);
    }
}
