using System.Globalization;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Host;

/// The sheet's per-line amounts to move, keyed by line id, plus the picked destination.
public sealed class MoveSelection
{
	private readonly Dictionary<string, double> _sel = new(StringComparer.Ordinal);

	/// The destination pick, made from the sheet's own listed targets (`MoveTargets`).
	public MoveTarget? Target { get; set; }

	public double Of(string lineId) => _sel.GetValueOrDefault(lineId);

	public void Step(MovableLine line, int delta)
	{
		// Always stores the stepped value, so a line stepped back to zero stays in the map but is
		// filtered out of Refs.
		_sel[line.LineId] = LineTransfer.StepSelection(line.Quantity, Of(line.LineId), delta);
	}

	/// <summary>
	/// Only a pick above zero can be stepped down.
	/// </summary>
	public bool CanDec(MovableLine line) => Of(line.LineId) > 0;
	/// <summary>
	/// The 1e-9 slack absorbs float drift: a pick of 0.30000000000000004 against a quantity of 0.3
	/// counts as full.
	/// </summary>
	public bool CanInc(MovableLine line) => Of(line.LineId) + 1e-9 < line.Quantity;

	/// The nonzero picks as move refs.
	public IReadOnlyList<MoveRef> Refs => _sel.Where(kv => kv.Value > 0)
		.Select(kv => new MoveRef(kv.Key, kv.Value)).ToList();

	/// A live Move control needs a nonzero pick, a destination, and a settled sheet.
	public bool CanConfirm(MoveLinesUi ui) =>
		!ui.Busy && !ui.Loading && Refs.Count > 0 && Target is not null;

	/// Terse amounts: `1`, `0.5` — invariant, never a grouping/locale separator.
	public static string Format(double q) =>
		Math.Round(q * 1000, MidpointRounding.AwayFromZero) / 1000 is var r && r == Math.Floor(r)
			? ((long)r).ToString(CultureInfo.InvariantCulture)
			: r.ToString(CultureInfo.InvariantCulture);
}
