namespace Garvora.Sync;

/// <summary>
/// Reiner, purer Zustand des LAN-Kellner-Hubs (LAN_NODE_ADDENDUM_Waiter §1). Keine
/// Wire-, Socket- oder Thread-Abhängigkeit — die Akzeptanz-Regeln sind exakt die der
/// LAN-Spec (Stamp-LWW, 60-s-Claims, Presence-TTL, 200/50 Chat-Ringe) und unit-testbar.
/// 
/// <para><b>Stoplist-Stempel (LAN-Spec 7.9.1):</b> In der LAN-Wire-Sektion
/// ist der Stempel granular — ein Item-Write stempelt NUR den betroffenen
/// <see cref="LanWaiterFrames.StoplistEntryState.Stamp"/>. Jeder Vergleich
/// („ist dieses Write neuer?") läuft deshalb pro Eintrag; ein Batch ist ein
/// Transportdetail.</para>
/// </summary>
public sealed class LanWaiterState
{
    public LanWaiterState(string locationId)
    {
        _locationId = locationId;
        _stoplist = new Dictionary<string, LanWaiterFrames.StoplistEntryState>(StringComparer.Ordinal);
        // Order ids are matched case-insensitively, so "A1" and "a1" share one claim, unlike the
        // ordinal keys elsewhere.
        _claims = new Dictionary<string, LanWaiterFrames.OrderAcceptClaim>(StringComparer.OrdinalIgnoreCase);
        _presence = new Dictionary<(string Sub, string Origin), LanWaiterFrames.WaiterPresence>();
        _chatByChannel = new Dictionary<string, LinkedList<LanWaiterFrames.ChatMsg>>(StringComparer.Ordinal);
        _chatSeenIds = new HashSet<string>(StringComparer.Ordinal);
        _ticketSeen = new Dictionary<string, (Queue<long> Queue, HashSet<long> Seen)>(StringComparer.Ordinal);
    }

    // --- Zustand -----------------------------------------------------------------

    public LanWaiterFrames.HallPatch? Hall => _hall;
    public LanWaiterFrames.ReservationSnap? Reservations => _reservations;

    /// <summary>
    /// Aktueller Ausverkauft-Zustand je Item NACH effektiver Stop-Auswertung.
    /// Die granulare Einzeleintrag-Transparenz liegt in
    /// <see cref="StoplistEntries"/> (ein Eintrag, ein Stempel).
    /// </summary>
    public IReadOnlyDictionary<string, bool> EffectiveStoplist(long nowMs)
    {
        // Sorted ordinally for a deterministic order; the flags depend on nowMs, not only on
        // stored state.
        var map = new SortedDictionary<string, bool>(StringComparer.Ordinal);
        foreach (var entry in _stoplist)
            map[entry.Key] = LanWaiterFrames.IsEffectivelyStopped(entry.Value.Item, nowMs);
        return map;
    }

    /// <summary>
    /// Einzeleintrag-Transparenz (LAN-Spec 7.9.1): pro Eintrag der gespeicherte
    /// Stempel UND die Wire-<see cref="LanWaiterFrames.StoplistItem"/> —
    /// derselbe Stempel kann mehrere Items tragen.
    /// </summary>
    public IReadOnlyDictionary<string, LanWaiterFrames.StoplistEntryState> StoplistEntries()
        => new Dictionary<string, LanWaiterFrames.StoplistEntryState>(_stoplist, StringComparer.Ordinal);

    public IReadOnlyDictionary<string, LanWaiterFrames.OrderAcceptClaim> ActiveClaims(long nowMs)
    {
        PruneClaims(nowMs);
        // The copy keeps the case-insensitive comparer and is not affected by later pruning.
        return new Dictionary<string, LanWaiterFrames.OrderAcceptClaim>(_claims, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Aktiver Claim einer Bestellung (bereits nach Ablauf bereinigt) oder null — Gate der Server-Seite vor Archivierung.</summary>
    public LanWaiterFrames.OrderAcceptClaim? ClaimFor(string orderId, long nowMs)
    {
        PruneClaims(nowMs);
        return _claims.GetValueOrDefault(orderId);
    }

    /// <summary>Entfernt einen lokal bereits ARCHIVIERTEN Claim — ein Retry wird damit idempotent abgewiesen statt erneut zugestellt (Aggregation anderer Handgeräte).</summary>
    public void ClearClaim(string orderId) => _claims.Remove(orderId);

    public IReadOnlyList<LanWaiterFrames.WaiterPresence> ActivePresences(long nowMs)
    {
        PrunePresence(nowMs);
        return [.. _presence.Values];
    }

    public IReadOnlyList<LanWaiterFrames.ChatMsg> ChatMessages(string channelId, long nowMs)
    {
        PruneChat(nowMs);
        if (!_chatByChannel.TryGetValue(channelId, out var list))
            return Array.Empty<LanWaiterFrames.ChatMsg>();
        return [.. list];
    }

    // --- Akzeptanz (LAN-Spec 7; Stoplist pro Eintrag, LAN-Spec 7.9.1) --------------

    /// <summary>Haus-Band: Stamp-LWW; Stale oder falscher Loc verwerfen.</summary>
    public bool AcceptHall(LanWaiterFrames.HallPatch patch, long nowMs)
    {
        var verdict = LanWaiterFrames.CheckFreshness(_locationId, patch.Loc, _hall?.Stamp, patch.Stamp, nowMs, MaxFutureSkewMs);
        if (!verdict.Apply) return false;
        _hall = patch;
        return true;
    }

    /// <summary>
    /// Stoplist-Ausschnitt akzeptieren. Pro Item:
    /// <list type="bullet">
    /// <item>Stempel ≤ gespeicherter <see cref="LanWaiterFrames.StoplistEntryState.Stamp"/> → stiller No-op
    ///   für diesen Eintrag.</item>
    /// <item>sonst stempelt NUR dieser Eintrag.</item>
    /// </list>
    /// Bei voller Stoplist weicht der Eintrag mit dem ältesten Stempel.
    /// </summary>
    public bool AcceptStoplist(LanWaiterFrames.StoplistPatch patch, long nowMs)
    {
        // No single freshness check for the whole patch, because the stamp decision is made per
        // item below. Only the location and the 120 s future limit reject the patch as a whole.
        if (patch.Loc != _locationId || patch.At > nowMs + MaxFutureSkewMs) return false;

        var changed = false;
        foreach (var item in patch.Items)
        {
            if (_stoplist.TryGetValue(item.ItemId, out var existing))
            {
                // Stamps are compared per entry, not per patch, so one patch can update some items
                // and leave others whose stored stamp is equal or newer. An equal stamp counts as
                // a repeat and is skipped.
                if (patch.Stamp <= existing.Stamp) continue;   // No-op je Eintrag
            }
            else
            {
                if (_stoplist.Count >= MaxStoplistEntries)
                {
                    // Eviction happens only when a new item arrives at 500 entries; updating an
                    // existing item never evicts. Finding the oldest stamp scans all entries each
                    // time.
                    var evict = _stoplist.OrderBy(kv => kv.Value.Stamp).First().Key;
                    _stoplist.Remove(evict);
                }
            }
            _stoplist[item.ItemId] = new LanWaiterFrames.StoplistEntryState(patch.Stamp, item);
            changed = true;
        }
        // True only if at least one entry was written; an empty Items list or all-stale items
        // gives false.
        return changed;
    }

    /// <summary>Reservierungs-Snapshot: kompletter Ersatz per Stamp-LWW.</summary>
    public bool AcceptReservationSnap(LanWaiterFrames.ReservationSnap snap, long nowMs)
    {
        var verdict = LanWaiterFrames.CheckFreshness(_locationId, snap.Loc, _reservations?.Stamp, snap.Stamp, nowMs, MaxFutureSkewMs);
        if (!verdict.Apply) return false;
        _reservations = snap;
        return true;
    }

    /// <summary>
    /// Claim: Wire-Gültigkeit (Ortsbezug, Stempel, 60-s-Zustellfenster), dann reine
    /// Stempel-Regel je Bestellung (zweiter Claim gewinnt nur mit niedrigerem Stempel).
    /// Pure Funktion über der übergebenen Uhr — deterministisch testbar.
    /// </summary>
    public bool AcceptClaim(LanWaiterFrames.OrderAcceptClaim claim, long nowMs)
    {
        // Expired claims are pruned first, so a claim past its window no longer blocks a new claim
        // for the same order.
        PruneClaims(nowMs);
        if (claim.Loc != _locationId || claim.At > nowMs + MaxFutureSkewMs) return false;
        var sinceMs = nowMs - claim.At;
        // Uses the same >= bound as PruneClaims, so an accepted claim is never pruned at once. For
        // example, with At = now - 60000 it is rejected; with now - 59999 it is accepted.
        if (sinceMs >= ClaimWindowMs) return false;
        // The opposite of the other bands: the lower stamp wins, so the first claim holds. An
        // equal stamp is rejected, which makes a repeated claim idempotent.
        if (_claims.TryGetValue(claim.OrderId, out var existing) && claim.Stamp >= existing.Stamp) return false;
        _claims[claim.OrderId] = claim;
        return true;
    }

    /// <summary>Presence-Eintrag: pro <c>sub/origin</c>; zweiter Eintrag gewinnt nur mit höherem Stempel; harte TTL-Grenze.</summary>
    public bool AcceptPresence(LanWaiterFrames.WaiterPresence presence, long nowMs)
    {
        PrunePresence(nowMs);
        if (presence.Loc != _locationId || presence.At > nowMs + MaxFutureSkewMs) return false;
        var ttlSec = presence.ClampedTtlSec;
        // Expiry uses the clamped TTL, the same formula as PrunePresence. For example, At =
        // 1_000_000 with 30 s expires at 1_030_000.
        if (nowMs >= presence.At + ttlSec * 1000L) return false;   // gedeckelt, bereits abgelaufen (7.8)
        // Stores the clamped TTL, so catch-up frames carry the capped value and not the sender's.
        var normalized = presence with { TtlSec = ttlSec };

        var key = (normalized.Sub, normalized.Origin);
        if (_presence.TryGetValue(key, out var existing) && normalized.Stamp <= existing.Stamp) return false;
        _presence[key] = normalized;
        return true;
    }

    /// <summary>Nabe: Entfernung einer abgerissenen Gerätesitzung (eigene Einträge löschen, kein allgemeiner Write-Pfad, 7.8).</summary>
    public bool RemovePresenceByOrigin(string origin)
    {
        // The keys are materialised first, because removing from the dictionary while enumerating
        // it would throw.
        var drop = _presence.Keys.Where(k => k.Origin == origin).ToList();
        foreach (var k in drop) _presence.Remove(k);
        return drop.Count > 0;
    }

    /// <summary>Chat: Ortsbezug und Wire-Grenzen, clientMsgId-Dedup geräteübergreifend (7.10.2); Kanal läuft nicht über (200 Allgemein / 50 DM).</summary>
    public bool AcceptChat(LanWaiterFrames.ChatMsg msg, long nowMs)
    {
        PruneChat(nowMs);
        if (msg.Loc != _locationId || msg.At > nowMs + MaxFutureSkewMs) return false;
        // Adding the id to the seen set is the dedup test itself; a duplicate leaves no trace in
        // any channel.
        if (!_chatSeenIds.Add(msg.ClientMsgId)) return false;

        if (!_chatByChannel.TryGetValue(msg.ChannelId, out var list))
            _chatByChannel[msg.ChannelId] = list = new LinkedList<LanWaiterFrames.ChatMsg>();

        list.AddLast(msg);
        var cap = msg.ChannelId.StartsWith("dm:", StringComparison.Ordinal)
            ? ChatRingCapDm
            : ChatRingCapGeneral;
        while (list.Count > cap)
        {
            var oldest = list.First;
            if (oldest is null) break;
            list.RemoveFirst();
            // The id leaves the seen set together with its message, so the set never outgrows the
            // rings. A ClientMsgId can be accepted again once it has dropped out.
            _chatSeenIds.Remove(oldest.Value.ClientMsgId);
        }
        return true;
    }

    /// <summary>Ticket-Delta: Ortsbezug und quellengenaue Sequenz-Dedup im Schiebefenster.</summary>
    public bool AcceptTicketDelta(LanWaiterFrames.TicketDelta delta)
    {
        if (delta.Loc != _locationId) return false;

        if (!_ticketSeen.TryGetValue(delta.Origin, out var window))
            _ticketSeen[delta.Origin] = window = (new Queue<long>(), new HashSet<long>());
        // Dedup is per origin, so the same Seq from two origins is two deltas. There is no time or
        // future-skew check on ticket deltas.
        if (!window.Seen.Add(delta.Seq)) return false;

        window.Queue.Enqueue(delta.Seq);
        // Only the last 256 accepted Seq values per origin are remembered. A Seq accepted 257
        // deltas ago would be accepted again.
        while (window.Queue.Count > TicketWindowSize)
        {
            var evicted = window.Queue.Dequeue();
            window.Seen.Remove(evicted);
        }
        return true;
    }

    // --- Catch-up ----------------------------------------------------------------

    /// <summary>
    /// Outbound-Catch-up (Gerät→Nabe-Upstream, <c>WAITER_RELAY_APP_SPEC</c> §8.5):
    /// NUR eigener Ursprung — Haus, eigene Stoplist-Einträge (je Stempel ein Patch),
    /// eigene Reservierungen, eigene Claims, eigene Presence, Chat nur der eigenen
    /// Sitzung. Empfangenes Fremdes kommt NIEMALS retour (§7.2 Echo-Schutz).
    /// </summary>
    public IReadOnlyList<System.Text.Json.Nodes.JsonObject> UpstreamCatchUpFrames(
        string selfNodeId, string? selfSub, long nowMs)
    {
        PruneClaims(nowMs);
        PrunePresence(nowMs);
        PruneChat(nowMs);

        var frames = new List<System.Text.Json.Nodes.JsonObject>();
        if (_hall is not null && _hall.Origin == selfNodeId)
            frames.Add(_hall.ToJson());

        // Eigene Stoplist-Einträge, je Stempel ein Patch (kein Fremd-Echo).
        foreach (var group in _stoplist.Values
            .Where(s => s.Stamp.Origin == selfNodeId)
            .GroupBy(s => s.Stamp))
        {
            var stamp = group.Key;
            // Entries that share a stamp are rebuilt into one patch carrying that stamp. Items
            // that were later overwritten are no longer in the group.
            frames.Add(new LanWaiterFrames.StoplistPatch(_locationId, stamp.Rev, stamp.At, stamp.Origin, stamp.Seq,
                group.Select(s => s.Item).ToList()).ToJson());
        }

        if (_reservations is not null && _reservations.Origin == selfNodeId)
            frames.Add(_reservations.ToJson());

        foreach (var claim in _claims.Values.Where(c => c.Origin == selfNodeId))
            frames.Add(claim.ToJson());

        foreach (var p in _presence.Values.Where(p => p.Origin == selfNodeId))
            frames.Add(p.ToJson());

        // Without selfSub, authorship cannot be matched, so no chat goes upstream.
        if (!string.IsNullOrEmpty(selfSub))
        {
            foreach (var ring in _chatByChannel.Values)
                foreach (var m in ring.Where(m => m.Origin == selfNodeId && m.AuthorSub == selfSub))
                    frames.Add(m.ToJson());
        }
        return frames;
    }

    /// <summary>Volles Catch-up als Wire-Frame-Folge für einen neuen Gast (LAN-Spec 7.7/7.10.3): Raum, Stoplist, Reservierungen, Claims und Presence immer; Chat nur an Gäste der Stufe „full“ mit Chat-Recht (DM-Kanäle nur die eigenen).</summary>
    public IReadOnlyList<System.Text.Json.Nodes.JsonObject> CatchUpFramesFor(
        LanWaiterFrames.ChatPeer? peer, long nowMs)
    {
        PruneClaims(nowMs);
        PrunePresence(nowMs);
        PruneChat(nowMs);

        var frames = new List<System.Text.Json.Nodes.JsonObject>();
        if (_hall is not null) frames.Add(_hall.ToJson());
        if (_stoplist.Count > 0)
        {
            foreach (var group in _stoplist.Values.GroupBy(s => s.Stamp))
            {
                var stamp = group.Key;
                frames.Add(new LanWaiterFrames.StoplistPatch(_locationId, stamp.Rev, stamp.At, stamp.Origin, stamp.Seq,
                    group.Select(s => s.Item).ToList()).ToJson());
            }
        }
        if (_reservations is not null) frames.Add(_reservations.ToJson());
        foreach (var claim in _claims.Values) frames.Add(claim.ToJson());
        foreach (var p in _presence.Values) frames.Add(p.ToJson());

        // A null peer gets no chat at all; the level must be exactly "full", compared
        // case-sensitively.
        if (peer?.Level == "full" && LanWaiterFrames.HasChatRight(peer.Sections))
        {
            foreach (var (channelId, ring) in _chatByChannel)
            {
                if (channelId.StartsWith("dm:", StringComparison.Ordinal))
                {
                    // A DM channel is sent only if its id is "dm:" followed by exactly two
                    // non-empty subs joined by '~', and one of them equals the peer's Sub.
                    var parts = channelId[3..].Split('~', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2 || !parts.Contains(peer.Sub, StringComparer.Ordinal)) continue;
                }
                foreach (var m in ring) frames.Add(m.ToJson());
            }
        }
        return frames;
    }

    // --- Interna -----------------------------------------------------------------

    private void PruneClaims(long nowMs)
    {
        foreach (var key in _claims
            .Where(kv => nowMs - kv.Value.At >= ClaimWindowMs)
            .Select(kv => kv.Key).ToList())
            _claims.Remove(key);
    }

    private void PrunePresence(long nowMs)
    {
        foreach (var key in _presence
            .Where(kv => nowMs >= kv.Value.At + kv.Value.ClampedTtlSec * 1000L)
            .Select(kv => kv.Key).ToList())
            _presence.Remove(key);
    }

    private void PruneChat(long nowMs)
    {
        var cutoff = nowMs - ChatRetentionMs;
        foreach (var ring in _chatByChannel.Values)
        {
            // Trims only from the head, in arrival order, and stops at the first message still
            // inside 24 h. Messages with At <= 0 are never aged out here, only by the ring cap.
            while (ring.First is { } node && node.Value.At > 0 && node.Value.At < cutoff)
            {
                ring.RemoveFirst();
                _chatSeenIds.Remove(node.Value.ClientMsgId);   // nach 24 h keine ewige ID-Sammlung (7.10.2)
            }
        }
    }

    /// <summary>Voller Reset: leert den gesamten Zustand (venue.outlets_changed aggressiver Neuabgleich, Nabe-Spec 7.8).</summary>
    public void Clear()
    {
        // The location id is kept; only the synchronised data is reset.
        _hall = null;
        _stoplist.Clear();
        _reservations = null;
        _claims.Clear();
        _presence.Clear();
        _chatByChannel.Clear();
        _chatSeenIds.Clear();
        _ticketSeen.Clear();
    }

    private const long MaxFutureSkewMs = 120_000L;
    private const long ClaimWindowMs = 60_000L;
    private const int MaxStoplistEntries = 500;
    private const int ChatRingCapGeneral = 200;
    private const int ChatRingCapDm = 50;
    private const int TicketWindowSize = 256;
    /// <summary>
    /// 24 h.
    /// </summary>
    private const long ChatRetentionMs = 86_400_000L;

    private string _locationId;
    private LanWaiterFrames.HallPatch? _hall;
    private readonly Dictionary<string, LanWaiterFrames.StoplistEntryState> _stoplist;   // pro Eintrag: geteilte Stempel, LAN-Spec 7.9.1
    private LanWaiterFrames.ReservationSnap? _reservations;
    private readonly Dictionary<string, LanWaiterFrames.OrderAcceptClaim> _claims;          // StringComparer.OrdinalIgnoreCase
    private readonly Dictionary<(string Sub, string Origin), LanWaiterFrames.WaiterPresence> _presence;
    private readonly Dictionary<string, LinkedList<LanWaiterFrames.ChatMsg>> _chatByChannel; // StringComparer.Ordinal
    private readonly HashSet<string> _chatSeenIds;
    private readonly Dictionary<string, (Queue<long> Queue, HashSet<long> Seen)> _ticketSeen; // Origin → (window, seen)
}
