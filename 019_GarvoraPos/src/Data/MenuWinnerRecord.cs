using Garvora.Core.Json;

namespace Garvora.Pos.Data;

/// <summary>
/// Locally-cached menu winner record: the (url, fetchedAtMs) tuple
/// stored under one key shape (<c>WinnerKey(prefix, locale)</c>) so
/// the repository can go straight to the most recently successful
/// URL for the pick's (prefix, lang).
/// </summary>
public sealed record MenuWinnerRecord : WireModel
{
    /// <summary>Last URL that returned a usable menu bundle.</summary>
    public string Url { get; set; } = "";

    /// <summary>Wall-clock instant the URL was fetched (epoch ms).</summary>
    public long FetchedAtMs { get; set; }
}
