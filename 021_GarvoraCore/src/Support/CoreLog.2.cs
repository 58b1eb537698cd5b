using System.Globalization;
using System.Text;

namespace Garvora.Core.Support;

/// <summary>Convenience over <see cref="ICoreLog.Write"/> for call sites (keeps the seam one-method).</summary>
public static class CoreLogExtensions
{
    /// <summary>
    /// Each helper only fixes the level, so ICoreLog implementations still need just the one Write
    /// method.
    /// </summary>
    public static void Debug(this ICoreLog log, string category, string message) => log.Write(CoreLogLevel.Debug, category, message);
    public static void Info(this ICoreLog log, string category, string message) => log.Write(CoreLogLevel.Info, category, message);
    public static void Warn(this ICoreLog log, string category, string message, Exception? e = null) => log.Write(CoreLogLevel.Warning, category, message, e);
    public static void Error(this ICoreLog log, string category, string message, Exception? e = null) => log.Write(CoreLogLevel.Error, category, message, e);
}

/// <summary>The default no-op log.</summary>
public sealed class NullCoreLog : ICoreLog
{
    /// <summary>
    /// Stateless, so a single shared instance serves every caller.
    /// </summary>
    public static NullCoreLog Instance { get; } = new();
    public void Write(CoreLogLevel level, string category, string message, Exception? error = null) { }
}

/// <summary>
/// A small, bounded, rotating diagnostic log: one fixed file that
/// rolls to numbered backups once it passes <c>maxBytes</c>, keeping at most <c>keep</c> files. Lines are
/// <c>{ISO-8601 UTC} {L} [{category}] {message}</c>; a thrown error contributes only its type and message
/// (never a stack — callers must keep credentials out of the message).
/// Thread-safe; a log the user deletes mid-run is simply recreated on the next write.
/// </summary>
public sealed class RollingFileLog : ICoreLog
{
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly int _keep;
    private readonly TimeProvider _time;
    private readonly object _lock = new();

    /// <summary>
    /// Default limit is 2 MiB (2,097,152 bytes); a keep below 1 is raised to 1, so at least one
    /// backup slot always exists.
    /// </summary>
    public RollingFileLog(string directory, string name = "app", long maxBytes = 2_097_152, int keep = 3, TimeProvider? time = null)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, name + ".log");
        _maxBytes = maxBytes;
        _keep = Math.Max(1, keep);
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The live file's path (for diagnostics screens).</summary>
    public string FilePath => _path;

    public void Write(CoreLogLevel level, string category, string message, Exception? error = null)
    {
        // The line is formatted outside the lock so only the file work is serialized; the level
        // contributes its first letter only, e.g. Warning gives W.
        var line = new StringBuilder()
            .Append(_time.GetUtcNow().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))
            .Append(' ').Append(level.ToString().ToUpperInvariant()[0]).Append(" [").Append(category).Append("] ").Append(message);
        // Only the type name and message are appended, never the stack or inner exceptions.
        if (error is not null)
            line.Append(" | ").Append(error.GetType().Name).Append(": ").Append(error.Message);
        line.Append('\n');

        // Rotation and append must run as one step, or two writers could both rotate or append
        // into a file that is being moved.
        lock (_lock)
        {
            try
            {
                // Rotation happens before the append, so a file that has reached maxBytes rolls
                // over and this line starts the new file.
                RotateIfNeeded();
                File.AppendAllText(_path, line.ToString(), Encoding.UTF8);
            }
            catch (IOException) { /* never let logging itself throw into the caller */ }
            catch (UnauthorizedAccessException) { }
        }
    }

    private void RotateIfNeeded()
    {
        var info = new FileInfo(_path);
        // A missing file (deleted mid-run, or first write) needs no rotation; AppendAllText then
        // creates it.
        if (!info.Exists || info.Length < _maxBytes) return;
        var dir = Path.GetDirectoryName(_path)!;
        var stem = Path.Combine(dir, Path.GetFileNameWithoutExtension(_path)); // app
        var oldest = $"{stem}.{_keep}.log";
        // Deleting the highest-numbered backup first frees its name for the shift; File.Delete
        // does not throw when the file is absent.
        File.Delete(oldest);
        // Shift the backups up (app.2.log -> app.3.log ...), stop at the keep bound.
        for (var i = _keep - 1; i >= 1; i--)
        {
            var from = $"{stem}.{i}.log";
            // Gaps are skipped, so a missing middle backup does not stop the shift. With keep 3:
            // app.2 to app.3, app.1 to app.2, then the live file to app.1.
            if (File.Exists(from)) File.Move(from, $"{stem}.{i + 1}.log");
        }
        // Any IOException thrown here leaves the live file in place; Write swallows it and this
        // line is appended to the oversized file.
        File.Move(_path, stem + ".1.log");
    }
}
