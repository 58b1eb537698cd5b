namespace Garvora.Pos.Taking;

/// <summary>How an item goes on or off the stop list: stopped until further notice, stopped to
/// the end of the point's day, or returned to sale.</summary>
public enum PosStopMode { Stop, StopToday, Return }

/// <summary>How a stop-list write ended: accepted, the seam not writable here, failed, or
/// written but not yet published because the network dropped.</summary>
public enum PosStopWrite { Accepted, Unsupported, Failed, Unpublished }
