namespace Garvora.Camera.Data;

/// <summary>
/// Converts camera settings to and from the sync JSON. Keys here are camelCase, unlike the
/// snake_case keys CameraPrefs stores on disk.
/// </summary>
public static class CameraConfigCodec
{
    /// <summary>Every managed knob — the baseline a merge starts from.</summary>
    public static string FullJson(
        SegmentLength segment, VideoQuality quality, ArchiveSize archive, LensChoice lens,
        string name, bool recordingOn,
        FpsChoice fps, BitrateMode bitrateMode,
        MotionMode motionMode, bool audioOn) =>
        new System.Text.Json.Nodes.JsonObject {
            ["segmentSeconds"] = CameraSettingsWire.Seconds(segment),
            ["quality"] = CameraSettingsWire.Wire(quality),
            ["archiveGib"] = CameraSettingsWire.Gib(archive),
            ["lens"] = CameraSettingsWire.Wire(lens),
            ["cameraName"] = name,
            ["recordingOn"] = recordingOn,
            ["fps"] = CameraSettingsWire.Fps(fps),
            ["bitrateMode"] = CameraSettingsWire.Wire(bitrateMode),
            ["motionMode"] = CameraSettingsWire.Wire(motionMode),
            ["audioOn"] = audioOn,
        }.ToJsonString(Json.Compact);

    /// <summary>The full snapshot of <see cref="CameraSettings"/> (rec included separately).</summary>
    public static string FullJson(CameraSettings s, bool recordingOn) =>
        FullJson(s.Segment, s.Quality, s.Archive, s.Lens, s.Name, recordingOn,
            s.Fps, s.BitrateMode, s.MotionMode, s.AudioOn);

    /// <summary>
    /// Only the keys an edit actually carried. A value that doesn't decode to a known
    /// knob is dropped rather than guessed at.
    /// </summary>
    public static Partial ParsePartial(string raw)
    {
        // Raw text that does not parse to a JSON object gives an empty Partial, so applying it
        // changes nothing but still counts as a save.
        var o = Json.ParseObject(raw);
        if (o == null) return new Partial();
        // A blank or whitespace name counts as absent, so a remote edit can never clear the name
        // to empty.
        var name = Json.Content(Json.Prim(o, "cameraName"));
        // Integer keys go through IntOf, and a key is only decoded when its value names a known
        // option, so a missing or unknown value stays null and is not turned into a default.
        return new Partial(
            Segment: Json.IntOf(o, "segmentSeconds") is { } s && Enum.IsDefined((SegmentLength)s)
                ? CameraSettingsWire.SegmentFromSeconds(s) : null,
            Quality: Json.Content(Json.Prim(o, "quality")) is { } q && CameraSettingsWire.QualityFromName(q).Wire() == q
                ? CameraSettingsWire.QualityFromName(q) : null,
            Archive: Json.IntOf(o, "archiveGib") is { } g && Enum.IsDefined((ArchiveSize)g)
                ? CameraSettingsWire.ArchiveFromGib(g) : null,
            Lens: Json.Content(Json.Prim(o, "lens")) is { } l && CameraSettingsWire.LensFromName(l).Wire() == l
                ? CameraSettingsWire.LensFromName(l) : null,
            Name: string.IsNullOrWhiteSpace(name) ? null : name,
            RecordingOn: Json.BoolOf(o, "recordingOn"),
            Fps: Json.IntOf(o, "fps") is { } f && Enum.IsDefined((FpsChoice)f) ? CameraSettingsWire.FpsFromInt(f) : null,
            BitrateMode: Json.Content(Json.Prim(o, "bitrateMode")) is { } b && CameraSettingsWire.BitrateFromName(b).Wire() == b
                ? CameraSettingsWire.BitrateFromName(b) : null,
            MotionMode: Json.Content(Json.Prim(o, "motionMode")) is { } m && CameraSettingsWire.MotionFromName(m).Wire() == m
                ? CameraSettingsWire.MotionFromName(m) : null,
            AudioOn: Json.BoolOf(o, "audioOn"));
    }

    /// <summary>A decoded edit; null means the key wasn't present.</summary>
    public sealed record Partial(
        SegmentLength? Segment = null, VideoQuality? Quality = null,
        ArchiveSize? Archive = null, LensChoice? Lens = null, string? Name = null,
        bool? RecordingOn = null, FpsChoice? Fps = null, BitrateMode? BitrateMode = null,
        MotionMode? MotionMode = null, bool? AudioOn = null);
}
