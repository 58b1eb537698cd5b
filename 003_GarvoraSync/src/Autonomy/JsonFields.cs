using System.Collections.Generic;

namespace Garvora.Sync.Autonomy;

/// <summary>Typed field access for the StrictJson dict/list shape.
/// THROWS NOTHING on shape violations — a missing or mistyped field reads as
/// its neutral default, and the caller's own validation decides what that
/// means.</summary>
public static class JsonFields
{
    /// <summary>
    /// This single instance is shared by every Obj miss, so callers must treat the result as
    /// read-only.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, object?> Empty =
        new Dictionary<string, object?>();

    /// <summary>String member; "" when missing or mistyped.</summary>
    public static string Str(this IReadOnlyDictionary<string, object?> m, string k)
        => m.TryGetValue(k, out var v) && v is string s ? s : "";

    /// <summary>Integer member; 0 when missing or mistyped. Integer-typed
    /// only — a string that looks like a number is not accepted, ever.</summary>
    public static long Num(this IReadOnlyDictionary<string, object?> m, string k)
        => m.TryGetValue(k, out var v) && v is long l ? l : 0;

    /// <summary>Object member; empty when missing or mistyped.</summary>
    public static IReadOnlyDictionary<string, object?> Obj(this IReadOnlyDictionary<string, object?> m, string k)
        => m.TryGetValue(k, out var v) && v is Dictionary<string, object?> d ? d : Empty;

    /// <summary>Array member; empty when missing or mistyped.</summary>
    public static IReadOnlyList<object?> Arr(this IReadOnlyDictionary<string, object?> m, string k)
        => m.TryGetValue(k, out var v) && v is List<object?> l ? l : new List<object?>();
}
