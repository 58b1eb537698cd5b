using Garvora.Core.Models;

namespace Garvora.Pos.Catalog;

/// <summary>One period the owner can reopen a day on: its source, label, the
/// reference instant <see cref="At"/> with its <see cref="Weekday"/>, and
/// <see cref="MinutesAhead"/>, the distance in minutes to it.</summary>
public sealed record MenuPeriodChoice(string SourceId, string Label, string At, string Weekday,
    int MinutesAhead);

/// <summary>The menu-period panel's view: the period choices and the day's current
/// override.</summary>
public sealed record MenuPeriodForm(
    IReadOnlyList<MenuPeriodChoice> Choices, MenuPeriodOverride Active);
