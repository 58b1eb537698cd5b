using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Core.Update;

/// <summary>
/// Parses a launcher's release manifest (latest.json) into a <see cref="CdnRelease"/>.
/// A manifest without a valid version or without any admissible asset yields null.
/// </summary>
public static class CdnReleases
{
    /// <summary>Location of the launcher manifest for a platform and app under the CDN base.</summary>
    public static string ManifestUrl(string cdnBase, CdnPlatform platform, string app) =>
        $"{cdnBase.TrimEnd('/')}/{(platform == CdnPlatform.Windows ? "windows" : "linux")}/{app}/latest.json";

    /// <summary>Map a <see cref="RuntimeInformation.OSArchitecture"/> value onto the CDN's
    /// per-platform arch token: Windows → x64|arm64, Linux → amd64|arm64; null for an unmapped arch.</summary>
    public static string? Arch(CdnPlatform platform, Architecture os) => (platform, os) switch
    {
        (CdnPlatform.Windows, Architecture.X64) => "x64",
        (CdnPlatform.Windows, Architecture.Arm64) => "arm64",
        (CdnPlatform.Linux, Architecture.X64) => "amd64",
        (CdnPlatform.Linux, Architecture.Arm64) => "arm64",
        _ => null,
    };

    /// <summary>
    /// Returns null for blank, malformed or non-object JSON, an unparsable version, an unusable CDN
    /// base, or when no asset survives the filters below.
    /// </summary>
    public static CdnRelease? Parse(string? json, string cdnBase, CdnPlatform platform)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        JsonObject? root;
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
        if (root is null) return null;

        // The manifest carries its own version; it must parse as an AppVersion, otherwise
        // there is no release.
        var version = Str(root, "version");
        if (version is null || !AppVersion.TryParse(version, out _)) return null;

        // Entries need a url and a 64-hex sha256. Each URL must be https on the CDN base's host;
        // otherwise that asset is excluded from the release.
        if (!Uri.TryCreate(cdnBase, UriKind.Absolute, out var cdnUri)) return null;
        // Windows reads "installers" and Linux reads "packages"; a missing or non-object section
        // becomes empty, so the release ends up null at the count check.
        var installers = root[platform == CdnPlatform.Windows ? "installers" : "packages"] as JsonObject
            ?? new JsonObject();
        var assets = new Dictionary<string, CdnAsset>(StringComparer.Ordinal);
        foreach (var (arch, node) in installers)
        {
            if (node is not JsonObject o) continue;
            var url = Str(o, "url");
            // Lowercased before validation, so the stored hash is always lowercase hex.
            var sha = Str(o, "sha256")?.ToLowerInvariant();
            if (url is null || sha is not { Length: 64 }) continue;
            if (!sha.All(Uri.IsHexDigit)) continue;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var assetUri)
                || assetUri.Scheme != Uri.UriSchemeHttps
                || !string.Equals(assetUri.Host, cdnUri.Host, StringComparison.OrdinalIgnoreCase))
                continue;                       // not https on the CDN host — asset excluded
            // A missing, non-numeric or non-positive size is recorded as 0.
            long size = node["size"] is JsonValue sv && sv.TryGetValue<long>(out var sz) && sz > 0 ? sz : 0;
            // Keyed ordinally by the manifest's arch name, which must match the Arch token
            // exactly; the normalized URI text is stored.
            assets[arch] = new CdnAsset(assetUri.ToString(), sha, size);
        }
        if (assets.Count == 0) return null;

        // The store id rides in an optional "store" object.
        var store = root["store"] as JsonObject;
        return new CdnRelease(version.Trim(), assets, Str(root, "package"),
            Str(store, "storeId"));
    }

    /// <summary>Fetch + parse, absorbing transport errors as null. A 20s timeout is linked to the
    /// caller's token, whose own cancellation still propagates. The latest.json URL carries an
    /// epoch-seconds cache-buster query.</summary>
    public static async Task<CdnRelease?> FetchAsync(HttpClient http, string cdnBase, CdnPlatform platform,
        string app, CancellationToken ct)
    {
        try
        {
            var url = ManifestUrl(cdnBase, platform, app) + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 20-second limit cancels only the linked source and leaves ct uncancelled, which
            // the filter below uses to tell a timeout (null) from caller cancellation (rethrown).
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            return Parse(await http.GetStringAsync(url, cts.Token).ConfigureAwait(false), cdnBase, platform);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
                                   && !ct.IsCancellationRequested)
        { return null; }   // best-effort probe: a flake reads as "could not check"
    }

    /// <summary>
    /// A null object, missing key, non-string value or whitespace all read as null; otherwise the
    /// value comes back trimmed.
    /// </summary>
    private static string? Str(JsonObject? o, string name) =>
        o?[name] is JsonValue jv && jv.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;
}
