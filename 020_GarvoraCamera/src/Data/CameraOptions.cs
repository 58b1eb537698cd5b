namespace Garvora.Camera.Data;

// Which role this device runs in.
public enum AppMode
{
    Camera,
    Viewer,
}

// Archive size limit in GB.
public enum ArchiveSize
{
    /// <summary>
    /// The values are the size in GB, so a cast gives the limit directly: (int)G4 is 4 GB.
    /// </summary>
    G1 = 1,
    G2 = 2,
    G4 = 4,
    G8 = 8,
    G16 = 16,
}

public enum BitrateMode
{
    Eco,
    Balanced,
    High,
}

// Frames per second.
public enum FpsChoice
{
    /// <summary>
    /// The numeric value is the frame rate itself; (int)F15 is 15 fps.
    /// </summary>
    F10 = 10,
    F15 = 15,
    F30 = 30,
}

public enum LensChoice
{
    Back,
    Front,
    External,
}

public enum MotionMode
{
    Off,
    SmartEvict,
    MotionOnly,
}

// Segment length in seconds.
public enum SegmentLength
{
    /// <summary>
    /// The value is the length in seconds: (int)S60 is 60 s, 60000 ms as a segment fallback.
    /// </summary>
    S30 = 30,
    S60 = 60,
    S120 = 120,
}

public enum VideoQuality
{
    SD,
    HD,
    FHD,
}
