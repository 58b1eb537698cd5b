namespace Garvora.Core.Models;

/// <summary>
/// A menu-wide period override: when it starts, its weekday, when it ends and
/// an optional free-form label.
/// </summary>
public sealed record MenuPeriodOverride(
    string At,
    string Weekday,
    string Until,
    string? Label = null);
