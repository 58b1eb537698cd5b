using Garvora.Pos.Host;

namespace Garvora.App.Pos;

/// <summary>The approval asked of a manager on another device, beside the PIN (<see cref="PosRemoteApproval"/>).</summary>
internal sealed partial class PosMode
{
    private PosRemoteApproval? _remoteApproval;

    public PosRemoteApproval RemoteApproval => _remoteApproval ??= new PosRemoteApproval(Controller,
        new RemoteApprovalApi(Post, (path, ct) => StaffBackend.GetAsync(path, ct)));
}
