/*
 * Holds the module's name as a compile-time constant string.
 */
namespace Garvora.Pos;

public static class PosModule {
    public const string Name = "Garvora.Pos";
}
