using Garvora.Core.Models;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Období nabídky z katalogu, na které lze v pokladně ručně přepnout
/// (<see cref="MenuPeriodOverride"/>). Období je dané časem <c>at</c> nebo dnem
/// <c>weekday</c>; <see cref="MinutesAhead"/> je předstih v minutách.
/// </summary>
public sealed record MenuPeriodChoice(
    string SourceId,
    string Label,
    string? At,
    string? Weekday,
    int MinutesAhead);

/// <summary>Nabídka období pro volbu. <paramref name="Active"/> je aktuálně platné <see cref="MenuPeriodOverride"/>.</summary>
public sealed record MenuPeriodForm(
    IReadOnlyList<MenuPeriodChoice> Choices,
    MenuPeriodOverride Active);
