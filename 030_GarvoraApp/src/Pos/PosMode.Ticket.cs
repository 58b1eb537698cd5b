using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>The till's parts for editing the ticket, built over what the till already holds on first use.</summary>
internal sealed partial class PosMode
{
    private TakingVoidGate? _voidGate;
    private TakingMoveLines? _moveLines;

    /// <summary>The void question of a sent line or a discarded ticket (reason, waste or return, a manager's PIN),
    /// joined to the controller's <see cref="Garvora.Pos.Controller.PosOrderController.VoidGate"/>; its ask shows the
    /// void sheet.</summary>
    public TakingVoidGate VoidGate
    {
        get
        {
            if (_voidGate is not null) return _voidGate;
            _voidGate = new TakingVoidGate(async names => TakingApprovals.ToTaking(await Ports.RequestApprovalAsync(ApprovalKind.Void, names)));
            Controller.VoidGate = _voidGate.GateAsync;
            _voidGate.Ask.Changed += ask =>
            {
                if (ask is not null) Dispatcher.BeginInvoke(() => Show(new PosVoidSheet(this, ask)));
            };
            return _voidGate;
        }
    }

    /// <summary>Moving lines of the open bill onto another bill or a free table (<see cref="TakingMoveLines"/>).</summary>
    public TakingMoveLines MoveLines => _moveLines ??= TakingMoveLines.For(Controller, MoveLinesTexts.From(),
        () => (Controller.Texts ?? new()).FlashActionFailed, Ports.Flash);
}
