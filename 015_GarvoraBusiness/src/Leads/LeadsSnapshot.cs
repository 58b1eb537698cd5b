namespace Garvora.Business.Leads;

/// <summary>
/// The relational leads picture in one immutable read: the leads, their marks and
/// claims, the ids with a live callback, and whether the claims read succeeded.
///
/// <see cref="Channels"/> is the per-channel read map, keyed by channel.
/// </summary>
public sealed record LeadsSnapshot(
    IReadOnlyList<Lead> Leads, IReadOnlyDictionary<string, LeadMark> Marks,
    IReadOnlyDictionary<string, LeadClaim> Claims, IReadOnlySet<string> LiveCallbackIds,
    IReadOnlyDictionary<LeadChannel, ChannelRead> Channels,
    bool ClaimsOk);
