using System.Globalization;
using Garvora.Pos.Data;

namespace Garvora.Pos.Money;

/// <summary>The period of the Z-report history.</summary>
public enum ShiftHistoryPeriod
{
    /// <summary>The last closures.</summary>
    Recent,
    /// <summary>Closed today.</summary>
    Today,
    /// <summary>Closed yesterday.</summary>
    Yesterday,
    /// <summary>Last seven days.</summary>
    Week,
    /// <summary>The previous Monday-based week.</summary>
    LastWeek,
    /// <summary>The last 30 days.</summary>
    Month
}

