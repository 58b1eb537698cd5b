namespace Garvora.Pos.Sync;

/// <summary>Banner tone while the app is offline or draining.</summary>
public enum PosOfflineTone {
    /// <summary>
    /// Draining is the banner tone while queued work is going out.
    /// </summary>
    Offline,
    Draining,
}
