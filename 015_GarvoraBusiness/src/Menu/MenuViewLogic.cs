namespace Garvora.Business.Menu;

/// <summary>The menu tab's hide-pickup/hide-delivery toggle.</summary>
public enum WebHideMode { Pickup, Delivery }

/// <summary>The price keypad's rounding step — exact cents, a whole, a multiple of five, or a multiple of ten.</summary>
public enum PriceRounding { Cent, One, Five, Ten }

/// <summary>
/// Scope and term are separate choices, so a stop can be here or everywhere with any term.
/// </summary>
public enum StopScope { Here, Everywhere }
