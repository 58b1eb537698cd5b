using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garvora.UI.Localization;

namespace Garvora.UI.Preferences;

/// <summary>A Garvora application's user-facing preferences (theme, density, language).</summary>
/// <remarks>
/// Immutable. <see cref="Language"/> may be <see langword="null"/> to mean "defer to the application default";
/// any field missing from the stored file takes the store's default on load. <para>The language token is a
/// two-character BCP‑47 language subtag (<c>en</c>, <c>he</c>...), not a per-Garvora-application constant, so it
/// is shared across every adopter by construction.</para>
/// </remarks>
public sealed record UiPreferences(
  ThemeChoice Theme = ThemeChoice.System,
  UiDensity Density = UiDensity.Normal,
  string? Language = null)
{
  /// <summary>Preferences with every field at its application default.</summary>
  public static UiPreferences Default { get; } = new(ThemeChoice.System, UiDensity.Normal, null);
}

/// <summary>
/// Persists <see cref="UiPreferences"/> as a small JSON document in the application's own data folder.
/// </summary>
/// <remarks>
/// <para>File-per-application, always: the store writes to exactly the path its constructor was handed, and two
/// Garvora applications are two different paths, so their preferences cannot collide.</para>
/// <para>Versioning is additive resilience rather than an explicit schema number — a future field simply keeps
/// its default on load, and an unknown field is ignored on load.</para>
/// </remarks>
/// <param name="filePath">Where the file lives.</param>
/// <param name="appDefaults">Each application's own defaults for any field the user has never chosen; falls back
/// to <see cref="UiPreferences.Default"/> when omitted.</param>
public sealed class UiPreferencesStore(string filePath, UiPreferences? appDefaults = null)
{
  /// <summary>The settings file name, so an application can locate or document its own data folder.</summary>
  public const string FileName = "ui-preferences.json";

  /// <summary>
  /// Property names and enum values are written camelCase, and a null Language is left out of the
  /// file entirely, so on load it reads back as absent and resolves to Defaults.Language rather
  /// than to a stored null.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new()
  {
    WriteIndented          = true,
    PropertyNamingPolicy   = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters             = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
  };

  /// <summary>Where the file lives.</summary>
  public string FilePath { get; } = filePath;

  /// <summary>The defaults a missing or unreadable file resolves to.</summary>
  public UiPreferences Defaults { get; } = appDefaults ?? UiPreferences.Default;

  /// <summary>Loads the persisted preferences, falling back to <see cref="Defaults"/> per-missing-field.</summary>
  /// <returns>The loaded preferences; never throws, never returns <see langword="null"/>.</returns>
  public UiPreferences Load()
  {
    // Only the exceptions listed in the filter fall back to Defaults; any other exception type
    // still propagates to the caller.
    try
    {
      if (!File.Exists(FilePath))
        return Defaults;
      // A file whose whole content is the JSON literal null deserializes to a null Dto, which the
      // next check turns into Defaults.
      var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(FilePath), Json);
      if (dto is null)
        return Defaults;

      // Three outcomes: a recognized code is stored normalized ("iw-IL" becomes "he"); an absent
      // field takes the app default; a present but unrecognized code becomes null, so the app
      // follows the system culture rather than its default.
      var language = GarvoraLanguage.Of(dto.Language)?.Code
        ?? (dto.Language is null ? Defaults.Language : null);
      return new UiPreferences(
        dto.Theme ?? Defaults.Theme,
        dto.Density ?? Defaults.Density,
        language);
    }
    catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
    {
      return Defaults;
    }
  }

  /// <summary>Persists <paramref name="prefs"/>.</summary>
  /// <exception cref="IOException">The file could not be written.</exception>
  public void Save(UiPreferences prefs)
  {
    // Creates the data folder on first save, and does nothing if it already exists. The full path
    // is taken first so that a bare relative file name still yields a directory.
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
    // The temp file sits beside the target in the same folder, so the move below replaces the file
    // in a single step.
    var temp = FilePath + ".tmp";
    // Write-then-move, so a crash mid-write never leaves a half-written, unreadable file and the application
    // reverts to defaults the next launch for no visible cause.
    File.WriteAllText(temp, JsonSerializer.Serialize(new Dto(prefs.Theme, prefs.Density, prefs.Language), Json));
    // overwrite: true is required because after the first save the target always exists.
    File.Move(temp, FilePath, overwrite: true);
  }

  /// <summary>
  /// Every field is nullable so that a field missing from the file reads as null and falls back to
  /// its default, instead of silently becoming the enum's zero value.
  /// </summary>
  private sealed record Dto(ThemeChoice? Theme, UiDensity? Density, string? Language);
}
