namespace Garvora.Pos.TimeClock;

/// <summary>The roster group a staff member falls in today (<see cref="PosTimeClock.BucketOrder"/> lays them out).</summary>
public enum ClockBucket { Active, Break, Unclosed, Expected, Done, Unscheduled }

/// <summary>Which control surface the clock screen opens as: the hall admin's day board, the operator's own
/// clock, or the shared terminal that asks for a PIN.</summary>
public enum PosClockRoute { HallDay, Self, Terminal }
