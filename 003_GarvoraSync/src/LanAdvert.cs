namespace Garvora.Sync;

/// <summary>
/// What one node announces about itself on the LAN: who it is, its tag,
/// the host and port it listens on, its tier, since when it has been a member
/// and whether it is the leader.
/// </summary>
public sealed record LanAdvert
(
  string NodeId,
  string Tag,
  string Host,
  int Port,
  int Tier,
  long SinceMs,
  bool Leader,
  string? LogId = null,
  bool Bridge = false,
  bool Feed = false,
  string? Tag2 = null
);
