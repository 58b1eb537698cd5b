using System.Security.Cryptography;

namespace Garvora.Auth.Login;

/// <summary>
/// The stable per-install id, persisted to a file. An unreadable or unwritable file falls
/// back to a memory-only id rather than failing.
/// </summary>
public sealed class InstallIdStore
{
    readonly string? path;
    string? _memory;

    /// <param name="path">The file to persist the id into; null for a process-lifetime id only.</param>
    public InstallIdStore(string? path) { this.path = path; }

    /// <summary>The stored id, creating and persisting one on first use.</summary>
    public string Get()
    {
        if (path == null) return _memory ??= New();
        try
        {
            // An existing file with content failing Valid is overwritten with a fresh id rather
            // than reused.
            if (File.Exists(path) && Valid(File.ReadAllText(path).Trim()) is { } kept)
                return kept;
            var id = New();
            // Creating the directory is idempotent; a path with no directory part names a file in
            // the current directory, so there is none to create.
            if (Path.GetDirectoryName(path) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
            File.WriteAllText(path, id);
            return id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The memory id is reused for later failures in this instance, so the id stays stable
            // within the process even when the file cannot be written.
            return _memory ??= New();
        }
    }

    /// <summary>
    /// 19–51 characters, an <c>in_</c> prefix, then alphanumerics / <c>-</c> / <c>_</c>.
    /// </summary>
    internal static string? Valid(string s) =>
        s.Length is >= 19 and <= 51 && s.StartsWith("in_", StringComparison.Ordinal)
        && s[3..].All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
        ? s : null;

    /// <summary>
    /// 18 random bytes encode to 24 Base64Url characters, giving a 27-character id inside Valid's
    /// 19–51 range.
    /// </summary>
    static string New() => "in_" + DeviceCodePkce.Base64Url(RandomNumberGenerator.GetBytes(18));
}
