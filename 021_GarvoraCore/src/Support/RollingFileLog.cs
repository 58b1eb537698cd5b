/*
 * Appends one formatted text line to a single log file on each Write, rotating the file first once
 * it has reached the size limit. Rotation shifts the numbered archives up by one, drops the
 * oldest, then renames the live file to .1.log so the append starts a fresh file. One lock covers
 * both the rotation and the append across threads. IOException and UnauthorizedAccessException
 * from either step are swallowed, so such failures lose the line instead of reaching the caller.
 */
using System.Globalization;
using System.Text;

namespace Garvora.Core.Support;

/// <summary>
/// Tek dosyalı, boyuta göre dönen günlük yazıcı. Her satır
/// <c>"yyyy-MM-ddTHH:mm:ss.fffZ L [category] ileti | ExceptionType: message"</c> biçimindedir.
/// <c>&lt;name&gt;.log</c> sınırı geçince <c>&lt;name&gt;.1.log</c>… olarak döner, en fazla
/// <paramref name="keep"/> arşiv tutulur.
/// </summary>
public sealed class RollingFileLog : ICoreLog
{
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly int _keep;
    private readonly TimeProvider _time;
    private readonly object _lock = new();

    public RollingFileLog(
        string directory,
        string name = "app",
        long maxBytes = 2 * 1024 * 1024,
        int keep = 3,
        TimeProvider? time = null)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, name + ".log");
        _maxBytes = maxBytes;
        // Clamped to at least 1, so rotation always has a .1.log slot to move the live file into.
        _keep = Math.Max(1, keep);
        _time = time ?? TimeProvider.System;
    }

    public string FilePath => _path;
    public void Write(CoreLogLevel level, string category, string message, Exception? error = null)
    {
        var sb = new StringBuilder()
            .Append(_time.GetUtcNow().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))
            .Append(' ').Append(level.ToString().ToUpperInvariant()[0])
            .Append(" [").Append(category).Append("] ").Append(message);
        if (error != null) sb.Append(" | ").Append(error.GetType().Name).Append(": ").Append(error.Message);
        sb.Append('\n');
        // Rotating and appending under one lock stops two writers from both seeing a full file and
        // rotating it twice.
        lock (_lock)
        {
            try
            {
                RotateIfNeeded();
                File.AppendAllText(_path, sb.ToString(), Encoding.UTF8);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private void RotateIfNeeded()
    {
        var info = new FileInfo(_path);
        // The size is checked before appending, so the file can grow past maxBytes by up to one
        // line.
        if (!info.Exists || info.Length < _maxBytes) return;

        var stem = Path.Combine(Path.GetDirectoryName(_path)!, Path.GetFileNameWithoutExtension(_path));
        // With keep 3 the order is: delete app.3.log, move app.2.log to app.3.log, move app.1.log
        // to app.2.log, then app.log to app.1.log. Working from the highest number down means no
        // move overwrites an archive still waiting to be shifted.
        File.Delete($"{stem}.{_keep}.log");
        for (var i = _keep - 1; i >= 1; i--)
        {
            var src = $"{stem}.{i}.log";
            if (File.Exists(src)) File.Move(src, $"{stem}.{i + 1}.log");
        }
        File.Move(_path, stem + ".1.log");
    }
}
