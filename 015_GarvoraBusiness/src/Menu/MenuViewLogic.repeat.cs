namespace Garvora.Business.Menu;

/// <summary>A calendar day as counted by the server: 0=Monday … 6=Sunday.</summary>
public enum Weekday { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }

/// <summary>When a hidden item returns; the card picks the word for it (today/tomorrow/later).</summary>
public enum StopReturnKind { Open, Today, Tomorrow, Later }

public enum StopTerm { Tomorrow, EndOfDay, UntilCancel }
