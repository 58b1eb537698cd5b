/*
 * Keeps each location's register snapshot text and acknowledged lock id as separate files under a
 * directory, fixed at construction or recomputed from a scope callback on every call. A null or
 * empty scope root makes reads return null and writes do nothing. File names are the hex of the
 * location id's UTF-8 bytes plus a kind extension.
 */
using System.IO;
using System.Text;

namespace Garvora.Pos.Data;

/// <summary>
/// Дисковый кэш снимка касс на точке (<c>{scope}/pos-register-control/{hex(location)}.json</c>
/// и <c>.ack</c>). Ошибки ввода-вывода при чтении/записи молча глотаются.
/// </summary>
public sealed class FilePosRegisterCache : IPosRegisterCache
{
    /// <summary>
    /// Evaluated on every access, so the callback constructor follows scope changes; null means no
    /// cache directory.
    /// </summary>
    private readonly Func<string?> _dir;

    public FilePosRegisterCache(string root)
    {
        var dir = Path.Combine(root, "pos-register-control");
        _dir = () => dir;
    }

    public FilePosRegisterCache(Func<string?> scopeRoot) =>
        _dir = () =>
        {
            var root = scopeRoot();

            return root is null || root.Length == 0 ? null : Path.Combine(root, "pos-register-control");
        };

    private string? File(string locationId, string kind)
    {
        var dir = _dir();

        return dir is null
            ? null
            : Path.Combine(dir, Convert.ToHexString(Encoding.UTF8.GetBytes(locationId)) + "." + kind);
    }

    private string? Read(string? path)
    {
        if (path is null)
        {
            return null;
        }

        try
        {
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private void Write(string? path, string? text)
    {
        if (path is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            if (text is null)
            {
                // Null text clears the entry; deleting an absent file is not an error.
                System.IO.File.Delete(path);

                return;
            }

            // Writing a temp file first means a failed write leaves the existing target untouched.
            var tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, text);
            System.IO.File.Move(tmp, path, true);
        }
        catch (IOException)
        {
        }
    }

    public string? Doc(string locationId) => Read(File(locationId, "json"));

    public void SetDoc(string locationId, string? text) => Write(File(locationId, "json"), text);

    public string? Ack(string locationId) => Read(File(locationId, "ack"));

    public void SetAck(string locationId, string? lockId) => Write(File(locationId, "ack"), lockId);
}
