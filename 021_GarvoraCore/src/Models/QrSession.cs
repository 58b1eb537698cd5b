namespace Garvora.Core.Models;

/// <summary>
/// A signed-in session handed over by a QR or device code: the token set, the pool it was minted
/// by, and the deep-link the kiosk is pinned to. Stored as JSON in the secret store.
/// </summary>
public sealed class QrSession
{
    public required string IdToken { get; init; }
    public required string AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public required string UserPoolId { get; init; }
    public required string ClientId { get; init; }
    public string Email { get; init; } = "";
    public string Sub { get; init; } = "";
    /// <summary>The page the session opens on; set by a device-staff pairing.</summary>
    public string? TargetPage { get; set; }
    /// <summary>True keeps the user on <see cref="TargetPage"/>.</summary>
    public bool RestrictNavigation { get; set; }
    public List<string>? OrderStatusFilters { get; init; }
}
