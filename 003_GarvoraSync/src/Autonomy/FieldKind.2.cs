/*
 * Nine field kinds: string, integer, bool, object and array, with Any and OrNull variants.
 */
namespace Garvora.Sync.Autonomy;

public enum FieldKind
{
    Str,
    StrAny,
    Int,
    IntAny,
    Bool,
    Obj,
    Arr,
    StrOrNull,
    ObjOrNull
}
