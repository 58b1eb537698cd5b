using System.Collections.Generic;
using System.Linq;

namespace Garvora.Voice;

/// <summary>
/// Pure, UI-free helpers that turn the persisted voice key-binding settings
/// (<c>"KEY:ACTION"</c> strings) into an action map, keep the map collision-free,
/// and provide the factory defaults. Kept free of any WPF / platform dependency
/// so the domain logic is unit-testable and reusable outside the UI.
/// </summary>
public static class VoiceKeyBindings
{
    /// <summary>
    /// Default bindings shipped with the product: F9 = push-to-talk,
    /// F10 = confirm. The remaining actions are unbound by default.
    /// </summary>
    public static IReadOnlyDictionary<string, VoiceKeyAction> Defaults { get; } =
        new Dictionary<string, VoiceKeyAction>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["F9"]  = VoiceKeyAction.PushToTalk,
            ["F10"] = VoiceKeyAction.Confirm,
        };

    /// <summary>
    /// Parses persisted <c>"KEY:ACTION"</c> strings into a key → action map.
    /// Malformed entries are skipped; a later entry for the same key replaces an earlier one.
    /// </summary>
    public static Dictionary<string, VoiceKeyAction> Parse(IEnumerable<string> raw)
    {
        // Keys compare ignoring case, so "f9" and "F9" are one entry and the later one wins.
        var map = new Dictionary<string, VoiceKeyAction>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var entry in raw)
        {
            // The last colon splits key from action, so a key that itself contains a colon keeps
            // it: "Ctrl:K:CANCEL" gives key "Ctrl:K".
            int sep = entry.LastIndexOf(':');
            // A missing colon (-1) or a leading colon (0) leaves no key, so the entry is skipped.
            if (sep <= 0) continue;
            string key = entry[..sep].Trim();
            if (key.Length == 0) continue;
            if (TryParseAction(entry[(sep + 1)..], out var action))
                map[key] = action;
        }
        return map;
    }

    /// <summary>Serializes an action map back to the persisted <c>"KEY:ACTION"</c> form.</summary>
    public static List<string> Serialize(IReadOnlyDictionary<string, VoiceKeyAction> map)
        => map.Select(e => $"{e.Key}:{Wire(e.Value)}").Order(System.StringComparer.Ordinal).ToList();

    /// <summary>
    /// Returns a collision-free copy of <paramref name="current"/> where
    /// <paramref name="key"/> is bound to exactly <paramref name="action"/>,
    /// unbinding any other key that previously held that action.
    /// </summary>
    public static Dictionary<string, VoiceKeyAction> Bind(
        IReadOnlyDictionary<string, VoiceKeyAction> current, string key, VoiceKeyAction action)
    {
        // Dropping every entry that holds the action before adding the new key keeps each action
        // on at most one key, even when the incoming map already had duplicates.
        var result = current.Where(e => e.Value != action)
                            .ToDictionary(e => e.Key, e => e.Value, System.StringComparer.OrdinalIgnoreCase);
        // Assigning by indexer replaces whatever action the key held before, so rebinding a key to
        // a new action drops its old one.
        result[key] = action;
        return result;
    }

    /// <summary>Returns a copy of <paramref name="current"/> with <paramref name="action"/> unbound (no key).</summary>
    public static Dictionary<string, VoiceKeyAction> Clear(
        IReadOnlyDictionary<string, VoiceKeyAction> current, VoiceKeyAction action)
        => current.Where(e => e.Value != action)
                  .ToDictionary(e => e.Key, e => e.Value, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>The key currently bound to <paramref name="action"/>, or null when unbound.</summary>
    public static string? KeyFor(IReadOnlyDictionary<string, VoiceKeyAction> map, VoiceKeyAction action)
        => map.FirstOrDefault(e => e.Value == action).Key;

    /// <summary>Stable wire name for an action (e.g. <c>PUSH_TO_TALK</c>).</summary>
    public static string Wire(VoiceKeyAction a) => a switch
    {
        VoiceKeyAction.PushToTalk      => "PUSH_TO_TALK",
        VoiceKeyAction.Confirm         => "CONFIRM",
        VoiceKeyAction.Cancel          => "CANCEL",
        VoiceKeyAction.RepeatLast      => "REPEAT_LAST",
        _                              => "NEXT_ANNOUNCEMENT",
    };

    /// <summary>
    /// The action is matched by its wire name, not by the enum member name, so only names produced
    /// by Wire parse.
    /// </summary>
    private static bool TryParseAction(string s, out VoiceKeyAction action)
    {
        foreach (var a in System.Enum.GetValues<VoiceKeyAction>())
        {
            // Both sides are trimmed, so "F9: CONFIRM " still matches; the comparison is ordinal
            // and case-sensitive, so "confirm" is rejected and the entry skipped.
            if (Wire(a) == s.Trim()) { action = a; return true; }
        }
        // The out value is a placeholder only; callers must check the return value before using
        // it.
        action = VoiceKeyAction.PushToTalk;
        return false;
    }
}
