namespace Garvora.Business.ShiftTasks;

/// <summary>Why a translation is being waited for.</summary>
public enum TrWait { Translating, ConsentOff, Paused }

/// <summary>Why the board didn't load — the screen words the line and decides which actions fit.</summary>
public enum ShiftFailure { None, Offline, Auth, Rejected }
