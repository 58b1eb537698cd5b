namespace Garvora.Tsd.Marking;

/// <summary>
/// The device-local link (box → code, line → box, upd → session) the posting
/// sublist cannot hold.
/// <list type="bullet">
/// <item>the upd is chosen BEFORE its session id exists → it lives on a draft key for that window;</item>
/// <item>the box is scanned BEFORE the sscc line → it lives on a draft per warehouse;</item>
/// <item>the session can be deleted on the PC at any time → everything is rebuildable and the
/// session list never claims a code is disaggregated without looking.</item>
/// </list>
/// <para>
/// Two implementations: <see cref="MemoryMarkingStore"/> (tests) and
/// <see cref="FileMarkingStore"/> (the warehouse box — a rebooted TSD forgets nothing).
/// </para>
/// </summary>
public interface IMarkingStore
{
    /// <summary>
    /// Keys are session ids or Draft; a null id in a setter removes the entry.
    /// </summary>
    string? UpdOf(string sessionKey);
    void SetUpd(string sessionKey, string? updId);
    UpdDoc? Upd(string updId);
    void PutUpd(UpdDoc doc);

    string? BoxOf(string sessionKey);
    void SetBox(string sessionKey, string? sscc);

    string? LineBox(string lineOpId);
    void SetLineBox(string lineOpId, string? sscc);

    /// <summary>
    /// The key holding the upd chosen before a session id exists.
    /// </summary>
    public const string Draft = "_draft";

    /// <summary>
    /// Re-key the draft context under a real session id once one exists, and drop the draft.
    /// In that order: a crash between the two leaves the context under both keys, which an
    /// existing key wins against a draft.
    /// </summary>
    void Adopt(string sessionId)
    {
        var upd = UpdOf(Draft);
        if (upd is null) return;
        // An upd already linked to the real session is kept, so a rerun after a crash cannot
        // replace it with the draft's.
        if (UpdOf(sessionId) is null) SetUpd(sessionId, upd);
        SetUpd(Draft, null);
    }
}

/// <summary>Process-lifetime; no persistence.</summary>
public class MemoryMarkingStore : IMarkingStore
{
    /// <summary>
    /// One lock guards all maps, so a Changed override sees a consistent snapshot.
    /// </summary>
    protected readonly object Gate = new();
    protected readonly Dictionary<string, string> UpdBySession = new(StringComparer.Ordinal);
    protected readonly Dictionary<string, UpdDoc> UpdDocs = new(StringComparer.Ordinal);
    protected readonly Dictionary<string, string> BoxBySession = new(StringComparer.Ordinal);
    /// <summary>
    /// A list, not a dictionary, so order of insertion is kept for the file store's oldest-first
    /// trimming.
    /// </summary>
    protected readonly List<KeyValuePair<string, string>> BoxByLine = new();

    public string? UpdOf(string sessionKey) { lock (Gate) { return UpdBySession.GetValueOrDefault(sessionKey); } }
    public void SetUpd(string sessionKey, string? updId)
    { lock (Gate) { if (updId is null) UpdBySession.Remove(sessionKey); else UpdBySession[sessionKey] = updId; Changed(); } }

    public UpdDoc? Upd(string updId) { lock (Gate) { return UpdDocs.GetValueOrDefault(updId); } }
    public virtual void PutUpd(UpdDoc doc) { lock (Gate) { UpdDocs[doc.UpdId] = doc; Changed(); } }

    public string? BoxOf(string sessionKey) { lock (Gate) { return BoxBySession.GetValueOrDefault(sessionKey); } }
    public void SetBox(string sessionKey, string? sscc)
    { lock (Gate) { if (sscc is null) BoxBySession.Remove(sessionKey); else BoxBySession[sessionKey] = sscc; Changed(); } }

    /// <summary>Newest wins; a line is only ever re-scanned by hand.</summary>
    public string? LineBox(string lineOpId) { lock (Gate) { return BoxByLine.LastOrDefault(kv => kv.Key == lineOpId).Value; } }
    /// <summary>
    /// Removing first keeps one entry per line and moves a re-scanned line to the newest end. A
    /// null sscc is still stored, as a null value, not removed.
    /// </summary>
    public void SetLineBox(string lineOpId, string? sscc)
    {
        lock (Gate)
        {
            BoxByLine.RemoveAll(kv => kv.Key == lineOpId);
            BoxByLine.Add(new(lineOpId, sscc!));
            Changed();
        }
    }

    /// <summary>
    /// Called inside the lock after every mutation.
    /// </summary>
    protected virtual void Changed() { }
}
