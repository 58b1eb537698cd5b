namespace Garvora.Camera.Data;

/// <summary>
/// Video & clip-length settings, with the defaults used for a fresh install.
/// </summary>
public sealed record CameraSettings(
    SegmentLength Segment = SegmentLength.S60,
    VideoQuality Quality = VideoQuality.HD,
    ArchiveSize Archive = ArchiveSize.G4,
    LensChoice Lens = LensChoice.Back,
    string Name = "",
    FpsChoice Fps = FpsChoice.F15,
    BitrateMode BitrateMode = Data.BitrateMode.Balanced,
    MotionMode MotionMode = Data.MotionMode.SmartEvict,
    bool AudioOn = true);
