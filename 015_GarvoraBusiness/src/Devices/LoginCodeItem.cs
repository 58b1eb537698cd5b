namespace Garvora.Business.Devices;

/// <summary>
/// One row of the company's login codes list (LOGIN-CODES.md §1 / §"Список"): a manager's staff
/// link or a device pair.
///
/// Built only after <see cref="LoginCodeParsing.IsUsable"/> has passed this row
/// ("по id приходит мусор, и таких строк нельзя показывать") — one place
/// decides what counts as a real code.
///
/// CreatedAt/ExpiresAt are the validated 19-char codes.json strings (IsWireTime, §3).
/// </summary>
public sealed record LoginCodeItem(
    string Id,
    LoginCodeKind Kind,
    string Name,
    string? CreatedAt = null,
    string? TargetPage = null,
    IReadOnlyList<string>? Locations = null,
    string? ExpiresAt = null,
    bool HasPin = false,
    int? SortOrder = null)
{
    /// <summary>The device's locked locations (§3 — "у устройства они есть всегда"); [] when absent.</summary>
    public IReadOnlyList<string> LocationIds => Locations ?? Array.Empty<string>();

    /// <summary>
    /// What the QR behind a device's revoke button encodes: the exact same content as the link page QR (§7 —
    /// uppercase, rendered as alphanumeric, not byte). Pure now: the host draws it.
    /// </summary>
    public string QrContent(string codesHost)
        => "HTTPS://" + codesHost.ToUpperInvariant() + "/" + Id.ToUpperInvariant();

    /// <summary>The same path via the site, with a lowercase scheme and the host as given.</summary>
    public string PublicUrl(string codesHost) => "https://" + codesHost + "/" + Id.ToUpperInvariant();
}
