namespace Garvora.Orders.Kiosk;

/// <summary>How current the kiosk's loaded menu is: <see cref="KioskAvailability"/> judges it by its load time.</summary>
public enum KioskMenuFreshnessState { Fresh, Stale, Missing, Waiting }

/// <summary>Where one stop-list row's write stands: saving, waiting for the menu to show it, delayed past the wait,
/// stuck, or failed with its reason.</summary>
public enum KioskAvailabilityRowPhase { Saving, WaitingMenu, Delayed, Stuck, Failed }
