namespace Garvora.Sync;

/// <summary>
/// The stable LAN diagnostic reason set.
///
/// These are domain identifiers, not UI text.
/// </summary>
public static class LanDiagnosticReason {
    /// <summary>
    /// Values are exact identifiers. Changing a string changes what callers compare against.
    /// </summary>
    public const string OkCloudAndLan = "ok_cloud_and_lan";
    public const string OkLanOnly = "ok_lan_only";
    public const string SoloDevice = "solo_device";
    public const string NotOnWifi = "not_on_wifi";
    public const string PermissionDenied = "permission_denied";
    public const string DisabledByOwner = "disabled_by_owner";
    public const string NoGrantOrExpired = "no_grant_or_expired";
    public const string WifiIsolated = "wifi_isolated";
    public const string Searching = "searching";
    public const string DiscoveryUnavailable = "discovery_unavailable";

    /// <summary>The complete set of valid reasons.</summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal) {
        OkCloudAndLan, OkLanOnly, SoloDevice, NotOnWifi, PermissionDenied,
        DisabledByOwner, NoGrantOrExpired, WifiIsolated, Searching, DiscoveryUnavailable,
    };
}
