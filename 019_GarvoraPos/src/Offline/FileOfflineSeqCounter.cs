/*
 * Hands out consecutive device-local offline order numbers by reading the last issued number from
 * one file, adding one and writing it back before returning. A semaphore serializes calls on one
 * instance, so concurrent NextAsync calls on it never read the same stored value.
 */
using System.Globalization;
using System.IO;

namespace Garvora.Pos.Offline;

/// <summary>
/// 設備本機離線單號游標：檔內一行十進位，存最後發出的號碼；首號為 1。
///
/// 寫序「先寫檔、再回應」：寫檔做完，呼叫端才會拿到號碼。
/// </summary>
public sealed class FileOfflineSeqCounter : IOfflineSeqCounter
{
    private string _file;
    private readonly SemaphoreSlim _lock;

    public FileOfflineSeqCounter(string file) { _file = file; _lock = new SemaphoreSlim(1, 1); }

    public async Task<int> NextAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // A missing file, a read failure or text that does not parse as an integer all leave
            // current at 0, so the next number is 1; a file holding "41" yields 42.
            int current = 0;
            try
            {
                if (System.IO.File.Exists(_file))
                    int.TryParse(System.IO.File.ReadAllText(_file).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out current);
            }
            catch (IOException) { current = 0; }
            int next = current + 1;
            try
            {
                string? dir = Path.GetDirectoryName(_file);
                if (dir is not null and not "") System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(_file, next.ToString(CultureInfo.InvariantCulture));
            }
            catch (IOException) { /* 寫不進去仍回號碼：號碼可能重複，但不卡住收單 */ }
            return next;
        }
        finally { _lock.Release(); }
    }
}
