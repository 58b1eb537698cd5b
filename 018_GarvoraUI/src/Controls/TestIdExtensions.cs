using System.Windows;
using System.Windows.Automation;

namespace Garvora.UI.Controls;

/// <summary>
/// Stable test identifiers for UI automation checks. The identifier is the automation
/// ID bound via <see cref="AutomationProperties.AutomationIdProperty"/>.
/// </summary>
public static class TestIdExtensions
{
    /// <summary>Gives the element a stable automation ID and returns it for chaining.</summary>
    public static T TestId<T>(this T element, string id) where T : DependencyObject
    {
        ArgumentNullException.ThrowIfNull(element);
        // Blank ids are rejected, since an empty automation ID cannot locate the element.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        AutomationProperties.SetAutomationId(element, id);
        return element;
    }

    /// <summary>
    /// Sets the localized accessibility name — the same wording the visible text
    /// uses, never a raw non-localized label.
    /// Returns the element for chaining.
    /// </summary>
    public static T A11yName<T>(this T element, string name) where T : DependencyObject
    {
        // Unlike TestId, neither the element nor the name is checked here.
        AutomationProperties.SetName(element, name);
        return element;
    }

    /// <summary>The element's stable test identifier, or null when none is set.</summary>
    public static string? TestIdOf(DependencyObject element)
    {
        var id = AutomationProperties.GetAutomationId(element);
        // An empty automation ID is reported as null, so callers test one case only.
        return id is { Length: > 0 } ? id : null;
    }
}
