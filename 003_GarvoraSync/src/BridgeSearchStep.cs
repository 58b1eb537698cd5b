
namespace Garvora.Sync;

/// <summary>Ét trin i en bridge-søgning til diagnostik: trinnavn, adresse, probe-resultat
/// samt valgfrit område, port, antal kandidater og fund.</summary>
public sealed record BridgeSearchStep(string Step, string Addr,
    BridgeProbeResult? Result, string? Range = null, int Port = 0, int Candidates = 0,
    IReadOnlyList<(string Addr, BridgeProbeResult Result)>? Hits = null);
