using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Locations;

/// <summary>
/// The delivery auto-dispatch parameters on the location's settings blob.
/// Every overwrite is a minimal delta into a deep copy of the caller's blob,
/// so the untracked sibling keys survive.
/// </summary>
public static class DispatchSettingsCodec
{
    public const string MaxRetriesKey = "noCandidateMaxRetries";
    public const string RetrySecKey = "noCandidateRetrySec";
    public const string WaitKey = "customerUnavailableWaitMin";

    /// <summary>Defaults used when no value is stored.</summary>
    public const int DefaultMaxRetries = 3;
    public const int DefaultRetrySec = 120;
    public const int DefaultWaitMin = 5;

    public static readonly (int Min, int Max) MaxRetriesRange = (0, 10);
    public static readonly (int Min, int Max) RetrySecRange = (30, 900);
    public static readonly (int Min, int Max) WaitRange = (1, 60);

    /// <summary>
    /// JSON number → finite double, or null when the value is absent or not
    /// a finite number.
    /// </summary>
    private static double? Number(JsonNode? raw)
    {
        // Booleans, strings and other JSON kinds count as unset rather than as errors.
        if (raw is not JsonValue v || v.GetValueKind() != System.Text.Json.JsonValueKind.Number)
            return null;
        var n = Wire.Num(v);
        if (!double.IsFinite(n))
            return null;
        return n;
    }

    /// <summary>
    /// JSON number → range-clamped int, or null when the value is absent or
    /// not a number.
    /// </summary>
    private static int? Norm(JsonNode? raw, (int Min, int Max) range)
    {
        if (Number(raw) is not { } n)
            return null;
        // Fractions truncate toward zero before clamping, so 2.9 reads as 2 and a stored 1000
        // seconds reads as 900; stored values therefore never fail Errors.
        return (int)Math.Clamp(Math.Truncate(n), range.Min, range.Max);
    }

    /// <summary>
    /// Parse the three keys from settings.deliveryConfig and its
    /// autoDispatch object. A null means the value is unset.
    /// </summary>
    public static DispatchSettingsDraft FromProfile(JsonObject raw)
    {
        // Any missing or non-object level yields an all-null draft, so every value falls back to
        // its default.
        JsonObject? settings = raw["settings"] as JsonObject;
        JsonObject? deliveryConfig = settings?["deliveryConfig"] as JsonObject;
        JsonObject? ad = deliveryConfig?["autoDispatch"] as JsonObject;
        return new(
            Norm(ad?[MaxRetriesKey], MaxRetriesRange),
            Norm(ad?[RetrySecKey], RetrySecRange),
            Norm(deliveryConfig?[WaitKey], WaitRange));
    }

    /// <summary>
    /// The effective values: the stored value, else the default
    /// (stored null ⇒ default).
    /// </summary>
    public static (int MaxRetries, int RetrySec, int WaitMin) Effective(DispatchSettingsDraft d) =>
        (d.MaxRetries ?? DefaultMaxRetries, d.RetrySec ?? DefaultRetrySec, d.WaitMin ?? DefaultWaitMin);

    private static bool In(int v, (int Min, int Max) r) => v >= r.Min && v <= r.Max;

    /// <summary>Invalid entries only; a null (unset) entry is valid and clean.</summary>
    public static IReadOnlySet<string> Errors(DispatchSettingsDraft d)
    {
        var errs = new HashSet<string>();
        if (d.MaxRetries is { } mr && !In(mr, MaxRetriesRange))
            errs.Add(MaxRetriesKey);
        if (d.RetrySec is { } rs && !In(rs, RetrySecRange))
            errs.Add(RetrySecKey);
        if (d.WaitMin is { } w && !In(w, WaitRange))
            errs.Add(WaitKey);
        return errs;
    }

    /// <summary>
    /// The minimal delta from draft to draft: only changed keys. Clearing a
    /// value down to null writes an explicit JSON null. Returns null when
    /// nothing changed.
    /// </summary>
    public static JsonObject? Diff(DispatchSettingsDraft old, DispatchSettingsDraft @new)
    {
        // Retry keys nest under autoDispatch while the wait key sits directly on deliveryConfig,
        // mirroring where FromProfile reads them.
        var root = new JsonObject();
        JsonObject ad = new();
        // Nullable comparison, so null to 3 and 3 to null both count as changes.
        if (old.MaxRetries != @new.MaxRetries)
            ad[MaxRetriesKey] = Encode(@new.MaxRetries);
        if (old.RetrySec != @new.RetrySec)
            ad[RetrySecKey] = Encode(@new.RetrySec);
        if (ad.Count > 0)
            root["autoDispatch"] = ad;
        if (old.WaitMin != @new.WaitMin)
            root[WaitKey] = Encode(@new.WaitMin);
        return root.Count == 0 ? null : root;
    }

    /// <summary>
    /// A null here becomes an explicit JSON null in the delta, which is how a cleared value is
    /// written.
    /// </summary>
    internal static JsonNode? Encode(int? x) =>
        x is { } v ? JsonValue.Create(v) : null;

    /// <summary>
    /// Overlay the changed dispatch keys onto settings.deliveryConfig of a
    /// deep copy of the delta, leaving the other deliveryConfig keys intact.
    /// Returns null while the draft holds an invalid entry, and the delta
    /// itself when nothing changed.
    /// </summary>
    public static JsonObject? WithDispatch(JsonObject delta, DispatchSettingsDraft old, DispatchSettingsDraft @new)
    {
        // An invalid draft blocks the whole merge, including the unchanged keys.
        if (Errors(@new).Count > 0)
            return null;
        JsonObject? dispatch = Diff(old, @new);
        if (dispatch is null)
            return delta;
        // The delta is copied, so the caller's object is never mutated; the unchanged path returns
        // the same instance.
        JsonObject root = Wire.CloneObj(delta);
        // A settings or deliveryConfig that is not an object is replaced outright, dropping its
        // old value.
        if (root["settings"] is not JsonObject settings)
        {
            settings = new JsonObject();
            root["settings"] = settings;
        }
        if (settings["deliveryConfig"] is not JsonObject deliveryConfig)
        {
            deliveryConfig = new JsonObject();
            settings["deliveryConfig"] = deliveryConfig;
        }
        // Each node is cloned because a JsonNode can belong to only one parent.
        foreach (var (key, node) in dispatch.ToList())
        {
            if (node is JsonObject adDelta && deliveryConfig[key] is JsonObject adTarget)
            {
                foreach (var (k, n) in adDelta.ToList())
                    adTarget[k] = Wire.Clone(n);
            }
            else
                deliveryConfig[key] = Wire.Clone(node);
        }
        return root;
    }
}
