using System.Globalization;

namespace Garvora.UI.Navigation;

/// <summary>One primary-navigation destination.</summary>
/// <remarks>
/// <see cref="Badge"/> is display-only: a destination can report unread activity as a count.
/// </remarks>
public sealed record NavItem(
  string TestId,
  string Label,
  string? IconConcept = null,
  int? Badge = null)
{
  /// <summary>The badge as displayed: absent when zero or unset, <c>99+</c> above ninety-nine.</summary>
  public string? BadgeText => Badge is > 0 and var n
    ? (n > 99 ? "99+" : n.ToString(CultureInfo.InvariantCulture))
    : null;
}
