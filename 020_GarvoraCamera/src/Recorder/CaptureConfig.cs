using Garvora.Camera.Data;

namespace Garvora.Camera.Recorder;

/// <summary>One capture configuration — the lens, device, quality preset, frame rate,
/// bitrate mode, and audio flag. The coarse levers the
/// household actually tunes; finer values are internal constants ("teach, don't enforce").
/// Mutable in shape only: captures and tests build instances with object initializers.</summary>
public sealed record CaptureConfig(
    LensChoice Lens,
    string DeviceId,
    VideoQuality Quality,
    FpsChoice Fps,
    BitrateMode BitrateMode,
    bool AudioOn)
{
    /// <summary>The bitrate this configuration amounts to — preset base × fps multiplier,
    /// floored. The HUD and the health-page "currently recorded"
    /// row (spec_cameraPipeline §7.7) both read this so the drawn number and the advice sit
    /// over the same single source of truth the ffmpeg command line is built from.</summary>
    public int TargetBitrate => BitrateTable.TargetBitrate(Quality, Fps, BitrateMode);
}
