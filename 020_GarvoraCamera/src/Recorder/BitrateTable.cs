using Garvora.Camera.Data;

namespace Garvora.Camera.Recorder;

/// <summary>
/// The frozen preset × mode × fps bitrate table. Bits/s; a change
/// here needs an impact assessment — it changes bandwidth and archive lifetime.
/// </summary>
public static class BitrateTable
{
    /// <summary>
    /// Values are for 15 fps. A quality other than VGA or FHD falls to the middle row, and a mode
    /// other than Eco or High uses the middle value.
    /// </summary>
    private static int Base15(VideoQuality q, BitrateMode m) => (q, m) switch
    {
        (VideoQuality.SD, BitrateMode.Eco) => 400_000,
        (VideoQuality.SD, BitrateMode.High) => 1_200_000,
        (VideoQuality.SD, _) => 800_000,
        (VideoQuality.FHD, BitrateMode.Eco) => 1_500_000,
        (VideoQuality.FHD, BitrateMode.High) => 4_500_000,
        (VideoQuality.FHD, _) => 2_500_000,
        (_, BitrateMode.Eco) => 800_000,
        (_, BitrateMode.High) => 2_500_000,
        _ => 1_500_000,
    };

    private static double FpsMultiplier(FpsChoice f) => f switch
    {
        FpsChoice.F10 => 0.8,
        FpsChoice.F30 => 1.5,
        _ => 1.0,
    };

    /// <summary>
    /// The floor only matters if a product is fractional. For example, FHD with High at 30 fps
    /// gives 4 500 000 × 1.5 = 6 750 000, and VGA with Eco at 10 fps gives 320 000.
    /// </summary>
    public static int TargetBitrate(VideoQuality q, FpsChoice fps, BitrateMode mode) =>
        (int)Math.Floor(Base15(q, mode) * FpsMultiplier(fps));
}
