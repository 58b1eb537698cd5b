using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.UI.Localization;

/// <summary>
/// Named runtime substitution over a resolved catalog string — <c>{name}</c> holes filled from an ordered set
/// of values, each rendered against a <see cref="CultureInfo"/> so a culture-sensitive value (a timestamp, a
/// byte size, a count) is locale-formatted. The template carries the sentence AND the formatting between the
/// holes; the caller supplies only the data. Holes with no matching value stay verbatim, so an unfilled
/// <c>{name}</c> is a visible, greppable signal rather than a blank.
/// </summary>
public static partial class StringTemplate
{
  /// <summary>
  /// The cached, source-generated matcher for <c>{name}</c> holes.
  /// </summary>
  [GeneratedRegex(@"\{(\w+)\}")]
  private static partial Regex NamedRe();

  /// <summary>
  /// Substitutes each named hole from <paramref name="values"/> — <c>{name}</c> becomes the first value whose
  /// <c>Name</c> matches — rendering every <see cref="IFormattable"/> value via
  /// <c>value.ToString(null, culture)</c>; <c>null</c> becomes empty text. Culture defaults to
  /// <see cref="CultureInfo.CurrentCulture"/>.
  /// </summary>
  public static string Fill(string template, IReadOnlyList<(string Name, object? Value)> values,
    IFormatProvider? culture = null)
  {
    // With no values the template comes back untouched, so every hole in it stays verbatim.
    if (values.Count == 0)
      return template;
    // Strings pass through unchanged. IFormattable values use the general format in the given
    // culture, so 1.5 renders as "1,5" under de-DE.
    string Render(object? v) => v switch
    {
      null         => "",
      string s     => s,
      IFormattable f => f.ToString(null, culture ?? CultureInfo.CurrentCulture),
      _            => v.ToString() ?? "",
    };
    // \w+ also matches digits and underscores, so {0} and {file_name} are named holes too.
    return NamedRe().Replace(template, m =>
    {
      // A linear scan in which the first tuple with a matching name wins, so a later duplicate
      // name is ignored.
      foreach (var (name, v) in values)
        if (name == m.Groups[1].Value)
          return Render(v);
      return m.Value; // no value for this hole — leave it verbatim
    });
  }

  /// <summary>
  /// The cached, source-generated matcher for <c>%s</c>/<c>%d</c> holes, their positional forms, and the
  /// literal percent <c>%%</c>.
  /// </summary>
  [GeneratedRegex(@"%(?:(\d+)\$)?([sd%])")]
  private static partial Regex PositionalRe();

  /// <summary>
  /// Substitutes <c>%s</c>/<c>%d</c> holes from <paramref name="args"/> in order, supporting the
  /// positional forms <c>%1$s</c>/<c>%2$d</c>; <c>%%</c> is a literal percent. Each
  /// filled value takes the same locale-aware render as <see cref="Fill(string, IReadOnlyList{ValueTuple{string,object}}, IFormatProvider)"/>;
  /// an out-of-range position stays verbatim. Culture defaults to <see cref="CultureInfo.CurrentCulture"/>.
  /// </summary>
  public static string FillPositional(string template, IReadOnlyList<object?> args, IFormatProvider? culture = null)
  {
    // Only sequential %s/%d advance this counter; positional holes do not, so in "%2$s %s" the
    // bare %s takes the first argument.
    var next = 0;
    return PositionalRe().Replace(template, m =>
    {
      // %% yields a literal percent and consumes no argument.
      if (m.Groups[2].Value == "%")
        return "%";
      // Positions are 1-based, so %1$s reads args[0], and %0$s becomes -1 and stays verbatim.
      var index = m.Groups[1].Success
        ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 1
        : next++;
      // A sequential hole past the end of args still advances the counter, so any later sequential
      // holes stay verbatim too.
      if (index < 0 || index >= args.Count)
        return m.Value;
      // %s and %d render identically; the conversion letter does not change how the value is
      // formatted.
      return args[index] switch
      {
        null         => "",
        string s     => s,
        IFormattable f => f.ToString(null, culture ?? CultureInfo.CurrentCulture),
        var v        => v.ToString() ?? "",
      };
    });
  }

  /// <summary>Whether a catalog value carries a substitution hole — named (<c>{name}</c>) or positional (<c>%s</c>/<c>%d</c>).</summary>
  public static bool HasPlaceholders(string template)
    => NamedRe().IsMatch(template) || PositionalRe().IsMatch(template);
}
