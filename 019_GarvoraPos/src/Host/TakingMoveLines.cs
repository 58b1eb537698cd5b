/*
 * Drives the sheet for moving ticket lines from the active order to another order or table.
 * OpenAsync snapshots the source order into _moveSource, loads its movable lines and publishes a
 * MoveLinesUi into State. ConfirmAsync then sends the chosen MoveRefs for that snapshot and either
 * closes the sheet with a flash message or keeps it open showing an error. A non-null State
 * doubles as the "sheet is open" marker, so OpenAsync must run before ConfirmAsync does anything,
 * and MoveSelection supplies the Refs and Target it needs.
 */
using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Host;

/// <summary>
/// Dialog pindah baris Order Taking.
/// Order sumber di-snapshot saat dialog dibuka; keadaan sheet ada di State.
/// </summary>
public sealed class TakingMoveLines
{
    private readonly Func<OrderSummary> _source; // order aktif (null = tak ada tombol Pindah)
    private readonly Func<OrderSummary, CancellationToken, Task<MoveSource>> _load;
    private readonly Func<OrderSummary, MoveTargets> _targets;
    private readonly Func<OrderSummary, IReadOnlyList<MoveRef>, MoveTarget, CancellationToken, Task<MoveLinesOutcome>> _move;
    private readonly MoveLinesTexts _texts;
    private readonly Func<string> _noStaffAccess; // teks bila pindah terhalang hak akses
    private readonly Action<string> _flash;
    private readonly Action<Exception> _onError;
    /// <summary>
    /// Snapshot taken by OpenAsync; ConfirmAsync moves lines from this, not from a fresh _source()
    /// call, and Dismiss or a closing outcome clears it.
    /// </summary>
    private OrderSummary _moveSource;

    public StateCell<MoveLinesUi> State { get; } = new(null);

    public TakingMoveLines(
        Func<OrderSummary> source,
        Func<OrderSummary, CancellationToken, Task<MoveSource>> load,
        Func<OrderSummary, MoveTargets> targets,
        Func<OrderSummary, IReadOnlyList<MoveRef>, MoveTarget, CancellationToken, Task<MoveLinesOutcome>> move,
        MoveLinesTexts texts, Func<string> noStaffAccess, Action<string> flash, Action<Exception> onError = null)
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

    /// <summary>
    /// The source is the taking state's target order, but only outside draft mode or when the draft
    /// has no lines; a draft holding 2 unsent lines yields null, which hides the Pindah button.
    /// </summary>
    public static TakingMoveLines For(
        PosOrderController ctl, MoveLinesTexts texts, Func<string> noStaffAccess, Action<string> flash,
        Action<Exception> onError = null)
        => new(
            () => ctl.Taking.Value is { TargetOrder: { } o } t && (!t.DraftMode || t.Lines.Count <= 0) ? o : null,
            ctl.LoadMoveSourceAsync, ctl.MoveTargetsFor, ctl.MoveLinesAsync,
            texts, noStaffAccess, flash, onError);

    /// <summary>Tombol Pindah muncul bila ada order sumber.</summary>
    public bool CanOpen => _source() is not null;

    public async Task OpenAsync(CancellationToken ct = default)
    {
        var order = _source();
        if (order is null)
            return;
        _moveSource = order;
        // Publishing the Loading state before the await both shows progress and marks the sheet
        // open, which the check after the load relies on.
        State.Value = new MoveLinesUi { Loading = true };
        MoveSource source;
        try
        {
            source = await _load(order, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _onError?.Invoke(ex);
            // Load failures become an empty source blocked as NotFound, so the sheet shows the
            // block text instead of breaking; cancellation is not caught and propagates.
            source = new MoveSource([], MergeBlock.NotFound);
        }
        // Comparing OrderId also drops a stale result when a later open switched the snapshot to
        // another order.
        if (_moveSource?.OrderId != order.OrderId || State.Value is null) // sheet ditutup selagi snapshot turun
            return;
        State.Value = new MoveLinesUi
        {
            Loading = false,
            Lines = source.Lines,
            Targets = _targets(order),
            Error = source.Block is { } b ? _texts.Block(b) : null,
        };
    }

    public void Dismiss()
    {
        if (State.Value?.Busy == true) // ada permintaan jalan — biarkan balasannya duduk di State sampai sheet ditutup lagi
            return;
        State.Value = null;
        _moveSource = null;
    }

    public async Task ConfirmAsync(IReadOnlyList<MoveRef> refs, MoveTarget target, CancellationToken ct = default)
    {
        // Requires an open sheet with a snapshot and no move in flight, so a second tap while Busy
        // sends nothing.
        if (_moveSource is not { } order || State.Value is not { Busy: false } ui)
            return;
        State.Value = ui with { Busy = true, Error = null };
        MoveLinesOutcome outcome;
        try
        {
            outcome = await _move(order, refs, target, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The sheet stays open with Busy cleared, unless it was already closed, and the
            // cancellation still reaches the caller.
            State.Update(s => s is null ? null : s with { Busy = false });
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _onError?.Invoke(ex);
            outcome = new MoveLinesOutcome.Failed();
        }
        // ClosesSheet decides whether the outcome ends the dialog; when it does, the flash shows
        // the error if there is one, otherwise the Done text.
        var error = _texts.OutcomeError(outcome, _noStaffAccess());
        if (MoveLinesTexts.ClosesSheet(outcome))
        {
            State.Value = null;
            _moveSource = null;
            _flash(error ?? _texts.Done);
        }
        else
            State.Update(s => s is null ? null : s with { Busy = false, Error = string.IsNullOrEmpty(error) ? null : error });
    }
}

/// <summary>
/// Keadaan sheet Pindah.
/// </summary>
public sealed record MoveLinesUi
{
    /// <summary>Snapshot order sumber sedang dimuat.</summary>
    public bool Loading { get; init; } = true;

    public IReadOnlyList<MovableLine> Lines { get; init; } = [];

    /// <summary>Tujuan pindah: order dan meja.</summary>
    public MoveTargets Targets { get; init; } = new([], []);

    /// <summary>
    /// True while ConfirmAsync awaits the move; Dismiss refuses to close the sheet during that
    /// time.
    /// </summary>
    public bool Busy { get; init; }

    public string Error { get; init; }
}

/// <summary>
/// Pilihan pindah: kuantitas per baris yang ditentukan staff. Nol = tak ikut.
/// </summary>
public sealed class MoveSelection
{
    /// <summary>
    /// Maps line id to the chosen quantity; entries stepped back to 0 stay in the map, and Refs
    /// filters them out.
    /// </summary>
    private readonly Dictionary<string, double> _sel = new(StringComparer.Ordinal);

    /// <summary>Tujuan pindah — null sampai dipilih.</summary>
    public MoveTarget Target { get; set; }

    public double Of(string lineId) => _sel.GetValueOrDefault(lineId);

    public void Step(MovableLine line, int delta) =>
        _sel[line.LineId] = LineTransfer.StepSelection(line.Quantity, Of(line.LineId), delta);

    /// <summary>Batas −/+ baris ini.</summary>
    public bool CanDec(MovableLine line) => Of(line.LineId) > 0;

    /// <summary>
    /// With 2 selected of 2, 2 + 1e-9 &lt; 2 is false, so + is disabled; the tolerance keeps float
    /// noise just below the line quantity from leaving + enabled.
    /// </summary>
    public bool CanInc(MovableLine line) => Of(line.LineId) + 1e-9 < line.Quantity;

    public IReadOnlyList<MoveRef> Refs =>
        _sel.Where(kv => kv.Value > 0).Select(kv => new MoveRef(kv.Key, kv.Value)).ToList();

    /// <summary>Bisa dikonfirmasi — ada baris terpilih dan tujuan, dan sheet tidak sedang memuat atau sibuk.</summary>
    public bool CanConfirm(MoveLinesUi ui) => !ui.Busy && !ui.Loading && Refs.Count > 0 && Target is not null;

    /// <summary>Kuantitas dibulatkan tiga desimal; bilangan bulat tanpa desimal.</summary>
    public static string Format(double q)
    {
        // 1.23456 becomes 1234.56, rounds to 1235 and gives 1.235; 2.0004 rounds to 2000, gives 2
        // and prints "2".
        var r = Math.Round(q * 1000, MidpointRounding.AwayFromZero) / 1000;
        return r == Math.Floor(r)
            ? ((long)r).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : r.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
