namespace Garvora.Sync.Autonomy;

using Jobj = Dictionary<string, Object>;

/// <summary>The expected JSON kind of one payload field.</summary>
public enum FieldKind
{
    /// <summary>non-empty string</summary>
    Str,
    /// <summary>string, possibly empty</summary>
    StrAny,
    /// <summary>integer >= 0</summary>
    Int,
    /// <summary>any integer</summary>
    IntAny,
    /// <summary>
    /// Only true or false; null does not match.
    /// </summary>
    Bool,
    /// <summary>JSON object</summary>
    Obj,
    /// <summary>JSON array</summary>
    Arr,
    /// <summary>string or null</summary>
    StrOrNull,
    /// <summary>object or null</summary>
    ObjOrNull,
}
