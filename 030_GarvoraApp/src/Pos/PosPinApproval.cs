using System.Globalization;
using Garvora.Pos.Host;
using Garvora.Pos.Money;

namespace Garvora.App.Pos;

/// <summary>The approval a manager's PIN gives at the till, checked by the staff backend (<see cref="StaffPinClient"/>).</summary>
internal static class PosPinApproval
{
    /// <summary>The PIN holder's approval of <paramref name="kind"/>; null for no PIN or a PIN no staff member holds.</summary>
    public static async Task<ReceiptApproval?> OfAsync(StaffPinClient pins, string? pin, ApprovalKind kind, string detail)
    {
        if (pin is not { Length: > 0 } || await pins.VerifyPinAsync(pin) is not { } op) return null;
        return new ReceiptApproval
        {
            BySub = op.Sub, ByName = op.Name, ByRole = op.Role, Kind = kind.Wire(), Detail = detail, Ticket = op.Ticket,
            At = DateTimeOffset.UtcNow.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture),
            Via = "pin",
        };
    }
}
