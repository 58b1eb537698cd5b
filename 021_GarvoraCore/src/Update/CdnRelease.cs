namespace Garvora.Core.Update;

/// <summary>A release from the CDN manifest: its version and one installer per arch token.</summary>
public sealed record CdnRelease(
    string Version,
    IReadOnlyDictionary<string, CdnAsset> Assets,
    string? Package = null,
    string? StoreId = null);

/// <summary>One installer: an https URL on the CDN host, its lowercase SHA-256 and its size
/// (0 when unknown).</summary>
public sealed record CdnAsset(string Url, string Sha256, long Size);
