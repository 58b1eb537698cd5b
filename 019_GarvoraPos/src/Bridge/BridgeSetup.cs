using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Bridge;

/// Linking a local bridge from POS settings: the release manifest, installer
/// verification and arguments, and reading the cloud's pairing answers.
public static class BridgeSetup
{
    public const string ManifestPath = "/bridge/latest.json";
    public const string AptPackage = "garvora-bridge";
    /// The manual install recipe the first-run screen shows.
    public const string AptCommand = "sudo apt install garvora-bridge";
    public const string BridgeExe = "garvora-bridge.exe";
    public const string BundleMarker = "bundle-bridge.txt";

    /// <summary>
    /// Trailing slashes are trimmed so the base and the path join with exactly one slash.
    /// </summary>
    public static string ManifestUrl(string cdnBase) => cdnBase.TrimEnd('/') + ManifestPath;

    /// Turns the CDN manifest blob into the one release fact the UI offers.
    /// The installer URL must come off the CDN host — defence in depth behind
    /// the SHA check, and the only thing standing between a tampered manifest
    /// and a download the verify then has to catch. Null for anything that
    /// isn't exactly that.
    public static BridgeRelease? ParseRelease(string? json, string cdnBase)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        JsonObject? m;
        try { m = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }

        var version = Str(m, "version");
        var installer = Str(m, "installer");
        // Lowercased here because Verify compares against lowercase hex. SHA-256 is 32 bytes, so
        // the hash must be exactly 64 hex digits.
        var sha = Str(m, "installerSha256")?.ToLowerInvariant();
        if (version is null || installer is null || sha is null
            || sha.Length != 64 || !sha.All(Uri.IsHexDigit)) return null;

        // Only an absolute https URL is accepted.
        if (!Uri.TryCreate(installer, UriKind.Absolute, out var dl)
            || dl.Scheme != Uri.UriSchemeHttps) return null;
        // Only the host is compared with the CDN base, and the comparison ignores case.
        if (!Uri.TryCreate(cdnBase, UriKind.Absolute, out var cdn)
            || !string.Equals(dl.Host, cdn.Host, StringComparison.OrdinalIgnoreCase)) return null;

        return new BridgeRelease(version, dl.ToString(), sha);
    }

    /// The installer URL with the version as a query parameter, so the CDN's
    /// edge cache is bypassed for a freshly published release.
    public static string CacheBustUrl(BridgeRelease r) =>
        r.InstallerUrl + (r.InstallerUrl.Contains('?') ? "&" : "?") + "v=" + Uri.EscapeDataString(r.Version);

    /// Run only after the install blob is already on disk; Ok means safe to spawn.
    public static BridgeVerify Verify(ReadOnlySpan<byte> bytes, BridgeRelease r)
    {
        // An empty blob is reported on its own, not as a mismatch.
        if (bytes.IsEmpty) return BridgeVerify.Empty;
        // ToHexString yields uppercase, so it is lowered to match the manifest's lowercased hash.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() == r.InstallerSha256
            ? BridgeVerify.Ok : BridgeVerify.Mismatch;
    }

    // The installer's own language set, not the POS app's.
    public static readonly IReadOnlySet<string> InstallerLocales =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ka", "en", "ru", "tr", "hy", "zh", "hi", "es", "fr",
            "ar", "bn", "pt", "id", "ur", "de", "ja", "ko", "vi",
            "it", "pl", "uk", "fa", "he", "az", "kk", "uz", "ab",
        };

    /// The POS locale's language, if the installer speaks it; otherwise English.
    public static string InstallerLocale(string appLocale) {
        // Keeps only the primary language subtag, so "pt_BR" and "pt-BR" both give "pt". Null or
        // blank gives "", which falls back to English.
        var lang = (appLocale ?? "").Trim().Replace('_', '-').Split('-')[0].ToLowerInvariant();
        return InstallerLocales.Contains(lang) ? lang : "en";
    }

    /// /D must remain the final argument; the installer treats it as the install path.
    public static IReadOnlyList<string> InstallerArgs(string brandDomain, string appLocale, string installDir) {
        var a = new List<string> { "/S" };
        // Left out entirely when blank. Otherwise it is trimmed and lowercased.
        if (!string.IsNullOrWhiteSpace(brandDomain)) a.Add("/BRAND=" + brandDomain.Trim().ToLowerInvariant());
        a.Add("/LANG=" + InstallerLocale(appLocale));
        a.Add("/D=" + installDir);
        return a;
    }

    public static string DefaultInstallDir(string localAppData) =>
        System.IO.Path.Combine(localAppData, "Programs", "GarvoraBridge");

    /// True once a local bridge is linked to this exact site with cloud access —
    /// not merely a known bridge, and not any other site's pairing.
    public static bool LinkedTo(string? linksJson, string locationId)
    {
        if (string.IsNullOrWhiteSpace(locationId)) return false;
        if (Parse(linksJson)?["links"] is not JsonArray links) return false;
        // The link's trimmed locationId must equal the argument exactly. hasCloud must be a JSON
        // boolean true; a string "true" does not count.
        return links.OfType<JsonObject>().Any(l =>
            Str(l, "locationId") == locationId &&
            l["hasCloud"] is JsonValue v && v.TryGetValue<bool>(out var b) && b);
    }

    /// The pairing code out of `bridge pair-offer`'s JSON reply; null when absent.
    public static string? PairCode(JsonObject? reply) => Str(reply, "code");

    public enum RedeemResult { Linked, CodeRejected, Offline, Failed }

    /// The cloud's redeem-pairing answer: a 2xx with ok is linked, 503 or an
    /// "offline" error code is offline, 400 means the code was rejected, and
    /// anything else failed.
    public static RedeemResult ClassifyRedeem(int status, string? body)
    {
        var o = Parse(body);
        // Checked first. A 2xx whose ok is missing or false falls through to the checks below.
        if (status >= 200 && status < 300
            && o?["ok"] is JsonValue v && v.TryGetValue<bool>(out var ok) && ok)
            return RedeemResult.Linked;

        // Runs before the 400 check, so a 400 carrying errorCode "offline" counts as Offline.
        if (status == 503 || Str(o, "errorCode") == "offline") return RedeemResult.Offline;
        if (status == 400) return RedeemResult.CodeRejected;
        return RedeemResult.Failed;
    }

    /// The cloud's /api/v1/account/summary: which of this account's local
    /// bridges are actually answering right now, independent of whether this
    /// POS's own bridge is one of them.
    public static IReadOnlyList<BridgeAccountEntry> AccountBridges(JsonObject? reply)
    {
        if (reply?["bridges"] is not JsonArray bridges) return [];
        var outb = new List<BridgeAccountEntry>();
        foreach (var b in bridges.OfType<JsonObject>()) {
            var id = Str(b, "bridgeId");
            // Entries without a usable bridgeId are skipped.
            if (id is null) continue;
            // Non-string and empty ids are dropped, and a missing array gives an empty list.
            var served = (b["servedLocationIds"] as JsonArray)?
                .Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                .OfType<string>().Where(x => x.Length > 0).ToList() ?? [];
            // Device kinds are deduplicated, keeping the order they were first seen in.
            var devices = (b["devices"] as JsonArray)?
                .OfType<JsonObject>()
                .Select(d => Str(d, "kind"))
                .OfType<string>().Distinct().ToList() ?? [];
            // Anything but a JSON boolean true counts as offline.
            var online = b["online"] is JsonValue j && j.TryGetValue<bool>(out var ol) && ol;
            outb.Add(new BridgeAccountEntry(id, online, Str(b, "homeLocationId"),
                served, Str(b["host"] as JsonObject, "hostname"), devices));
        }
        return outb;
    }

    /// Callers only care whether the answer is a JSON object or isn't.
    private static JsonObject? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try { return JsonNode.Parse(raw) as JsonObject; } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Null for a missing key, a non-string value or whitespace. Otherwise it returns the trimmed
    /// string.
    /// </summary>
    private static string? Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s)
            ? s.Trim() : null;
}
