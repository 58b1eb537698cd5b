using Garvora.Core.Models;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>
/// Whose PIN/badge the current owner or manager may manage, and mapping of server error codes.
/// </summary>
public static class StaffPinManage
{
    /// <summary>Sotrudniki s Sub: owner vidit vsekh, krome owner; ostalnye — sebya i vsekh, krome owner/manager.</summary>
    public static IReadOnlyList<EmployeeEntry> Manageable(
        IEnumerable<EmployeeEntry> all, string? actorSub, string? actorRole)
    {
        // Rows without a Sub are dropped since credentials are set by Sub.
        var rows = all.Where(e => !string.IsNullOrWhiteSpace(e.Sub));
        // An owner may manage everyone but owners, including managers; any other role sees itself
        // plus staff who are neither owner nor manager.
        return actorRole is "owner"
            ? new List<EmployeeEntry>(rows.Where(e => e.Role is not "owner"))
            : new List<EmployeeEntry>(rows.Where(e => e.Sub == actorSub
                || e.Role is not ("owner" or "manager")));
    }

    /// <summary>
    /// Owner i manager mogut upravlyat' PIN/badge.
    /// </summary>
    public static bool CanManage(string? role) => role is "owner" or "manager";

    /// <summary>Validnyj PIN: 4..6 ascii-tsifr.</summary>
    public static bool ValidPin(string? pin)
        => pin is { Length: >= 4 and <= 6 } && pin.All(char.IsAsciiDigit);

    /// <summary>Kod oshibki <see cref="StaffApiException"/> → soobshchenie dlya kassira.</summary>
    public static StaffCredentialsMsg ErrorOf(string? code) => code switch
    {
        "pin_taken" => StaffCredentialsMsg.PinTaken,
        "invalid_pin" => StaffCredentialsMsg.PinInvalid,
        "badge_taken" => StaffCredentialsMsg.BadgeTaken,
        "invalid_badge" => StaffCredentialsMsg.BadgeInvalid,
        "badge_unavailable" => StaffCredentialsMsg.BadgeUnavailable,
        "owner_only" or "invalid_manager_ticket" => StaffCredentialsMsg.NoRights,
        "out_of_scope" => StaffCredentialsMsg.OutOfScope,
        _ => StaffCredentialsMsg.Generic,
    };

    /// <summary>Kod oshibki <see cref="StaffApiException"/> (<c>null</c>, esli eto ne ona).</summary>
    public static string? CodeOf(Exception e) => (e as StaffApiException)?.ErrorCode;
}
