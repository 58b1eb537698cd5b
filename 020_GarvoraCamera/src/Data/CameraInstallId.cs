using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Garvora.Camera.Data;

public static partial class CameraInstallId
{
    public const string Prefix = "camera-i:";

    /// <summary>
    /// Lowercase hex only, matching ToHexStringLower below; an uppercase copy of a valid id fails
    /// the match and is replaced.
    /// </summary>
    [GeneratedRegex("^camera-i:[0-9a-f]{32}$")]
    private static partial Regex Format();

    const string FileName = "camera-install-id";

    /// <returns>
    /// The existing token, or (first run) a fresh one written to disk. A missing,
    /// empty, wrong-length, wrong-prefix, or non-hex file is recreated, so the
    /// same device makes the same ask on every run.
    /// </returns>
    public static string LoadOrCreate(string dir, RandomNumberGenerator? random = null)
    {
        // A read that throws or returns text that fails the regex falls through to generating a
        // new id. Other exception types still propagate.
        var path = Path.Combine(dir, FileName);
        try
        {
            var read = File.ReadAllText(path).Trim();
            if (Format().IsMatch(read)) return read;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // 16 random bytes become 32 hex chars, so the id is the 9-char prefix plus 32, or 41
        // chars.
        var raw = new byte[16];
        (random ?? RandomNumberGenerator.Create()).GetBytes(raw);
        var id = Prefix + Convert.ToHexStringLower(raw);
        Directory.CreateDirectory(dir);
        // Write to a temp file and then move it over the target, so a crash mid-write never leaves
        // a partial id that would be regenerated next run.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, id);
        File.Move(tmp, path, overwrite: true);
        return id;
    }
}
