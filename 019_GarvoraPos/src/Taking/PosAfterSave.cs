namespace Garvora.Pos.Taking;

/// <summary>Where a shared terminal goes after a bill is saved: stays on it, back to the hall,
/// or back to the hall and locked.</summary>
public enum PosAfterSave { Stay, Hall, HallLock }
