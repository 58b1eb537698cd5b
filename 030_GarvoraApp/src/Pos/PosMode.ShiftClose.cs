namespace Garvora.App.Pos;

/// <summary>The shift's close with its checklist, its count and the difference to confirm (<see cref="PosShiftClose"/>).</summary>
internal sealed partial class PosMode
{
    private PosShiftClose? _shiftClose;

    public PosShiftClose ShiftClose => _shiftClose ??= new PosShiftClose(Controller, Settings, () => PrintFailures.Items.Count,
        () => SaleSagas.All().Count);
}
