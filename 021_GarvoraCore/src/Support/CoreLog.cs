/*
 * Gives ICoreLog one shortcut per level, each forwarding to Write with the matching CoreLogLevel.
 * NullCoreLog is a shared instance whose Write discards every entry, so it can be passed wherever
 * an ICoreLog is required but no output is wanted.
 */
namespace Garvora.Core.Support;

public static class CoreLogExtensions
{
    public static void Debug(this ICoreLog log, string category, string message) =>
        log.Write(CoreLogLevel.Debug, category, message);

    public static void Info(this ICoreLog log, string category, string message) =>
        log.Write(CoreLogLevel.Info, category, message);

    public static void Warn(this ICoreLog log, string category, string message, Exception? e = null) =>
        log.Write(CoreLogLevel.Warning, category, message, e);

    public static void Error(this ICoreLog log, string category, string message, Exception? e = null) =>
        log.Write(CoreLogLevel.Error, category, message, e);
}

public sealed class NullCoreLog : ICoreLog
{
    public static NullCoreLog Instance { get; } = new();
    public void Write(CoreLogLevel level, string category, string message, Exception? error = null) { }
}
