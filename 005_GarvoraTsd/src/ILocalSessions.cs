/*
 * Declares the local cache of sessions and their lines, keyed by identity and id, with queries for
 * pending lines and a call that settles a line.
 */
namespace Garvora.Tsd;

public interface ILocalSessions
{
    TsdLocalSession Session(string identity, string id);

    /// <summary>Every cached copy of a session id, whatever identity wrote it.</summary>
    IReadOnlyList<TsdLocalSession> SessionsById(string id);

    IReadOnlyList<TsdLocalSession> Sessions(string identity, string warehouseId);

    void PutSession(TsdLocalSession s);

    void PutLine(TsdLocalLine l);

    IReadOnlyList<TsdLocalLine> Lines(string identity, string sessionId);

    IReadOnlyList<TsdLocalLine> LinesOf(string operationId);

    IReadOnlyList<TsdLocalLine> PendingLines();

    /// <summary>
    /// Settles one line, found by its operation id, with a state, a code and a list of event
    /// strings.
    /// </summary>
    void SettleLine(string lineOpId, string state, string code, IReadOnlyList<string> events);

    /// <summary>
    /// The argument names the identity that is excepted from the purge.
    /// </summary>
    void Purge(string exceptIdentity);
}
