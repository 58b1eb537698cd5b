using System.Collections.Generic;

namespace Garvora.Business.Menu;

/// <summary>
/// What the item patch answers with when it does not land.
/// </summary>
/// <param name="Code">
/// The server's code, trimmed, where it sent one; "web_only" /
/// "network_error" come from the client.
/// </param>
/// <param name="Status">HTTP status; 0 when there was no response.</param>
/// <param name="Missing">The rights the server names as missing.</param>
/// <param name="Locations">The locations the server names.</param>
/// <param name="Fields">The fields the server names.</param>
/// <param name="WebUrl">The web admin's address for web_only, if known.</param>
public sealed record CatalogPatchError(
    string Code,
    int Status,
    IReadOnlyList<string>? Missing = null,
    IReadOnlyList<string>? Locations = null,
    IReadOnlyList<string>? Fields = null,
    string? WebUrl = null)
{
    /// <summary>
    /// <see cref="Code"/> = "network_error": there was no response.
    /// </summary>
    public bool Offline => Code == "network_error";
}
