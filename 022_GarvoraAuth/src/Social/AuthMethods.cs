/*
 * Parses sign-in configuration from a JSON object and derives which social sign-in methods to
 * offer. Parse reads the cloud, brand, channel, method lists and a per-provider mode map. Social
 * then checks a fixed provider order against those lists and modes. The cloud decides which
 * providers fit and whether the configured mode is kept or replaced by native.
 */
using System.Text.Json.Nodes;
using Garvora.Auth.Net;

namespace Garvora.Auth.Social;

public sealed record AuthMethods(
    string Cloud,
    string Brand,
    string Channel,
    IReadOnlyList<string> Methods,
    IReadOnlyList<string> ExtraMethods,
    IReadOnlyDictionary<string, string> Modes,
    IReadOnlyList<string>? CodeMethods = null,
    string? App = null)
{
    public const string CloudAws = "aws";
    public const string CloudYc = "yc";

    public const string LoginCode = "login_code";
    public const string DeviceCode = "device_code";

    /// <summary>Устройства умеют подтверждать вход кодом.</summary>
    public bool HasDeviceCode =>
        (CodeMethods ?? new[] { LoginCode }).Contains(DeviceCode);

    public IReadOnlyList<SocialMethod> Social
    {
        get
        {
            var yc = Cloud == CloudYc;
            var followed = Methods.Concat(ExtraMethods)
                .Select(SocialProviders.Of)
                .OfType<SocialProvider>()
                .ToHashSet();

            var result = new List<SocialMethod>();
            // This fixed order sets the output order, whatever order the lists use. A provider is
            // kept only if Methods or ExtraMethods names it and its mode maps to a value.
            foreach (var p in new[] { SocialProvider.Google, SocialProvider.Apple, SocialProvider.Yandex, SocialProvider.Sber })
            {
                if (!followed.Contains(p)) continue;
                var mode = SocialProviders.ModeOf(Modes.GetValueOrDefault(SocialProviders.Wire(p)));
                if (mode is null) continue;
                // For example, on "yc" with Yandex in web mode, Yandex fits. On "aws", Google fits
                // in any mode and Yandex never does. Apple needs web mode on either cloud.
                var fits = p switch
                {
                    SocialProvider.Google => !yc,
                    SocialProvider.Apple => mode == SocialMode.Web,
                    SocialProvider.Yandex or SocialProvider.Sber => yc && mode == SocialMode.Web,
                    _ => false,
                };
                // Outside "yc", every kept method is reported as native, whatever its configured
                // mode.
                if (fits) result.Add(new SocialMethod(p, yc ? mode.Value : SocialMode.Native));
            }
            return result;
        }
    }

    public static AuthMethods? Parse(JsonObject o)
    {
        var cloud = JsonRead.Str(o, "cloud");
        // Without a "cloud" string, the whole object is rejected.
        if (cloud is null) return null;

        var modes = new Dictionary<string, string>(StringComparer.Ordinal);
        if (JsonRead.Obj(o, "modes") is JsonObject m)
            foreach (var (k, v) in m)
                if (v is JsonValue jv && jv.TryGetValue<string>(out var mv)) modes[k] = mv;

        return new AuthMethods(
            cloud,
            JsonRead.Str(o, "brand") ?? "",
            JsonRead.Str(o, "channel") ?? "",
            JsonRead.Strings(o, "authMethods") ?? Array.Empty<string>(),
            JsonRead.Strings(o, "extraMethods") ?? Array.Empty<string>(),
            modes,
            o["codeMethods"] is JsonArray ? (JsonRead.Strings(o, "codeMethods") ?? Array.Empty<string>()) : null,
            JsonRead.NonBlank(o, "app"));
    }
}
