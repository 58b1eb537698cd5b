namespace Garvora.Sync;

/// <summary>The command journal could not be written on capture or replay (filesystem error,
/// no space left). The failure is surfaced rather than swallowed.</summary>
public sealed class JournalWriteException : Exception
{
    /// <summary>
    /// Keeps the filesystem failure as the inner exception so the cause stays inspectable.
    /// </summary>
    public JournalWriteException(string message, Exception underlying) : base(message, underlying) { }
}
