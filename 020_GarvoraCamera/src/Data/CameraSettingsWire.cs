/*
 * Converts camera settings enums to and from their wire forms and lists the choices each setting
 * offers. Segment length, archive size and fps go over the wire as the enum's own integer.
 * Quality, lens, bitrate, motion and app mode go over as upper-case names. Every reader falls back
 * to the matching Default constant on unknown input, except ModeFromName, which returns null.
 */
namespace Garvora.Camera.Data;

/// <summary>Wire mapping + slider tables for <see cref="CameraSettings"/> -
/// numeric values for lengths, sizes and fps; wire names for the rest.</summary>
public static class CameraSettingsWire
{
    /// <summary>
    /// Each array fixes which choices a setting offers and in what order.
    /// </summary>
    public static readonly SegmentLength[] Segments = [SegmentLength.S30, SegmentLength.S60, SegmentLength.S120];
    public static readonly VideoQuality[] Qualities = [VideoQuality.SD, VideoQuality.HD, VideoQuality.FHD];
    public static readonly ArchiveSize[] Archives = [ArchiveSize.G1, ArchiveSize.G2, ArchiveSize.G4, ArchiveSize.G8, ArchiveSize.G16];
    public static readonly FpsChoice[] FpsChoices = [FpsChoice.F10, FpsChoice.F15, FpsChoice.F30];
    public static readonly BitrateMode[] BitrateModes = [BitrateMode.Eco, BitrateMode.Balanced, BitrateMode.High];
    public static readonly MotionMode[] MotionModes = [MotionMode.Off, MotionMode.SmartEvict, MotionMode.MotionOnly];

    /// <summary>
    /// These equal the parameter defaults of CameraSettings; changing one without the other makes a
    /// fresh install disagree with a failed parse.
    /// </summary>
    public const SegmentLength DefaultSegment = SegmentLength.S60;
    public const VideoQuality DefaultQuality = VideoQuality.HD;
    public const ArchiveSize DefaultArchive = ArchiveSize.G4;
    public const LensChoice DefaultLens = LensChoice.Back;
    public const FpsChoice DefaultFps = FpsChoice.F15;
    public const BitrateMode DefaultBitrate = BitrateMode.Balanced;
    public const MotionMode DefaultMotion = MotionMode.SmartEvict;

    /// <summary>
    /// The result is the member's underlying integer, so the enum values themselves carry the unit
    /// count.
    /// </summary>
    public static int Seconds(this SegmentLength v) => (int)v;
    public static int Gib(this ArchiveSize v) => (int)v;
    /// <summary>
    /// Widening to long before multiplying avoids int overflow: an underlying value of 4 gives 4 ×
    /// 1024³ = 4,294,967,296, past int.MaxValue.
    /// </summary>
    public static long Bytes(this ArchiveSize v) => (long)(int)v * 1024 * 1024 * 1024;
    public static int Fps(this FpsChoice v) => (int)v;

    /// <summary>
    /// A number that is no member's value maps to the default rather than being cast into an
    /// undefined enum value.
    /// </summary>
    public static SegmentLength SegmentFromSeconds(int v) =>
        Enum.IsDefined(typeof(SegmentLength), v) ? (SegmentLength)v : DefaultSegment;

    public static ArchiveSize ArchiveFromGib(int v) =>
        Enum.IsDefined(typeof(ArchiveSize), v) ? (ArchiveSize)v : DefaultArchive;

    public static FpsChoice FpsFromInt(int v) =>
        Enum.IsDefined(typeof(FpsChoice), v) ? (FpsChoice)v : DefaultFps;

    /// <summary>
    /// The member name is the wire name, which QualityFromName reads back exactly.
    /// </summary>
    public static string Wire(this VideoQuality v) => v.ToString();

    /// <summary>
    /// Back and any undefined value both write "BACK".
    /// </summary>
    public static string Wire(this LensChoice v) => v switch
    {
        LensChoice.Front => "FRONT",
        LensChoice.External => "EXTERNAL",
        _ => "BACK",
    };

    public static string Wire(this BitrateMode v) => v switch
    {
        BitrateMode.Eco => "ECO",
        BitrateMode.High => "HIGH",
        _ => "BALANCED",
    };

    public static string Wire(this MotionMode v) => v switch
    {
        MotionMode.Off => "OFF",
        MotionMode.MotionOnly => "MOTION_ONLY",
        _ => "SMART_EVICT",
    };

    /// <summary>
    /// Anything other than Viewer writes "CAMERA".
    /// </summary>
    public static string Wire(this AppMode v) => v == AppMode.Viewer ? "VIEWER" : "CAMERA";

    /// <summary>
    /// Matching is exact and case-sensitive, so "hd" or null yields HD.
    /// </summary>
    public static VideoQuality QualityFromName(string? v) => v switch
    {
        "SD" => VideoQuality.SD,
        "HD" => VideoQuality.HD,
        "FHD" => VideoQuality.FHD,
        _ => DefaultQuality,
    };

    public static LensChoice LensFromName(string? v) => v switch
    {
        "BACK" => LensChoice.Back,
        "FRONT" => LensChoice.Front,
        "EXTERNAL" => LensChoice.External,
        _ => DefaultLens,
    };

    public static BitrateMode BitrateFromName(string? v) => v switch
    {
        "ECO" => BitrateMode.Eco,
        "BALANCED" => BitrateMode.Balanced,
        "HIGH" => BitrateMode.High,
        _ => DefaultBitrate,
    };

    public static MotionMode MotionFromName(string? v) => v switch
    {
        "OFF" => MotionMode.Off,
        "SMART_EVICT" => MotionMode.SmartEvict,
        "MOTION_ONLY" => MotionMode.MotionOnly,
        _ => DefaultMotion,
    };

    /// <summary>
    /// Null or unknown names yield null rather than a default mode.
    /// </summary>
    public static AppMode? ModeFromName(string? v) => v switch
    {
        "CAMERA" => AppMode.Camera,
        "VIEWER" => AppMode.Viewer,
        _ => null,
    };

    /// <summary>(width, height) for a quality label; HD for anything
    /// other than SD and FHD.</summary>
    public static (int W, int H) Resolution(this VideoQuality q) => q switch
    {
        VideoQuality.SD => (640, 480),
        VideoQuality.FHD => (1920, 1080),
        _ => (1280, 720),
    };
}
