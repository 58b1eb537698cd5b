using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Orders.Shift;

/// <summary>Действие часов смены.</summary>
public enum ClockAction { In, Out, BreakStart, BreakEnd }

/// <summary>Режим блокировки выхода.</summary>
public enum ClockGate { Off, Warn, Strict, Terminal }

/// <summary>Исправление проблемы с часами.</summary>
public enum ClockFix { None, Retry, ScanQr, AllowGeo, Refresh, ConfirmOpenChecks }

/// <summary>Требования к данным геолокации.</summary>
public enum GeoNeed { None, IfGranted, Required }

/// <summary>Контракт хранения настроек смены.</summary>
public interface IShiftPrefs
{
    /// <summary>Дата, отвергнутая напоминанием (ключ) или null.</summary>
    string? ReminderDismissedOn { get; set; }
}

/// <summary>Контракт геолокации для смены.</summary>
public interface IShiftGeo
{
    /// <summary>Разрешение выдано?</summary>
    bool Granted { get; }

    /// <summary>Текущие координаты (может вернуть null).</summary>
    Task<ClockGeo?> CurrentAsync(CancellationToken ct = default);
}
