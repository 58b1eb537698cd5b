using System.Linq;
using System.Reflection;
using System.Text;

namespace Garvora.Auth;

/// <summary>The tenant client-identity header: apps stamp auth calls with
/// <c>X-Garvora-Client: {App}/{Version}; {OS}; {Device}</c> so sign-ins are attributable
/// by tenant. Opt-in passenger — an unset header changes no behaviour.</summary>
public static class ClientIdentity
{
    public const string Header = "X-Garvora-Client";

    /// <summary>Wire cap (accounts service). A header longer than this is DISCARDED by the
    /// service, so <see cref="Build"/> never emits one beyond it.</summary>
    private const int MaxLen = 180;

    /// <summary>Portal product slug; defaults to the entry assembly's name with dots
    /// stripped.</summary>
    public static string? AppName { get; set; }

    /// <summary>Portal product version; defaults to the entry assembly's own version.</summary>
    public static string? AppVersion { get; set; }

    /// <summary>The header map an app passes as the per-request <c>additionalHeaders</c>
    /// parameter of its sign-in/code-login calls. This platform base reports no device
    /// detail.</summary>
    public static IReadOnlyDictionary<string, string> Headers() => new Dictionary<string, string>
    {
        [Header] = Value(),
    };

    /// <summary>The assembled, sanitized, capped header value.</summary>
    public static string Value()
    {
        var asm = Assembly.GetEntryAssembly();
        var app = AppName ?? asm?.GetName().Name ?? "GarvoraApp";
        var version = AppVersion ?? asm?.GetName().Version?.ToString(3) ?? "";
        // Windows 11 still reports major version 10; build 22000 and above is what separates them.
        var os = OperatingSystem.IsWindows()
            ? "Windows " + (Environment.OSVersion.Version.Build >= 22000 ? "11" : "10")
            : OperatingSystem.IsLinux() ? "Linux"
            : OperatingSystem.IsMacOS() ? "macOS" : "";
        // Dots are stripped from the app name, e.g. "Garvora.Pos" becomes "GarvoraPos". The empty
        // device segment is always dropped by Build.
        return Build(app.Replace(".", ""), version, os, "");
    }

    /// <summary>Assemble <c>{App}/{Version}; {OS}; {Device}</c>, dropping empty segments;
    /// each segment sanitized (printable ASCII sans <c>;</c>), collapsed, and the whole
    /// capped at 180 chars.</summary>
    public static string Build(string app, string version, string os, string device)
    {
        var a = Field(app);
        var head = a.Length == 0 ? "GarvoraApp" : a;
        var v = Field(version);
        // An empty version yields a bare "App" with no trailing slash.
        var headWithVersion = head + (v is { Length: > 0 } ? "/" + v : "");
        var value = string.Join("; ",
            new[] { headWithVersion, Field(os), Field(device) }.Where(p => p.Length > 0));
        // Fields are each capped at 48, so 48 + 49 + 50 + 50 = 197 is possible. The overall 180
        // cap can still cut into the OS or device segment.
        return value.Length <= MaxLen ? value : value[..MaxLen];
    }

    private static string Field(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
            sb.Append(ch is >= ' ' and <= '~' && ch != ';' ? ch : ' ');
        // Collapses runs of spaces and trims the ends. A field made only of replaced characters
        // becomes "" and is then dropped.
        var collapsed = string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return collapsed.Length <= 48 ? collapsed : collapsed[..48];
    }
}
