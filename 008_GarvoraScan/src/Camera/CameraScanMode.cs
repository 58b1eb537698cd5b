namespace Garvora.Scan.Camera;

/// <summary>How the camera pipeline turns sightings into events.</summary>
public enum CameraScanMode
{
    /// <summary>One emit per session, only when the code is inside the aim area.</summary>
    Single = 0,

    /// <summary>One emit per session, wherever the code is in the frame.</summary>
    Continuous = 1,

    /// <summary>Codes are collected silently and emitted on confirm.</summary>
    Multi = 2,

    // The names the TSD screens give the modes above.
    AlwaysOn = Continuous,
    Decoded = Continuous,
    Product = Single,
    Qr = Single,
    CommittedDocuments = Single,
}

/// <summary>HUD state of one code held in the overlay.</summary>
public enum OverlayState
{
    /// <summary>
    /// Sighted and not yet emitted; used when neither another state nor the aim gate applies.
    /// </summary>
    Seen = 0,
    /// <summary>
    /// Used only in single mode, for a code outside the aim box that has not yet emitted.
    /// </summary>
    OutOfAim = 1,
    Emitted = 2,
    Collected = 3,
}
