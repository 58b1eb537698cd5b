/*
 * Declares the pairing contract, which takes host, port, pin, fingerprint and device identity and
 * returns an EgaisPairResult, and the errors pairing can report.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Egais;

public interface IEgaisPairer
{
    Task<EgaisPairResult> PairAsync(string host, int port, string pin, string fingerprint, string deviceId, string deviceName);
}

public enum PairError
{
    BadPin,
    RateLimited,
    NoTls,
    Failed,
    FpUnconfirmed,
    FpMismatch,
    FpChanged,
    FpEchoAbandoned,
    FpEchoLeft,
}
