using System.Collections.Generic;
using System.Linq;

namespace Garvora.Business.Orders;

/// <summary>Pause-sheet defaults.</summary>
public static class StorePauseDefaults
{
    /// <summary>Default <c>TEMP_PAUSE</c> length (minutes), the sheet's pre-selected term.</summary>
    public const int DefaultMinutes = 30;

    /// <summary>Default <c>BUSY</c> extra-prep minutes, pre-selected.</summary>
    public const int DefaultBusyExtra = 15;

    /// <summary>Upper bound for pause minutes.</summary>
    public const int MaxMinutes = 1440;

    /// <summary>Upper bound for the optional pause reason.</summary>
    public const int MaxReason = 200;

    /// <summary>Preset <c>TEMP_PAUSE</c> lengths offered in the sheet.</summary>
    public static readonly IReadOnlyList<int> TermPresets = [15, 30, 60];

    /// <summary>Preset <c>BUSY</c> extra-prep amounts offered in the sheet.</summary>
    public static readonly IReadOnlyList<int> BusyExtraOptions = [10, 15, 20, 30, 45, 60];

    /// <summary>Initial sheet location: the tapped unit's own store,
    /// else the chain filter, else the first unit when there is exactly one; otherwise null.</summary>
    public static string? InitialLocation(IReadOnlyList<string> locationIds, string? filter, string? tapped = null) =>
        tapped is not null && locationIds.Contains(tapped) ? tapped
        : filter is not null && locationIds.Contains(filter) ? filter
        : locationIds.Count == 1 ? locationIds[0]
        : null;
}
