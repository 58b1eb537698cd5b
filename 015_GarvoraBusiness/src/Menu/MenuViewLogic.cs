namespace Garvora.Business.Menu;

/// <summary>The menu tab's hide-pickup/hide-delivery toggle.</summary>
public enum WebHideMode { Pickup, Delivery }

/// <summary>A calendar day as counted by the server: 0=Monday … 6=Sunday.</summary>
public enum Weekday { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }

/// <summary>The price keypad's rounding step — exact cents, a whole, a multiple of five, or a multiple of ten.</summary>
public enum PriceRounding { Cent, One, Five, Ten }

/// <summary>When a hidden item returns; the card picks the word for it (today/tomorrow/later).</summary>
public enum StopReturnKind { Open, Today, Tomorrow, Later }

/// <summary>
/// Scope and term are separate choices, so a stop can be here or everywhere with any term.
/// </summary>
public enum StopScope { Here, Everywhere }
public enum StopTerm { Tomorrow, EndOfDay, UntilCancel }
