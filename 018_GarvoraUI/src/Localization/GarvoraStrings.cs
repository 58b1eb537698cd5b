using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Resources;
using Garvora.UI.Strings;

namespace Garvora.UI.Localization;

/// <summary>Registry of Garvora's per-language string tables.</summary>
/// <remarks>
/// Tables are discoverable by id and by a <c>"tableId.key"</c> reference.
/// </remarks>
public static class GarvoraStrings
{
  /// <summary>
  /// Ordinal comparison makes table ids case-sensitive. The concurrent dictionary lets tables
  /// register while other threads look them up.
  /// </summary>
  private static readonly ConcurrentDictionary<string, GarvoraStringTable> Tables = new(StringComparer.Ordinal);

  /// <summary>Registers a table under its id, replacing any earlier table with the same id.</summary>
  public static void Register(GarvoraStringTable table) => Tables[table.Id] = table;

  /// <summary>The table registered under an id, or <c>null</c>.</summary>
  public static GarvoraStringTable? Find(string id) => Tables.TryGetValue(id, out var t) ? t : null;

  /// <summary>Every registered table; a snapshot, safe to iterate while tables register.</summary>
  public static IReadOnlyCollection<GarvoraStringTable> All => Tables.Values.ToArray();

  /// <summary>
  /// Resolves a <c>"tableId.key"</c> reference to its table and the key within it, or <c>null</c> when
  /// the reference has no id part or names an unregistered table. The first dot separates them, so a key
  /// may itself contain dots.
  /// </summary>
  public static (GarvoraStringTable Table, string Key)? Resolve(string reference)
  {
    var dot = reference.IndexOf('.');
    // dot <= 0 rejects both a reference with no dot (-1) and one starting with a dot; a trailing
    // dot would leave an empty key. "nav.home.title" resolves to table "nav", key "home.title".
    if (dot <= 0 || dot == reference.Length - 1)
      return null;
    return Find(reference[..dot]) is { } table
      ? (table, reference[(dot + 1)..])
      : null;
  }
}

/// <summary>
/// One language's worth of Garvora strings, backed by compiled <c>.resources</c> files and an optional
/// per-application overlay.
/// </summary>
/// <remarks>
/// <para>
/// Layering, per <see cref="Get(string)">lookup</see>: the application overlay fills first when one is wired
/// (the host decides which overlays exist, and the table names no file, source or path of any of them), then
/// this table's own language, then English, then the key itself — so a missing translation degrades to English
/// and never to a blank.
/// </para>
/// </remarks>
public sealed class GarvoraStringTable : INotifyPropertyChanged
{
  /// <summary>
  /// The cache also stores null for a language with no embedded resource, so a missing file is
  /// probed once and not on every lookup.
  /// </summary>
  private readonly ConcurrentDictionary<string, ResourceSet?> _sets = new(StringComparer.Ordinal);
  private readonly Assembly _assembly;

  /// <param name="assembly">The assembly the resources are embedded in.</param>
  /// <param name="resourceBase">The resource base, e.g. <c>Garvora.UI.Strings.GarvoraStrings</c>; the
  /// English file is <c>{base}.resources</c> and each other language is
  /// <c>{base}.{code}.resources</c>.</param>
  /// <param name="id">The registry id — the namespace <c>"id.key"</c> references resolve through.</param>
  public GarvoraStringTable(Assembly assembly, string resourceBase, string id)
  {
    _assembly    = assembly;
    ResourceBase = resourceBase;
    // The handler below subscribes to a static event, so the event keeps every constructed table
    // reachable for the life of the process.
    Id           = id;

    // A language switch makes every binding to the indexer re-read its text.
    GarvoraLanguage.Changed += (_, _) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
  }

  /// <summary>The registry id — and thus the key namespace.</summary>
  public string Id { get; }

  /// <summary>The resource base this table's language files are found under.</summary>
  public string ResourceBase { get; }

  /// <inheritdoc/>
  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>
  /// The host-supplied layering hook: called first on every <see cref="Get(string)"/> and
  /// <see cref="Format(string, (string, object?)[])"/>, and a non-empty answer wins — ahead of this table's
  /// own language files, ahead of English, and ahead of the key. The host decides which overlays exist and
  /// where they live; an empty or absent answer falls through to the table's own resources unchanged.
  /// </summary>
  public Func<string, string?, string?>? Overlay { get; set; }

  /// <summary>Indexer convenience for binding: resolves <paramref name="key"/> against <see cref="GarvoraLanguage.Current"/>.</summary>
  public string this[string key] => Get(key);

  /// <summary>
  /// Resolves a key against <see cref="GarvoraLanguage.Current"/>. English fallback inside a non-English
  /// table is automatic; a key missing from English too answers with the key itself, keeping every
  /// unfilled literal visible instead of blank.
  /// </summary>
  public string Get(string key) => Get(key, GarvoraLanguage.Current);

  /// <summary>Resolution against an explicit language, overlay first, falling back as in <see cref="Get(string)"/>.</summary>
  public string Get(string key, string language)
  {
    // Both null and "" from the overlay fall through to the table's own resources.
    var overlaid = Overlay?.Invoke(key, language);
    if (overlaid is { Length: > 0 })
      return overlaid;
    // English is skipped here because the line after this block looks it up anyway; this avoids a
    // second lookup.
    if (language != "en")
      if (Set(language)?.GetString(key) is { } own)
        return own;
    // Returning the key itself keeps an untranslated entry visible instead of blank.
    return Set("en")?.GetString(key) ?? key;
  }

  /// <summary>
  /// Whether this table's OWN resources carry a value for <paramref name="key"/> in
  /// <paramref name="language"/> — never counting the English fallback through.
  /// </summary>
  public bool HasOwn(string key, string language)
    => (language == "en"
      ? Set("en")?.GetString(key)
      : Set(language)?.GetString(key))
      is not null;

  /// <summary>
  /// Resolves a key and substitutes named holes — <c>{name}</c> in the catalog, each filled from its tuple
  /// whose name matches — formatting culture-sensitive values against <see cref="GarvoraLanguage.Culture"/> so a
  /// language switch re-stamps them. Unmatched holes and unknown names stay verbatim.
  /// </summary>
  public string Format(string key, params (string Name, object? Value)[] values)
    => StringTemplate.Fill(Get(key), values, GarvoraLanguage.Culture);

  /// <summary>
  /// Resolves a key and substitutes positional holes — <c>%1$s</c>/<c>%2$d</c> or sequential <c>%s</c>/<c>%d</c> — filling each from <paramref name="args"/> in order and formatting culture-sensitive values
  /// against <see cref="GarvoraLanguage.Culture"/>. Unmatched holes and out-of-range indexes stay verbatim.
  /// </summary>
  public string FormatPositional(string key, params object?[] args)
    => StringTemplate.FillPositional(Get(key), args, GarvoraLanguage.Culture);

  /// <summary>
  /// The factory is static and receives the table as state, so it captures nothing. With base
  /// "Garvora.UI.Strings.GarvoraStrings", "he" maps to
  /// "Garvora.UI.Strings.GarvoraStrings.he.resources".
  /// </summary>
  private ResourceSet? Set(string language) => _sets.GetOrAdd(language, static (l, self) =>
  {
    var resourceName = l == "en"
      ? self.ResourceBase + ".resources"
      : self.ResourceBase + "." + l + ".resources";
    var stream = self._assembly.GetManifestResourceStream(resourceName);
    return stream is null ? null : new ResourceSet(stream);
  }, this);
}
