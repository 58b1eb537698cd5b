using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Platform.Notifications;

public static class PushContract
{
    public const string Platform = "windows";
    public const string ProviderWns = "wns";

    public const string WnsHostSuffix = ".notify.windows.com";

    /// True only for an absolute https URI without user info, on a host below
    /// the WNS suffix, on port 443.
    public static bool IsWnsChannel(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(u.UserInfo)) return false;
        var host = u.Host.ToLowerInvariant();
        // The length check rejects the bare suffix; the dot in the suffix means only subdomains
        // match, e.g. "db5.notify.windows.com".
        return host.EndsWith(WnsHostSuffix, StringComparison.Ordinal)
               && host.Length > WnsHostSuffix.Length
               && u.Port == 443;
    }

    /// <summary>
    /// Launch URI scheme for a surface, e.g. "pos" gives "garvora-pos".
    /// </summary>
    public static string Protocol(string surface) => "garvora-" + surface;

    /// The default surface list for app-side logic.
    public static readonly IReadOnlyList<string> WnsSurfaces =
        ["business", "work", "pos", "kds", "courier", "display", "camera", "field"];
}
