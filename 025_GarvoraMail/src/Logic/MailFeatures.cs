namespace Garvora.Mail.Logic;

/// <summary>
/// What the deployed server supports, learned from 404s and from the feature
/// list the server declares, so the UI can hide controls that would only fail.
/// </summary>
public sealed class MailFeatures
{
    private readonly object _gate = new();
    private HashSet<string>? _declared;     // from the server, if any
    private readonly HashSet<string> _missing = new(StringComparer.Ordinal);

    public const string Unread = "unread";
    public const string Forward = "forward";
    public const string Threads = "threads";
    public const string Notify = "notify";
    public const string Search = "search";
    public const string Inline = "inline";

    public void Declare(IEnumerable<string>? features)
    {
        // Replaces the earlier declaration rather than merging with it. A null list returns to the
        // no-declaration defaults.
        lock (_gate) _declared = features is null ? null : new HashSet<string>(features, StringComparer.Ordinal);
    }

    public void MarkMissing(string feature)
    {
        lock (_gate) _missing.Add(feature);
    }

    public bool IsSupported(string feature)
    {
        lock (_gate)
        {
            // A feature marked missing stays off even if the server declares it, until Reset.
            if (_missing.Contains(feature)) return false;
            if (_declared is null)
                // No declaration: everything except these two.
                return feature is not (Forward or Threads);
            // Search and Inline need no declaration. With a declaration of only "unread", Unread
            // is on and Forward is off.
            return feature is not (Unread or Forward or Threads or Notify)    // gated by the declaration
                || _declared.Contains(feature);
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _declared = null;
            _missing.Clear();
        }
    }
}
