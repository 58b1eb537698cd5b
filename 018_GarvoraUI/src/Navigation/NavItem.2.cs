using System.Globalization;

namespace Garvora.UI.Navigation;

/// <summary>One entry of an app's adaptive navigation (host-agnostic: the host supplies an ordered list of these and a selection index to <see cref="GarvoraNavigationHost"/>).</summary>
/// <param name="TestId">Stable selector for the automation library; also the item's accessible-name fallback.</param>
/// <param name="Label">The human-visible text, and the action's accessible name.</param>
/// <param name="IconConcept">Optional icon concept (see <see cref="GarvoraIconPresenter"/>).</param>
/// <param name="Badge">Non-identifying count (alerts, retry-pending…); null or ≤ 0 renders nothing.</param>
public sealed record NavItem(string TestId, string Label, string? IconConcept = null, int? Badge = null)
{
    /// <summary>The capped, culture-invariant badge text: "99+" above 99; null ≤ 0 (no badge rendered). Callers must only pass non-identifying counts.</summary>
    public string? BadgeText
        => Badge is { } count and > 0
            ? (count > 99 ? "99+" : count.ToString(CultureInfo.InvariantCulture))
            : null;
}
