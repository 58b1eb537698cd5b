/*
 * Stores the sound, volume and flash feedback toggles as indented JSON. Load returns defaults when
 * the file is missing, holds a JSON null, is malformed or cannot be read, and it clamps Volume to
 * 0–100. Save clamps the same way and writes through a temporary file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.Scan.Feedback;

/// <summary>Press-level feedback toggles.</summary>
public sealed record FeedbackSettings
{
    public const string FileName = "scan-feedback.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public bool Sound { get; init; } = true;
    public int Volume { get; init; } = 85; // 0-100, scales the cue level
    public bool Flash { get; init; } = true;

    /// <summary>Shared defaults; a variant made with <c>with</c> is a new instance.</summary>
    public static readonly FeedbackSettings Default = new();

    public static FeedbackSettings Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new FeedbackSettings();
            var s = JsonSerializer.Deserialize<FeedbackSettings>(File.ReadAllText(path), Json)
                    ?? new FeedbackSettings();
            // Loaded volumes are clamped, so a stored 140 becomes 100 and -5 becomes 0.
            return s with { Volume = Math.Clamp(s.Volume, 0, 100) };
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // Only JSON, I/O and access errors fall back here, and any other exception propagates.
            return new FeedbackSettings();
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        var clamped = this with { Volume = Math.Clamp(Volume, 0, 100) };
        File.WriteAllText(tmp, JsonSerializer.Serialize(clamped, Json));
        // The file is written to .tmp first and then moved over path, so a failed write leaves
        // path as it was.
        File.Move(tmp, path, overwrite: true);
    }
}
