using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Host;

/// The move-lines sheet's state: loading, the movable lines, the targets, a settling confirm and
/// its error.
public sealed record MoveLinesUi
{
	public bool Loading { get; init; } = true;
	public IReadOnlyList<MovableLine> Lines { get; init; } = [];
	public MoveTargets Targets { get; init; } = new MoveTargets([], []);
	public bool Busy { get; init; }
	public string? Error { get; init; }
}

/// The move-lines sheet wiring: the active order's lines with per-line amounts to move onto a
/// destination — another order or a free table (`MoveTarget`) — picked from the sheet's OWN
/// targets list (`MoveTargets`).
/// Active only while the active order is not in draft mode (`CanOpen`).
public sealed class TakingMoveLines
{
	private readonly Func<OrderSummary?> _source;
	private readonly Func<OrderSummary, CancellationToken, Task<MoveSource>> _load;
	private readonly Func<OrderSummary, MoveTargets> _targets;
	private readonly Func<OrderSummary, IReadOnlyList<MoveRef>, MoveTarget, CancellationToken, Task<MoveLinesOutcome>> _move;
	private readonly MoveLinesTexts _texts;
	private readonly Func<string> _noStaffAccess;
	private readonly Action<string> _flash;
	private readonly Action<Exception>? _onError;
	private OrderSummary? _moveSource;

	public StateCell<MoveLinesUi?> State { get; } = new(null);

	public TakingMoveLines(
		Func<OrderSummary?> source,
		Func<OrderSummary, CancellationToken, Task<MoveSource>> load,
		Func<OrderSummary, MoveTargets> targets,
		Func<OrderSummary, IReadOnlyList<MoveRef>, MoveTarget, CancellationToken, Task<MoveLinesOutcome>> move,
		MoveLinesTexts texts,
		Func<string> noStaffAccess,
		Action<string> flash,
		Action<Exception>? onError = null)
	{
		_source = source;
		_load = load;
		_targets = targets;
		_move = move;
		_texts = texts;
		_noStaffAccess = noStaffAccess;
		_flash = flash;
		_onError = onError;
	}

	/// Live wiring: the controller's target order when not in draft mode, its move-source read,
	/// its targets and its mover. `ctl` outlives the sheet, so every call re-reads the current
	/// session through it.
	public static TakingMoveLines For(
		PosOrderController ctl, MoveLinesTexts texts,
		Func<string> noStaffAccess, Action<string> flash, Action<Exception>? onError = null) =>
		new(
			() => ctl.Taking.Value is { DraftMode: false } ui ? ui.TargetOrder : null,
			ctl.LoadMoveSourceAsync,
			ctl.MoveTargetsFor,
			ctl.MoveLinesAsync,
			texts, noStaffAccess, flash, onError);

	public bool CanOpen => _source() is not null;

	/// Opens the sheet for the active order: shows loading, reads the movable lines, then fills
	/// in the targets. A result that arrives after the sheet was closed or moved to another order
	/// is dropped.
	public async Task OpenAsync(CancellationToken ct = default)
	{
		// The order is captured once; the load, targets and later confirm all use this snapshot,
		// not the live source.
		if (_source() is not { } ps) return;
		_moveSource = ps;
		// A fresh state has Loading true and no lines, so the Move control stays dead until the
		// read settles.
		State.Value = new MoveLinesUi();
		MoveSource src;
		try
		{
			src = await _load(ps, ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// A fault of the source read is logged and shown as the `NotFound` block, with no
			// lines to move.
			_onError?.Invoke(ex);
			src = new MoveSource([], MergeBlock.NotFound);
		}
		// Drops the result if the sheet was dismissed (state null) or reopened for another order
		// while the read was pending.
		if (_moveSource?.OrderId != ps.OrderId || State.Value is null) return;
		State.Value = new MoveLinesUi
		{
			Loading = false,
			Lines = src.Lines,
			Targets = _targets(ps),
			Error = src.Block is { } block ? _texts.Block(block) : null,
		};
	}

	/// Closes the sheet without committing. A settling confirm keeps it open.
	public void Dismiss()
	{
		// Dismiss is ignored mid-confirm, so a settling move cannot lose its outcome message.
		if (State.Value?.Busy == true) return;
		State.Value = null;
		_moveSource = null;
	}

	/// Confirms the current selection through the injected mover: an outcome that closes the
	/// sheet flashes its message (or the done text); any other settles busy and shows the error
	/// in the staying sheet. A thrown mover is logged and treated as `Failed`.
	public async Task ConfirmAsync(IReadOnlyList<MoveRef> refs, MoveTarget target, CancellationToken ct = default)
	{
		if (_moveSource is not { } ps) return;
		// Rejects a second confirm while one is pending; the Busy flag is the only re-entry guard.
		if (State.Value is not { Busy: false } ui) return;
		// Clears the previous error so a stale message is not shown beside the new attempt.
		State.Value = ui with { Busy = true, Error = null };
		MoveLinesOutcome outcome;
		try
		{
			outcome = await _move(ps, refs, target, ct).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			State.Update(s => s is null ? null : s with { Busy = false });
			throw;
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_onError?.Invoke(ex);
			outcome = new MoveLinesOutcome.Failed();
		}
		// The no-staff-access text is read after the move, so it reflects the session as it is
		// when the outcome lands.
		var error = _texts.OutcomeError(outcome, _noStaffAccess());
		if (MoveLinesTexts.ClosesSheet(outcome))
		{
			State.Value = null;
			_moveSource = null;
			// A closing outcome with no error text flashes the generic done text instead.
			_flash(error ?? _texts.Done);
		}
		else
		{
			// null-guard: an outward settle (logout, policy flip) may have cleared the sheet
			// over the await's edges.
			State.Update(s => s is null ? null : s with { Busy = false, Error = string.IsNullOrEmpty(error) ? null : error });
		}
	}
}
