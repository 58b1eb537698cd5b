using System.Globalization;
using Garvora.Device;

namespace Garvora.Pos.Taking;

/// <summary>
/// The screen-side lifecycle of one pending age question: the prompt state
/// the screen shows ONLY while held, the waiting attempt, and the LATEST
/// confirmation keyed by that attempt's token.
/// </summary>
/// <param name="nowIso">
/// The checking device's clock (ISO-8601 UTC) — timestamps the confirmation
/// itself. Injectable for tests.
/// </param>
public sealed class AgeCheckSession(Func<string>? nowIso = null)
{
    /// <summary>
    /// Fixed UTC format with milliseconds and invariant culture, so the stamp does not vary with
    /// the device locale.
    /// </summary>
    private readonly Func<string> _nowIso = nowIso ?? (() =>
        DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
    private readonly System.Threading.Lock _lock = new();
    private TaskCompletionSource<AgeConfirmation?>? _waiter;
    /// <summary>
    /// Only the latest confirmation is kept, and a new Confirm overwrites it.
    /// </summary>
    private (long Token, AgeConfirmation Result)? _confirmed;
    private int _hosts;

    public StateCell<AgeCheckPrompt?> Prompt { get; } = new(null);

    /// A document-level age notice for the screen.
    public event Action<string>? Noticed;
    public void Notify(string text) => Noticed?.Invoke(text);

    /// Whether a screen has attached an age-check host and not detached it.
    public bool HasHost => Volatile.Read(ref _hosts) > 0;

    /// Attach a host; the returned action detaches it (idempotent). When the
    /// last host detaches, a pending ask is answered null.
    public Action AttachHost()
    {
        Interlocked.Increment(ref _hosts);
        var detached = 0;
        return () =>
        {
            // A repeated detach call is a no-op, so the host count drops once per attach.
            if (Interlocked.Exchange(ref detached, 1) == 1) return;
            if (Interlocked.Decrement(ref _hosts) <= 0) Finish(null);
        };
    }

    /// A confirmation by one specific attempt — never a different attempt's.
    public AgeConfirmation? Confirmed(long token)
    {
        lock (_lock)
            return _confirmed is { Token: var t, Result: var r } && t == token ? r : null;
    }

    /// Publish a prompt; for the same attempt token the higher minimum age
    /// is kept.
    public void Open(AgeCheckPrompt p) => Prompt.Update(cur =>
        cur is null || cur.Token != p.Token || cur.MinAge <= p.MinAge ? p : p with { MinAge = cur.MinAge });

    /// Open a prompt and wait: a confirmation resolves it; a closed prompt
    /// resolves null. A later ask ANSWERS the one it replaces (null) so its
    /// caller never hangs.
    public Task<AgeConfirmation?> AskAsync(AgeCheckPrompt p)
    {
        // The awaiting caller resumes asynchronously instead of running inline inside Finish or
        // AskAsync.
        var w = new TaskCompletionSource<AgeConfirmation?>(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource<AgeConfirmation?>? previous;
        lock (_lock)
        {
            previous = _waiter;
            _waiter = w;
        }
        // The replaced ask is answered null outside the lock.
        previous?.TrySetResult(null);
        Open(p);
        return w.Task;
    }

    /// ACCEPT the open prompt (device clock), close it, resolve the waiting
    /// attempt. Null when no prompt is open or a birth-date entry does not
    /// cover the requirement (the screen decides which message to show).
    public AgeConfirmation? Confirm(string method, int? years, string? actorSub, string? actorName)
    {
        var p = Prompt.Value;
        // A birth date needs years of at least MinAge, and null years fail. Other methods are
        // accepted at the prompt's MinAge.
        if (p is null || (method == AgeCheckRules.MethodBirthDate && !(years >= p.MinAge))) return null;
        var result = new AgeConfirmation(
            _nowIso(),
            method,
            method == AgeCheckRules.MethodBirthDate ? years!.Value : p.MinAge,
            p.MinAge,
            string.IsNullOrWhiteSpace(actorSub) ? null : actorSub,
            string.IsNullOrWhiteSpace(actorName) ? null : actorName);
        // Stored before the waiter resolves, so a resumed caller finds it through
        // Confirmed(token).
        lock (_lock) _confirmed = (p.Token, result);
        Finish(result);
        return result;
    }

    /// Close the prompt and answer the waiting attempt (first answer wins).
    public void Finish(AgeConfirmation? result)
    {
        Prompt.Value = null;
        TaskCompletionSource<AgeConfirmation?>? w;
        // Take-and-clear under the lock gives the waiter to one caller only, and TrySetResult
        // ignores later answers.
        lock (_lock) { w = _waiter; _waiter = null; }
        w?.TrySetResult(result);
    }

    /// Forget the confirmation → the next attempt asks afresh (the waiter is
    /// answered null so its caller neither hangs nor proceeds).
    public void Reset()
    {
        lock (_lock) _confirmed = null;
        Finish(null);
    }
}
