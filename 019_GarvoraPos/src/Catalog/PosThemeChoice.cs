namespace Garvora.Pos.Catalog;

using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>What the switch says about this device.</summary>
public enum PosThemeMode
{
    /// <summary>Whatever the site wants.</summary>
    Site,
    /// <summary>One chosen look on this device only.</summary>
    Own
}

/// <summary>
/// Which look this device wears: the site's, or <see cref="PosThemeMode.Own"/> with one chosen look the
/// device keeps regardless of the site.
/// </summary>
public sealed record PosDeviceTheme(PosThemeMode Mode = PosThemeMode.Site, string? OwnId = null);

/// <summary>The resolved panel id, with its base and accent when the site is the source.</summary>
public sealed record PosThemeRequest(string Id, string? Base, string? Accent);

/// <summary>
/// The pure rule for what to wear: id, independent dark base and accent.
/// </summary>
public static class PosThemeChoice
{
    /// <summary>
    /// Both fallbacks are returned even when the known set lacks them.
    /// </summary>
    public const string DefaultId = "light";
    public const string DarkId = "dark";

    /// <summary>
    /// What to wear and what to draw the accent for. An unknown id never stays: the site's known id, then
    /// the dark preset when the site's base is dark, then the light preset. Base and accent are the site's
    /// own whenever the site is the source of what is worn.
    /// </summary>
    public static PosThemeRequest Pick(PosThemeSource site, PosDeviceTheme device, IReadOnlyCollection<string> known)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(known);

        // Own mode ignores the site completely, including its base and accent.
        if (device.Mode == PosThemeMode.Own)
        {
            // An unknown or missing own id falls back to light, even when the site's base is dark.
            return new PosThemeRequest(Known(device.OwnId, known) ?? DefaultId, null, null);
        }
        // Example: site Id "neon" not known and Base "dark" gives "dark"; with no base it gives
        // "light".
        var id = Known(site.Id, known) ?? (site.Base == DarkId ? DarkId : DefaultId);
        // Base and accent pass through even when the id fell back.
        return new PosThemeRequest(id, site.Base, site.Accent);
    }

    /// <summary>The id the site's own choice resolves to.</summary>
    public static string SiteId(PosThemeSource site, IReadOnlyCollection<string> known)
        => Pick(site, new PosDeviceTheme(), known).Id;

    /// <summary>
    /// A null id is never known.
    /// </summary>
    private static string? Known(string? id, IReadOnlyCollection<string> known)
        => id is not null && known.Contains(id) ? id : null;
}

/// <summary>
/// This device's remembered answer, kept in a small JSON file: what the switch says about it, and the site
/// the pages last wore.
/// </summary>
public sealed class PosThemeChoiceStore
{
    public const string FileName = "pos-theme.json";

    public PosThemeChoiceStore(string path) => Path = path;

    public string Path { get; }

    /// <summary>Both parts, or the defaults when the file is missing or unreadable.</summary>
    public (PosDeviceTheme Device, PosThemeSource LastSite) Load()
    {
        try
        {
            // A missing file, or JSON whose root is not an object, gives the defaults.
            if (!File.Exists(Path)
                || JsonNode.Parse(File.ReadAllText(Path)) is not JsonObject o)
            {
                return (new PosDeviceTheme(), new PosThemeSource());
            }
            // Any mode other than "own" means Site. The own id is read even in Site mode, so
            // switching back to Own restores it.
            var device = new PosDeviceTheme(Str(o, "mode") == "own" ? PosThemeMode.Own : PosThemeMode.Site, Str(o, "own"));
            // A "site" value that is not an object reads as an empty source.
            var s = o["site"] as JsonObject;
            return (device, s is null
                ? new PosThemeSource()
                : new PosThemeSource(Str(s, "id"), Str(s, "base"), Str(s, "accent")));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return (new PosDeviceTheme(), new PosThemeSource());
        }
    }

    /// <summary>The operator's answer, kept. The site remembered alongside it is untouched.</summary>
    public void SaveDevice(PosDeviceTheme device) => Save(device, Load().LastSite);

    /// <summary>What the pages wore last, kept unless it is already the remembered one.</summary>
    public void SaveLastSite(PosThemeSource site)
    {
        // Reload first, because Save rewrites both parts and the device part must survive.
        var (device, lastSite) = Load();
        // Record equality compares the three fields, so an unchanged site costs no write.
        if (lastSite == site)
        {
            return;
        }
        Save(device, site);
    }

    private void Save(PosDeviceTheme device, PosThemeSource site)
    {
        var o = new JsonObject
        {
            ["mode"] = device.Mode == PosThemeMode.Own ? "own" : "site"
        };
        // A null own id is left out, and Load reads the missing key back as null.
        if (device.OwnId is { } own)
        {
            o["own"] = own;
        }
        // Written even when empty; Load reads it back as an empty source.
        var s = new JsonObject();
        if (site.Id is { } id)
        {
            s["id"] = id;
        }
        if (site.Base is { } themeBase)
        {
            s["base"] = themeBase;
        }
        if (site.Accent is { } accent)
        {
            s["accent"] = accent;
        }
        o["site"] = s;
        try
        {
            var dir = System.IO.Path.GetDirectoryName(Path);
            // A bare file name has no directory part, so nothing is created.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Write to a side file, then move it over the target. An interrupted write leaves the
            // previous file rather than a half-written one.
            var tmp = Path + ".tmp";
            File.WriteAllText(tmp, o.ToJsonString());
            File.Move(tmp, Path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: a preference that cannot be kept is not worth a failure.
        }
    }

    /// <summary>
    /// Unlike PosThemeSource, no trimming: only empty strings are dropped.
    /// </summary>
    private static string? Str(JsonObject o, string key)
        => o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String && v.GetValue<string>() is { Length: > 0 } s
            ? s
            : null;
}
