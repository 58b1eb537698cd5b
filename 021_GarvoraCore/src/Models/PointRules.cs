using System;
using System.Collections.Generic;

namespace Garvora.Core.Models;

/// <summary>
/// Configures automatic service charge, large-party surcharge, scheduled discounts, and menu period
/// overrides applied on every cart calculation.
/// All scheduled rules use <c>HH:mm</c> wall-clock times in the venue's <see cref="Timezone"/>.
/// </summary>
/// <param name="Timezone">IANA timezone name for evaluating schedule windows (e.g. <c>"Europe/Copenhagen"</c>).</param>
public sealed record PointRules(string Timezone)
{
    /// <summary>When <see langword="true"/>, a service charge is applied per schedule and type.</summary>
    public bool ServiceChargeEnabled { get; init; }

    /// <summary>Service charge value; interpreted as a percentage (0–100) for Percent type or a fixed cents amount for Fixed type.</summary>
    public double? ServiceCharge { get; init; }

    /// <summary>Service charge type: <c>"Percent"</c> or <c>"Fixed"</c>.</summary>
    public string? ServiceChargeType { get; init; }

    /// <summary>
    /// Days and times when the service charge is active.
    /// An empty list means the charge is always applied.
    /// Use <see cref="ScheduleDay"/> entries to restrict it to specific windows (e.g. Mon–Thu evenings + all-day Sat/Sun).
    /// Overnight windows (e.g. "18:00" to "02:00") are modelled as two entries: one for the evening day and one for the following morning.
    /// </summary>
    public IReadOnlyList<ScheduleDay> ServiceChargeSchedule { get; init; } = Array.Empty<ScheduleDay>();

    /// <summary>When <see langword="true"/>, a large-party surcharge is applied automatically when guest count meets the threshold.</summary>
    public bool LargePartyFeeEnabled { get; init; }

    /// <summary>Minimum guest count that triggers the large-party fee.</summary>
    public double? LargePartyFeeMinGuests { get; init; }

    /// <summary>Large-party fee as a percentage (0–100) of the pre-fee cart total.</summary>
    public double? LargePartyFeePercent { get; init; }

    /// <summary>Scheduled happy-hour style discounts.</summary>
    public IReadOnlyList<ScheduledDiscount> ScheduledDiscounts { get; init; } = Array.Empty<ScheduledDiscount>();

    /// <summary>Switches the active menu period (e.g. Day / Evening / All-day) based on the current time.</summary>
    public MenuPeriodOverride? MenuPeriodOverride { get; init; }
}
