using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;

namespace Garvora.App.Pos;

/// <summary>
/// An approval asked of a manager on another device (<see cref="RemoteApprovalFlow"/> over
/// <see cref="RemoteApprovalApi"/>): the request is bound to the till's ticket as it stands
/// (<see cref="RemoteApprovalTicket.Context"/>), waited on, and consumed once approved; the approval it gives is the
/// receipt's (<see cref="ReceiptApproval"/>, via remote).
/// </summary>
internal sealed class PosRemoteApproval(PosOrderController controller, RemoteApprovalApi api)
{
    public RemoteApprovalFlow Flow { get; } = new(api);

    public RemoteApprovalTexts Texts { get; } = RemoteApprovalTexts.ForLocale("en");

    /// <summary>Asks and waits; the approval, or null when it was denied, expired, cancelled or could not be asked.</summary>
    public async Task<ReceiptApproval?> AskAsync(string locationId, ApprovalKind kind, string detail, string? note = null)
    {
        ReceiptApproval? approved = null;
        Action<ReceiptApproval> ok = a => approved = a;
        Flow.Approved += ok;
        try
        {
            Flow.Start(new RemoteApprovalFlow.Ask(locationId, kind.Wire(), detail, null, _ => Task.FromResult(
                RemoteApprovalTicket.Context(controller.Taking.Value, 0, controller.Taking.Value.TargetOrder is { } o
                    ? controller.OrderFolderOf(o.LocationId) : null, new RemoteApprovalScope()))));
            Flow.SetNote(note ?? "");
            await Flow.SendAsync();
            return approved;
        }
        finally { Flow.Approved -= ok; }
    }

    /// <summary>Why the last request ended without an approval, as the cashier reads it; null while none ended so.</summary>
    public string? Outcome => Flow.Current is RemoteApprovalFlow.Phase.Final f ? f.Why switch
    {
        RemoteApprovalFlow.Reason.Denied => Texts.Denied.Replace("{name}", f.By?.Name ?? Texts.StaffFallback)
            + (f.Note is { Length: > 0 } n ? " " + Texts.Reason.Replace("{note}", n) : ""),
        RemoteApprovalFlow.Reason.TakenOver => Texts.TakenOver.Replace("{name}", f.By?.Name ?? Texts.StaffFallback),
        RemoteApprovalFlow.Reason.Expired => Texts.Expired,
        RemoteApprovalFlow.Reason.CheckChanged => Texts.CheckChanged,
        RemoteApprovalFlow.Reason.TooMany => Texts.TooMany,
        RemoteApprovalFlow.Reason.Error => Texts.ErrorGeneric,
        _ => Texts.Cancelled,
    } : null;
}
