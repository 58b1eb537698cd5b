using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Bridge;

/// "Not now, remind me later" for the local bridge offer, kept per site so a
/// dismiss doesn't re-open it on every boot.
public sealed class BridgeOfferSnooze
{
    public static readonly TimeSpan Period = TimeSpan.FromDays(7);
    private readonly string? _path;
    private readonly Dictionary<string, DateTimeOffset> _until = new(StringComparer.Ordinal);

    public BridgeOfferSnooze(string? path)
    {
        _path = path;
        // With no path or no file, nothing starts out snoozed.
        if (path is null || !File.Exists(path)) return;
        try {
            if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject o
                && o["snoozed"] is JsonObject m) {
                // Entries whose value is not a parseable date are skipped one by one. Expired ones
                // load too but never match.
                foreach (var (id, v) in m)
                    if (v is JsonValue s && s.TryGetValue<string>(out var t)
                        && DateTimeOffset.TryParse(t, out var at))
                        _until[id] = at;
            }
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or
                                        System.Text.Json.JsonException) { /* absent = no snooze */ }
    }

    /// One tenant can have several sites, so the key is the site, not a flag.
    /// Empty means no active location yet, which is its own key rather than
    /// something that should collide with a real LocationId.
    private static string Key(string locationId) => string.IsNullOrEmpty(locationId) ? "*" : locationId;

    /// <summary>
    /// The comparison is strictly later, so at the exact expiry instant the offer shows again.
    /// </summary>
    public bool IsSnoozed(string locationId, DateTimeOffset now) =>
        _until.TryGetValue(Key(locationId), out var until) && until > now;

    /// <summary>
    /// Always resets to a full period from now, replacing any earlier expiry.
    /// </summary>
    public void Snooze(string locationId, DateTimeOffset now) { _until[Key(locationId)] = now + Period; Save(now); }

    /// Drops this site's snooze, if any.
    public void Clear(string locationId, DateTimeOffset now) { if (_until.Remove(Key(locationId))) Save(now); }

    private void Save(DateTimeOffset now)
    {
        if (_path is null) return; // live-only mode
        var snoozed = new JsonObject();
        // Expired entries are pruned on write. The rest are stored as UTC round-trip strings,
        // which the constructor parses back.
        foreach (var kv in _until.Where(p => p.Value > now))
            snoozed[kv.Key] = kv.Value.ToUniversalTime().ToString("O");
        try {
            // The folder may not exist yet on a first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, new JsonObject { ["snoozed"] = snoozed }.ToJsonString());
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best effort */ }
    }
}
