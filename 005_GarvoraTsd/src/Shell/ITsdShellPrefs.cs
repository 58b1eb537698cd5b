/*
 * Declares string preferences for the shell, how the screen stack changes, and message kinds for
 * session lines and shell notices.
 */
namespace Garvora.Tsd.Shell;

public interface ITsdShellPrefs
{
    /// <summary>
    /// Preferences are plain string pairs, so any typed value must be converted by the caller.
    /// </summary>
    string Get(string key);
    void Set(string key, string value);
}

public enum TsdStackChange
{
    None,
    Push,
    Home,
}

public enum SessionLinesMessageKind
{
    UnknownCode,
    SeveralProducts,
    NotProductCode,
    BadScan,
    Journal,
    Posted,
    PostFailed,
    PostNeedsNetwork,
}

public enum TsdShellNoticeKind
{
    NotProductCode,
    UnknownCode,
    BadScan,
}
