/*
 * Keeps two small text files per location in one directory: the last seen register document and
 * the lock id the cashier confirmed. Reads return null when a file is missing or cannot be read.
 * Writes go to a temporary file that then replaces the target, and a null text deletes the file.
 * Input and output errors are swallowed on both paths.
 */
namespace Garvora.Pos.Data;

/// <summary>
/// Вид устройства между запусками.
///
/// На каждую точку отдельные файлы: снимок документа и знак подтверждённой блокировки.
/// </summary>
public sealed class FilePosRegisterCache : IPosRegisterCache
{
    private readonly string _dir;

    public FilePosRegisterCache(string root) => _dir = Path.Combine(root, "pos-register-control");

    /// <summary>
    /// The location id is turned into hex of its UTF-8 bytes so that any id is a valid file name;
    /// for example "A1" becomes "4131.json".
    /// </summary>
    private string File(string locationId, string kind) => Path.Combine(
        _dir, Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(locationId)) + "." + kind);

    private string? Read(string path)
    {
        try { return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null; }
        catch (IOException) { return null; }
    }

    private void Write(string path, string? text)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            if (text is null) { System.IO.File.Delete(path); return; }
            // Writing beside the target and then moving over it replaces the file in one step
            // instead of rewriting it in place.
            var tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, text);
            System.IO.File.Move(tmp, path, overwrite: true);
        }
        catch (IOException)
        {
            // Это только кэш: важна следующая удачная запись.
        }
    }

    public string? Doc(string locationId) => Read(File(locationId, "json"));
    public void SetDoc(string locationId, string text) => Write(File(locationId, "json"), text);
    public string? Ack(string locationId) => Read(File(locationId, "ack"));
    public void SetAck(string locationId, string? lockId) => Write(File(locationId, "ack"), lockId);
}
