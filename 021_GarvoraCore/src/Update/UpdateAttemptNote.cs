namespace Garvora.Core.Update;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 최근 설치를 시도한 버전을 기록한다. 같은 버전을 곧바로 다시 받아 보지 않도록
/// 파일 경로(호출 측이 건넨다)에 버전과 시각을 남기고, 아직 현재 버전보다 새로운
/// 시도 버전이 <see cref="Blocked"/>로 돌아온다.
/// </summary>
public sealed class UpdateAttemptNote(string path)
{
    public void RecordAttempt(string version, DateTimeOffset at)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Writing a side file and moving it over the target keeps a half-written file from
            // replacing the last complete note.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Doc(version, at.ToUnixTimeMilliseconds())));
            File.Move(tmp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// 시도하려던 버전(아직 더 새로운 버전이면 그것, 없으면 null). 현재 버전으로 따라잡았으면 건너뜀을 치운다.
    public string? Blocked(string currentVersion)
    {
        var doc = Load();
        if (doc is null || string.IsNullOrWhiteSpace(doc.Version)) return null;
        // Once the current version has reached or passed the attempted one, the note is stale and
        // is deleted.
        if (!AppVersion.IsNewer(doc.Version, currentVersion)) { Clear(); return null; }
        return doc.Version;
    }

    public void Clear() => UpdateDownload.Delete(path);

    private Doc? Load()
    {
        // Missing, unreadable or malformed files all read as no note.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<Doc>(File.ReadAllText(path)) : null; }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return null; }
    }

    private sealed record Doc(
        [property: JsonPropertyName("version")] string Version = "",
        [property: JsonPropertyName("at")] long At = 0);
}
