using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Business.Delivery;

/// The modes a delivery closure's proof settings can take.
///
///   off      — not asked for.
///   optional — may be given.
///   required — must be given at closure.
public static class PodModes
{
    public const string Off = "off";
    public const string Optional = "optional";
    public const string Required = "required";

    /// The fallbacks when a settings value is absent or unreadable.
    public const string DefaultPin = Off;
    public const string DefaultPhoto = Optional;

    /// <summary>
    /// Normalize accepts only the values in this list, so a new mode must be added here to be
    /// readable.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Off, Optional, Required };

    /// Reads a raw settings value into one of the known modes: nulls, empty
    /// strings, wrong types, and unknown values all fall back to the default,
    /// so a hand-edited config can never put the selector in an unknown state.
    /// `ToString()` here would coerce an embedded JSON object into the mode.
    public static string Normalize(JsonNode? raw, string fallback)
    {
        // Only a JSON string is accepted. Numbers, booleans, objects and arrays all give the
        // fallback.
        if (raw is not JsonValue v || v.GetValueKind() != JsonValueKind.String) return fallback;
        // Trimming and invariant lowercasing turn " REQUIRED " into "required", whatever the
        // current culture is.
        var s = (v.GetValue<string>() ?? "").Trim().ToLowerInvariant();
        return All.Contains(s) ? s : fallback;
    }
}
