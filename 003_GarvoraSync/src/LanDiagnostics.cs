using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// Wi-Fi-isolation detector and the POST /status reply policy (docs/lan-diagnostics.md).
///
/// Detection uses ONLY signals the node already has locally — the Cloudflare relationship (its own
/// relay + pull) and its own LAN outcomes — never a client-cloud probe, because the probe can get
/// through where LAN discovery is what is failing.
/// Pure: no I/O, no clock reads (the caller passes a monotonic clock). Unit-testable.
/// </summary>
public static class LanDiagnostics
{
    /// <summary>How long "cloud reachable but 0 LAN peers" must persist before Isolated is
    /// asserted (a single opportunistic 0-match boot window is normal).</summary>
    public const long IsolatedThresholdMs = 180_000;

    /// <summary>Faults above are rate-limited to one report per 15 s.</summary>
    public const long ReportDebounceMs = 15_000;

    /// <summary>Heartbeat report interval while a fault is active.</summary>
    public const long ReportIntervalMs = 300_000;

    /// <summary>Display name cap, in Unicode scalar values (<see cref="string.EnumerateRunes"/>),
    /// never chars — a raw 40-char cut can split a surrogate pair.</summary>
    public const int MaxDeviceLabelRunes = 40;

    /// <summary>Opaque app version cap.</summary>
    public const int MaxAppVersionChars = 32;

    /// <summary>Bounded peer list in a report.</summary>
    public const int MaxPeersInReport = 64;

    /// <summary>Bounded caps list in a report.</summary>
    public const int MaxCapsInReport = 16;

    /// <summary>The four inputs classifying a POST /status reply.</summary>
    public static StatusReplyDecision ClassifyStatusReply(
        bool wasDisabledByOwner, int httpStatus, string? errorCode, bool? enabled)
    {
        // This check comes before the 2xx branch. Any other 403, or a null or unrecognised
        // errorCode, falls through to ignore_error and never wipes.
        if (httpStatus == 403 &&
            (string.Equals(errorCode, "revoked", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(errorCode, "not_a_member", StringComparison.OrdinalIgnoreCase)))
            return new StatusReplyDecision("revoke_and_wipe", true, true, true, false);

        // Only 200 to 299 inclusive counts as success. 1xx and 3xx replies land in ignore_error.
        if (httpStatus is >= 200 and <= 299)
        {
            // A 2xx reply without an enabled field (null) is treated as keep, never as a disable.
            if (enabled == false) return new StatusReplyDecision("disable_and_wipe", true, true, true, false);
            // Re-enable happens only when the owner had disabled this node. An enabled=true reply
            // to a node that was never disabled is a plain keep.
            if (enabled == true && wasDisabledByOwner) return new StatusReplyDecision("reenable_fetch_grant", false, false, false, true);
            return new StatusReplyDecision("keep", false, false, false, false);
        }

        // 429 / 5xx / transport failure — current OWNER state stands; never wipe or reopen.
        return new StatusReplyDecision("ignore_error", false, false, false, false);
    }

    /// <summary>Monotonic isolation detection. <paramref name="input"/>.NowMs is a monotonic clock;
    /// timing never uses wall clock.</summary>
    public static IsolatedResult DetectIsolated(IsolatedInput input, long thresholdMs = IsolatedThresholdMs)
    {
        // 1. A disable turns the node off, so reconnect failures afterwards mean "off", not "isolated".
        if (input.DisabledByOwner)
            return new IsolatedResult(false, "disabled_by_owner", null);
        // 2. No grant / grant expired ⇒ the node is off; the cause is the grant, shown separately.
        if (!input.GrantValid || !input.LanEnabled)
            return new IsolatedResult(false, "no_grant_or_expired", null);
        // 3. A known local-network refusal outranks cloud wording.
        if (input.LocalNetworkDenied)
            return new IsolatedResult(false, "permission_denied", null);

        // Cloud signals are orthogonal — never let "cloud_and_lan" mask a LAN fault.
        if (input.LanPeerCount > 0)
            return new IsolatedResult(false, input.CloudOnline ? "ok_cloud_and_lan" : "ok_lan_only", null);
        // mDNS/NSD failure outranks a network reading.
        if (input.DiscoveryUnavailable)
            return new IsolatedResult(false, "discovery_unavailable", null);

        // 4. Only measured facts — other or unknown transports suppress rather than guess.
        var networkOk = input.NetworkTransport is "wifi" or "ethernet";
        // The transport match is ordinal and case-sensitive, so "WiFi" or "Ethernet" reads as
        // not_on_wifi.
        if (!networkOk)
            return new IsolatedResult(false, "not_on_wifi", null);

        // 5. Isolated = cloud reachable with other peers online there, no LAN peer, on Wi-Fi/Ethernet,
        // persisted past the threshold (a genuinely solo device is reported as solo, not isolated).
        if (!input.CloudOnline || input.CloudOnlinePeers <= 0)
            return new IsolatedResult(false, "solo_device", null);
        // A null start means the no-peer window opens now. The start is returned so the next call
        // measures from it. For example, a start of 1_000 and a now of 181_000 give 180_000, which
        // meets the threshold, so the result is wifi_isolated.
        var since = input.NoPeersSinceMs ?? input.NowMs;
        // The comparison is inclusive, so exactly IsolatedThresholdMs of silence already counts as
        // isolated. Every earlier return passes null as the start instead.
        var isolated = input.NowMs - since >= thresholdMs;
        return new IsolatedResult(isolated, isolated ? "wifi_isolated" : "searching", since);
    }

    /// <summary>Whether the stored report JSON has only allow-listed top-level keys and no
    /// forbidden key at any depth.
    /// </summary>
    public static ReportValidation ValidateStoredReport(JsonObject storedDevice)
    {
        // Ordinal keys make the bad-key list sorted and free of duplicates. A forbidden key found
        // at several depths is reported once.
        var bad = new SortedSet<string>(StringComparer.Ordinal);
        void Walk(JsonObject obj, bool top)
        {
            foreach (var (key, node) in obj)
            {
                // Top level must be a subset of the allow-list; no level may carry a forbidden key.
                if ((top && !ReportAllowKeys.Contains(key)) || ReportForbiddenKeys.Contains(key))
                    bad.Add(key);
                // Objects inside arrays are walked as well. Below the top level, only the
                // forbidden list applies.
                if (node is JsonObject nested) Walk(nested, false);
                else if (node is JsonArray arr)
                    foreach (var item in arr) if (item is JsonObject o) Walk(o, false);
            }
        }
        Walk(storedDevice, true);
        return new ReportValidation(bad.Count == 0, [.. bad]);
    }

    /// <summary>LAN status payload: grant and location plus bounded node metadata.
    /// <c>peerCount</c> is the CURRENT LAN-match count, never last-sync success —
    /// <paramref name="status"/>.Peers.Count is taken before the peer list is capped.</summary>
    public static JsonObject BuildStatusPayload(
        string grant, string locationId, LanStatus status, string deviceLabel, string appVersion, IReadOnlyList<string> caps, int protocolVersion = 1)
    {
        var label = SanitizeLabel(deviceLabel, MaxDeviceLabelRunes);
        // The version is cut at 32 UTF-16 chars, not runes.
        var version = appVersion.Length > MaxAppVersionChars ? appVersion[..MaxAppVersionChars] : appVersion;
        var peers = new JsonArray();
        // The peers array holds at most 64 entries, while peerCount still carries the full count.
        // For example, 100 peers give peerCount 100 and 64 listed.
        foreach (var p in status.Peers.Take(MaxPeersInReport)) peers.Add(p);
        var capsArray = new JsonArray();
        foreach (var c in caps.Take(MaxCapsInReport)) capsArray.Add(c);

        // grant is sent in this payload but is also a forbidden key, so a stored copy that still
        // carries it fails ValidateStoredReport. An unknown reason is sent as "searching".
        var o = new JsonObject
        {
            ["grant"] = grant,
            ["locationId"] = locationId,
            ["nodeId"] = status.NodeId,
            ["surface"] = status.Surface,
            ["deviceLabel"] = label,
            ["appVersion"] = version,
            ["role"] = RoleWire(status.Role),
            ["tier"] = status.Tier,
            ["viaBridge"] = status.ViaBridge,
            ["peerCount"] = status.Peers.Count,
            ["peers"] = peers,
            ["networkTransport"] = status.NetworkTransport,
            ["isolated"] = status.Isolated,
            ["reason"] = LanDiagnosticReason.All.Contains(status.Reason) ? status.Reason : "searching",
            ["caps"] = capsArray,
            ["protocolVersion"] = protocolVersion,
            ["openEntries"] = status.OpenEntries,
            ["storageError"] = status.StorageError != null,
        };
        // Empty or null leader and bridge ids are left out rather than written as empty strings.
        if (!string.IsNullOrEmpty(status.LeaderId)) o["leaderId"] = status.LeaderId;
        if (!string.IsNullOrEmpty(status.BridgeId)) o["bridgeId"] = status.BridgeId;
        // A zero or negative time leaves lastExchangeAt out. The format keeps whole seconds in
        // UTC, so 1_700_000_000_500 drops its 500 ms.
        if (status.LastExchangeAtMs > 0)
            o["lastExchangeAt"] = DateTimeOffset.FromUnixTimeMilliseconds(status.LastExchangeAtMs)
                .UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        return o;
    }

    /// <summary>
    /// Any value outside the four named roles is sent as "stopped".
    /// </summary>
    public static string RoleWire(LanRole role) => role switch
    {
        LanRole.Stopped => "stopped",
        LanRole.Searching => "searching",
        LanRole.Leader => "leader",
        LanRole.Follower => "follower",
        _ => "stopped",
    };

    private static string SanitizeLabel(string label, int maxRunes)
    {
        // A null or empty label becomes "".
        if (string.IsNullOrEmpty(label)) return "";
        // Strip control runes, then take at most maxRunes scalar values (never UTF-16 chars —
        // a cut could otherwise split a surrogate pair).
        var builder = new System.Text.StringBuilder();
        var taken = 0;
        foreach (var r in label.EnumerateRunes())
        {
            // Control runes are skipped before counting, so they never use up the cap. Trailing
            // control runes past the cap are never reached.
            if (Rune.IsControl(r)) continue;
            // Break only once a further non-control rune would exceed the cap. For example, "\tAB"
            // with a cap of 1 gives "A".
            if (taken >= maxRunes) break;
            builder.Append(r);
            taken++;
        }
        return builder.ToString();
    }

    /// <summary>Top-level keys a stored report may carry, and keys it must never carry at any depth.
    /// NOTE: timing knobs (<c>debounceMs</c>/<c>intervalMs</c>/<c>thresholdMs</c>) are absent from
    /// the allow-list, so a report carrying them is rejected.</summary>
    public static readonly IReadOnlySet<string> ReportAllowKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "locationId", "nodeId", "surface", "deviceLabel", "appVersion", "role", "tier", "leaderId", "bridgeId",
        "viaBridge", "peerCount", "peers", "lastExchangeAt", "networkTransport", "isolated", "reason", "caps",
        "protocolVersion", "openEntries", "storageError",
    };
    public static readonly IReadOnlySet<string> ReportForbiddenKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "grant", "lanKey", "lanKeys", "customer", "phone", "address", "email", "staffName", "sub", "pii",
        "orders", "messages",
    };

    public sealed record IsolatedInput(
        bool LanEnabled,
        bool DisabledByOwner,
        bool GrantValid,
        bool LocalNetworkDenied,
        bool CloudOnline,
        int CloudOnlinePeers,
        int LanPeerCount,
        string NetworkTransport,
        long? NoPeersSinceMs,
        long NowMs,
        bool DiscoveryUnavailable = false);

    public sealed record IsolatedResult(bool Isolated, string Reason, long? NextNoPeersSinceMs);

    /// <param name="Action">
    /// One of: keep | disable_and_wipe | reenable_fetch_grant | revoke_and_wipe | ignore_error.
    /// The two wipe variants always imply StopNode.
    /// </param>
    public sealed record StatusReplyDecision(
        string Action,
        bool StopNode,
        bool WipeKeysAndPii,
        bool WipeReplica,
        bool RequestFreshGrant);

    public sealed record ReportValidation(bool Valid, IReadOnlyList<string> BadKeys);
}
