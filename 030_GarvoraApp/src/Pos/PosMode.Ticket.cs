using Garvora.Core.Storage;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Service.QuickMenu;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>The till's parts for editing the ticket, built over what the till already holds on first use.</summary>
internal sealed partial class PosMode
{
    private TakingVoidGate? _voidGate;
    private TakingMoveLines? _moveLines;

    /// <summary>The void question of a sent line or a discarded ticket (reason, waste or return, a manager's PIN),
    /// joined to the controller's <see cref="Garvora.Pos.Controller.PosOrderController.VoidGate"/>; its ask shows the
    /// void sheet. The void rules read the operator's role permissions.</summary>
    public TakingVoidGate VoidGate
    {
        get
        {
            if (_voidGate is not null) return _voidGate;
            _voidGate = new TakingVoidGate(async names => TakingApprovals.ToTaking(await Ports.RequestApprovalAsync(ApprovalKind.Void, names)));
            Controller.VoidGate = _voidGate.GateAsync;
            Controller.VoidPermissions = () => Rights;
            _voidGate.Ask.Changed += ask =>
            {
                if (ask is not null) Dispatcher.BeginInvoke(() => Show(new PosVoidSheet(this, ask)));
            };
            return _voidGate;
        }
    }

    /// <summary>The role permissions of the operator at the till (the switched-in cashier, else the signed-in user).</summary>
    public Garvora.Pos.Permissions.RolePermissions Rights => PosPermissions.Of(Controller.ActiveOperator.Value?.Role ?? Me.Role, null);

    /// <summary>Moving lines of the open bill onto another bill or a free table (<see cref="TakingMoveLines"/>).</summary>
    public TakingMoveLines MoveLines => _moveLines ??= TakingMoveLines.For(Controller, MoveLinesTexts.From(),
        () => (Controller.Texts ?? new()).FlashActionFailed, Ports.Flash);

    /// <summary>The location's quick menu written back to its <c>pos-settings.json</c> (compare-and-swap on storage,
    /// then the settings frame on the cloud socket); null until <see cref="ComposeTicket"/> has run.</summary>
    public PosQuickMenuWriter? QuickMenu { get; private set; }

    /// <summary>The owner whose settings files the quick menu writes.</summary>
    public Func<CancellationToken, Task<string?>> OwnerId { get; private set; } = _ => Task.FromResult<string?>(null);

    /// <summary>The ticket's parts that need the till's storage and socket, built by <see cref="ComposeAsync"/>.</summary>
    private void ComposeTicket(IS3Storing storage, Func<string> bucket, Func<string, CancellationToken, Task<bool>> sendFrame,
        Func<CancellationToken, Task<string?>> ownerId)
    {
        QuickMenu = new PosQuickMenuWriter(storage, bucket, sendFrame);
        OwnerId = ownerId;
    }
}
