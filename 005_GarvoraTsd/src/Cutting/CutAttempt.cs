namespace Garvora.Tsd.Cutting;

/// <summary>One click's identity (Decision 111.4): a fresh event for every cut, the replay key for a retry.</summary>
/// <remarks>
/// <para>Generated once, when the cut's per-attempt state is reset - a tap while the post is
/// already in flight gets a 409 instead of a second document, and an ambiguous failure followed by
/// a resend carries the same key, so the duplicate guard holds (the other bridge screens'
/// contract). Posting id = this op_id.</para>
/// </remarks>
public sealed record CutAttempt(string OpId, string At)
{
    /// <summary>
    /// The Uuid7 id is the replay key; an id made per call and not per attempt would turn a retry
    /// into a second document.
    /// </summary>
    public static CutAttempt New(DateTimeOffset now) => new(
        Garvora.Sync.Uuid7.Generate(),
        now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture));
}
