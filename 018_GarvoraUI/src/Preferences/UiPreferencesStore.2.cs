using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garvora.UI.Localization;

namespace Garvora.UI.Preferences;

/// <summary>
/// JSON persistence for <see cref="UiPreferences"/>: one <c>ui-preferences.json</c> holding
/// three keys — <c>theme</c>, <c>density</c> and <c>language</c> — with enum names in camelCase
/// (<c>"theme": "dark"</c>, <c>"density": "large"</c>, <c>"language": "de"</c>; an absent
/// <c>language</c> means follow the system).
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description><b>Shared defaults</b> — <c>appDefaults</c> is each app's own built-in
/// default, used when the file is absent or unreadable, and for a key absent from an otherwise
/// valid file.</description></item>
/// <item><description><b>Defensive load</b> — a missing file, a syntactically invalid document or
/// an unknown enum name yield <see cref="Defaults"/>, never an exception; a stored language code
/// that is no longer supported falls back to the system language.</description></item>
/// <item><description><b>Torn-write safe</b> — writes go to a sibling <c>.tmp</c> then a
/// rename, so a concurrent <see cref="Load"/> never sees a half-written file. (No cross-process
/// write lock.)</description></item>
/// </list>
/// </remarks>
public sealed class UiPreferencesStore
{
    /// <summary>The on-disk file name.</summary>
    public const string FileName = "ui-preferences.json";

    /// <param name="filePath">The JSON file to read from and write to.</param>
    /// <param name="appDefaults">
    /// The host app's built-in defaults — the values used when nothing valid is stored.
    /// <see langword="null"/> means the Garvora library default
    /// (<see cref="UiPreferences.Default"/>: follow the system theme, normal density, and the system language).
    /// </param>
    public UiPreferencesStore(string filePath, UiPreferences? appDefaults = null)
    {
        FilePath = filePath;
        // A null appDefaults falls back once here, so Defaults is never null for Load.
        Defaults = appDefaults ?? UiPreferences.Default;
    }

    /// <summary>The JSON file this instance reads from and writes to.</summary>
    public string FilePath { get; }

    /// <summary>The built-in defaults applied for anything that cannot be loaded.</summary>
    public UiPreferences Defaults { get; }

    /// <summary>
    /// Loads the preferences: a missing, unreadable or invalid file yields <see cref="Defaults"/>;
    /// an absent value falls back to that field's default while the rest of the file still applies,
    /// and a language code <see cref="GarvoraLanguage.Of"/> doesn't support follows the system.
    /// Never throws.
    /// </summary>
    public UiPreferences Load()
    {
        try
        {
            // A missing file is the normal first-run state, so it returns the defaults without
            // entering the exception path.
            if (!File.Exists(FilePath))
                return Defaults;

            // A document that is the JSON literal null deserializes to a null Dto; that case also
            // yields the defaults rather than an empty record.
            var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(FilePath), Json);
            if (dto is null)
                return Defaults;

            // Per-property fallback: an absent enum value becomes the app's default for that
            // property. Language resolves through the catalogue (aliases such as "iw" -> "he"
            // fold first); an absent code yields the app default, while an unsupported, empty or
            // whitespace-only code follows the system.
            return new UiPreferences(
                Theme: dto.Theme ?? Defaults.Theme,
                Density: dto.Density ?? Defaults.Density,
                Language: GarvoraLanguage.Of(dto.Language)?.Code ?? (dto.Language is null ? Defaults.Language : null));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only read, parse and access failures are caught; any other exception type still
            // propagates to the caller.
            return Defaults;
        }
    }

    /// <summary>Saves the preferences (creating parent directories; crash-safe temp-file-then-rename).</summary>
    public void Save(UiPreferences prefs)
    {
        // GetFullPath first so a bare file name still yields a directory (the current one) instead
        // of an empty string.
        var directory = Path.GetDirectoryName(Path.GetFullPath(FilePath))!;
        Directory.CreateDirectory(directory);

        // The temp file sits beside the target so the rename stays on the same volume; a leftover
        // .tmp from an interrupted save is simply overwritten next time.
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new Dto(prefs.Theme, prefs.Density, prefs.Language), Json));
        // overwrite: true replaces an existing file in one step; without it every save after the
        // first would throw.
        File.Move(temp, FilePath, overwrite: true);
    }

    /// <summary>
    /// One shared options instance is reused for both reading and writing, so the naming policy and
    /// enum converter always match between Save and Load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Enums round-trip as names ("dark"), not backing integers; integer values are still
        // accepted on read.
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>The on-disk shape; every field is nullable so an absent key falls back to the default.</summary>
    private sealed record Dto(ThemeChoice? Theme, UiDensity? Density, string? Language);
}
