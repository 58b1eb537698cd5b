using System;
using System.Globalization;
using Garvora.UI.Strings;

namespace Garvora.UI.Localization;

/// <summary>
/// Garvora's runtime language selection — the shared kit's UI language that drives the localized
/// <c>GarvoraStrings</c>: a single two-character BCP‑47 language subtag, a per-application persisted override, and
/// a system follow that tracks the OS culture. Language is resolved per
/// call, so switching it needs no restart; raising <see cref="Changed"/> lets a view re-stamp its text.
/// </summary>
/// <remarks>
/// Two-character language subtags only — per <see cref="Key"/> a full language tag (<c>gl-ES</c> · <c>en-US</c>)
/// reduces to its language subtag first, and only a code listed in the catalog is ever accepted, so a culture
/// name can never pin Garvora to a language it does not translate. Garvora never disturbs the host's own culture.
/// </remarks>
public static class GarvoraLanguage
{
  /// <summary>
  /// null means no override, and Current then follows System.
  /// </summary>
  private static  string?                _override;
  /// <summary>
  /// Stored as a delegate so the culture is re-read on every call. A change in the OS culture is
  /// picked up without any restart.
  /// </summary>
  private static  Func<string>           _system = () => CultureInfo.CurrentUICulture.Name;

  /// <summary>Raised when <see cref="Current"/> changes; a view re-stamps its visible text.</summary>
  public static event EventHandler? Changed;

  /// <summary>Reduces a language key — a two-character language subtag, or a configured culture
  /// name like <c>en-US</c> — to lower-case two-character language subtag; <c>null</c>/blank → <c>""</c>. The
  /// single place that rule lives.</summary>
  public static string Key(string? localeOrCode)
  {
    // The blank result "" matches no catalog code, so Of treats it as unknown.
    if (string.IsNullOrWhiteSpace(localeOrCode))
      return "";
    var raw = localeOrCode.Trim().ToLowerInvariant();
    // Either separator is accepted, so "en_US" and "en-US" both reduce to "en".
    var sep = raw.IndexOfAny(['-', '_']);
    var lang = sep < 0 ? raw : raw[..sep];
    // ISO retired codes real locale data still carries, mapped to the current code, so `iw-IL`/`in-ID` keep
    // resolving instead of falling out.
    return lang switch
    {
      "iw" => "he",
      "in" => "id",
      "nb" or "nn" => "no",
      "ge" => "ka",
      _    => lang,
    };
  }

  /// <summary>The catalog entry for a language key, or <c>null</c> for an unknown code.</summary>
  public static GarvoraLanguageInfo? Of(string? localeOrCode)
  {
    var key = Key(localeOrCode);
    return key.Length == 0
      ? null
      : Array.Find(GarvoraLanguages.All, l => l.Code == key);
  }

  /// <summary>The per-application override, or <c>null</c> to follow the system culture.</summary>
  public static string? Override => _override;

  /// <summary>The language in effect when no override is set — the system culture, resolved and validated.</summary>
  public static string System => Of(_system())?.Code ?? "en";

  /// <summary>The language in effect: the override, else <see cref="System"/>.</summary>
  public static string Current => _override ?? System;

  /// <summary>The catalog entry for <see cref="Current"/> — the language menu's own join with the source of
  /// truth, so it can never name a code <see cref="GarvoraLanguages.All"/> does not list.</summary>
  public static GarvoraLanguageInfo CurrentInfo
    => Of(Current) ?? GarvoraLanguages.All[0];

  /// <summary>Whether a language key is written right to left. Decided by an explicit code list rather than
  /// <c>CultureInfo</c>, so the answer does not drift with the runtime's culture data.</summary>
  public static bool IsRightToLeft(string? code)
    => Key(code) is "ar" or "fa" or "he" or "ur";

  /// <summary>Whether <see cref="Current"/> is right to left.</summary>
  public static bool CurrentIsRightToLeft => IsRightToLeft(Current);

  /// <summary>
  /// The culture <see cref="GarvoraStringTable"/> interpolates culture-sensitive arguments against, so a switch
  /// re-stamps dates and numbers into the language the strings now read in. Falls back to the invariant culture
  /// when the runtime has no culture for the tag on this machine, so formatting never throws.
  /// </summary>
  public static CultureInfo Culture
  {
    get
    {
      // Tag comes from CurrentInfo, so it always belongs to a catalog entry. Only a culture this
      // machine lacks falls back to invariant.
      try { return CultureInfo.GetCultureInfo(CurrentInfo.Tag); }
      catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }
  }

  /// <summary>
  /// Sets the per-application override; <c>null</c>, blank, or an unknown code clears it. Raises
  /// <see cref="Changed"/> only when the effective language actually changes.
  /// </summary>
  public static void SetOverride(string? localeOrCode)
  {
    // The effective language is captured first so Changed fires only on a real change. Setting an
    // override equal to the system language raises nothing.
    var before = Current;
    // An unknown or blank code stores null, which clears the override instead of pinning an
    // untranslated language.
    _override  = Of(localeOrCode)?.Code;
    if (Current != before)
      Changed?.Invoke(null, EventArgs.Empty);
  }

  /// <summary>
  /// Sets the override and persists it. The host wires this from its own preferences store in one line at
  /// startup: <c>GarvoraLanguage.Persist = s =&gt; store.Save(store.Load() with { Language = s })</c>.
  /// </summary>
  public static Action<string?>? Persist { get; set; }

  /// <summary>Choose-and-persist: <see cref="SetOverride"/> plus the host's <see cref="Persist"/> hook.</summary>
  public static void Choose(string? localeOrCode)
  {
    SetOverride(localeOrCode);
    // Persists the normalized override rather than the raw argument, so an unknown code is saved
    // as null. It persists even when nothing changed.
    Persist?.Invoke(_override);
  }

  /// <summary>
  /// Replaces the system-culture source (default: the host's <c>CultureInfo.CurrentUICulture.Name</c>) —
  /// the one place a host wires a platform-specific culture query in.
  /// </summary>
  public static void SetSystemSource(Func<string> source)
  {
    ArgumentNullException.ThrowIfNull(source);
    // Same before/after comparison as SetOverride. A new source that resolves to the same language
    // raises nothing, and it never matters while an override is set.
    var before = Current;
    _system    = source;
    if (Current != before)
      Changed?.Invoke(null, EventArgs.Empty);
  }
}
