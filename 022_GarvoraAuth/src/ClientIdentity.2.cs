using System.Reflection;
using System.Text;

namespace Garvora.Auth;

/// <summary>
/// Identifies the calling app and its platform in the <c>X-Garvora-Client</c>
/// header (<c>App/1.2.3; Windows 11</c> …) sent with login requests.
/// </summary>
// Product identity, set by the host app. Defaults to the process
// entry-assembly identity when the setters are not used.
public static class ClientIdentity {
    /// <summary>
    /// Sent only by LoginWithCodeAsync; the other account calls go out without it.
    /// </summary>
    public const string Header = "X-Garvora-Client";
    /// <summary>Cap on the header value.</summary>
    const int MaxLen = 180;

    /// <summary>
    /// A blank or whitespace name still falls back to "GarvoraApp" in Build, because Field reduces
    /// it to nothing.
    /// </summary>
    public static string? AppName { get; set; }
    public static string? AppVersion { get; set; }

    public static IReadOnlyDictionary<string, string> Headers() =>
        new Dictionary<string, string> { [Header] = Value() };

    public static string Value() {
        var asm = Assembly.GetEntryAssembly();
        // The dots are stripped from whatever name wins, so "Garvora.Desk" is sent as
        // "GarvoraDesk".
        string app = AppName ?? asm?.GetName().Name ?? "GarvoraApp";
        string version = AppVersion ?? asm?.GetName().Version?.ToString(3) ?? "";
        // Windows 11 still reports major version 10, so builds from 22000 up are labelled "11".
        // Other platforms send no OS token.
        string os =
            OperatingSystem.IsWindows() ? "Windows " + (Environment.OSVersion.Version.Build >= 22000 ? "11" : "10") :
            OperatingSystem.IsLinux()   ? "Linux" :
            OperatingSystem.IsMacOS()   ? "macOS" : "";
        return Build(app.Replace(".", ""), version, os, "");
    }

    /// <summary>
    /// Everything is forced into short printable tokens separated by
    /// <c>; </c>.
    /// </summary>
    public static string Build(string app, string version, string os, string device) {
        string a = Field(app);
        // Field() reduces a non-blank name to at least one token, so only
        // a genuinely blank app identity needs the default.
        if (a.Length == 0) a = "GarvoraApp";
        string v = Field(version);
        var product = a + (v is { Length: > 0 } ? "/" + v : "");
        string value = string.Join("; ", new[] { product, Field(os), Field(device) }
            .Where(p => p.Length > 0));
        // Each field is capped at 48 characters, but separators and four fields can still exceed
        // 180, so the joined value is cut hard and may end mid-token.
        return value.Length > MaxLen ? value[..MaxLen] : value;
    }

    static string Field(string? raw) {
        if (string.IsNullOrEmpty(raw)) return "";
        var cleaned = new StringBuilder(raw.Length);
        foreach (char c in raw)
            cleaned.Append(c is >= ' ' and <= '~' && c != ';' ? c : ' ');
        // Runs of spaces collapse to one and the ends are trimmed, e.g. "  My\tApp " becomes "My
        // App".
        string collapsed = string.Join(' ', cleaned.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return collapsed.Length <= 48 ? collapsed : collapsed[..48];
    }
}
