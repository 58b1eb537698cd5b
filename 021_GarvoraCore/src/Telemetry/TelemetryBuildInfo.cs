using System.IO;
using System.Reflection;
using System.Reflection.PortableExecutable;

namespace Garvora.Core.Telemetry;

/// <summary>
/// The build-identity stamp for telemetry, derived once from this assembly: the git SHA CI baked
/// into the InformationalVersion's <c>+&lt;sha&gt;</c> suffix, plus the PDB id of the entry
/// assembly when its own stamp carries the same SHA. Null when the version isn't stamped.
/// </summary>
public static class TelemetryBuildInfo
{
    /// <summary>
    /// The terminator group stops a longer hex run from matching partway and leaves separators
    /// after the SHA, such as a dotted suffix, out of the capture; over 40 hex digits never
    /// matches.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ShaSuffix =
        new(@"\+([0-9a-fA-F]{7,40})(?:[.+-]|$)", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Lazy memoizes the reflection and file read, so the stamp is computed at most once per
    /// process and shared across threads.
    /// </summary>
    private static readonly System.Lazy<TelemetryRelease?> Detected = new(() => Detect(typeof(TelemetryBuildInfo).Assembly, System.Reflection.Assembly.GetEntryAssembly()));

    /// <summary>The memoized build release, or <c>null</c> when the version isn't stamped.</summary>
    public static TelemetryRelease? Current => Detected.Value;

    /// <summary>
    /// Extract a release SHA from an InformationalVersion: a 7–40-hex token right after <c>+</c>,
    /// followed by <c>.</c>, <c>+</c>, <c>-</c> or the end of the string, returned lowercased.
    /// Null otherwise.
    /// </summary>
    public static string? ShaOf(string? informationalVersion)
    {
        if (informationalVersion is not { } v)
        {
            return null;
        }
        var m = ShaSuffix.Match(v);
        // Lowercasing makes "+ABC1234" and "+abc1234" compare equal in Detect.
        return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
    }

    /// <summary>
    /// Derives the release from <paramref name="core"/>'s stamped SHA. The build id is taken from
    /// <paramref name="entry"/> only when its own stamp carries the same SHA.
    /// </summary>
    internal static TelemetryRelease? Detect(System.Reflection.Assembly core, System.Reflection.Assembly? entry)
    {
        var sha = ShaOf(core.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion);
        if (sha is null)
        {
            return null;
        }
        string? buildId = null;
        // A mismatched or unstamped entry assembly leaves BuildId null, so crash reports never
        // pair this SHA with another build's symbols.
        if (entry is not null && ShaOf(entry.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion) == sha)
        {
            buildId = PdbIdOf(entry);
        }
        return new TelemetryRelease(sha, null) { BuildId = buildId };
    }

    /// <summary>
    /// The PDB id of an assembly: the CodeView GUID (uppercase, no dashes) followed by the age in
    /// hex. Falls back to <c>mvid-</c> plus the manifest module's version id when the file or its
    /// CodeView entry is unavailable; null when reading fails.
    /// </summary>
    internal static string? PdbIdOf(System.Reflection.Assembly asm)
    {
        try
        {
            var path = asm.Location;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                using var stream = File.OpenRead(path);
                using var reader = new PEReader(stream);
                foreach (var debugEntry in reader.ReadDebugDirectory())
                {
                    if (debugEntry.Type == DebugDirectoryEntryType.CodeView)
                    {
                        var codeView = reader.ReadCodeViewDebugDirectoryData(debugEntry);
                        // Example: a GUID and age 1 give 32 uppercase hex digits then "1"; age 26
                        // would append "1A".
                        return codeView.Guid.ToString("N").ToUpperInvariant() + codeView.Age.ToString("X");
                    }
                }
            }
            // Reached when the path is empty, the file is missing, or no CodeView entry exists;
            // the "mvid-" prefix keeps this id apart from a real PDB id.
            return "mvid-" + asm.ManifestModule.ModuleVersionId.ToString("N");
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException or System.BadImageFormatException or System.InvalidOperationException or System.NotSupportedException)
        {
            return null;
        }
    }
}
